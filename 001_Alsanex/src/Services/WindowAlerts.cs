using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Alsanex.Services;

/// <summary>Avisos de ventana en la barra de tareas.</summary>
public static class WindowAlerts
{
    private const uint FLASHW_TRAY = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>
    /// Hace parpadear <paramref name="veces"/> veces el botón de la ventana en la barra de
    /// tareas. Sin ventana, o si aún no tiene handle, no hace nada.
    /// </summary>
    public static void Parpadear(Window? ventana, int veces)
    {
        if (ventana is null || veces <= 0) return;
        var hwnd = new WindowInteropHelper(ventana).Handle;
        if (hwnd == 0) return;

        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = FLASHW_TRAY,
            uCount = (uint)veces,
            dwTimeout = 0,
        };
        FlashWindowEx(ref info);
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Alsanex.Views;

/// <summary>Lo común de las ventanitas del dictado: no robar el foco y colocarse abajo en el centro.</summary>
internal static class VentanaVeltano
{
    private const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>La ventana no se activa al mostrarse ni al hacer clic, y no sale en Alt+Tab.</summary>
    public static void SinActivar(Window w)
    {
        var hwnd = new WindowInteropHelper(w).EnsureHandle();
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    /// <summary>Centra la ventana en horizontal, a <paramref name="margenInferior"/> del borde inferior del área de trabajo.</summary>
    public static void AbajoAlCentro(Window w, double margenInferior)
    {
        var area = SystemParameters.WorkArea;
        w.Left = area.Left + (area.Width - w.ActualWidth) / 2;
        w.Top = area.Bottom - w.ActualHeight - margenInferior;
    }
}

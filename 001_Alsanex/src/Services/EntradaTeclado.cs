using System.Runtime.InteropServices;
using System.Windows;

namespace Alsanex.Services;

/// <summary>
/// Teclado sintético (<c>SendInput</c>), foco de ventanas y portapapeles, compartidos por las
/// costuras del dictado.
/// </summary>
internal static class EntradaTeclado
{
    public const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_RETURN = 0x0D;
    private const ushort VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion U; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private static INPUT Tecla(ushort vk, ushort scan, uint flags) =>
        new() { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } };

    private static void Enviar(List<INPUT> entradas)
    {
        if (entradas.Count == 0) return;
        var enviadas = SendInput((uint)entradas.Count, entradas.ToArray(), Marshal.SizeOf<INPUT>());
        if (enviadas != entradas.Count)
            Console.WriteLine($"[Teclado] SendInput envió {enviadas}/{entradas.Count} (error {Marshal.GetLastWin32Error()})");
    }

    /// <summary>Teclea el texto como caracteres Unicode; un salto de línea va como Shift+Enter.</summary>
    public static void Teclear(string texto)
    {
        var entradas = new List<INPUT>(texto.Length * 2);
        foreach (var c in texto)
        {
            if (c == '\r') continue;
            if (c == '\n')
            {
                entradas.Add(Tecla(VK_SHIFT, 0, 0));
                entradas.Add(Tecla(VK_RETURN, 0, 0));
                entradas.Add(Tecla(VK_RETURN, 0, KEYEVENTF_KEYUP));
                entradas.Add(Tecla(VK_SHIFT, 0, KEYEVENTF_KEYUP));
                continue;
            }
            entradas.Add(Tecla(0, c, KEYEVENTF_UNICODE));
            entradas.Add(Tecla(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
        }
        Enviar(entradas);
    }

    /// <summary>Pulsa y suelta una tecla: con un modificador (p. ej. Ctrl+C) o sola (<paramref name="modificador"/> = 0).</summary>
    public static void Combinacion(ushort modificador, ushort vk)
    {
        var entradas = new List<INPUT>(4);
        if (modificador != 0) entradas.Add(Tecla(modificador, 0, 0));
        entradas.Add(Tecla(vk, 0, 0));
        entradas.Add(Tecla(vk, 0, KEYEVENTF_KEYUP));
        if (modificador != 0) entradas.Add(Tecla(modificador, 0, KEYEVENTF_KEYUP));
        Enviar(entradas);
    }

    public static bool Pulsada(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Espera (hasta <paramref name="maxMs"/>) a que se suelten Ctrl/Alt/Shift/Win: las teclas que siguen
    /// pulsadas tras el atajo convertirían un Ctrl+C o el texto sintético en otra combinación.
    /// </summary>
    public static async Task EsperarModificadoresSueltosAsync(int maxMs)
    {
        var fin = Environment.TickCount64 + maxMs;
        while ((Pulsada(VK_SHIFT) || Pulsada(VK_CONTROL) || Pulsada(VK_MENU) || Pulsada(VK_LWIN) || Pulsada(VK_RWIN))
               && Environment.TickCount64 < fin)
            await Task.Delay(20);
    }

    public static nint VentanaDelante() => GetForegroundWindow();

    public static uint ProcesoDe(nint ventana)
    {
        GetWindowThreadProcessId(ventana, out var pid);
        return pid;
    }

    /// <summary>
    /// Pone la ventana delante y dice si lo consiguió. Se une a la cola de entrada del hilo que tiene el
    /// foco para que Windows permita el cambio; debe llamarse desde un hilo con cola de mensajes (el de la UI).
    /// </summary>
    public static bool TraerAlFrente(nint ventana)
    {
        if (ventana == 0 || !IsWindow(ventana)) return false;
        if (GetForegroundWindow() == ventana) return true;
        if (IsIconic(ventana)) ShowWindow(ventana, 9); // SW_RESTORE
        var propio = GetCurrentThreadId();
        var delante = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var unido = delante != 0 && delante != propio && AttachThreadInput(propio, delante, true);
        try
        {
            BringWindowToTop(ventana);
            SetForegroundWindow(ventana);
        }
        finally
        {
            if (unido) AttachThreadInput(propio, delante, false);
        }
        return GetForegroundWindow() == ventana;
    }

    /// <summary>Ejecuta en el hilo de la UI (portapapeles y foco lo necesitan) y devuelve el resultado.</summary>
    public static Task<T> EnUi<T>(Func<T> accion)
    {
        var d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) return Task.FromResult(accion());
        return d.InvokeAsync(accion).Task;
    }

    /// <summary>
    /// Lee o escribe el portapapeles en el hilo de la UI, reintentando mientras otro proceso lo tiene abierto.
    /// </summary>
    public static async Task<T> PortapapelesAsync<T>(Func<T> accion)
    {
        for (var intento = 1; ; intento++)
        {
            try { return await EnUi(accion); }
            catch (ExternalException) when (intento < 6) { await Task.Delay(40); }
        }
    }
}

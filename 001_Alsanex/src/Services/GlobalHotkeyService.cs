using System.Runtime.InteropServices;
using Alsanex.Costuras;
using Alsanex.Services.Dictado;

namespace Alsanex.Services;

/// <summary>
/// Atajos globales del dictado con un gancho de teclado de bajo nivel (<c>WH_KEYBOARD_LL</c>). El gancho
/// vive en un hilo propio con su bucle de mensajes, así que Install/Uninstall valen desde cualquier hilo.
/// Una tecla se compara por su posición física (código de barrido), igual que el <c>KeyboardEvent.code</c>
/// del navegador con el que el panel guarda el atajo. Una coincidencia se traga y se avisa en el hilo de
/// la UI, nunca desde el hilo del gancho; Esc sólo avisa (la tecla sigue su camino).
/// </summary>
public sealed class GlobalHotkeyService : IHotkeysGlobales, IDisposable
{
    public event Action<DictadoModo, string?>? HotkeyPressed;
    public event Action? EscapePressed;

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nint dwExtraInfo);
    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? lpModuleName);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private const int WH_KEYBOARD_LL = 13;
    private const uint WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105, WM_QUIT = 0x12;
    private const uint LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10;
    private const uint VK_ESCAPE = 0x1B, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    /// <summary>Tecla sin asignar que se pulsa tras tragar un atajo con Alt o Win, para que al soltarlos no se abra el menú de la ventana ni el de Inicio.</summary>
    private const byte VK_MASCARA = 0xE8;

    /// <summary>Código del navegador → código de barrido (+0x100 si es extendido).</summary>
    private static readonly Dictionary<string, int> Codigos = CrearCodigos();

    private sealed record Atajo(int Tecla, bool Ctrl, bool Alt, bool Shift, bool Meta, DictadoModo Modo, string? AsistenteId);

    private readonly LowLevelKeyboardProc _proc; // referencia viva mientras el gancho exista
    private readonly object _lock = new();
    private volatile Atajo[] _atajos = Array.Empty<Atajo>();
    private HotkeyRegistration[] _registros = Array.Empty<HotkeyRegistration>();
    private Thread? _hilo;
    private uint _hiloId;
    private nint _gancho;
    /// <summary>Tecla del atajo tragada y aún pulsada: su autorrepetición y su soltado también se tragan.</summary>
    private int _teclaRetenida = -1;

    public GlobalHotkeyService() => _proc = AlPulsar;

    public bool IsInstalled { get { lock (_lock) return _hilo != null; } }

    public bool HasAnyHotkey => _registros.Any(r => r.Config != null);

    public void SetHotkeys(IEnumerable<HotkeyRegistration> registros)
    {
        var lista = registros.ToArray();
        var atajos = new List<Atajo>();
        foreach (var r in lista)
        {
            if (r.Config == null || string.IsNullOrWhiteSpace(r.Config.Code)) continue;
            if (!Codigos.TryGetValue(r.Config.Code.Trim(), out var tecla))
            {
                Console.WriteLine($"[Hotkeys] Tecla desconocida '{r.Config.Code}' ({r.Modo}) — ignorada");
                continue;
            }
            atajos.Add(new Atajo(tecla, r.Config.Ctrl, r.Config.Alt, r.Config.Shift, r.Config.Meta, r.Modo, r.AsistenteId));
        }
        _registros = lista;
        _atajos = atajos.ToArray();
    }

    public void Install()
    {
        var listo = new ManualResetEventSlim();
        lock (_lock)
        {
            if (_hilo != null) return;
            _hilo = new Thread(() => BucleDelGancho(listo)) { IsBackground = true, Name = "Alsanex hotkeys" };
            _hilo.Start();
        }
        listo.Wait(2000);
    }

    public void Uninstall()
    {
        Thread? hilo;
        lock (_lock)
        {
            hilo = _hilo;
            _hilo = null;
            if (hilo == null) return;
            if (_hiloId != 0) PostThreadMessage(_hiloId, WM_QUIT, 0, 0);
            _hiloId = 0;
        }
        if (hilo != Thread.CurrentThread) hilo.Join(2000);
    }

    public void TriggerHotkey(DictadoModo modo, string? asistenteId) => Avisar(() => HotkeyPressed?.Invoke(modo, asistenteId));

    public void Dispose() => Uninstall();

    private void BucleDelGancho(ManualResetEventSlim listo)
    {
        PeekMessage(out _, 0, 0, 0, 0); // crea la cola de mensajes del hilo antes de publicar su id
        var gancho = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        lock (_lock)
        {
            // Sin gancho, o con un Uninstall llegado antes de conocer el id de este hilo: se termina aquí.
            if (gancho == 0 || _hilo != Thread.CurrentThread)
            {
                if (gancho == 0) Console.WriteLine($"[Hotkeys] SetWindowsHookEx falló (error {Marshal.GetLastWin32Error()})");
                else UnhookWindowsHookEx(gancho);
                if (_hilo == Thread.CurrentThread) _hilo = null;
                listo.Set();
                return;
            }
            _gancho = gancho;
            _hiloId = GetCurrentThreadId();
        }
        Console.WriteLine("[Hotkeys] Gancho de teclado instalado");
        listo.Set();
        while (GetMessage(out var msg, 0, 0, 0) > 0) { }
        UnhookWindowsHookEx(gancho);
        _teclaRetenida = -1;
        Console.WriteLine("[Hotkeys] Gancho de teclado desinstalado");
    }

    private nint AlPulsar(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var mensaje = (uint)wParam;
            var abajo = mensaje == WM_KEYDOWN || mensaje == WM_SYSKEYDOWN;
            var arriba = mensaje == WM_KEYUP || mensaje == WM_SYSKEYUP;
            // Lo inyectado (el texto que teclea el propio dictado, Ctrl+C/V) nunca es un atajo.
            if ((k.flags & LLKHF_INJECTED) == 0 && (abajo || arriba))
            {
                var tecla = (int)k.scanCode | ((k.flags & LLKHF_EXTENDED) != 0 ? 0x100 : 0);
                if (tecla == _teclaRetenida)
                {
                    if (arriba) _teclaRetenida = -1;
                    return 1;
                }
                if (abajo && k.vkCode == VK_ESCAPE)
                {
                    Avisar(() => EscapePressed?.Invoke());
                }
                else if (abajo && Buscar(tecla) is { } atajo)
                {
                    _teclaRetenida = tecla;
                    if (atajo.Alt || atajo.Meta)
                    {
                        keybd_event(VK_MASCARA, 0, 0, 0);
                        keybd_event(VK_MASCARA, 0, 2, 0);
                    }
                    Avisar(() => HotkeyPressed?.Invoke(atajo.Modo, atajo.AsistenteId));
                    return 1;
                }
            }
        }
        return CallNextHookEx(_gancho, nCode, wParam, lParam);
    }

    private Atajo? Buscar(int tecla)
    {
        var ctrl = EntradaTeclado.Pulsada(EntradaTeclado.VK_CONTROL);
        var alt = EntradaTeclado.Pulsada(EntradaTeclado.VK_MENU);
        var shift = EntradaTeclado.Pulsada(EntradaTeclado.VK_SHIFT);
        var meta = EntradaTeclado.Pulsada((int)VK_LWIN) || EntradaTeclado.Pulsada((int)VK_RWIN);
        foreach (var a in _atajos)
            if (a.Tecla == tecla && a.Ctrl == ctrl && a.Alt == alt && a.Shift == shift && a.Meta == meta)
                return a;
        return null;
    }

    /// <summary>
    /// Avisa fuera del hilo del gancho, en el de la UI: los orquestadores siguen allí tras cada await y los
    /// manejadores de MainWindow (WebView2) sólo valen en ese hilo. Sin aplicación, en el pool de hilos.
    /// </summary>
    private static void Avisar(Action aviso)
    {
        void Ejecutar()
        {
            try { aviso(); }
            catch (Exception ex) { Console.WriteLine($"[Hotkeys] Error atendiendo el atajo: {ex.Message}"); }
        }
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d != null && !d.HasShutdownStarted) d.BeginInvoke(Ejecutar);
        else ThreadPool.QueueUserWorkItem(_ => Ejecutar());
    }

    private static Dictionary<string, int> CrearCodigos()
    {
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        void Fila(int primero, string nombres)
        {
            foreach (var n in nombres.Split(' ')) d[n] = primero++;
        }
        Fila(0x02, "Digit1 Digit2 Digit3 Digit4 Digit5 Digit6 Digit7 Digit8 Digit9 Digit0 Minus Equal Backspace Tab "
                 + "KeyQ KeyW KeyE KeyR KeyT KeyY KeyU KeyI KeyO KeyP BracketLeft BracketRight Enter");
        Fila(0x1E, "KeyA KeyS KeyD KeyF KeyG KeyH KeyJ KeyK KeyL Semicolon Quote Backquote");
        Fila(0x2B, "Backslash KeyZ KeyX KeyC KeyV KeyB KeyN KeyM Comma Period Slash");
        Fila(0x37, "NumpadMultiply");
        Fila(0x39, "Space CapsLock F1 F2 F3 F4 F5 F6 F7 F8 F9 F10 Pause ScrollLock "
                 + "Numpad7 Numpad8 Numpad9 NumpadSubtract Numpad4 Numpad5 Numpad6 NumpadAdd Numpad1 Numpad2 Numpad3 Numpad0 NumpadDecimal");
        Fila(0x56, "IntlBackslash F11 F12");
        Fila(0x64, "F13 F14 F15 F16 F17 F18 F19 F20 F21 F22 F23");
        d["F24"] = 0x76;
        d["NumpadEnter"] = 0x11C;
        d["NumpadDivide"] = 0x135;
        d["PrintScreen"] = 0x137;
        d["NumLock"] = 0x145;
        Fila(0x147, "Home ArrowUp PageUp");
        d["ArrowLeft"] = 0x14B;
        d["ArrowRight"] = 0x14D;
        Fila(0x14F, "End ArrowDown PageDown Insert Delete");
        d["ContextMenu"] = 0x15D;
        return d;
    }
}

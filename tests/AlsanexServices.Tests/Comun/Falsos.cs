/*
 * In-memory doubles for the program's seams, so the orchestrators can run without real windows,
 * audio or input. Each double stores what it was asked in plain lists or flags, and methods such
 * as Pulsar, PulsarEscape, Elegir and Pegar raise the same events a real key press or click would.
 * The lists are locked on every add because the orchestrators may call in from thread-pool tasks
 * while a test reads them. UiFalsa builds the indicator, popups and menu doubles and keeps each
 * one, so a test can inspect what was shown.
 */
using System.Text;
using Alsanex.Costuras;
using Alsanex.Services.Dictado;

namespace AlsanexServices.Tests.Orquestacion;

// Test doubles of the seams (Alsanex.Costuras) that the program implements with WPF/Win32/NAudio.
// Each one records what the orchestrators ask of it; the UI runs everything inline on the caller.

public sealed class HotkeysFalsos : IHotkeysGlobales
{
    /// <summary>
    /// Raised by TriggerHotkey and Pulsar with the mode and the optional assistant id; the
    /// orchestrators subscribe to it.
    /// </summary>
    public event Action<DictadoModo, string?>? HotkeyPressed;
    public event Action? EscapePressed;
    /// <summary>
    /// SetHotkeys replaces the whole list with a fresh copy made by ToList, so later changes to the
    /// caller's sequence do not reach it.
    /// </summary>
    public List<HotkeyRegistration> Registros { get; private set; } = new();
    public List<(DictadoModo Modo, string? Id)> Disparados { get; } = new();
    public bool IsInstalled { get; private set; }
    /// <summary>
    /// True only if at least one registration has a non-null Config; an empty list or registrations
    /// without keys give false.
    /// </summary>
    public bool HasAnyHotkey => Registros.Any(r => r.Config != null);
    public void SetHotkeys(IEnumerable<HotkeyRegistration> registros) => Registros = registros.ToList();
    public void Install() => IsInstalled = true;
    public void Uninstall() => IsInstalled = false;
    /// <summary>
    /// Records the firing in Disparados and then raises the event; Pulsar raises it without
    /// recording, so Disparados lists only TriggerHotkey calls.
    /// </summary>
    public void TriggerHotkey(DictadoModo modo, string? asistenteId)
    {
        lock (Disparados) Disparados.Add((modo, asistenteId));
        HotkeyPressed?.Invoke(modo, asistenteId);
    }
    /// <summary>The user presses the key of <paramref name="modo"/>.</summary>
    public void Pulsar(DictadoModo modo, string? asistenteId = null) => HotkeyPressed?.Invoke(modo, asistenteId);
    public void PulsarEscape() => EscapePressed?.Invoke();
}

public sealed class GrabadorFalso : IGrabadorAudio
{
    public bool IsRecording { get; private set; }
    /// <summary>
    /// With EntregaTrozos false, the double never raises TrozoGrabado, so the audio arrives only as
    /// the buffer that Stop returns.
    /// </summary>
    public bool EntregaTrozos => false;
    public int FrecuenciaTrozos => 16000;
#pragma warning disable CS0067 // the double records whole WAVs only
    public event Action<byte[]>? TrozoGrabado;
#pragma warning restore CS0067
    public void Start() => IsRecording = true;
    public void Cancel() => IsRecording = false;
    /// <summary>One second of silence: a 44-byte header and 32000 bytes of 16 kHz mono 16-bit PCM.</summary>
    public byte[] Stop() { IsRecording = false; return new byte[44 + 32000]; }
}

public sealed class InyectorFalso : IInyectorTexto
{
    /// <summary>
    /// Collects every chunk passed to TypeChunk; Tecleado reads a snapshot under the same lock.
    /// </summary>
    private readonly StringBuilder _tecleado = new();
    public string Tecleado { get { lock (_tecleado) return _tecleado.ToString(); } }
    public List<(string Texto, nint Ventana)> Pegados { get; } = new();
    /// <summary>
    /// Sets the result of BeginStreamAsync, so a test can make the start of a streamed typing fail.
    /// </summary>
    public bool DarFoco { get; set; } = true;
    public Task<bool> BeginStreamAsync(nint ventana) => Task.FromResult(DarFoco);
    public void TypeChunk(string texto) { lock (_tecleado) _tecleado.Append(texto); }
    public Task InjectAsync(string texto, nint ventana) { lock (Pegados) Pegados.Add((texto, ventana)); return Task.CompletedTask; }
    /// <summary>
    /// Clipboard pastes are recorded in Pegados exactly like InjectAsync, so tests cannot tell the
    /// two paths apart.
    /// </summary>
    public Task PasteViaClipboardAsync(string texto, nint ventana) => InjectAsync(texto, ventana);
}

public sealed class DetectorFalso : IDetectorDestino
{
    /// <summary>
    /// Fixed handle returned as the active window unless a test changes Activa.
    /// </summary>
    public const nint Ventana = 4242;
    public DestinoDictado Destino { get; set; } = new("Alsanex", AppTipo.Alsanexo, "alsanexo", "respondiendo en el panel del agente");
    /// <summary>The window in front when a key is pressed.</summary>
    public nint Activa { get; set; } = Ventana;
    public nint VentanaActiva() => Activa;
    /// <summary>
    /// Ignores the handle and returns whatever Destino holds.
    /// </summary>
    public DestinoDictado Detectar(nint ventana) => Destino;
    public string? TituloVentana(nint ventana) => "Panel del agente";
}

public sealed class CapturaFalsa : ICapturaSeleccion
{
    public string? Seleccion { get; set; }
    /// <summary>
    /// settleMs is ignored and the result comes back at once; a null Seleccion stands for nothing
    /// selected.
    /// </summary>
    public Task<string?> CaptureAsync(int settleMs) => Task.FromResult(Seleccion);
}

public sealed class ReproductorFalso : IReproductorAudio
{
    /// <summary>
    /// Completed by Stop, by cancellation or by Dispose. RunContinuationsAsynchronously keeps the
    /// rest of PlayAsync from running inline on the thread that calls Stop.
    /// </summary>
    private TaskCompletionSource _fin = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public (byte[] Pcm, int Frecuencia, int Canales)? Reproducido { get; private set; }
    public bool IsPlaying { get; private set; }
    public bool Detenido { get; private set; }
    /// <summary>Plays until <see cref="Stop"/> or cancellation, as a long audio would.</summary>
    public async Task PlayAsync(byte[] pcmFloat32, int sampleRate, int channels, CancellationToken ct)
    {
        // A new source for each play, so a Stop from an earlier play cannot end this one at once.
        _fin = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Reproducido = (pcmFloat32, sampleRate, channels);
        IsPlaying = true;
        // The lambda reads the _fin field when it runs, so the registration is disposed after the
        // await; otherwise a later cancel of this token could end a later play.
        using (ct.Register(() => _fin.TrySetResult())) await _fin.Task;
        IsPlaying = false;
    }
    /// <summary>
    /// Detenido stays true once set, so a test can check that a stop happened even after a new
    /// play.
    /// </summary>
    public void Stop() { Detenido = true; IsPlaying = false; _fin.TrySetResult(); }
    public void Dispose() => Stop();
}

public sealed class UiFalsa : IUiVeltano
{
    public List<IndicadorFalso> Indicadores { get; } = new();
    public List<PopupTextoFalso> PopupsTexto { get; } = new();
    public List<PopupTraduccionFalso> PopupsTraduccion { get; } = new();
    public List<MenuFalso> Menus { get; } = new();
    /// <summary>
    /// Invocar and Encolar both run the action at once under lock(this), so work the program would
    /// queue for the UI thread is done before the call returns.
    /// </summary>
    public void Invocar(Action accion) { lock (this) accion(); }
    public void Encolar(Action accion) { lock (this) accion(); }
    public IIndicadorVeltano CrearIndicador() => Nuevo(Indicadores, new IndicadorFalso());
    public IPopupTextoVeltano CrearPopupTexto() => Nuevo(PopupsTexto, new PopupTextoFalso());
    public IPopupTraduccion CrearPopupTraduccion() => Nuevo(PopupsTraduccion, new PopupTraduccionFalso());
    public IMenuVeltano CrearMenuVeltano() => Nuevo(Menus, new MenuFalso());
    /// <summary>
    /// Adds under the list's lock and returns the same instance, so the test holds the object the
    /// orchestrator got.
    /// </summary>
    private static T Nuevo<T>(List<T> lista, T nuevo) { lock (lista) lista.Add(nuevo); return nuevo; }
}

public sealed class IndicadorFalso : IIndicadorVeltano
{
    /// <summary>What the indicator was told, e.g. "Function:Lector", "Streaming:Reproduciendo…", "Hide".</summary>
    public List<string> Estados { get; } = new();
    /// <summary>
    /// Returns an empty string when nothing has been recorded yet.
    /// </summary>
    public string Ultimo { get { lock (Estados) return Estados.LastOrDefault() ?? ""; } }
    private void Anotar(string e) { lock (Estados) Estados.Add(e); }
    /// <summary>
    /// With a detail the entry becomes, e.g., "Function:Lector/es"; without one, only
    /// "Function:Lector".
    /// </summary>
    public void SetFunction(VeltanoFunction funcion, string? detalle = null) => Anotar($"Function:{funcion}{(detalle != null ? "/" + detalle : "")}");
    public void ShowRecording() => Anotar("Recording");
    public void ShowProcessing(string texto) => Anotar("Processing:" + texto);
    public void ShowStreaming(string texto) => Anotar("Streaming:" + texto);
    public void ShowError(string texto) => Anotar("Error:" + texto);
    public void HideIndicator() => Anotar("Hide");
    public void Close() => Anotar("Close");
}

public sealed class PopupTextoFalso : IPopupTextoVeltano
{
    public event Action<string>? PasteRequested;
    public event EventHandler? Closed;
    public bool IsVisible { get; private set; }
    public (string Texto, string Modulo)? Mostrado { get; private set; }
    /// <summary>
    /// Stores the text and module and marks it visible; Close hides it and raises Closed.
    /// </summary>
    public void ShowTexto(string texto, string modulo) { Mostrado = (texto, modulo); IsVisible = true; }
    public void Pegar(string texto) => PasteRequested?.Invoke(texto);
    public void Close() { IsVisible = false; Closed?.Invoke(this, EventArgs.Empty); }
}

public sealed class PopupTraduccionFalso : IPopupTraduccion
{
    public event Action<string>? PasteRequested;
    public event EventHandler? Closed;
    public (string Texto, string? Idioma)? Mostrado { get; private set; }
    /// <summary>
    /// Unlike the text popup, this one does not track visibility; it only keeps the last text and
    /// language.
    /// </summary>
    public void ShowTraduccion(string texto, string? idioma) => Mostrado = (texto, idioma);
    /// <summary>The user clicks "Pegar en destino".</summary>
    public void Pegar(string texto) => PasteRequested?.Invoke(texto);
    public void Close() => Closed?.Invoke(this, EventArgs.Empty);
}

public sealed class MenuFalso : IMenuVeltano
{
    public event Action<DictadoModo, string?>? ActionSelected;
    public event EventHandler? Closed;
    public bool IsVisible { get; private set; }
    public List<ItemMenuVeltano> Items { get; private set; } = new();
    /// <summary>
    /// Keeps the caller's list itself, not a copy.
    /// </summary>
    public void SetItems(List<ItemMenuVeltano> items) => Items = items;
    public void ShowAtCaret() => IsVisible = true;
    /// <summary>The user picks an item of the radial menu.</summary>
    public void Elegir(DictadoModo modo, string? asistenteId) => ActionSelected?.Invoke(modo, asistenteId);
    /// <summary>
    /// Hides the menu and raises Closed, as dismissing the radial menu would.
    /// </summary>
    public void Close() { IsVisible = false; Closed?.Invoke(this, EventArgs.Empty); }
}

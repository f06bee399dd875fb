using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Alsanex.Costuras;

namespace Alsanex.Services.Dictado;

/// <summary>
/// Orquesta el ciclo de dictado:
/// 1. Recibe hotkey
/// 2. Inicia/detiene grabación
/// 3. Envía audio a Whisper
/// 4. Envía transcripción a LLM para limpieza
/// 5. Inyecta texto en la ventana activa
/// </summary>
public class DictadoOrchestrator : IDisposable
{
    private readonly DictadoConfigService _configService;
    private readonly IHotkeysGlobales _hotkeyService;
    private readonly IGrabadorAudio _audio;
    private readonly WhisperClient _whisper;
    private readonly LlmCleanupClient _llm;
    private readonly AsistentePreguntarClient _asistente;
    private readonly IInyectorTexto _injector;
    private readonly DictadoTelemetryClient _telemetry;
    private readonly Lector.LectorTtsClient? _tts;
    private readonly IReproductorAudio? _playback;
    private IPopupTextoVeltano _textoPopup; // creado por la capa nativa
    private IntPtr _hwndPopup;              // ventana del dictado que muestra el popup (destino de Pegar)
    private IIndicadorVeltano _indicator;   // creado por la capa nativa
    private readonly IDetectorDestino _destino;
    private readonly IUiVeltano _ui;

    // Estado
    private bool _isProcessing;
    private DictadoModo _modoActivo;
    private AsistenteIaAgent _asistenteActivo;

    // Own-window injection (Veltano Chat): handler lo registra la app para pegar
    // en el textarea del propio WebView2 cuando el destino es el mismo proceso.
    private Func<string, nint, Task<bool>> _ownWindowPasteHandler;

    // Estados del plazo de pulido.
    private const int PlazoEnCurso = 0;
    private const int PlazoEnReposo = 1;
    private const int PlazoVencido = 2;

    /// <summary>
    /// Actividad de dictado vigente, null si el sistema está en reposo. Lo expone la bandeja para mostrar una
    /// discreta señal visual de que el dictado está funcionando. Sólo lectura: no toca la interacción del
    /// indicador superpuesto.
    /// </summary>
    public (DictadoModo Modo, string AsistenteId)? CurrentActivity
    {
        get
        {
            lock (_stateLock)
            {
                // Null whenever nothing is being recorded or processed. Mode and assistant are
                // only meaningful while one of those is active.
                if (!_audio.IsRecording && !_isProcessing) return null;
                return (_modoActivo, _asistenteActivo?.AgenteId);
            }
        }
    }

    /// <summary>
    /// Registra el handler que escribe texto en el propio WebView2 cuando el
    /// destino activo es una ventana interna (ej. Veltano Chat con input de
    /// pregunta). La app debe inyectar un método via JS al textarea focused.
    /// El handler recibe (text, destinoHwnd) — destinoHwnd puede ignorarse o
    /// usarse para verificación. Retorna true si pegó OK, false para fallback
    /// a clipboard + Ctrl+V.
    /// </summary>
    public void SetOwnWindowPasteHandler(Func<string, nint, Task<bool>> handler)
        => _ownWindowPasteHandler = handler;

    /// <summary>
    /// Registra los hooks de streaming hacia el propio WebView2: <paramref name="begin"/> indica si el destino
    /// es la ventana propia y <paramref name="append"/> añade texto a su input.
    /// </summary>
    public void SetOwnWindowStreamHandlers(Func<nint, Task<bool>> begin, Func<string, Task> append)
    {
        _ownWindowStreamBegin = begin;
        _ownWindowStreamAppend = append;
    }

    /// <summary>
    /// Registra la acción que pide al frontend el contexto de la conversación activa.
    /// </summary>
    public void SetRequestContextFromFrontend(Action<string> handler)
        => _requestContextFromFrontend = handler;

    /// <summary>
    /// Entrega la respuesta del frontend a la petición de contexto pendiente, si coincide su id.
    /// </summary>
    public void OnContextReceived(DictadoContextMessage ctx)
    {
        // The id and the source are copied to locals because RequestContextWithTimeoutAsync can
        // clear both fields concurrently in its finally block.
        var requestId = _pendingContextRequestId;
        var tcs = _pendingContextTcs;
        // A reply whose RequestId does not match the pending request, or that arrives after the
        // timeout cleared the fields, is ignored.
        if (requestId != null && tcs != null && ctx.RequestId == requestId)
        {
            // TrySetResult does nothing if the source has already completed, so a duplicate reply
            // has no effect.
            try { tcs.TrySetResult(ctx); } catch { }
        }
    }

    /// <summary>
    /// Hooks de streaming hacia el propio WebView2: Begin indica si el destino
    /// es la ventana propia y Append añade texto a su input.
    /// </summary>
    private Func<nint, Task<bool>> _ownWindowStreamBegin;

    private Func<string, Task> _ownWindowStreamAppend;

    /// <summary>
    /// Cancelación del stream en curso. Esc puede cancelarlo en cualquier momento; este token llega al
    /// LlmCleanupClient y al asistente.
    /// </summary>
    private CancellationTokenSource _streamCts;

    // El contexto del frontend se pide bajo demanda dentro de StopAndProcessAsync
    // con un timeout corto, para que siempre esté fresco.
    private Action<string> _requestContextFromFrontend;

    private string? _pendingContextRequestId;
    private TaskCompletionSource<DictadoContextMessage?>? _pendingContextTcs;

    /// <summary>
    /// Solicita al frontend que envíe un DictadoContextMessage con el flow
    /// execution context actual. Espera hasta <paramref name="timeoutMs"/> ms
    /// por la respuesta. Si el frontend no responde, retorna null y el
    /// caller debe continuar sin contexto.
    /// </summary>
    private async Task<DictadoContextMessage?> RequestContextWithTimeoutAsync(int timeoutMs = 200)
    {
        if (_requestContextFromFrontend == null) return null;

        var requestId = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<DictadoContextMessage?>();
        // Only one request is pending at a time. A newer call overwrites these fields, and the
        // older request then stops matching incoming replies.
        _pendingContextRequestId = requestId;
        _pendingContextTcs = tcs;

        try
        {
            _requestContextFromFrontend(requestId);
            using var cts = new CancellationTokenSource(timeoutMs);
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, cts.Token));
            // When the delay wins, null is returned and a reply arriving later is dropped, because
            // the fields are cleared in the finally block.
            return completed == tcs.Task ? await tcs.Task : null;
        }
        catch (Exception ex)
        {
            DictadoLogger.Log($"[Context] Error pidiendo contexto al frontend: {ex.Message}");
            return null;
        }
        finally
        {
            // The fields are always cleared, including on timeout or error, so OnContextReceived
            // cannot complete a request that has finished.
            _pendingContextRequestId = null;
            _pendingContextTcs = null;
        }
    }
    private IntPtr _capturedHwnd = IntPtr.Zero;

    private readonly object _stateLock = new();

    // Plazo máximo de pulido para el dictado normal, en milisegundos (ALSANEX_PLAZO_PULIDO_MS).
    // Si vence sin que el LLM haya empezado a contestar, se escribe la transcripción sin pulir (red de seguridad).
    private static readonly int PlazoPulidoMs = int.TryParse(Environment.GetEnvironmentVariable("ALSANEX_PLAZO_PULIDO_MS"), out var plM) && plM > 0 ? plM : 2000;

    public DictadoOrchestrator(
        DictadoConfigService configService,
        IHotkeysGlobales hotkeyService,
        IGrabadorAudio audio,
        WhisperClient whisper,
        LlmCleanupClient llm,
        AsistentePreguntarClient asistente,
        IInyectorTexto injector,
        DictadoTelemetryClient telemetry,
        IDetectorDestino destino,
        IUiVeltano ui,
        Lector.LectorTtsClient? tts = null,
        IReproductorAudio? playback = null)
    {
        _configService = configService;
        _hotkeyService = hotkeyService;
        _audio = audio;
        _whisper = whisper;
        _llm = llm;
        _asistente = asistente;
        _injector = injector;
        _telemetry = telemetry;
        _destino = destino;
        _ui = ui;
        _tts = tts;
        _playback = playback;

        _configService.ConfigUpdated += OnConfigUpdated;
        _configService.ConfigUnavailable += OnConfigUnavailable;
        _hotkeyService.HotkeyPressed += OnHotkeyToggled;
        _hotkeyService.EscapePressed += OnEscapePressed;

        // Sólo hay directo con el envío por trozos activo.
        _audio.TrozoGrabado += trozo => _directo?.Enviar(trozo);
    }

    /// <summary>El directo de esta sesión, sólo mientras se estaba grabando.</summary>
    private volatile DictadoDirecto? _directo;

    /// <summary>
    /// Guarda el audio de la grabación en disco cuando <c>ALSANEX_DICTADO_GUARDAR_AUDIO</c> apunta a una carpeta, para
    /// poder medir con la herramienta de referencia exactamente el audio que se manda a Whisper. Desactivado es un
    /// simple no-op.
    /// </summary>
    private static void GuardarAudioDeDiagnostico(byte[] wav)
    {
        var carpeta = Environment.GetEnvironmentVariable("ALSANEX_DICTADO_GUARDAR_AUDIO");
        // A WAV of 44 bytes or fewer holds only a header and no samples, so nothing is saved.
        if (string.IsNullOrWhiteSpace(carpeta) || wav.Length <= 44) return;
        try
        {
            Directory.CreateDirectory(carpeta);
            var ruta = Path.Combine(carpeta, $"dictado-{DateTime.Now:HHmmss-fff}.wav");
            File.WriteAllBytes(ruta, wav);
            DictadoLogger.Log($"[Diagnóstico] Audio guardado: {ruta} ({wav.Length} bytes)");
        }
        catch (Exception ex) { DictadoLogger.Log("[Diagnóstico] No se pudo guardar el audio: " + ex.Message); }
    }

    /// <summary>
    /// Devuelve el transcrito del directo terminando el modelo, si sirve; si no, null y se manda el audio entero.
    /// <para>
    /// Un resultado vacío es sospechoso cuando había mucho audio, así que por prudencia se comprueba mandando el
    /// audio entero.
    /// </para>
    /// <para>
    /// Hasta 3 s de espera.
    /// </para>
    /// </summary>
    private static async Task<string?> TranscribirEnDirectoAsync(DictadoDirecto? directo, int durAudioMs)
    {
        if (directo == null) return null;
        var plazo = Stopwatch.StartNew();
        // Waits at most 3 s. A null result means the live transcription is not used.
        var texto = await directo.TerminarAsync(TimeSpan.FromSeconds(3));
        if (texto == null) { DictadoLogger.Log("[Directo] No se usa (" + directo.Estado + "): se manda el audio entero"); return null; }
        // Sin texto pero había mucho audio: no se da por bueno, se manda el audio entero y el resultado manda.
        if (texto.Length == 0 && durAudioMs >= 1500)
        { DictadoLogger.Log($"[Directo] Sin texto con {durAudioMs} ms de audio: se comprueba mandando el audio entero"); return null; }
        DictadoLogger.Log($"[Directo] Texto en {plazo.ElapsedMilliseconds}ms tras parar · {directo.Resumen}");
        return texto;
    }

    /// <summary>
    /// Inicializa el orchestrator con datos del CRM (cargados con fetch en el frontend).
    /// Debe llamarse antes del primer dictado.
    /// </summary>
    public async Task BootstrapAsync(string apiBaseUrl, int cuentaId, string agenteId)
    {
        _configService.Bootstrap(apiBaseUrl, cuentaId, agenteId);
        await _configService.ReloadAsync();
    }

    /// <summary>
    /// Recarga la configuración del CRM. Llamable tras los cambios o al volver a la app.
    /// </summary>
    public Task ReloadAsync() => _configService.ReloadAsync();

    /// <summary>
    /// Desinstala hooks y libera recursos. Llamado al cerrar la app.
    /// </summary>
    public void Teardown()
    {
        _hotkeyService.Uninstall();
        _hotkeyService.SetHotkeys(Array.Empty<HotkeyRegistration>());
        _audio.Cancel();
        _configService.Teardown();
        HideIndicator();
    }

    /// <summary>
    /// Publica los registros de hotkey al hook global e instala o desinstala el hook según haya alguna hotkey.
    /// </summary>
    private void OnConfigUpdated(DictadoConfig cfg)
    {
        var regs = new List<HotkeyRegistration>
        {
            new(DictadoModo.Dictar, ParseHotkey(cfg.Humano.Hotkey, "Dictar")),
            new(DictadoModo.Lector, ParseHotkey(cfg.Humano.HotkeyLector, "Lector")),
            new(DictadoModo.Traducir, ParseHotkey(cfg.Humano.HotkeyTraducir, "Traducir")),
            new(DictadoModo.MenuVeltano, ParseHotkey(cfg.Humano.HotkeyMenuVeltano, "MenuVeltano")),
        };

        // Hotkeys de cada asistente IA con modelo asignado. El registro de asistente solo prospera con
        // hotkey válida y modelo presente; una hotkey sin modelo se anota en el log y se ignora.
        foreach (var asis in cfg.AsistentesIA)
        {
            if (string.IsNullOrEmpty(asis.AgenteId)) continue;
            // An assistant without a model never gets a hotkey registration, even when its hotkey
            // JSON is valid.
            if (!asis.ModeloIAId.HasValue)
            {
                if (!string.IsNullOrEmpty(asis.Hotkey))
                    DictadoLogger.Log($"[Dictado] Asistente '{asis.Nombre}' ({asis.AgenteId}) tiene hotkey pero no ModeloIA — ignorada");
                continue;
            }
            var hk = ParseHotkey(asis.Hotkey, $"Preguntar/{asis.Nombre}");
            // Invalid or empty hotkey JSON yields null, so that assistant is skipped instead of
            // being registered with no key.
            if (hk != null) regs.Add(new HotkeyRegistration(DictadoModo.Preguntar, hk, asis.AgenteId));
        }

        _hotkeyService.SetHotkeys(regs);

        // The hook is installed only when at least one parsed hotkey exists. Otherwise it is
        // removed, so no global hook stays active for nothing.
        if (_hotkeyService.HasAnyHotkey)
        {
            _hotkeyService.Install();
            foreach (var r in regs.Where(r => r.Config != null))
                DictadoLogger.Log($"[Dictado] Hotkey activa ({r.Modo}{(r.AsistenteId != null ? "/" + r.AsistenteId : "")}): code={r.Config!.Code} ctrl={r.Config.Ctrl} alt={r.Config.Alt} shift={r.Config.Shift} meta={r.Config.Meta}");
        }
        else
        {
            _hotkeyService.Uninstall();
            DictadoLogger.Log("[Dictado] Sin hotkeys asignadas — el dictado está cargado pero sin atajos configurados");
        }
    }

    private static HotkeyConfig? ParseHotkey(string? json, string label)
    {
        // Null, empty or whitespace input means no hotkey. Malformed JSON is logged and also
        // yields null, so one bad value never breaks the others.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<HotkeyConfig>(json); }
        catch (Exception ex) { DictadoLogger.Log($"[Dictado] HotkeyConfig {label} JSON inválido en BD: {ex.Message}"); return null; }
    }

    private void OnConfigUnavailable(string reason)
    {
        _hotkeyService.Uninstall();
        _hotkeyService.SetHotkeys(Array.Empty<HotkeyRegistration>());
    }

    /// <summary>
    /// Toggle principal: primer toque inicia, segundo detiene y procesa.
    /// </summary>
    private async void OnHotkeyToggled(DictadoModo modo, string? asistenteId)
    {
        // Aquí sólo se atienden Dictar y Preguntar.
        if (modo != DictadoModo.Dictar && modo != DictadoModo.Preguntar) return;

        var cfg = _configService.Current;
        if (cfg == null)
        {
            DictadoLogger.Log("[Orchestrator] HotkeyToggled ignorado: sin config");
            return;
        }

        // Preguntar: localizar el asistente. Busca el de la hotkey que se pulsó; sin id, el predeterminado y, sin él, el primero.
        AsistenteIaAgent asistente = null;
        if (modo == DictadoModo.Preguntar)
        {
            if (!string.IsNullOrEmpty(asistenteId))
                asistente = cfg.AsistentesIA.FirstOrDefault(a => a.AgenteId == asistenteId);
            // The search falls back from the assistant matching this hotkey, to the default one,
            // to the first in the list. A match without ModeloIAId still aborts.
            asistente ??= cfg.AsistentesIA.FirstOrDefault(a => a.EsPredeterminado) ?? cfg.AsistentesIA.FirstOrDefault();
            if (asistente == null || !asistente.ModeloIAId.HasValue)
            {
                DictadoLogger.Log($"[Orchestrator] HotkeyToggled Preguntar ignorado: asistente '{asistenteId}' no encontrado o sin modelo");
                return;
            }
        }

        bool isStart;
        lock (_stateLock)
        {
            // A toggle received during processing is dropped, so only one StopAndProcessAsync runs
            // at a time.
            if (_isProcessing)
            {
                // No hacer nada — ignorar mientras se procesa
                return;
            }
            // The recorder state decides whether this press starts or stops recording. The stop
            // path runs outside the lock, and sets _isProcessing once it begins.
            isStart = !_audio.IsRecording;
        }

        if (isStart)
        {
            _capturedHwnd = _destino.VentanaActiva();
            _modoActivo = modo;
            _asistenteActivo = asistente;
            // Directo sólo con el envío por trozos activo y con servidor configurado. Un directo anterior se cancela:
            // cada toque empieza limpio.
            _directo?.Cancelar();
            // A live session exists only when the recorder delivers chunks and an API base URL is
            // configured. Otherwise the whole WAV goes to Whisper.
            _directo = _audio.EntregaTrozos && !string.IsNullOrEmpty(_configService.ApiBaseUrl)
                ? DictadoDirecto.Empezar(_configService.ApiBaseUrl, cfg.Humano.Idioma, () => _audio.FrecuenciaTrozos)
                : null;
            _audio.Start();
            ShowIndicator(i =>
            {
                // Cada modo lleva su función: Preguntar es Asistente IA con la hotkey propia, el resto Dictado.
                if (modo == DictadoModo.Preguntar && asistente != null)
                    i.SetFunction(VeltanoFunction.AsistenteVoz, asistente.Nombre);
                else
                    i.SetFunction(VeltanoFunction.Dictado);
                i.ShowRecording();
            });
            DictadoLogger.Log($"[Orchestrator] >>> START recording (modo={modo}{(asistente != null ? ", asistente=" + asistente.Nombre : "")}). Captured HWND={_capturedHwnd}");
        }
        else
        {
            await StopAndProcessAsync(cfg);
        }
    }

    /// <summary>
    /// Detiene la grabación y procesa: WAV → Whisper → LLM → inyección.
    /// </summary>
    private async Task StopAndProcessAsync(DictadoConfig cfg)
    {
        lock (_stateLock) { _isProcessing = true; }

        var modo = _modoActivo;
        var modoSlug = modo.ToSlug();
        var totalSw = Stopwatch.StartNew();
        int latWhisper = 0, latLlmFirst = 0, durAudio = 0;
        int? tokIn = null, tokOut = null;
        string resultado = "ok";
        string? errorMsg = null;
        string textoCrudo = "";
        string textoLimpio = "";

        var captureSw = Stopwatch.StartNew();
        try
        {
            // Estado del plazo de pulido, compartido con su temporizador.
            var plazoEstado = PlazoEnCurso;
            var plazoVencido = false;
            var safetyNetFired = false;

            var wav = _audio.Stop();
            // The live session is taken and the field cleared, so later recorder chunks and Esc no
            // longer reach it.
            var directo = _directo;
            _directo = null;
            GuardarAudioDeDiagnostico(wav);
            DictadoLogger.Log($"[Orchestrator] STOP recording: {wav.Length} bytes WAV en {captureSw.ElapsedMilliseconds}ms");
            // Bytes after the 44-byte WAV header, at 32000 bytes per second. For example, 96044
            // bytes give (96044-44)*1000/32000 = 3000 ms. A file of 44 bytes or fewer gives 0.
            durAudio = wav.Length > 44 ? (int)((wav.Length - 44) * 1000L / 32000L) : 0;
            if (wav.Length == 0)
            {
                // With no audio, the live session is cancelled so that it is not left running.
                directo?.Cancelar();
                resultado = "sin_voz";
                ShowIndicator(i => i.ShowError("Sin audio"));
                await Task.Delay(2000);
                HideIndicator();
                SendTelemetry(cfg, modoSlug, durAudio, 0, 0, null, (int)totalSw.ElapsedMilliseconds, 0, 0, null, null, null, null, false, null, resultado, null, "", "");
                return;
            }

            ShowIndicator(i => i.ShowProcessing("Transcribiendo…"));

            // 2. Whisper — el directo ya devolvió el transcrito si supo y sirvió
            var enDirecto = false;
            var whisperSw = Stopwatch.StartNew();
            string raw;
            try
            {
                var directoResp = await TranscribirEnDirectoAsync(directo, durAudio);
                enDirecto = directoResp != null;
                raw = directoResp ?? await _whisper.TranscribeAsync(wav, cfg.Whisper, cfg.Humano.Idioma);
                latWhisper = (int)whisperSw.ElapsedMilliseconds;
                textoCrudo = raw;
                DictadoLogger.Log($"[Orchestrator] Transcripción OK ({(directoResp != null ? "en directo" : "audio entero")}) en {whisperSw.ElapsedMilliseconds}ms. {raw.Length} chars: '{Truncate(raw, 80)}'");
            }
            catch (Exception ex)
            {
                DictadoLogger.LogException("[Orchestrator] Whisper error", ex);
                resultado = "error_whisper";
                errorMsg = ex.Message;
                ShowIndicator(i => i.ShowError("Error transcribiendo"));
                await Task.Delay(3000);
                HideIndicator();
                SendTelemetry(cfg, modoSlug, durAudio, 0, 0, null, (int)totalSw.ElapsedMilliseconds, 0, 0, null, null, null, null, false, null, resultado, errorMsg, "", "");
                return;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                resultado = "sin_voz";
                ShowIndicator(i => i.ShowError("No se detectó voz"));
                await Task.Delay(2000);
                HideIndicator();
                SendTelemetry(cfg, modoSlug, durAudio, latWhisper, 0, null, (int)totalSw.ElapsedMilliseconds, 0, 0, null, null, null, null, false, null, resultado, null, "", "");
                return;
            }

            // 3. Detectar destino + contexto de la app activa
            int? latLlmFull = null;
            var destino = _destino.Detectar(_capturedHwnd);
            DictadoLogger.Log($"[Context] App destino: {destino.AppNombre} ({destino.TipoSlug})");

            // 3.b Contexto que se manda al LLM al pulir el dictado
            DictadoContext? dictCtx = null;
            var conContexto = false;
            string? contextoEnviado = null;

            // Dictar sin pulir no lleva contexto: el texto se escribe tal cual.
            var dictarSinPulir = modo == DictadoModo.Dictar && !cfg.Humano.PulirTextoDictado;
            // Context is built only for Dictar with polishing on. Preguntar and unpolished Dictar
            // send no context block, and conContexto stays false.
            if (modo == DictadoModo.Dictar && !dictarSinPulir)
            {
                dictCtx = new DictadoContext
                {
                    AppNombre = destino.AppNombre,
                    AppContextHint = destino.ContextHint,
                    Vocabulario = cfg.Llm.Vocabulario
                };

                // Conversation context is requested only when the target is this app's own type.
                // At most 200 ms is added before polishing.
                if (destino.Tipo == AppTipo.Alsanexo)
                {
                    // Contexto de la conversación bajo demanda, con timeout de 200ms
                    // (compromiso entre frescura y latencia). Si el frontend no
                    // responde, seguimos sin ese bloque — no es bloqueante.
                    var dictCtxMsg = await RequestContextWithTimeoutAsync();
                    if (dictCtxMsg != null)
                    {
                        dictCtx.Conversacion = dictCtxMsg;
                        DictadoLogger.Log($"[Context] Contexto conversación recibido: cliente={dictCtxMsg.CustomerName ?? "?"} canal={dictCtxMsg.ConversationType ?? "?"} mensajes={dictCtxMsg.LastMessages?.Length ?? 0}");
                    }
                    else
                    {
                        DictadoLogger.Log($"[Context] Frontend no respondió en 200ms (probable: agente no en una conversación)");
                    }
                }

                conContexto = dictCtx.HasAnyContext;
                contextoEnviado = conContexto ? LlmCleanupClient.BuildContextBlock(dictCtx) : null;
            }

            // Own-window injection: si el destino es el propio
            // WebView2 (ej. Veltano Chat con el cursor en el input de pregunta),
            // el texto se añade directamente al textarea por JS.
            var isOwnWindow = false;
            // Both stream hooks must be registered before the own window is considered. If Begin
            // throws, external typing is used.
            if (_ownWindowStreamBegin != null && _ownWindowStreamAppend != null)
            {
                try { isOwnWindow = await _ownWindowStreamBegin(_capturedHwnd); }
                catch (Exception ex)
                {
                    DictadoLogger.LogException("[Orchestrator] Own-window stream begin error", ex);
                    isOwnWindow = false;
                }
            }

            var hookWasInstalled = false;

            if (!isOwnWindow)
            {
                // The global hook is removed while typing into an external window. This is
                // presumably so that synthetic keystrokes are not taken as hotkeys. Every later
                // exit path reinstalls it only if it was installed before.
                hookWasInstalled = _hotkeyService.IsInstalled;
                if (hookWasInstalled) _hotkeyService.Uninstall();
                var acquiredFocus = await _injector.BeginStreamAsync(_capturedHwnd);
                if (!acquiredFocus)
                {
                    // The hook is restored before the early return, because the finally block
                    // below that reinstalls it is never reached on this path.
                    if (hookWasInstalled) _hotkeyService.Install();
                    DictadoLogger.Log($"[Stream] No se pudo llevar foco — abortando");
                    resultado = "error_inject";
                    errorMsg = "No se pudo llevar foco al destino";
                    ShowIndicator(i => i.ShowError("No se pudo dar foco a la app"));
                    await Task.Delay(2500);
                    HideIndicator();
                    SendTelemetry(cfg, modoSlug, durAudio, latWhisper, latLlmFirst, latLlmFull, (int)totalSw.ElapsedMilliseconds, raw.Length, 0, tokIn, tokOut, _destino.TituloVentana(_capturedHwnd), destino.TipoSlug, conContexto, contextoEnviado, resultado, errorMsg, raw, "");
                    return;
                }
                DictadoLogger.Log($"[Stream] Destino: typing externo Unicode (hook desinstalado)");
            }
            else
            {
                DictadoLogger.Log($"[Stream] Destino: WebView2 propio (JS append)");
            }

            // Indicador "Pegando" se muestra durante todo el stream y se cierra cuando el typing termina.
            ShowIndicator(i => i.ShowStreaming("Pegando…"));

            // Any previous source is disposed before a new one is created. Esc reads _streamCts to
            // cancel the stream that is currently running.
            _streamCts?.Dispose();
            _streamCts = new CancellationTokenSource();
            var ct = _streamCts.Token;
            var streamSw = Stopwatch.StartNew();
            var bufferTipeado = new StringBuilder();
            var bufferStream = new StringBuilder();
            var typingIniciado = false;
            var flushed = false;
            safetyNetFired = false;
            var cancelado = false;
            string? llamadaError = null;
            // Reglas Pulir/Pegar/Mostrar/SalidaVoz
            //
            // Asistente: cada toggle vive por asistente; sin asistente, defaults (Pegar=true, Mostrar=false, SalidaVoz=false, SinMarkdown=false)
            // Dictado: Pulir, Pegar y Mostrar vienen de la configuración del agente humano
            //
            // stripMd: limpiar Markdown de la respuesta acumulada antes de escribirla o mostrarla (sólo Preguntar).
            var esModoPregunta = modo == DictadoModo.Preguntar;
            var stripMd = esModoPregunta && _asistenteActivo?.SinMarkdown == true;
            // For Preguntar with no active assistant, skipPaste is false, so the reply is pasted
            // by default.
            var skipPaste = esModoPregunta
                ? _asistenteActivo != null && !_asistenteActivo.PegarTexto
                : !cfg.Humano.PegarTextoDictado;
            var salidaVozChunks = esModoPregunta && _asistenteActivo?.SalidaVoz == true;
            var mostrarPopup = esModoPregunta
                ? _asistenteActivo?.MostrarPopup == true
                : cfg.Humano.MostrarPopupDictado;
            DictadoLogger.Log($"[Orchestrator] flags modo={modo} stripMd={stripMd} skipPaste={skipPaste} salidaVoz={salidaVozChunks} mostrarPopup={mostrarPopup}");
            // rutaBufferizada: con stripMd o skipPaste la respuesta se acumula entera y se escribe al final (ruta
            // bufferizada). En la ruta de teclear, el buffer inicial sólo existe para la safety net.
            var rutaBufferizada = stripMd || skipPaste;
            // Plazo del pulido (sólo Dictar con transcripción en directo): si vence antes de que llegue el primer
            // trozo, se escribe la transcripción sin pulir por la ruta de la safety net.
            plazoEstado = PlazoEnCurso;
            plazoVencido = false;
            // The polish deadline applies only to Dictar with a live transcription. The wait for
            // the whole-audio path has no such deadline.
            if (modo == DictadoModo.Dictar && enDirecto)
            {
                // The timer captures this source rather than the _streamCts field, which the
                // finally block nulls and disposes. A late Cancel on the disposed source is
                // caught.
                var ctsDelPlazo = _streamCts;
                _ = Task.Delay(PlazoPulidoMs).ContinueWith(_ =>
                {
                    // El estado avanza atómico: quien gana deja al otro sin efecto.
                    if (Interlocked.CompareExchange(ref plazoEstado, PlazoVencido, PlazoEnCurso) != PlazoEnCurso) return;
                    plazoVencido = true;
                    safetyNetFired = true;
                    try { ctsDelPlazo.Cancel(); } catch { }
                });
            }

            try
            {
                // Preguntar streams the assistant, unpolished Dictar streams the raw text as one
                // chunk, and otherwise the LLM cleanup stream is used.
                var stream = modo == DictadoModo.Preguntar
                    ? AsistenteAsStreamChunks(raw, cfg, ct)
                    : dictarSinPulir
                        ? SinPulirAsStreamChunks(raw)
                        : _llm.CleanupStreamAsync(raw, cfg.Llm, dictCtx, ct);

                await foreach (var sc in stream)
                {
                    // The final chunk carries only token counts and the full latency. It has no
                    // text to type.
                    if (sc.IsFinal)
                    {
                        tokIn = sc.PromptTokens;
                        tokOut = sc.CompletionTokens;
                        latLlmFull = (int)streamSw.ElapsedMilliseconds;
                        continue;
                    }

                    if (string.IsNullOrEmpty(sc.Text)) continue;

                    if (!typingIniciado)
                    {
                        // Al llegar el primer trozo el plazo queda en reposo. Si ya había vencido —la transcripción
                        // se escribe en su lugar— se corta antes de escribir nada.
                        if (Interlocked.CompareExchange(ref plazoEstado, PlazoEnReposo, PlazoEnCurso) == PlazoVencido)
                            throw new OperationCanceledException();
                        latLlmFirst = (int)streamSw.ElapsedMilliseconds;
                        typingIniciado = true;
                        DictadoLogger.Log($"[Stream] First chunk en {latLlmFirst}ms");
                    }

                    // Todo el texto se acumula; en la ruta bufferizada se escribe al cerrar el flujo.
                    bufferTipeado.Append(sc.Text);
                    // On the buffered path (stripMd or skipPaste), chunks are only accumulated
                    // here. They are written after the loop, or never when skipPaste is set.
                    if (rutaBufferizada) continue;

                    // Safety net pre-flush: el primer bloque se retiene hasta que es lo bastante largo o termina
                    // frase, para comprobar que no es un meta-comentario del LLM.
                    if (!flushed)
                    {
                        bufferStream.Append(sc.Text);
                        var preflushText = bufferStream.ToString();
                        // The first block is released once it reaches 80 chars, contains a
                        // newline, or ends in . ? or !. A shorter reply stays in bufferStream
                        // until the final check after the loop.
                        var readyToFlush = preflushText.Length >= 80 || preflushText.Contains('\n')
                                    || preflushText.TrimEnd().EndsWith('.') || preflushText.TrimEnd().EndsWith('?')
                                    || preflushText.TrimEnd().EndsWith('!');
                        if (!readyToFlush) continue;

                        // Sólo en Dictar: si el LLM contesta con un meta-comentario, se aborta y se escribe la transcripción.
                        if (modo == DictadoModo.Dictar && LooksLikeMetaComment(preflushText))
                        {
                            DictadoLogger.Log($"[Stream] Safety net: meta-comentario en buffer inicial '{Truncate(preflushText, 80)}' — abortando stream");
                            safetyNetFired = true;
                            // Cancelling the source after the break ends the upstream request. Any
                            // in-flight plazo timer then finds the state already changed.
                            try { _streamCts?.Cancel(); } catch { }
                            break;
                        }

                        await TypeOrAppendAsync(isOwnWindow, preflushText);
                        flushed = true;
                        bufferStream.Clear();
                    }
                    else
                    {
                        await TypeOrAppendAsync(isOwnWindow, sc.Text);
                    }
                }

                // Ruta bufferizada: la respuesta entera se escribe ahora, salvo que no haya que pegarla.
                if (rutaBufferizada && bufferTipeado.Length > 0)
                {
                    if (!skipPaste)
                    {
                        var textoBuffer = stripMd
                            ? MarkdownStripper.Strip(bufferTipeado.ToString())
                            : bufferTipeado.ToString();
                        if (!string.IsNullOrEmpty(textoBuffer))
                            await TypeOrAppendAsync(isOwnWindow, textoBuffer);
                    }
                    flushed = true;
                }

                // SalidaVoz: leer la respuesta en voz alta. Markdown se limpia antes del TTS — el usuario
                // quiere escuchar prosa, no símbolos. La reproducción corre en background para no bloquear
                // el cierre del flujo.
                if (salidaVozChunks && bufferTipeado.Length > 0)
                {
                    var textoVoz = MarkdownStripper.Strip(bufferTipeado.ToString());
                    if (!string.IsNullOrWhiteSpace(textoVoz)
                        && _tts != null && _playback != null)
                    {
                        var apiBase = _configService.ApiBaseUrl;
                        var cuentaId = _configService.CuentaId;
                        var agenteHumano = _configService.AgenteId;
                        var vozOverride = _asistenteActivo?.Voz;
                        var modeloVozOverride = _asistenteActivo?.ModeloVozId;
                        // Speech is skipped silently when there is no API base URL or no human
                        // agent id.
                        if (!string.IsNullOrEmpty(apiBase) && !string.IsNullOrEmpty(agenteHumano))
                        {
                            // Speech runs in the background with no cancellation token, so Esc and
                            // the end of processing do not stop playback.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var audio = await _tts.GetSpeechAsync(apiBase, textoVoz, cuentaId, agenteHumano, vozOverride, modeloVozOverride, default);
                                    await _playback.PlayAsync(audio.PcmFloat32Bytes, audio.SampleRate, audio.Channels, default);
                                    DictadoLogger.Log($"[Pregunta/Voz] TTS reproducido: {textoVoz.Length} chars · voice={vozOverride ?? "<default>"} · modelo={modeloVozOverride?.ToString() ?? "<default>"} · {audio.DurationSeconds:F1}s");
                                }
                                catch (Exception ex) { DictadoLogger.Log($"[Pregunta/Voz] Error TTS: {ex.Message}"); }
                            });
                        }
                    }
                }

                // MostrarPopup es ortogonal al flujo (Pegar / SalidaVoz): si está activo, el texto final se muestra en
                // el popup. Para Dictar usa cfg.Humano.MostrarPopupDictado; para Preguntar _asistenteActivo.MostrarPopup.
                // La creación y el pintado del popup ocurren en el hilo de la UI. Si la safety net ya saltó, el texto
                // final es la transcripción, que es lo que se escribe.
                if (mostrarPopup && bufferTipeado.Length > 0)
                {
                    var textoPopup = safetyNetFired ? raw : stripMd
                        ? MarkdownStripper.Strip(bufferTipeado.ToString())
                        : bufferTipeado.ToString();
                    var nombreModulo = !esModoPregunta ? "Dictado" : (_asistenteActivo?.Nombre ?? "Asistente");
                    DictadoLogger.Log($"[Popup] Solicitando display ({nombreModulo}, {textoPopup.Length} chars)");
                    if (!string.IsNullOrWhiteSpace(textoPopup))
                    {
                        // The target window is captured now and goes with the text into the popup,
                        // because its paste handler runs later, after _capturedHwnd may be
                        // overwritten by a new dictation.
                        var hwndDestino = _capturedHwnd;
                        _ui.Encolar(() =>
                        {
                            try
                            {
                                if (_textoPopup == null)
                                {
                                    _textoPopup = _ui.CrearPopupTexto();
                                    // Attached once per instance; it pastes into the window of
                                    // the dictation the popup shows when Pegar is clicked.
                                    _textoPopup.PasteRequested += async texto =>
                                    {
                                        var hwnd = _hwndPopup;
                                        // A 100 ms pause before injecting lets the popup's click
                                        // finish before text goes to the target.
                                        try { await Task.Delay(100); } catch { }
                                        try { await _injector.InjectAsync(texto, hwnd); }
                                        catch (Exception ex) { DictadoLogger.Log($"[Popup] Error pegando: {ex.Message}"); }
                                    };
                                    // Clearing the field on close means the next display creates a
                                    // fresh popup with a new paste handler.
                                    _textoPopup.Closed += (_, _) => _textoPopup = null;
                                    DictadoLogger.Log($"[Popup] Nueva instancia creada");
                                }
                                _hwndPopup = hwndDestino;
                                _textoPopup.ShowTexto(textoPopup, nombreModulo);
                                DictadoLogger.Log($"[Popup] ShowTexto invocado · IsVisible={_textoPopup.IsVisible}");
                            }
                            catch (Exception ex)
                            {
                                DictadoLogger.LogException("[Popup] Error mostrando popup", ex);
                                _textoPopup = null;
                            }
                        });
                    }
                    else
                    {
                        DictadoLogger.Log($"[Popup] Texto vacío tras procesar — popup no se muestra");
                    }
                }

                // Safety net final: si quedó buffer sin flushar (respuesta corta, sin newline ni puntuación),
                // aplicar el mismo check antes de flushar. Si es un meta-comentario, se escribe la transcripción más abajo.
                if (!flushed && !safetyNetFired && bufferStream.Length > 0)
                {
                    var finalBuffered = bufferStream.ToString();
                    if (modo == DictadoModo.Dictar && LooksLikeMetaComment(finalBuffered))
                    {
                        DictadoLogger.Log($"[Stream] Safety net (final): meta-comentario en respuesta corta '{Truncate(finalBuffered, 80)}'");
                        safetyNetFired = true;
                    }
                    else
                    {
                        await TypeOrAppendAsync(isOwnWindow, finalBuffered);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelación por safety net o plazo: no cuenta como cancelada, para que se escriba la transcripción.
                cancelado = !safetyNetFired;
                if (cancelado) DictadoLogger.Log($"[Stream] Cancelado por Esc tras {bufferTipeado.Length} chars");
            }
            catch (Exception ex)
            {
                DictadoLogger.LogException($"[Orchestrator] {modo} stream error", ex);
                llamadaError = ex.Message;

                // Fallback Dictar: si el LLM falló sin escribir nada, se teclea el texto crudo de Whisper (salvo sin Pegar).
                if (modo == DictadoModo.Dictar && bufferTipeado.Length == 0 && !safetyNetFired && !skipPaste)
                {
                    DictadoLogger.Log($"[Stream] Fallback: tipeando texto crudo de Whisper");
                    try { await TypeOrAppendAsync(isOwnWindow, raw); } catch { }
                }
            }
            finally
            {
                // Pase lo que pase: el plazo queda en reposo y se libera el cts que ya no usa nadie.
                Interlocked.CompareExchange(ref plazoEstado, PlazoEnReposo, PlazoEnCurso);
                // The hook is reinstalled only if it was installed before the stream, and only
                // when it is not already installed. This avoids a double Install.
                if (hookWasInstalled && !_hotkeyService.IsInstalled) _hotkeyService.Install();
                _streamCts?.Dispose();
                _streamCts = null;
            }

            // Safety net activado: se escribe el texto crudo de Whisper completo, salvo que no haya que pegarlo.
            if (safetyNetFired)
            {
                // The plazo and a meta-comment both lead here. Only the plazo records an error
                // message, while the result stays "ok".
                if (plazoVencido)
                {
                    DictadoLogger.Log($"[Stream] El pulido no contestó en {PlazoPulidoMs}ms — se escribe la transcripción tal cual");
                    errorMsg = $"El pulido no contestó en {PlazoPulidoMs/1000.0:0.#} s: se escribió la transcripción sin pulir";
                }
                DictadoLogger.Log($"[Stream] Safety net activado — escribiendo texto crudo de Whisper");
                // Con destino externo el hook se desinstala mientras se teclea la transcripción.
                if (!isOwnWindow && _hotkeyService.IsInstalled) _hotkeyService.Uninstall();
                try { if (!skipPaste) await TypeOrAppendAsync(isOwnWindow, raw); }
                catch (Exception ex) { DictadoLogger.LogException("[Stream] Error tipeando rawText tras safety net", ex); }
                finally
                {
                    if (!isOwnWindow && hookWasInstalled && !_hotkeyService.IsInstalled) _hotkeyService.Install();
                }
                textoLimpio = raw;
                resultado = "ok";
            }
            else if (cancelado)
            {
                textoLimpio = bufferTipeado.ToString();
                resultado = "cancelado";
            }
            else if (llamadaError != null)
            {
                if (modo == DictadoModo.Dictar)
                {
                    // If Dictar failed partway, the typed text is kept as the result. If it failed
                    // before typing anything, the raw text typed by the fallback is recorded as
                    // error_llm.
                    textoLimpio = bufferTipeado.Length > 0 ? bufferTipeado.ToString() : raw;
                    resultado = bufferTipeado.Length > 0 ? "ok" : "error_llm";
                }
                else
                {
                    textoLimpio = bufferTipeado.ToString();
                    resultado = bufferTipeado.Length > 0 ? "ok" : "error_llm";
                }
                errorMsg = llamadaError;
            }
            else
            {
                textoLimpio = bufferTipeado.ToString();
                // Dictar with an empty LLM reply records the raw text as the cleaned text.
                if (string.IsNullOrEmpty(textoLimpio) && modo == DictadoModo.Dictar) textoLimpio = raw;
            }

            HideIndicator();
            DictadoLogger.Log($"[Stream] Fin. resultado={resultado} chars={textoLimpio.Length} latLlmFirst={latLlmFirst}ms latLlmFull={latLlmFull}ms tokens={tokIn}/{tokOut}");
            SendTelemetry(cfg, modoSlug, durAudio, latWhisper, latLlmFirst, latLlmFull, (int)totalSw.ElapsedMilliseconds, raw.Length, textoLimpio.Length, tokIn, tokOut, _destino.TituloVentana(_capturedHwnd), destino.TipoSlug, conContexto, contextoEnviado, resultado, errorMsg, textoCrudo, textoLimpio);
        }
        finally
        {
            // The processing flag is always cleared so hotkeys work again, even after an
            // exception. The config reload is queued on the UI thread and happens only if the
            // config is older than 5 minutes.
            lock (_stateLock) { _isProcessing = false; }
            _ui.Encolar(() => _configService.RecargarSiViejaAsync(TimeSpan.FromMinutes(5)));
        }
    }

    /// <summary>
    /// Iterador para Dictar sin pulir: entrega la transcripción en un solo chunk y cierra con un final.
    /// </summary>
    private static async IAsyncEnumerable<LlmCleanupClient.StreamChunk> SinPulirAsStreamChunks(string texto)
    {
        // The method never really waits. This line only lets it be an async iterator with the same
        // chunk shape as the LLM stream.
        await Task.CompletedTask;
        yield return new LlmCleanupClient.StreamChunk { Text = texto };
        yield return new LlmCleanupClient.StreamChunk { IsFinal = true };
    }

    /// <summary>
    /// Iterador para Preguntar: adapta el streaming de AsistentePreguntarClient al formato de chunks
    /// del flujo de tipeo.
    /// </summary>
    private async IAsyncEnumerable<LlmCleanupClient.StreamChunk> AsistenteAsStreamChunks(
        string pregunta,
        DictadoConfig cfg,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var asistente = _asistenteActivo;
        // The active assistant is checked again here, because the field may have changed since the
        // hotkey was validated.
        if (asistente is null || !asistente.ModeloIAId.HasValue || string.IsNullOrEmpty(asistente.AgenteId))
            throw new InvalidOperationException("Modo Pregunta: no hay asistente IA activo");

        await foreach (var chunk in _asistente.PreguntarStreamAsync(
            pregunta,
            _configService.ApiBaseUrl,
            _configService.CuentaId,
            _configService.AgenteId,
            asistente.ModeloIAId.Value,
            asistente.AgenteId,
            ct
        ))
        {
            if (chunk.IsFinal)
            {
                yield return new LlmCleanupClient.StreamChunk { IsFinal = true };
                continue;
            }
            if (string.IsNullOrEmpty(chunk.Text)) continue;
            yield return new LlmCleanupClient.StreamChunk { Text = chunk.Text, IsFinal = false };
        }
    }

    /// <summary>
    /// Escribe el bloque en el destino que corresponda. Si la ventana de destino es la propia
    /// (<paramref name="isOwnWindow"/>), usa el handler de Veltano Chat (textarea JS); si no, teclea el texto con
    /// <see cref="IInyectorTexto.TypeChunk"/>. Sin este helper, repetir el if en varios sitios del flujo era fácil de desincronizar.
    /// </summary>
    private async Task TypeOrAppendAsync(bool isOwnWindow, string text)
    {
        // Empty text is skipped, so callers need not check for it.
        if (string.IsNullOrEmpty(text)) return;
        // If the append hook is missing, text is typed through the injector even when isOwnWindow
        // is true.
        if (isOwnWindow && _ownWindowStreamAppend != null)
        {
            await _ownWindowStreamAppend(text);
        }
        else
        {
            _injector.TypeChunk(text);
        }
    }

    /// <summary>
    /// Detector heurístico de meta-comentarios del LLM en modo Dictar (responde antecediendo el texto con "El texto
    /// ya está limpio", "Aquí tienes:", "Resultado:", etc).
    /// </summary>
    private static bool LooksLikeMetaComment(string text)
    {
        // Only the start of the text, after leading whitespace, is matched and case is ignored.
        // The same phrases later in a sentence do not trigger the check.
        return Regex.IsMatch(text.TrimStart(),
            @"^(el texto (ya )?(est[áa]|es) (limpio|correcto)|aqu[íi] (tienes|est[áa])|claro,? aqu[íi]|resultado\s*:|texto limpio\s*:)",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Envía telemetría del registro (fire-and-forget).
    /// </summary>
    private async Task SendTelemetry(
        DictadoConfig cfg, string modo, int durAudioMs, int latWhisperMs,
        int latLlmMs, int? latLlmCompletoMs, int latTotalMs,
        int charsWhisper, int charsLlm, int? promptTokens, int? completionTokens,
        string? appDestino, string? appTipo, bool conContexto, string? contextoEnviado,
        string resultado, string? errorMensaje, string? textoCrudo, string? textoLimpio)
    {
        // Nothing is sent before BootstrapAsync. When GuardarTextoLog is false, the raw text,
        // cleaned text and context are all sent as null.
        if (!_configService.IsBootstrapped) return;
        var guardarTexto = cfg.AgenteIaDictado.GuardarTextoLog;
        var registro = new RegistroDictadoDto
        {
            Modo = modo,
            DuracionAudioMs = durAudioMs,
            LatenciaWhisperMs = latWhisperMs,
            LatenciaLlmMs = latLlmMs,
            LatenciaLlmCompletoMs = latLlmCompletoMs,
            LatenciaTotalMs = latTotalMs,
            CharsWhisper = charsWhisper,
            CharsLlm = charsLlm,
            TokensInLlm = promptTokens,
            TokensOutLlm = completionTokens,
            AppDestino = appDestino,
            AppTipo = appTipo,
            ConContexto = conContexto,
            ContextoEnviado = guardarTexto ? contextoEnviado : null,
            Resultado = resultado,
            ErrorMensaje = errorMensaje,
            TextoCrudo = guardarTexto ? textoCrudo : null,
            TextoLimpio = guardarTexto ? textoLimpio : null,
            AgenteIaDictadoId = cfg.AgenteIaDictado.Id,
            ModeloAudioId = cfg.AgenteIaDictado.ModeloAudioId,
            ModeloLlmId = cfg.AgenteIaDictado.ModeloIAId
        };

        await _telemetry.SendAsync(_configService.ApiBaseUrl, _configService.CuentaId, _configService.AgenteId, registro);
    }

    private static string Truncate(string s, int maxLen)
        => s.Length <= maxLen ? s : s[..maxLen] + "…";

    private void OnEscapePressed()
    {
        // Esc tiene dos usos contextuales: mientras se graba, cancela la grabación (descarta el audio); mientras
        // el modelo está generando, detiene el stream y se queda con lo ya escrito.
        if (_audio.IsRecording)
        {
            _audio.Cancel();
            _directo?.Cancelar();
            _directo = null;
            HideIndicator();
            DictadoLogger.Log("[Dictado] Grabación cancelada con Esc");
            return;
        }
        var cts = _streamCts;
        if (cts != null && !cts.IsCancellationRequested)
        {
            try { cts.Cancel(); } catch { }
            DictadoLogger.Log("[Dictado] Stream LLM cancelado con Esc");
        }
    }

    private void ShowIndicator(Action<IIndicadorVeltano> apply)
    {
        _ui.Invocar(() =>
        {
            // The indicator is created lazily on the UI thread and reused. Its function defaults
            // to Dictado until apply sets another one.
            if (_indicator == null)
            {
                _indicator = _ui.CrearIndicador();
                _indicator.SetFunction(VeltanoFunction.Dictado); // default
            }
            apply.Invoke(_indicator);
        });
    }

    private void HideIndicator()
    {
        _ui.Invocar(() => _indicator?.HideIndicator());
    }

    public void Dispose()
    {
        Teardown();
        _ui.Invocar(() => _indicator?.Close());
    }
}

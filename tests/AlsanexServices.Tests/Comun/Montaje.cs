using System.Text.Json;
using Alsanex.Services.Dictado;
using Alsanex.Services.Lector;
using Alsanex.Services.MenuVeltano;
using Alsanex.Services.Traductor;

namespace AlsanexServices.Tests.Orquestacion;

/// <summary>
/// The four orchestrators joined as <c>MainWindow.InitializeDictado</c> joins them (one config service,
/// hotkey hook, capture, injector, detector, UI and player shared), with the real HTTP clients pointed at
/// a <see cref="ServidorLocal"/> that serves the panel's config, the AI endpoints and the telemetry.
/// </summary>
public sealed class Montaje : IDisposable
{
    public const int CuentaId = 7;
    public const string AgenteId = "ag-1";

    public ServidorLocal Servidor { get; } = new();
    public HotkeysFalsos Hotkeys { get; } = new();
    public GrabadorFalso Grabador { get; } = new();
    public InyectorFalso Inyector { get; } = new();
    public DetectorFalso Detector { get; } = new();
    public CapturaFalsa Captura { get; } = new();
    public ReproductorFalso Reproductor { get; } = new();
    public UiFalsa Ui { get; } = new();
    public DictadoConfigService Config { get; } = new();
    public DictadoOrchestrator Dictado { get; }
    public LectorOrchestrator Lector { get; }
    public TraductorOrchestrator Traductor { get; }
    public MenuVeltanoOrchestrator Menu { get; }

    /// <summary>What the page answers to DICTADO_REQUEST_CONTEXT (null: it does not answer).</summary>
    public DictadoContextMessage? ContextoPagina { get; set; }
    /// <summary>What Whisper transcribes.</summary>
    public string Transcripcion { get; set; } = "eh pues el presupuesto está listo para enviar";
    /// <summary>The DictadoConfig that GET /api/dictado/config answers; tests may change it before <see cref="ArrancarAsync"/>.</summary>
    public DictadoConfig Configuracion { get; }

    public Montaje()
    {
        var tts = new LectorTtsClient();
        Dictado = new DictadoOrchestrator(Config, Hotkeys, Grabador, new WhisperClient(), new LlmCleanupClient(),
            new AsistentePreguntarClient(), Inyector, new DictadoTelemetryClient(), Detector, Ui, tts, Reproductor);
        // The page's own hooks answer "not this window" unless the target is the main WebView2.
        Dictado.SetOwnWindowPasteHandler((_, _) => Task.FromResult(false));
        Dictado.SetOwnWindowStreamHandlers(_ => Task.FromResult(false), _ => Task.CompletedTask);
        Dictado.SetRequestContextFromFrontend(id =>
        {
            var ctx = ContextoPagina;
            if (ctx == null) return;
            ctx.RequestId = id;
            _ = Task.Run(() => Dictado.OnContextReceived(ctx));
        });
        Lector = new LectorOrchestrator(Config, Hotkeys, Captura, tts, Reproductor, Ui);
        Traductor = new TraductorOrchestrator(Config, Hotkeys, Captura, new TraductorClient(), Inyector, Detector, Ui);
        Menu = new MenuVeltanoOrchestrator(Hotkeys, Config, Dictado, Lector, Traductor, Ui);

        var url = Servidor.Url;
        Configuracion = new DictadoConfig
        {
            Whisper = new() { BaseUrl = url, Model = "whisper-1" },
            Llm = new() { BaseUrl = url + "/v1", Model = "pulidor", Instructions = "Limpia el dictado.", Vocabulario = "Alsanex, Veltano" },
            AgenteIaDictado = new() { Id = "ia-1", ModeloIAId = 3, ModeloAudioId = 2 },
            Lector = new() { Voz = "alba", ModeloVozId = 4 },
            AsistentesIA = { new() { AgenteId = "as-1", Nombre = "Sabio", ModeloIAId = 5, EsPredeterminado = true, Hotkey = Tecla("KeyP") } },
            Humano = new()
            {
                Hotkey = Tecla("KeyD"), HotkeyLector = Tecla("KeyL"), HotkeyTraducir = Tecla("KeyT"),
                HotkeyMenuVeltano = Tecla("Space"), Idioma = "es",
            },
        };
        Servidor.Ruta("/api/dictado/config", (ctx, _) => ServidorLocal.Responder(ctx, 200, JsonSerializer.Serialize(Configuracion)));
        Servidor.Ruta("/v1/audio/transcriptions", (ctx, _) => ServidorLocal.Responder(ctx, 200, JsonSerializer.Serialize(new { text = Transcripcion })));
        Servidor.Ruta("/api/dictado/registro", (ctx, _) => ServidorLocal.Responder(ctx, 200, "{}"));
    }

    private static string Tecla(string code) => JsonSerializer.Serialize(new HotkeyConfig { Ctrl = true, Alt = true, Code = code });

    /// <summary>DICTADO_BOOTSTRAP from the page: the orchestrator loads the config and installs the hotkeys.</summary>
    public Task ArrancarAsync() => Dictado.BootstrapAsync(Servidor.Url, CuentaId, AgenteId);

    /// <summary>The telemetry record that ends each dictation cycle.</summary>
    public async Task<JsonElement> RegistroAsync() =>
        JsonDocument.Parse((await Servidor.Esperar("/api/dictado/registro")).Cuerpo).RootElement;

    public void Dispose()
    {
        Menu.Dispose();
        Traductor.Dispose();
        Lector.Dispose();
        Dictado.Dispose();
        Servidor.Dispose();
    }
}

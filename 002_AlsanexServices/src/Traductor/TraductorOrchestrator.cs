using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Alsanex.Costuras;
using Alsanex.Services.Dictado;

namespace Alsanex.Services.Traductor;

/// <summary>
/// Orquesta el ciclo completo de Traductor estilo Argos/Google:
///
///   1. Hotkey pressed con DictadoModo.Traducir
///   2. Captura de la selección en la ventana activa
///   3. Indicador puro con texto "Traduciendo…"
///   4. POST /api/v1/voice/translate
///   5. Indicador: ocultar
///   6. Popup Argos siempre visible al lado del indicador, con el texto traducido
///   7. Botón "Pegar en destino" con paste sintético ⌘V hacia el target original
///
/// La traducción solo se pega cuando el usuario presiona el botón
/// "Pegar en destino" del popup.
/// </summary>
public class TraductorOrchestrator : IDisposable
{
    private readonly DictadoConfigService _configService;
    private readonly IHotkeysGlobales _hotkeyService;
    private readonly ICapturaSeleccion _capture;
    private readonly TraductorClient _client;
    private readonly IInyectorTexto _injector;
    private readonly IDetectorDestino _destino;
    private readonly IUiVeltano _ui;

    /// <summary>
    /// Created on first use inside _ui.Invocar and reused across hotkeys; only touched from that UI
    /// callback, never from the hotkey thread directly.
    /// </summary>
    private IIndicadorVeltano? _indicator;
    private IPopupTraduccion? _popup;
    private bool _isProcessing;

    /// <summary>
    /// Read under the same lock that OnHotkeyPressed uses to claim and release the flag, so callers
    /// see a consistent busy state.
    /// </summary>
    public bool IsBusy { get { lock (_stateLock) return _isProcessing; } }
    private readonly object _stateLock = new();

    // HWND del target capturado al inicio (para el botón Pegar)
    private IntPtr _capturedHwnd = IntPtr.Zero;

    public TraductorOrchestrator(
        DictadoConfigService configService,
        IHotkeysGlobales hotkeyService,
        ICapturaSeleccion capture,
        TraductorClient client,
        IInyectorTexto injector,
        IDetectorDestino destino,
        IUiVeltano ui)
    {
        _configService = configService;
        _hotkeyService = hotkeyService;
        _capture = capture;
        _client = client;
        _injector = injector;
        _destino = destino;
        _ui = ui;

        // Unsubscribed in Dispose; without that the hotkey service would keep this instance alive
        // and still route presses to it.
        _hotkeyService.HotkeyPressed += OnHotkeyPressed;
    }

    // ───────────────── Hotkey ─────────────────

    private async void OnHotkeyPressed(DictadoModo modo, string asistenteId)
    {
        if (modo != DictadoModo.Traducir) return;

        // Check and set happen in one lock so two quick presses cannot both start a translation;
        // the second is dropped, not queued.
        lock (_stateLock)
        {
            if (_isProcessing)
            {
                DictadoLogger.Log("[Traductor] Hotkey ignorada: generación en curso");
                return;
            }
            _isProcessing = true;
        }

        try
        {
            await TranslateSelectionAsync();
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[Traductor] Error inesperado en TranslateSelectionAsync", ex);
            ShowIndicator(s => s.ShowError("Error al traducir"));
            await Task.Delay(2000);
            HideIndicator();
        }
        finally
        {
            // Released in finally so a failed or empty capture never leaves the hotkey permanently
            // ignored.
            lock (_stateLock) _isProcessing = false;
        }
    }

    private async Task TranslateSelectionAsync()
    {
        // Returns without showing any indicator, so a press before bootstrap is silent to the
        // user.
        if (!_configService.IsBootstrapped)
        {
            DictadoLogger.Log("[Traductor] No bootstrapped — ignorado");
            return;
        }

        // Snapshot del target original para el paste posterior
        _capturedHwnd = _destino.VentanaActiva();

        // ── 1. Capturar selección ──
        string? text = await _capture.CaptureAsync(settleMs: 250);

        if (string.IsNullOrWhiteSpace(text))
        {
            DictadoLogger.Log("[Traductor] Sin texto seleccionado");
            ShowIndicator(s => s.ShowError("Sin texto seleccionado"));
            await Task.Delay(2000);
            HideIndicator();
            return;
        }

        // Keeps the log line short: a 200-char selection logs its first 80 chars plus "…".
        var preview = text.Length <= 80 ? text : text.Substring(0, 80) + "…";
        DictadoLogger.Log($"[Traductor] Texto capturado ({text.Length} chars): '{preview}'");

        // ── 2. Indicador pasa a "Traduciendo…" ──
        ShowIndicator(s => s.ShowProcessing("Traduciendo…"));

        var sw = Stopwatch.StartNew();

        // ── 3. Llamar al backend ──
        TraduccionResult result;
        try
        {
            result = await _client.TranslateAsync(
                _configService.ApiBaseUrl,
                text,
                _configService.CuentaId,
                _configService.AgenteId);

            DictadoLogger.Log($"[Traductor] OK en {sw.ElapsedMilliseconds}ms: {result.TranslatedText.Length} chars (target={result.TargetLang})");
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[Traductor] Error llamando al backend", ex);
            ShowIndicator(s => s.ShowError("Error al traducir"));
            await Task.Delay(2500);
            HideIndicator();
            return;
        }

        // ── 4. Ocultar indicador y mostrar popup Argos con la traducción ──
        HideIndicator();
        ShowPopup(result.TranslatedText, result.TargetLang);
    }

    // ───────────────── UI helpers ─────────────────

    private void ShowIndicator(Action<IIndicadorVeltano> apply)
    {
        _ui.Invocar(() =>
        {
            if (_indicator == null)
            {
                _indicator = _ui.CrearIndicador();
                _indicator.SetFunction(VeltanoFunction.Traductor);
            }
            apply(_indicator);
        });
    }

    private void HideIndicator()
    {
        _ui.Invocar(() => _indicator?.HideIndicator());
    }

    private void ShowPopup(string traduccion, string targetLang)
    {
        _ui.Invocar(() =>
        {
            if (_popup == null)
            {
                _popup = _ui.CrearPopupTraduccion();
                // Clearing the field lets the next translation build a fresh popup instead of
                // reusing a closed one.
                _popup.Closed += (_, _) => _popup = null;
                // Handlers are attached once, when the popup is created, so each button press
                // triggers only one paste.
                _popup.PasteRequested += text => PegarEnDestinoAsync(text);
            }
            _popup.ShowTraduccion(traduccion, targetLang);
        });
    }

    /// <summary>
    /// Pega el texto en el target capturado al inicio del hotkey.
    /// Solo se ejecuta cuando el user presiona el botón del popup.
    /// </summary>
    private async Task PegarEnDestinoAsync(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Zero means no target window was captured (or no hotkey ran yet); pasting is skipped
        // rather than sent to whatever has focus.
        if (_capturedHwnd == IntPtr.Zero) return;

        try
        {
            // Uses the window captured at the last hotkey press, so a popup shown again by a later
            // press pastes into that later target.
            await _injector.PasteViaClipboardAsync(text, _capturedHwnd);
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[Traductor] PasteIntoTarget error", ex);
        }
    }

    public void Dispose()
    {
        // Dispose must not throw, so a failing unsubscribe is swallowed and the windows still get
        // closed.
        try { _hotkeyService.HotkeyPressed -= OnHotkeyPressed; } catch { }
        _ui.Invocar(() =>
        {
            _indicator?.Close();
            _popup?.Close();
        });
    }
}

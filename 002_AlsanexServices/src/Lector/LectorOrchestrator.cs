/*
 * Reads the current text selection aloud when the Lector hotkey fires. The press is ignored unless
 * the config is bootstrapped. It captures the selection, fetches speech from LectorTtsClient and
 * plays it, showing processing, streaming or error states on an indicator. A second press or
 * Escape during playback cancels and stops it. A lock-guarded _isProcessing flag stops overlapping
 * runs, and IsBusy combines that flag with the player's state.
 */
using Alsanex.Costuras;
using Alsanex.Services.Dictado;

namespace Alsanex.Services.Lector;

/// <summary>
/// Registra el hotkey de lectura. Al dispararse: captura la selección, pide el TTS al core, y muestra el indicador con los controles de reproductor.
/// </summary>
public class LectorOrchestrator : IDisposable
{
    private readonly DictadoConfigService _configService;
    private readonly IHotkeysGlobales _hotkeyService;
    private readonly ICapturaSeleccion _capture;
    private readonly LectorTtsClient _tts;
    private readonly IReproductorAudio _playback;
    private readonly IUiVeltano _ui;
    private IIndicadorVeltano? _indicator;
    private CancellationTokenSource? _playbackCts;
    private readonly object _stateLock = new();
    private bool _isProcessing;

    public bool IsBusy
    {
        get
        {
            // True from the moment a press is accepted until ReadSelectionAsync returns, and also
            // whenever the player reports it is playing.
            lock (_stateLock) return _isProcessing || _playback.IsPlaying;
        }
    }

    public LectorOrchestrator(
        DictadoConfigService configService,
        IHotkeysGlobales hotkeyService,
        ICapturaSeleccion capture,
        LectorTtsClient tts,
        IReproductorAudio playback,
        IUiVeltano ui)
    {
        _configService = configService;
        _hotkeyService = hotkeyService;
        _capture = capture;
        _tts = tts;
        _playback = playback;
        _ui = ui;
        _hotkeyService.HotkeyPressed += OnHotkeyPressed;
        _hotkeyService.EscapePressed += OnEscapePressed;
    }

    private void OnEscapePressed()
    {
        // Escape acts only during playback; it cannot cancel capture or TTS generation, because no
        // token is passed to those calls.
        if (!_playback.IsPlaying) return;
        try { _playbackCts?.Cancel(); } catch { /* ignore */ }
        _playback.Stop();
        HideIndicator();
        DictadoLogger.Log("[Lector] Reproducción cancelada con Esc");
    }

    /// <summary>
    /// This is async void because it is an event handler, so every failure must be caught here;
    /// nothing above can observe it.
    /// </summary>
    private async void OnHotkeyPressed(DictadoModo modo, string? asistenteId)
    {
        if (modo != DictadoModo.Lector) return;

        // Si ya está reproduciendo, una segunda pulsación detiene la reproducción
        if (_playback.IsPlaying)
        {
            try { _playbackCts?.Cancel(); } catch { /* ignore */ }
            _playback.Stop();
            HideIndicator();
            DictadoLogger.Log("[Lector] Reproducción detenida por hotkey");
            return;
        }

        // _isProcessing also stays true during playback, because ReadSelectionAsync awaits
        // PlayAsync. That is why the IsPlaying check above must come first; otherwise a second
        // press would be swallowed here instead of stopping audio.
        lock (_stateLock)
        {
            if (_isProcessing)
            {
                DictadoLogger.Log("[Lector] Hotkey ignorada: generación en curso");
                return;
            }
            // The flag is set inside the same lock as the check, so two near-simultaneous presses
            // cannot both start a run.
            _isProcessing = true;
        }
        try
        {
            await ReadSelectionAsync();
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[Lector] Error inesperado en ReadSelectionAsync", ex);
            ShowIndicator(s => s.ShowError("Error al leer texto"));
            await Task.Delay(2000);
            HideIndicator();
        }
        finally
        {
            // The flag is reset on every exit path, including errors, so the next hotkey press is
            // accepted.
            lock (_stateLock) _isProcessing = false;
        }
    }

    private async Task ReadSelectionAsync()
    {
        if (!_configService.IsBootstrapped)
        {
            DictadoLogger.Log("[Lector] No bootstrapped — ignorado");
            return;
        }

        var text = await _capture.CaptureAsync(250);
        if (string.IsNullOrWhiteSpace(text))
        {
            DictadoLogger.Log("[Lector] Sin texto seleccionado");
            ShowIndicator(s => s.ShowError("Sin texto seleccionado"));
            await Task.Delay(2000);
            HideIndicator();
            return;
        }

        // Log del texto capturado (recortado para no andar pegoteando logs muy largos)
        var preview = text.Length <= 80 ? text : text[..80] + "…";
        DictadoLogger.Log($"[Lector] Texto capturado ({text.Length} chars): '{preview}'");

        // The processing state is shown before the request because TTS can take up to the client's
        // 60-second timeout.
        ShowIndicator(s => s.ShowProcessing("Generando audio…"));

        TtsAudio audio;
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var cfg = _configService.Current;
            var lectorCfg = cfg?.Lector;
            // The Lector section takes precedence for both voice and model. Only when it is absent
            // do both fall back to the Humano reader fields, so the two values are never mixed
            // from different sections. With no config at all, both are null and the client omits
            // them.
            var voice = lectorCfg != null ? lectorCfg.Voz : cfg?.Humano?.VozLector;
            audio = await _tts.GetSpeechAsync(
                _configService.ApiBaseUrl,
                text,
                _configService.CuentaId,
                _configService.AgenteId,
                voice: voice,
                modeloVozId: lectorCfg != null ? lectorCfg.ModeloVozId : cfg?.Humano?.ModeloVozLectorId
            );
            // The duration is derived from the byte count: 96000 bytes at 24000 Hz mono is
            // 96000/4/1/24000 = 1.0 s.
            DictadoLogger.Log($"[Lector] TTS OK en {sw.ElapsedMilliseconds}ms: {audio.PcmFloat32Bytes.Length} bytes ({audio.DurationSeconds:F1}s @ {audio.SampleRate}Hz x{audio.Channels})");
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[Lector] Error generando TTS", ex);
            ShowIndicator(s => s.ShowError("Error generando audio"));
            // Returning here skips playback; OnHotkeyPressed's finally still clears _isProcessing.
            await Task.Delay(2500);
            HideIndicator();
            return;
        }

        ShowIndicator(s => s.ShowStreaming("Reproduciendo…"));

        // The previous run's source is disposed before it is replaced. Escape and the second-press
        // path cancel whichever source is current.
        _playbackCts?.Dispose();
        _playbackCts = new CancellationTokenSource();
        var ct = _playbackCts.Token;
        try
        {
            await _playback.PlayAsync(audio.PcmFloat32Bytes, audio.SampleRate, audio.Channels, ct);
            DictadoLogger.Log("[Lector] Reproducción finalizada");
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[Lector] Error reproduciendo audio", ex);
            ShowIndicator(s => s.ShowError("Error reproduciendo"));
            await Task.Delay(2500);
        }
        finally
        {
            // Hides the indicator after normal completion, after the error delay, or after a
            // cancel.
            HideIndicator();
        }
    }

    private void ShowIndicator(Action<IIndicadorVeltano> apply)
    {
        // Invocar runs on the UI thread. The indicator is created once, tagged as Lector, and
        // reused by every later call, since it is never reset to null.
        _ui.Invocar(() =>
        {
            if (_indicator == null)
            {
                _indicator = _ui.CrearIndicador();
                _indicator.SetFunction(VeltanoFunction.Lector, null);
            }
            apply(_indicator);
        });
    }

    private void HideIndicator()
    {
        // Does nothing if no indicator has been created yet.
        _ui.Invocar(() => _indicator?.HideIndicator());
    }

    public void Dispose()
    {
        // Handlers are detached first so no new press starts work, then playback is cancelled, the
        // player disposed and the indicator closed on the UI thread.
        try { _hotkeyService.HotkeyPressed -= OnHotkeyPressed; } catch { /* ignore */ }
        try { _hotkeyService.EscapePressed -= OnEscapePressed; } catch { /* ignore */ }
        try { _playbackCts?.Cancel(); } catch { /* ignore */ }
        _playback.Dispose();
        _ui.Invocar(() => _indicator?.Close());
    }
}

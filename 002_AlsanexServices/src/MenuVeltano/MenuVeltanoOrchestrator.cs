using Alsanex.Costuras;
using Alsanex.Services.Dictado;

namespace Alsanex.Services.MenuVeltano;

/// <summary>
/// Orquesta el menú radial MenuVeltano:
/// - Escucha <see cref="DictadoModo.MenuVeltano"/> del hotkey global.
/// - Al activar, construye un overlay circular con slots para Lector, Traductor, Dictado y los AsistenteIA configurados.
/// - En selección, reenvía el hotkey del modo seleccionado al canal de hotkeys globales
///   (equivalente a "press/release" de la tecla correspondiente).
/// - Cierra el overlay si se vuelve a pulsar la tecla con el menú abierto.
/// </summary>
public class MenuVeltanoOrchestrator : IDisposable
{
    private readonly IHotkeysGlobales _hotkeyService;
    private readonly DictadoConfigService _configService;
    private readonly DictadoOrchestrator _dictadoOrchestrator;
    private readonly Alsanex.Services.Lector.LectorOrchestrator _lectorOrchestrator;
    private readonly Alsanex.Services.Traductor.TraductorOrchestrator _traductorOrchestrator;
    private readonly IUiVeltano _ui;
    private IMenuVeltano? _window;
    private readonly object _stateLock = new();

    public MenuVeltanoOrchestrator(
        IHotkeysGlobales hotkeyService,
        DictadoConfigService configService,
        DictadoOrchestrator dictadoOrchestrator,
        Alsanex.Services.Lector.LectorOrchestrator lectorOrchestrator,
        Alsanex.Services.Traductor.TraductorOrchestrator traductorOrchestrator,
        IUiVeltano ui)
    {
        _hotkeyService = hotkeyService;
        _configService = configService;
        _dictadoOrchestrator = dictadoOrchestrator;
        _lectorOrchestrator = lectorOrchestrator;
        _traductorOrchestrator = traductorOrchestrator;
        _ui = ui;
        _hotkeyService.HotkeyPressed += OnHotkeyPressed;
    }

    private void OnHotkeyPressed(DictadoModo modo, string? asistenteId)
    {
        // Sólo interesa si el hotkey es el del menú radial
        if (modo != DictadoModo.MenuVeltano) return;

        // Si alguna función está en curso → reenviar la tecla de ESA función a su canal original.
        // Sus orquestadores ya implementan toggle (cancelar/detener), así que no dejamos al usuario trabado.

        var dictadoAct = _dictadoOrchestrator.CurrentActivity;
        // The checks run in a fixed order (dictation, then reader, then translator) and only the
        // first busy function gets the key; the menu opens only when none is busy.
        if (dictadoAct != null)
        {
            DictadoLogger.Log($"[MenuVeltano] Tecla pulsada con {dictadoAct.Value.Modo}{(dictadoAct.Value.AsistenteId != null ? "/" + dictadoAct.Value.AsistenteId : "")} en curso → reenvío para cerrar");
            // Re-fires the running mode's own hotkey, including its assistant id, so that mode's
            // toggle stops it instead of a second menu opening over it.
            _hotkeyService.TriggerHotkey(dictadoAct.Value.Modo, dictadoAct.Value.AsistenteId);
            return;
        }
        if (_lectorOrchestrator.IsBusy)
        {
            DictadoLogger.Log("[MenuVeltano] Tecla pulsada con Lector en curso → reenvío para detener");
            _hotkeyService.TriggerHotkey(DictadoModo.Lector, null);
            return;
        }
        if (_traductorOrchestrator.IsBusy)
        {
            DictadoLogger.Log("[MenuVeltano] Tecla pulsada con Traductor en curso → reenvío para cancelar");
            _hotkeyService.TriggerHotkey(DictadoModo.Traducir, null);
            return;
        }

        // The open/close toggle runs on the UI queue; the activity checks above run on the calling
        // thread before it is queued.
        _ui.Encolar(() =>
        {
            // The same lock is taken by OnWindowClosed, so closing from the UI and from the hotkey
            // cannot both clear and rewire the window at once.
            lock (_stateLock)
            {
                // Toggle: si ya está abierto, cerrar
                if (_window != null && _window.IsVisible)
                {
                    // A menu that is open closes on a second press; OnWindowClosed may also run
                    // here and unhook the handlers.
                    try { _window.Close(); } catch { /* ignore */ }
                    _window = null;
                    return;
                }

                try
                {
                    var items = BuildMenuItems();
                    _window = _ui.CrearMenuVeltano();
                    _window.SetItems(items);
                    // Handlers are attached only after SetItems, so a window whose items fail to
                    // load is never wired up.
                    _window.ActionSelected += OnActionSelected;
                    _window.Closed += OnWindowClosed;
                    _window.ShowAtCaret();
                }
                catch (Exception ex)
                {
                    DictadoLogger.Log($"[MenuVeltano] Error mostrando overlay: {ex.Message}");
                    // If creation failed part-way, the handlers that were attached are detached so
                    // a half-built window cannot fire selections later.
                    if (_window != null)
                    {
                        try { _window.ActionSelected -= OnActionSelected; } catch { /* ignore */ }
                        try { _window.Closed -= OnWindowClosed; } catch { /* ignore */ }
                    }
                    _window = null;
                }
            }
        });
    }

    private void OnActionSelected(DictadoModo modo, string? asistenteId)
    {
        // Selecting the menu's own mode is ignored, because re-firing it would just reopen the
        // menu.
        if (modo == DictadoModo.MenuVeltano) return;
        DictadoLogger.Log($"[MenuVeltano] Acción seleccionada: {modo}{(asistenteId != null ? "/" + asistenteId : "")}");
        // Reenviar la tecla del modo seleccionado al canal original como si se presionara
        _hotkeyService.TriggerHotkey(modo, asistenteId);
    }

    /// <summary>
    /// Construye el orden fijo: Lector, Traductor, Dictado, luego cada AsistenteIA con AgenteId.
    /// La tecla de atajo se muestra como badge; para AIs sin Tecla explícita es el índice.
    /// </summary>
    private List<ItemMenuVeltano> BuildMenuItems()
    {
        var items = new List<ItemMenuVeltano>
        {
            new() { Glyph = "🔊", Label = "Lector",    Shortcut = "L", Modo = DictadoModo.Lector },
            new() { Glyph = "🌐", Label = "Traductor", Shortcut = "T", Modo = DictadoModo.Traducir },
            new() { Glyph = "🎙", Label = "Dictado",   Shortcut = "D", Modo = DictadoModo.Dictar },
        };

        // A missing config gives an empty list. Assistants without AgenteId are dropped because
        // the forwarded hotkey needs that id. The default assistant comes first, then the rest in
        // name order.
        var ais = (_configService.Current?.AsistentesIA ?? new List<AsistenteIaAgent>())
            .Where(a => !string.IsNullOrEmpty(a.AgenteId))
            .OrderByDescending(a => a.EsPredeterminado)
            .ThenBy(a => a.Nombre)
            .ToList();

        for (int i = 0; i < ais.Count; i++)
        {
            var ai = ais[i];
            // With no TeclaMenu the badge is the 1-based position after sorting, so the third
            // assistant shows "3"; an explicit key can repeat a number used by another assistant.
            var shortcut = string.IsNullOrWhiteSpace(ai.TeclaMenu) ? (i + 1).ToString() : ai.TeclaMenu;
            items.Add(new ItemMenuVeltano
            {
                Glyph = "💬",
                Label = ai.Nombre ?? ai.AgenteId,
                Shortcut = shortcut,
                Modo = DictadoModo.Preguntar,
                AsistenteId = ai.AgenteId,
            });
        }

        return items;
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        lock (_stateLock)
        {
            // It may already be null if the toggle or the error path cleared it first; then there
            // is nothing to unhook.
            if (_window != null)
            {
                try { _window.ActionSelected -= OnActionSelected; } catch { /* ignore */ }
                try { _window.Closed -= OnWindowClosed; } catch { /* ignore */ }
                _window = null;
            }
        }
    }

    public void Dispose()
    {
        try { _hotkeyService.HotkeyPressed -= OnHotkeyPressed; } catch { /* ignore */ }
        // The close runs synchronously on the UI thread so the window is gone before disposal
        // returns.
        _ui.Invocar(() =>
        {
            try { _window?.Close(); } catch { /* ignore */ }
            _window = null;
        });
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Alsanex.Views;

namespace Alsanex.Services;

/// <summary>
/// Muestra en el escritorio las notificaciones y recordatorios que trae el Core en los eventos de UI:
/// ventanitas WPF flotantes en la esquina inferior derecha del área de trabajo, apiladas, que al
/// pulsarlas devuelven la acción al frontend y traen Alsanex al frente.
/// </summary>
public static class DesktopNotifier
{
    /// <summary>Mismo toast dentro de esta ventana se muestra una sola vez.</summary>
    private static readonly TimeSpan VentanaDedup = TimeSpan.FromMilliseconds(1500);
    private static readonly Dictionary<string, DateTime> _recientes = new();

    /// <summary>Tope de toasts simultáneos: llegando el cuarto se desaloja el más viejo.</summary>
    private const int MaxNotificaciones = 3;
    private const double Margen = 24;
    private const double Separacion = 8;

    /// <summary>
    /// Toasts visibles de todos los canales en una sola cola, del más viejo (arriba de la pila) al
    /// más nuevo (abajo, pegado al Margen).
    /// </summary>
    private static readonly List<IToastApilable> _visibles = new();

    /// <summary>
    /// Pilas de toasts cerrados, para reusarlos en vez de construir uno por cada mensaje. Sus
    /// manejadores se suscriben una sola vez, al crearlos.
    /// </summary>
    private static readonly Stack<DesktopToastWindow> _libresNotificacion = new();
    private static readonly Stack<ReminderToastWindow> _libresRecordatorio = new();

    /// <summary>Procesa el payload del KIND_UI_EVENT 'notify_toast'.</summary>
    public static void Procesar(JsonElement root)
    {
        // A payload without a "toast" object is ignored without any error.
        if (!root.TryGetProperty("toast", out var toast) || toast.ValueKind != JsonValueKind.Object)
            return;

        string source = Texto(toast, "source") ?? "chat";
        string convId = Texto(toast, "conversationId") ?? "";

        // The dedup key is source plus conversation, so repeats of the same conversation within
        // 1.5 s collapse even if the text differs; a missing conversationId shares one key per
        // source.
        if (YaAvisado($"{source}|{convId}"))
            return; // ya mostrado

        bool isUnassigned = toast.TryGetProperty("isUnassigned", out var ua)
            && ua.ValueKind == JsonValueKind.True;

        var n = new NotificacionEscritorio(
            source,
            Texto(toast, "senderName") ?? "",
            Texto(toast, "messagePreview") ?? "",
            isUnassigned,
            toast.GetRawText());

        // Everything that touches windows and the shared lists runs on the UI thread; only the
        // dedup table is locked, because it is also hit from the caller's thread.
        EnUi(() => MostrarNotificacion(n));
    }

    /// <summary>
    /// Procesa 'notify_reminder' (calendario) mostrando la ventana nativa de recordatorio.
    /// </summary>
    public static void ProcesarRecordatorio(JsonElement root)
    {
        if (!root.TryGetProperty("reminder", out var rem) || rem.ValueKind != JsonValueKind.Object)
            return;

        // A missing or non-integer taskId becomes 0, so such reminders of the same kind all dedup
        // against each other.
        int taskId = rem.TryGetProperty("taskId", out var tid) && tid.TryGetInt32(out var tidVal) ? tidVal : 0;
        string kind = Texto(rem, "kind") ?? "calendar";

        // Dedup por tipo e ID del recordatorio para evitar duplicados.
        string claveDedup = $"reminder|{kind}|{taskId}";
        if (YaAvisado(claveDedup))
            return;

        var r = new RecordatorioEscritorio(
            taskId,
            Texto(rem, "encabezado") ?? "RECORDATORIO",
            Texto(rem, "titulo") ?? "",
            Texto(rem, "cuando") ?? "",
            Texto(rem, "descripcion"),
            Texto(rem, "ubicacion"),
            Texto(rem, "color") ?? "#8B5CF6",
            rem.TryGetProperty("tieneVideo", out var tv) && tv.ValueKind == JsonValueKind.True,
            rem.GetRawText());

        EnUi(() => MostrarRecordatorio(r));
    }

    private static void MostrarNotificacion(NotificacionEscritorio n)
    {
        try
        {
            // Only new notifications make room; reminders are added without evicting anything, so
            // the stack can exceed three when reminders are present.
            HacerSitioParaNotificacion();
            var win = TomarNotificacion();
            // Add before Mostrar so that a SizeChanged raised while the window is showing
            // repositions it along with the rest.
            _visibles.Add(win);
            win.Mostrar(n);
            Recolocar();
            AvisarBarraDeTareas();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Notify] Error mostrando toast nativo: {ex.Message}");
        }
    }

    private static void MostrarRecordatorio(RecordatorioEscritorio r)
    {
        try
        {
            var win = TomarRecordatorio();
            _visibles.Add(win);
            win.Mostrar(r);
            Recolocar();
            AvisarBarraDeTareas();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Notify] Error mostrando recordatorio nativo: {ex.Message}");
        }
    }

    // Si ninguna ventana del agente está activa, el toast de la esquina suele pasar
    // desapercibido: se hace parpadear la barra de tareas.
    private static void AvisarBarraDeTareas()
    {
        if (!App.VentanasAgente.Any(v => v.EstaActiva))
            WindowAlerts.Parpadear(App.PrimaryWindow, 3);
    }

    private static void HacerSitioParaNotificacion()
    {
        // Dismissing is expected to raise DescartadoToast, which removes the toast from _visibles;
        // if it did not, this loop would never end.
        while (_visibles.Count(t => t.EsDesalojable) >= MaxNotificaciones)
        {
            var masViejo = _visibles.FirstOrDefault(t => t.EsDesalojable);
            if (masViejo == null)
                break;
            masViejo.Descartar();
        }
    }

    private static DesktopToastWindow TomarNotificacion()
    {
        if (_libresNotificacion.Count > 0)
            return _libresNotificacion.Pop();

        var win = new DesktopToastWindow();
        win.DescartadoToast += AlDescartar;
        win.Activado += AlActivarNotificacion;
        // These handlers are attached once per window lifetime; a window taken back from the free
        // stack keeps them, so they must not be added again here.
        win.SizeChanged += (_, _) => Recolocar();
        return win;
    }

    private static ReminderToastWindow TomarRecordatorio()
    {
        if (_libresRecordatorio.Count > 0)
            return _libresRecordatorio.Pop();

        var win = new ReminderToastWindow();
        win.DescartadoToast += AlDescartar;
        win.AccionSolicitada += AlAccionarRecordatorio;
        // Un aplazado que reaparece vuelve a su sitio de la pila.
        win.Reaparecido += t =>
        {
            if (!_visibles.Contains(t))
                _visibles.Add(t);
            Recolocar();
            AvisarBarraDeTareas();
        };
        win.SizeChanged += (_, _) => Recolocar();
        return win;
    }

    private static void AlDescartar(IToastApilable toast)
    {
        // A toast that is not in the list is ignored, so a repeated dismissal cannot push the same
        // window onto a free stack twice.
        if (!_visibles.Remove(toast))
            return;

        // A la pila de libres no vuelve un recordatorio que solo se está posponiendo: el siguiente
        // que lo tomara heredaría su aplazamiento.
        switch (toast)
        {
            case DesktopToastWindow windowNotif:
                _libresNotificacion.Push(windowNotif);
                break;
            case ReminderToastWindow windowRec when !windowRec.EstaAplazado:
                _libresRecordatorio.Push(windowRec);
                break;
        }

        Recolocar();
    }

    private static void AlActivarNotificacion(NotificacionEscritorio n)
        => Devolver("{\"type\":\"NOTIFY_CLICK\",\"toast\":" + n.ToastJson + "}", traerAlFrente: true);

    private static void AlAccionarRecordatorio(RecordatorioEscritorio r, AccionRecordatorio accion)
    {
        string postAccion = accion == AccionRecordatorio.Video ? "video" : "ver";
        // A video action leaves the main window where it is, and any other action brings it to the
        // front.
        Devolver($"{{\"type\":\"REMINDER_ACTION\",\"action\":\"{postAccion}\",\"reminder\":{r.RawJson}}}",
            traerAlFrente: accion != AccionRecordatorio.Video);
    }

    private static void Devolver(string json, bool traerAlFrente)
    {
        try
        {
            if (traerAlFrente)
                App.FocusPrimaryWindow();
            App.PrimaryWindow?.EnviarAlWeb(json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Notify] Error devolviendo la acción al frontend: {ex.Message}");
        }
    }

    /// <summary>Reacomoda la pila en la esquina inferior derecha del área de trabajo.</summary>
    private static void Recolocar()
    {
        var area = SystemParameters.WorkArea;
        double bottom = area.Bottom - Margen; // base de la pila, pegada al Margen

        for (int i = _visibles.Count - 1; i >= 0; i--) // del más nuevo (abajo) al más viejo (arriba)
        {
            var toast = _visibles[i];
            // A window that has not been measured yet counts as 84 high; its SizeChanged handler
            // triggers another pass once the real height is known.
            double alto = toast.AltoToast > 0 ? toast.AltoToast : 84;
            // Example: a WorkArea bottom of 1040 with two toasts 84 high puts the newest at top
            // 932 and the older one at 840 (932 - 8 - 84).
            bottom -= alto;
            toast.Colocar(area.Right - toast.AnchoToast - Margen, bottom);
            bottom -= Separacion;
        }
    }

    private static void EnUi(Action accion)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        // Invoke blocks the caller until the window is shown. If there is no application, as
        // during shutdown, the event is dropped.
        dispatcher.Invoke(accion);
    }

    /// <summary>
    /// Registra el toast y devuelve true si ya apareció (y por tanto se debe omitir).
    /// Aprovecha para limpiar entradas viejas y evitar un crecimiento sin límite.
    /// </summary>
    private static bool YaAvisado(string clave)
    {
        var ahora = DateTime.UtcNow;
        lock (_recientes)
        {
            if (_recientes.TryGetValue(clave, out var previo) && ahora - previo < VentanaDedup)
                return true;

            _recientes[clave] = ahora;
            // Pruning starts only above 200 keys and drops entries older than 15 s (ten windows),
            // so short bursts cost nothing.
            if (_recientes.Count > 200)
            {
                foreach (var vieja in _recientes
                    .Where(kv => ahora - kv.Value > VentanaDedup * 10)
                    .Select(kv => kv.Key)
                    .ToList())
                {
                    _recientes.Remove(vieja);
                }
            }
            return false;
        }
    }

    private static string? Texto(JsonElement el, string propiedad)
    {
        if (!el.TryGetProperty(propiedad, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }
}

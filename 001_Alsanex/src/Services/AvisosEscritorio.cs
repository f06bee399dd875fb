namespace Alsanex.Services;

/// <summary>
/// Un aviso de mensaje para el toast de escritorio. <c>ToastJson</c> es el objeto <c>toast</c>
/// tal como llegó, y vuelve así a la web en NOTIFY_CLICK.
/// </summary>
public sealed record NotificacionEscritorio(
    string Source,
    string SenderName,
    string MessagePreview,
    bool IsUnassigned,
    string ToastJson);

/// <summary>
/// Un recordatorio de agenda para su toast. <c>RawJson</c> es el objeto <c>reminder</c> tal como
/// llegó, y vuelve así a la web en REMINDER_ACTION.
/// </summary>
public sealed record RecordatorioEscritorio(
    int TaskId,
    string Encabezado,
    string Titulo,
    string Cuando,
    string? Descripcion,
    string? Ubicacion,
    string Color,
    bool TieneVideo,
    string RawJson);

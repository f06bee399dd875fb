namespace Alsanex.Costuras;

/// <summary>
/// La ventana a la que va el texto y qué aplicación es.
/// </summary>
public interface IDetectorDestino
{
    /// <summary>La ventana que está delante.</summary>
    nint VentanaActiva();

    DestinoDictado Detectar(nint ventana);

    /// <summary>El título de la ventana, o null si no se puede leer.</summary>
    string? TituloVentana(nint ventana);
}

/// <summary>
/// Destino del dictado: nombre de la aplicación, su tipo, el nombre corto del tipo (telemetría)
/// y una pista de contexto para el redactor.
/// </summary>
public record DestinoDictado(string AppNombre, AppTipo Tipo, string TipoSlug, string? ContextHint);

public enum AppTipo
{
    /// <summary>Cualquier otra ventana.</summary>
    Otra,

    /// <summary>Una ventana de este programa: se pide a la página el contexto de la conversación.</summary>
    Alsanexo,
}

namespace Alsanex.Services.LorveRo;

/// <summary>
/// Un fallo con un texto que se puede enseñar al usuario tal cual (el <c>error</c> que contesta
/// el panel, o un motivo propio).
/// </summary>
public class LorveRoException(string mensaje) : Exception(mensaje);

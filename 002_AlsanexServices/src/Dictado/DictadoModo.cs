namespace Alsanex.Services.Dictado;

/// <summary>
/// Las funciones que dispara un atajo global.
/// </summary>
public enum DictadoModo
{
    Dictar,
    Preguntar,
    Lector,
    Traducir,
    MenuVeltano,
}

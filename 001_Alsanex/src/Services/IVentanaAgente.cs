namespace Alsanex.Services;

/// <summary>
/// Un canal web del agente asociado a una ventana.
/// </summary>
public interface IVentanaAgente
{
    /// <summary>
    /// Reports whether this channel is currently active.
    /// </summary>
    bool EstaActiva { get; }
    void EnviarAlWeb(string json);
    System.Windows.Window ComoVentana { get; }
}

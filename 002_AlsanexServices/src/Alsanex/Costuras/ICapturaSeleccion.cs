namespace Alsanex.Costuras;

/// <summary>
/// Lee el texto seleccionado en la ventana activa.
/// </summary>
public interface ICapturaSeleccion
{
    /// <summary>El texto seleccionado, o null; espera <paramref name="settleMs"/> ms a que llegue.</summary>
    Task<string?> CaptureAsync(int settleMs);
}

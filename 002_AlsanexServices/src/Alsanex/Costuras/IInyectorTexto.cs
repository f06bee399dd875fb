namespace Alsanex.Costuras;

/// <summary>
/// Escribe texto en la ventana de destino.
/// </summary>
public interface IInyectorTexto
{
    /// <summary>Lleva el foco a <paramref name="ventana"/> antes de teclear; false si no se pudo.</summary>
    Task<bool> BeginStreamAsync(nint ventana);

    /// <summary>Teclea un trozo en la ventana que tiene el foco.</summary>
    void TypeChunk(string texto);

    /// <summary>Escribe el texto entero en <paramref name="ventana"/>.</summary>
    Task InjectAsync(string texto, nint ventana);

    /// <summary>Pega el texto en <paramref name="ventana"/> por el portapapeles.</summary>
    Task PasteViaClipboardAsync(string texto, nint ventana);
}

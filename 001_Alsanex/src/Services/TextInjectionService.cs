using System.Windows;
using Alsanex.Costuras;

namespace Alsanex.Services;

/// <summary>
/// Escribe en la ventana de destino: la trae delante y teclea con <c>SendInput</c> (<c>KEYEVENTF_UNICODE</c>),
/// o pega con el portapapeles y Ctrl+V.
/// </summary>
public sealed class TextInjectionService : IInyectorTexto
{
    /// <summary>Pausa tras cambiar de ventana para que el foco se asiente antes de la primera tecla.</summary>
    private const int AsientoFocoMs = 60;

    /// <summary>Trae la ventana delante; devuelve si la ventana quedó con el foco.</summary>
    public async Task<bool> BeginStreamAsync(nint ventana)
    {
        await EntradaTeclado.EsperarModificadoresSueltosAsync(1500);
        var ok = await EntradaTeclado.EnUi(() => EntradaTeclado.TraerAlFrente(ventana));
        if (!ok)
        {
            Console.WriteLine($"[Dictado] No se pudo traer al frente la ventana {ventana}");
            return false;
        }
        await Task.Delay(AsientoFocoMs);
        return true;
    }

    public void TypeChunk(string texto)
    {
        if (!string.IsNullOrEmpty(texto)) EntradaTeclado.Teclear(texto);
    }

    public async Task InjectAsync(string texto, nint ventana)
    {
        if (string.IsNullOrEmpty(texto)) return;
        if (!await BeginStreamAsync(ventana))
            throw new InvalidOperationException("No se pudo llevar el foco a la ventana de destino");
        EntradaTeclado.Teclear(texto);
    }

    /// <summary>Deja el texto en el portapapeles, trae la ventana delante y pulsa Ctrl+V.</summary>
    public async Task PasteViaClipboardAsync(string texto, nint ventana)
    {
        if (string.IsNullOrEmpty(texto)) return;
        await EntradaTeclado.PortapapelesAsync(() => { Clipboard.SetText(texto); return true; });
        if (!await BeginStreamAsync(ventana))
            throw new InvalidOperationException("No se pudo llevar el foco a la ventana de destino");
        EntradaTeclado.Combinacion(EntradaTeclado.VK_CONTROL, (ushort)'V');
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using Alsanex.Costuras;

namespace Alsanex.Services;

/// <summary>
/// Captura el texto seleccionado en la ventana de delante: pulsa Ctrl+C, espera, lee el portapapeles y
/// vuelve a dejar en él el texto que tenía.
/// </summary>
public sealed class SelectedTextCaptureService : ICapturaSeleccion
{
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <returns>El texto copiado, o null si la copia no cambió el portapapeles (no había selección).</returns>
    public async Task<string?> CaptureAsync(int settleMs)
    {
        // Con el atajo aún pulsado, Ctrl+C llegaría como Ctrl+Alt+C o similar.
        await EntradaTeclado.EsperarModificadoresSueltosAsync(1500);
        var (previo, secuencia) = await EntradaTeclado.PortapapelesAsync(() =>
            (Clipboard.ContainsText() ? Clipboard.GetText() : null, GetClipboardSequenceNumber()));

        EntradaTeclado.Combinacion(EntradaTeclado.VK_CONTROL, (ushort)'C');
        await Task.Delay(settleMs);

        if (GetClipboardSequenceNumber() == secuencia) return null;
        var copiado = await EntradaTeclado.PortapapelesAsync(() => Clipboard.ContainsText() ? Clipboard.GetText() : null);
        if (previo != null)
        {
            try { await EntradaTeclado.PortapapelesAsync(() => { Clipboard.SetText(previo); return true; }); }
            catch (Exception ex) { Console.WriteLine($"[Captura] No se pudo restaurar el portapapeles: {ex.Message}"); }
        }
        return copiado;
    }
}

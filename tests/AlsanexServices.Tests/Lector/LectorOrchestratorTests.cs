/*
 * Runs the reader mode. The Lector hotkey takes the captured selection and posts it to the TTS
 * stream route with the reader's voice and model. The response body is played as raw PCM, at the
 * rate and channel count given in the response headers. A second press stops playback, frees the
 * reader and hides its indicator.
 */
using System.Text.Json;
using Alsanex.Services.Dictado;

namespace AlsanexServices.Tests.Orquestacion;

public class LectorOrchestratorTests
{
    [Fact]
    public async Task LaTeclaDelLectorLeeLaSeleccionConLaVozDelLectorYOtraPulsacionLaDetiene()
    {
        using var m = new Montaje();
        var pcm = new byte[] { 0, 0, 128, 63, 0, 0, 128, 191 };
        m.Servidor.Ruta("/api/asistente/tts/stream", async (ctx, _) =>
        {
            // The audio format comes only from these headers, so the player must be set to 22050
            // from them, not from the body.
            ctx.Response.Headers["X-TTS-Sample-Rate"] = "22050";
            ctx.Response.Headers["X-TTS-Channels"] = "1";
            await ctx.Response.OutputStream.WriteAsync(pcm);
        });
        m.Captura.Seleccion = "Hola, esto se lee en voz alta.";
        await m.ArrancarAsync();

        m.Hotkeys.Pulsar(DictadoModo.Lector);
        await Espera.Hasta(() => m.Reproductor.IsPlaying, "reproducción");

        // The body bytes reach the player exactly as sent.
        Assert.Equal(pcm, m.Reproductor.Reproducido!.Value.Pcm);
        Assert.Equal(22050, m.Reproductor.Reproducido.Value.Frecuencia);
        Assert.True(m.Lector.IsBusy);
        var peticion = await m.Servidor.Esperar("/api/asistente/tts/stream");
        var cuerpo = JsonDocument.Parse(peticion.Cuerpo).RootElement;
        Assert.Equal(m.Captura.Seleccion, cuerpo.GetProperty("text").GetString());
        Assert.Equal("alba", cuerpo.GetProperty("voice").GetString());
        Assert.Equal(4, cuerpo.GetProperty("modeloVozId").GetInt32());
        var indicador = m.Ui.Indicadores.Single(i => i.Estados.Contains("Function:Lector"));
        // While audio plays, the reader's indicator shows the streaming state "Reproduciendo…".
        Assert.Equal("Streaming:Reproduciendo…", indicador.Ultimo);

        m.Hotkeys.Pulsar(DictadoModo.Lector);

        // The stop is seen right after the press. Freeing the reader and hiding the indicator
        // follow asynchronously, which is why the test waits for them.
        Assert.True(m.Reproductor.Detenido);
        await Espera.Hasta(() => !m.Lector.IsBusy, "lector libre");
        Assert.Equal("Hide", indicador.Ultimo);
    }
}

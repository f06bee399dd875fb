/*
 * Tests WhisperClient.TranscribeAsync against a local server. It posts the audio as multipart form
 * data to /v1/audio/transcriptions, with the key as a Bearer token, and returns the text with
 * surrounding spaces trimmed. A non-success status throws HttpRequestException, and the message
 * includes both the status and the body.
 */
using System.Net.Http;
using System.Text;
using Alsanex.Services.Dictado;
using AlsanexServices.Tests.Orquestacion;

namespace AlsanexServices.Tests.Dictado;

public class WhisperClientTests
{
    [Fact]
    public async Task Manda_el_wav_en_multipart_y_devuelve_el_texto()
    {
        using var panel = new ServidorLocal(p => p.Ruta == "/v1/audio/transcriptions" ? (200, """{"text":"  hola mundo "}""") : (404, "{}"));
        var wav = new byte[] { 82, 73, 70, 70, 0, 1, 2 };
        var cliente = new WhisperClient();

        // The first base URL ends in "/v1/" and the second has no path. Both must still hit the
        // transcriptions route, because any other path gets a 404, and a failure status would
        // throw.
        var texto = await cliente.TranscribeAsync(wav, new WhisperEndpointConfig { BaseUrl = panel.Url + "/v1/", Model = "w1", ApiKey = "clave-w" }, "es");
        // Passing "auto" as the language leaves the language field out of the form, as the final
        // assertion checks.
        await cliente.TranscribeAsync(wav, new WhisperEndpointConfig { BaseUrl = panel.Url, Model = "w1" }, "auto");

        Assert.Equal("hola mundo", texto);
        var (a, b) = (panel.Peticiones.First(), panel.Peticiones.Last());
        Assert.Equal("Bearer clave-w", a.Cabeceras["Authorization"]);
        var partes = a.Partes();
        // The audio part is named audio.wav, and its bytes must arrive unchanged.
        Assert.Equal("audio.wav", partes["file"].Nombre);
        Assert.Equal(wav, partes["file"].Datos);
        Assert.Equal("w1", Encoding.UTF8.GetString(partes["model"].Datos));
        Assert.Equal("es", Encoding.UTF8.GetString(partes["language"].Datos));
        Assert.False(b.Partes().ContainsKey("language"));
    }

    [Fact]
    public async Task Un_fallo_lleva_el_estado_y_el_cuerpo()
    {
        using var panel = new ServidorLocal(_ => (503, """{"error":"modelo cargando"}"""));
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => new WhisperClient()
            .TranscribeAsync([1], new WhisperEndpointConfig { BaseUrl = panel.Url, Model = "w1" }, null));
        Assert.Contains("503", ex.Message);
        Assert.Contains("modelo cargando", ex.Message);
    }
}

/*
 * Drives the translate hotkey end to end against a local HTTP route that returns a fixed
 * translation. The test checks that the popup shows the result, that the request carried the
 * selected text and the agent header, and that pasting from the popup reaches the origin window.
 */
using System.Text.Json;
using Alsanex.Services.Dictado;

namespace AlsanexServices.Tests.Orquestacion;

public class TraductorOrchestratorTests
{
    [Fact]
    public async Task LaTeclaDeTraducirMuestraLaTraduccionYElPopupLaPegaEnLaVentanaDeOrigen()
    {
        using var m = new Montaje();
        m.Servidor.Ruta("/api/traductor/translate", (ctx, _) => ServidorLocal.Responder(ctx, 200,
            "{\"translatedText\":\"Hello world\",\"targetLang\":\"en\",\"sourceLang\":\"es\",\"latencyMs\":12}"));
        m.Captura.Seleccion = "Hola mundo";
        await m.ArrancarAsync();

        m.Hotkeys.Pulsar(DictadoModo.Traducir);
        // The test also waits for IsBusy to clear, so the translation run has finished before the
        // popup is inspected.
        await Espera.Hasta(() => m.Ui.PopupsTraduccion.Count == 1 && !m.Traductor.IsBusy, "popup de traducción");

        var popup = m.Ui.PopupsTraduccion[0];
        Assert.Equal(("Hello world", (string?)"en"), popup.Mostrado);
        Assert.Empty(m.Inyector.Pegados); // nothing is pasted until the user asks
        var peticion = await m.Servidor.Esperar("/api/traductor/translate");
        Assert.Equal("Hola mundo", JsonDocument.Parse(peticion.Cuerpo).RootElement.GetProperty("text").GetString());
        Assert.Equal(Montaje.AgenteId, peticion.Cabeceras["X-Agente-Id"]);

        popup.Pegar("Hello world");
        await Espera.Hasta(() => m.Inyector.Pegados.Count == 1, "pegado");

        // The paste targets the window reported by the fake detector.
        Assert.Equal(("Hello world", DetectorFalso.Ventana), m.Inyector.Pegados[0]);
    }
}

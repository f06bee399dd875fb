/*
 * Tests the MenuVeltano hotkey. With nothing running, it shows a menu of the fixed functions
 * followed by the assistants, and choosing an entry fires that entry's hotkey. With a function in
 * progress, it acts as that function's own key and no menu opens.
 */
using Alsanex.Services.Dictado;

namespace AlsanexServices.Tests.Orquestacion;

public class MenuVeltanoOrchestratorTests
{
    [Fact]
    public async Task ElMenuMuestraLasFuncionesEnOrdenYLaEleccionRedisparaSuTecla()
    {
        using var m = new Montaje();
        // The assistant with an empty AgenteId is left out. The default one comes first, then the
        // rest by name. The shortcut is TeclaMenu when set, otherwise the assistant's position, so
        // Alfa shows Q and Zeta, which is third, shows 3.
        m.Configuracion.AsistentesIA = new()
        {
            new() { AgenteId = "z", Nombre = "Zeta", ModeloIAId = 5 },
            new() { AgenteId = "b", Nombre = "Beta", ModeloIAId = 5, EsPredeterminado = true },
            new() { AgenteId = "a", Nombre = "Alfa", ModeloIAId = 5, TeclaMenu = "Q" },
            new() { AgenteId = "", Nombre = "Sin id", ModeloIAId = 5 },
        };
        await m.ArrancarAsync();

        m.Hotkeys.Pulsar(DictadoModo.MenuVeltano);

        var menu = Assert.Single(m.Ui.Menus);
        Assert.True(menu.IsVisible);
        Assert.Equal(new[] { "Lector/L", "Traductor/T", "Dictado/D", "Beta/1", "Alfa/Q", "Zeta/3" },
            menu.Items.Select(i => $"{i.Label}/{i.Shortcut}"));
        Assert.Equal(new[] { DictadoModo.Lector, DictadoModo.Traducir, DictadoModo.Dictar, DictadoModo.Preguntar, DictadoModo.Preguntar, DictadoModo.Preguntar },
            menu.Items.Select(i => i.Modo));
        Assert.Equal(new string?[] { null, null, null, "b", "a", "z" }, menu.Items.Select(i => i.AsistenteId));

        // Choosing goes out as a hotkey fire, so it starts a question for "z" exactly as its own
        // key would. Escape then cancels the recording.
        menu.Elegir(DictadoModo.Preguntar, "z");

        Assert.Equal((DictadoModo.Preguntar, (string?)"z"), Assert.Single(m.Hotkeys.Disparados));
        Assert.Equal((DictadoModo.Preguntar, "z"), m.Dictado.CurrentActivity);
        m.Hotkeys.PulsarEscape();
        Assert.False(m.Grabador.IsRecording);
    }

    [Fact]
    public async Task ConUnaFuncionEnCursoLaTeclaDelMenuVuelveASuTecla()
    {
        using var m = new Montaje();
        // Eight zero bytes with no format headers are enough to start playback.
        m.Servidor.Ruta("/api/asistente/tts/stream", (ctx, _) => ctx.Response.OutputStream.WriteAsync(new byte[8]).AsTask());
        m.Captura.Seleccion = "Un texto";
        await m.ArrancarAsync();

        // Dictation recording: the menu key stops it as its own key would.
        m.Hotkeys.Pulsar(DictadoModo.Dictar);
        // The menu key fires Dictar instead, so Disparados holds only that entry and recording
        // stops.
        m.Hotkeys.Pulsar(DictadoModo.MenuVeltano);
        Assert.Equal((DictadoModo.Dictar, (string?)null), Assert.Single(m.Hotkeys.Disparados));
        Assert.False(m.Grabador.IsRecording);
        // Waits for the dictation's record and for the activity to clear before the reader starts.
        await m.RegistroAsync();
        await Espera.Hasta(() => m.Dictado.CurrentActivity == null, "dictado libre");

        // Reader playing: the menu key stops the reading.
        m.Hotkeys.Pulsar(DictadoModo.Lector);
        await Espera.Hasta(() => m.Reproductor.IsPlaying, "reproducción");
        m.Hotkeys.Pulsar(DictadoModo.MenuVeltano);
        Assert.Equal((DictadoModo.Lector, (string?)null), m.Hotkeys.Disparados[^1]);
        Assert.True(m.Reproductor.Detenido);
        // Neither press opened a menu in this test.
        Assert.Empty(m.Ui.Menus);
    }
}

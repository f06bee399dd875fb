/*
 * Runs DictadoConfigService against a ServidorLocal whose catch-all handler answers every path
 * with a JSON config. It checks the headers the reload sends and the values parsed, including
 * defaults for fields missing from the JSON. It also checks that every failure is reported through
 * ConfigUnavailable while the last good config is kept, that reloads happen only when the config
 * is stale, and what Teardown resets.
 */
using System.Text.Json;
using Alsanex.Services;
using Alsanex.Services.Dictado;
using AlsanexServices.Tests.Orquestacion;

namespace AlsanexServices.Tests.Dictado;

/// <summary>
/// SesionAgente holds its token in a static, so these tests join the collection that never runs in
/// parallel.
/// </summary>
[Collection("Token del agente")]
public class DictadoConfigServiceTests
{
    /// <summary>
    /// The JSON leaves out temperature, maxTokens, guardarTextoLog, pegarTexto and
    /// pegarTextoDictado, so the asserts below check their defaults: 0.2, 500, true, true and true.
    /// The hotkeys are JSON strings nested inside the JSON.
    /// </summary>
    private const string Config = """
        {"whisper":{"baseUrl":"http://w","model":"wm","apiKey":"wk"},
         "llm":{"baseUrl":"http://l","model":"lm","vocabulario":"Alsanex"},
         "agenteIaDictado":{"id":"d1","modeloIAId":3},
         "lector":{"modeloVozId":2,"voz":"tono"},
         "asistentesIA":[{"agenteId":"a1","nombre":"Asis","modeloIAId":4,"esPredeterminado":true,"hotkey":"{\"code\":\"KeyP\"}"}],
         "humano":{"hotkey":"{\"ctrl\":true,\"code\":\"KeyD\"}","idioma":"es","pulirTextoDictado":false}}
        """;

    [Fact]
    public async Task Reload_manda_las_cabeceras_y_avisa_con_la_config()
    {
        using var panel = new ServidorLocal(_ => (200, Config));
        var svc = new DictadoConfigService();
        var recibidas = new List<DictadoConfig>();
        svc.ConfigUpdated += recibidas.Add;
        svc.ConfigUnavailable += m => Assert.Fail("ConfigUnavailable: " + m);
        // The token is reset in finally, so no other test sees it even if the reload throws.
        SesionAgente.Actualizar("tok-config");
        try
        {
            // The base URL ends in a slash, yet the request path must be "/api/dictado/config",
            // and ApiBaseUrl keeps the slash as given.
            svc.Bootstrap(panel.Url + "/", 12, "agente-9");
            await svc.ReloadAsync();
        }
        finally { SesionAgente.Actualizar(null!); }

        var p = Assert.Single(panel.Peticiones);
        Assert.Equal(("GET", "/api/dictado/config"), (p.Metodo, p.Ruta));
        Assert.Equal("12", p.Cabeceras["X-Cuenta-Id"]);
        Assert.Equal("agente-9", p.Cabeceras["X-Agente-Id"]);
        Assert.Equal("Bearer tok-config", p.Cabeceras["Authorization"]);

        var cfg = Assert.Single(recibidas);
        Assert.Same(cfg, svc.Current);
        Assert.Equal(("http://w", "wm", "wk"), (cfg.Whisper.BaseUrl, cfg.Whisper.Model, cfg.Whisper.ApiKey));
        Assert.Equal(("lm", 0.2, 500, "Alsanex"), (cfg.Llm.Model, cfg.Llm.Temperature, cfg.Llm.MaxTokens, cfg.Llm.Vocabulario));
        Assert.Equal((3, true), (cfg.AgenteIaDictado.ModeloIAId, cfg.AgenteIaDictado.GuardarTextoLog));
        Assert.Equal("tono", cfg.Lector!.Voz);
        Assert.Equal(("a1", 4, true, true), (cfg.AsistentesIA[0].AgenteId, cfg.AsistentesIA[0].ModeloIAId, cfg.AsistentesIA[0].EsPredeterminado, cfg.AsistentesIA[0].PegarTexto));
        Assert.Equal(("es", false, true), (cfg.Humano.Idioma, cfg.Humano.PulirTextoDictado, cfg.Humano.PegarTextoDictado));
        Assert.True(JsonSerializer.Deserialize<HotkeyConfig>(cfg.Humano.Hotkey!)!.Ctrl);
        Assert.Equal((panel.Url + "/", 12, "agente-9"), (svc.ApiBaseUrl, svc.CuentaId, svc.AgenteId));
    }

    [Fact]
    public async Task Los_fallos_avisan_ConfigUnavailable_y_conservan_la_ultima_buena()
    {
        // The handler reads this captured variable on each request, so reassigning it changes what
        // the server answers next.
        var respuesta = (200, Config);
        using var panel = new ServidorLocal(_ => respuesta);
        var svc = new DictadoConfigService();
        var motivos = new List<string>();
        svc.ConfigUnavailable += motivos.Add;

        // Reloading before Bootstrap reports one reason and sends no request.
        await svc.ReloadAsync();                       // sin bootstrap
        Assert.Single(motivos);
        Assert.Empty(panel.Peticiones);

        svc.Bootstrap(panel.Url, 1, "a");
        await svc.ReloadAsync();
        var buena = svc.Current;
        Assert.NotNull(buena);

        // An HTTP 500 and a body that is not JSON each add one reason, and Current stays the same
        // instance as the last good config.
        respuesta = (500, """{"error":"caído"}""");
        await svc.ReloadAsync();
        respuesta = (200, "no es json");
        await svc.ReloadAsync();
        Assert.Equal(3, motivos.Count);
        Assert.Contains("500", motivos[1]);
        Assert.Same(buena, svc.Current);

        // Nothing listens on port 1, so a failed connection must also count as one more reason.
        svc.Bootstrap("http://127.0.0.1:1", 1, "a");   // nadie escucha
        await svc.ReloadAsync();
        Assert.Equal(4, motivos.Count);
    }

    [Fact]
    public async Task RecargarSiVieja_y_Teardown()
    {
        using var panel = new ServidorLocal(_ => (200, Config));
        var svc = new DictadoConfigService();
        var avisos = new List<string>();
        svc.ConfigUnavailable += avisos.Add;
        svc.Bootstrap(panel.Url, 1, "a");

        // With no config loaded the first call always loads; the second, within the 5-minute age,
        // does not.
        await svc.RecargarSiViejaAsync(TimeSpan.FromMinutes(5));   // no hay ninguna: carga
        await svc.RecargarSiViejaAsync(TimeSpan.FromMinutes(5));   // reciente: no
        Assert.Single(panel.Peticiones);
        await Task.Delay(30);
        await svc.RecargarSiViejaAsync(TimeSpan.FromMilliseconds(10));
        Assert.Equal(2, panel.Peticiones.Count);

        // Teardown is the only source of a notice in this test, so it must raise ConfigUnavailable
        // once; after it, even a zero maximum age sends no request.
        svc.Teardown();
        Assert.Single(avisos);
        Assert.False(svc.IsBootstrapped);
        Assert.Null(svc.Current);
        Assert.Equal("", svc.ApiBaseUrl);
        await svc.RecargarSiViejaAsync(TimeSpan.Zero);
        Assert.Equal(2, panel.Peticiones.Count);
    }
}

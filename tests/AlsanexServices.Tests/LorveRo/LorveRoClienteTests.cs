/*
 * Tests LorveRoCliente, the panel client for opening sites with a certificate. PedirAsync posts to
 * /api/lorvero/abrir with the agent's Bearer token and returns a CertificadoSede. Other calls list
 * favourites and mailboxes, save a favourite with PUT, and register a domain without waiting. A
 * failure whose body has an "error" field becomes a LorveRoException with that text, and any other
 * failure is an HttpRequestException. The class sits in an xUnit collection because SesionAgente
 * holds a token shared across tests.
 */
using System.Net.Http;
using System.Text.Json;
using Alsanex.Services;
using Alsanex.Services.LorveRo;
using AlsanexServices.Tests.Orquestacion;

namespace AlsanexServices.Tests.LorveRo;

[Collection("Token del agente")]
public class LorveRoClienteTests
{
    [Fact]
    public async Task PedirAsync_manda_el_token_y_devuelve_el_certificado()
    {
        var pfx = new byte[] { 1, 2, 3, 250 };
        using var panel = new ServidorLocal(_ => (200, JsonSerializer.Serialize(new
        {
            certificadoId = 7, pkcs12 = Convert.ToBase64String(pfx), clave = "k", huella = "AB12",
            titular = "Ana", url = "https://dehu.redsara.es/", trazabilidad = true,
        })));
        // Sets the shared token that the client reads. The finally block clears it so other tests
        // do not inherit it.
        SesionAgente.Actualizar("tok-lorvero");
        try
        {
            // A trailing slash on the base URL still leads to the /api/lorvero/abrir path.
            var c = await LorveRoCliente.PedirAsync(panel.Url + "/", 7, "https://dehu.redsara.es/", "equipo-1", "Linux");

            // Record equality compares a byte array by reference, so c.Pkcs12 is reused here and
            // its content is checked on the next line.
            Assert.Equal(new CertificadoSede(7, c.Pkcs12, "k", "AB12", "Ana", "https://dehu.redsara.es/", true), c);
            Assert.Equal(pfx, c.Pkcs12);
            var p = Assert.Single(panel.Peticiones);
            Assert.Equal(("POST", "/api/lorvero/abrir"), (p.Metodo, p.Ruta));
            Assert.Equal("Bearer tok-lorvero", p.Cabeceras["Authorization"]);
            var b = JsonDocument.Parse(p.Cuerpo).RootElement;
            Assert.Equal(7, b.GetProperty("certificadoId").GetInt32());
            Assert.Equal("https://dehu.redsara.es/", b.GetProperty("url").GetString());
            Assert.Equal("equipo-1", b.GetProperty("dispositivo").GetString());
            Assert.Equal("Linux", b.GetProperty("sistema").GetString());
        }
        finally { SesionAgente.Actualizar(null!); }
    }

    [Fact]
    public async Task Favoritos_buzones_y_guardar()
    {
        // PUT echoes its own body with "id":3 spliced in. GET on a path ending in buzones returns
        // one mailbox, and any other path returns two favourites, one with empty fields.
        using var panel = new ServidorLocal(p => p.Metodo == "PUT"
            ? (200, p.Cuerpo.Replace("{", "{\"id\":3,"))
            : p.Ruta.EndsWith("buzones")
                ? (200, """[{"clave":"dgt","sigla":"DGT","nombre":"Tráfico","url":"https://sedeweb.dgt.gob.es/"}]""")
                : (200, """[{"id":1,"nombre":"","url":""},{"id":2,"nombre":"BOE","url":"www.boe.es"}]"""));

        var favs = await LorveRoCliente.FavoritosAsync(panel.Url);
        Assert.Equal([new FavoritoSede(1, "", ""), new FavoritoSede(2, "BOE", "www.boe.es")], favs);
        Assert.Equal(new BuzonSede("dgt", "DGT", "Tráfico", "https://sedeweb.dgt.gob.es/"), Assert.Single(await LorveRoCliente.BuzonesAsync(panel.Url)));

        var g = await LorveRoCliente.GuardarFavoritoAsync(panel.Url, 3, "DEHú", "https://dehu.redsara.es/");
        Assert.Equal(new FavoritoSede(3, "DEHú", "https://dehu.redsara.es/"), g);
        Assert.Contains(panel.Peticiones, p => p.Metodo == "PUT" && p.Ruta == "/api/lorvero/favoritos/3");
    }

    [Fact]
    public async Task Un_error_del_panel_es_LorveRoException_con_su_texto()
    {
        using var panel = new ServidorLocal(p => p.Ruta.EndsWith("favoritos")
            ? (403, """{"error":"Sin permiso para LorveRo."}""")
            : (502, "<html>Bad gateway</html>"));

        var ex = await Assert.ThrowsAsync<LorveRoException>(() => LorveRoCliente.FavoritosAsync(panel.Url));
        Assert.Equal("Sin permiso para LorveRo.", ex.Message);

        // Without an "error" text the failure is not one to show the user as is.
        var otro = await Assert.ThrowsAsync<HttpRequestException>(() => LorveRoCliente.BuzonesAsync(panel.Url));
        Assert.Contains("502", otro.Message);
    }

    [Fact]
    public async Task RegistrarDominio_no_espera_y_un_fallo_no_sale()
    {
        using var panel = new ServidorLocal(_ => (500, """{"error":"x"}"""));

        // Returns before the request is made, and the 500 reply raises nothing here. The test can
        // only observe the call on the server side.
        LorveRoCliente.RegistrarDominio(panel.Url, 4, "sede.example", "equipo-1", "Linux");

        var p = await panel.Esperar("/api/lorvero/dominios");
        Assert.Equal("sede.example", JsonDocument.Parse(p.Cuerpo).RootElement.GetProperty("dominio").GetString());
    }

    [Theory]
    [InlineData("  www.boe.es/x ", "https://www.boe.es/x")]
    [InlineData("http://localhost:5173/", "http://localhost:5173/")]
    [InlineData("HTTPS://dehu.redsara.es", "HTTPS://dehu.redsara.es")]
    [InlineData("localhost:8080", "https://localhost:8080")]
    [InlineData("   ", "")]
    [InlineData(null, "")]
    public void Normalizar(string? texto, string esperado)
        => Assert.Equal(esperado, LorveRoCliente.Normalizar(texto!));
}

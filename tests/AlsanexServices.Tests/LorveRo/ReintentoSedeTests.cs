/*
 * Tests ReintentoSede, which maps a URL's host, ignoring case, to one of the mailbox keys dehu,
 * boe, dgt or ss. It also decides where to go back after a site cuts a session. On its own the
 * gateway host has no mailbox, but passing through it keeps the mailbox already in progress.
 */
using Alsanex.Services.LorveRo;

namespace AlsanexServices.Tests.LorveRo;

public class ReintentoSedeTests
{
    [Theory]
    [InlineData("https://dehu.redsara.es/es/notificaciones", "dehu")]
    [InlineData("https://www.boe.es/notificaciones/notificaciones_historico.php", "boe")]
    [InlineData("https://boe.es/", "boe")]
    [InlineData("https://SEDEWEB.DGT.GOB.ES/x", "dgt")]
    [InlineData("https://dgt.gob.es/", "dgt")]
    [InlineData("https://sede.seg-social.gob.es/", "ss")]
    [InlineData("https://idp.seg-social.es/PGIS/Login", "ss")]
    [InlineData("https://seg-social.es/", null)]
    [InlineData("https://notboe.es/", null)]
    [InlineData("https://pasarela.clave.gob.es/", null)]
    [InlineData("no es una url", null)]
    public void Buzon_por_host(string url, string? esperado)
        => Assert.Equal(esperado, ReintentoSede.Buzon(url));

    [Fact]
    public void Clave_conserva_el_buzon_en_curso_y_otro_host_lo_pierde()
    {
        const string clave = "https://pasarela.clave.gob.es/Proxy2/ServiceProvider";
        // After a page loads: on the gateway the current mailbox is kept, on an unknown host it
        // becomes null, and on a known host it switches to that host's key.
        Assert.Equal("dgt", ReintentoSede.BuzonTrasCargar("dgt", clave));
        Assert.Null(ReintentoSede.BuzonTrasCargar("dgt", "https://example.org/"));
        Assert.Equal("boe", ReintentoSede.BuzonTrasCargar("dgt", "https://www.boe.es/"));

        // BuzonDelCorte reads the URL where the session was cut. The gateway yields the fallback
        // given as the second argument, a known host yields its own key, and other hosts yield
        // null.
        Assert.Equal("ss", ReintentoSede.BuzonDelCorte(clave, "ss"));
        Assert.Equal("dehu", ReintentoSede.BuzonDelCorte("https://dehu.redsara.es/", "ss"));
        Assert.Null(ReintentoSede.BuzonDelCorte("https://example.org/", "ss"));
    }

    [Fact]
    public void Destino_prefiere_el_inicio_luego_la_lista_y_si_no_el_inicio()
    {
        var lista = new[] { "https://dehu.redsara.es/", "https://sedeweb.dgt.gob.es/a", "https://sedeweb.dgt.gob.es/b" };
        // Destino returns the start URL when it belongs to the mailbox. Otherwise it returns the
        // first list entry of that mailbox, and failing that the start URL even if it belongs
        // elsewhere. A null list is accepted.
        Assert.Equal("https://dgt.gob.es/inicio", ReintentoSede.Destino("dgt", "https://dgt.gob.es/inicio", lista));
        Assert.Equal("https://sedeweb.dgt.gob.es/a", ReintentoSede.Destino("dgt", "https://dehu.redsara.es/", lista));
        Assert.Equal("https://dehu.redsara.es/", ReintentoSede.Destino("ss", "https://dehu.redsara.es/", lista));
        Assert.Equal("https://dehu.redsara.es/", ReintentoSede.Destino("ss", "https://dehu.redsara.es/", null));
    }
}

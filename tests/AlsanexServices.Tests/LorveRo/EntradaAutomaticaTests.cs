/*
 * Tests EntradaAutomatica, which maps a page URL to a known login gate (Puerta). A gate has a
 * display name, a PorClave flag and a script that clicks the entry. Gates are recognized by host
 * and, for some, by path, and only on absolute URLs. EsClave tells whether a URL is on the gateway
 * host.
 */
using Alsanex.Services.LorveRo;

namespace AlsanexServices.Tests.LorveRo;

public class EntradaAutomaticaTests
{
    [Theory]
    [InlineData("https://dehu.redsara.es/", "«Acceder a DEHú»", true)]
    [InlineData("https://www.boe.es/edictos_judiciales/EDICTOS_JUDICIALES_HISTORICO.PHP", "«Inicie sesión con cl@ve» del BOE", true)]
    [InlineData("https://sedeweb.dgt.gob.es/sede/", "«Acceso mediante certificado digital» de la DGT", false)]
    [InlineData("https://consent.google.com/ml", "«Rechazar todo» en el aviso de cookies de Google", false)]
    [InlineData("https://www.google.es/", "«Rechazar todo» en el aviso de cookies de Google", false)]
    [InlineData("https://idp.seg-social.es/PGIS/Login?x=1", "«DNIe o certificado» de la Seguridad Social", true)]
    public void Puerta_reconoce_cada_entrada(string url, string nombre, bool porClave)
    {
        // Every gate's script must contain "return false", and EsDe must accept the same URL that
        // found the gate.
        var p = EntradaAutomatica.Puerta(url);
        Assert.NotNull(p);
        Assert.Equal(nombre, p.Nombre);
        Assert.Equal(porClave, p.PorClave);
        Assert.Contains("return false", p.Script);
        Assert.True(EntradaAutomatica.EsDe(p, url));
    }

    [Theory]
    [InlineData("https://www.boe.es/notificaciones/otra.php")]
    [InlineData("https://idp.seg-social.es/otra")]
    [InlineData("https://dgt.gob.es/")]
    [InlineData("https://maps.google.com/")]
    [InlineData("/relativa")]
    public void Puerta_no_reconoce_el_resto(string url)
        => Assert.Null(EntradaAutomatica.Puerta(url));

    [Fact]
    public void EsClave_y_EsDe_piden_url_absoluta()
    {
        Assert.True(EntradaAutomatica.EsClave("https://pasarela.clave.gob.es/x"));
        // The real host is compared, so a look-alike host ending in the gateway name is rejected.
        // So is a URL without a scheme.
        Assert.False(EntradaAutomatica.EsClave("https://clave.gob.es.example.org/"));
        Assert.False(EntradaAutomatica.EsClave("pasarela.clave.gob.es"));
        Assert.False(EntradaAutomatica.EsDe(EntradaAutomatica.Puertas[0], "dehu.redsara.es"));
        Assert.Contains("Certificado electrónico", EntradaAutomatica.ScriptCertificadoClave);
    }
}

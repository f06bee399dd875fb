/*
 * Covers CertificadosEquipoCliente, which moves certificates between this machine and the panel.
 * Describir flattens a certificate into a dictionary, and MarcarImportadosAsync asks the panel
 * which thumbprints it already holds and flags them. PedirParaInstalarAsync fetches a PKCS#12 for
 * a device, and SubirAsync uploads one with its password as multipart. The certificates are
 * self-signed RSA 2048 ones created per test, so their thumbprints and serials change on every
 * run.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Alsanex.Services.LorveRo;
using AlsanexServices.Tests.Orquestacion;

namespace AlsanexServices.Tests.LorveRo;

public class CertificadosEquipoClienteTests
{
    /// <summary>
    /// Because it is self-signed, subject and issuer carry the same name. The fixed NotAfter makes
    /// the validez field predictable.
    /// </summary>
    private static X509Certificate2 Certificado(string titular)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={titular}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return req.CreateSelfSigned(new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero), new DateTimeOffset(2030, 6, 15, 12, 0, 0, TimeSpan.Zero));
    }

    [Fact]
    public async Task Listar_describe_y_marca_los_importados()
    {
        using var a = Certificado("Ana Pérez");
        using var b = Certificado("Luis Gil");
        var lista = new List<Dictionary<string, object?>>
        {
            CertificadosEquipoCliente.Describir(a, true, @"C:\certs\ana.pfx"),
            CertificadosEquipoCliente.Describir(b, false, null),
        };
        Assert.Equal(a.Thumbprint, lista[0]["huella"]);
        Assert.Equal("Ana Pérez", lista[0]["titular"]);
        Assert.Equal("Ana Pérez", lista[0]["emisor"]);
        Assert.Equal(a.SerialNumber, lista[0]["serie"]);
        // validez is NotAfter written as year-month-day.
        Assert.Equal("2030-06-15", lista[0]["validez"]);
        Assert.Equal(true, lista[0]["tieneClave"]);
        Assert.Equal(@"C:\certs\ana.pfx", lista[0]["ruta"]);
        Assert.Equal(false, lista[1]["tieneClave"]);

        // The panel answers with the thumbprint in lower case: the match ignores case.
        using var panel = new ServidorLocal(_ => (200, JsonSerializer.Serialize(new { importadas = new[] { b.Thumbprint.ToLowerInvariant() } })));
        // Sends every thumbprint in list order and sets importado on each entry, true only for
        // those the reply lists.
        await CertificadosEquipoCliente.MarcarImportadosAsync(panel.Url, lista);

        Assert.Equal(false, lista[0]["importado"]);
        Assert.Equal(true, lista[1]["importado"]);
        var p = Assert.Single(panel.Peticiones);
        Assert.Equal("/api/certificados/importados", p.Ruta);
        var huellas = JsonDocument.Parse(p.Cuerpo).RootElement.GetProperty("huellas").EnumerateArray().Select(h => h.GetString());
        Assert.Equal([a.Thumbprint, b.Thumbprint], huellas);
    }

    [Fact]
    public async Task Instalar_pide_el_certificado()
    {
        using var panel = new ServidorLocal();
        panel.Ruta("/api/certificados/5/instalar", (ctx, _) => ServidorLocal.Responder(ctx, 200,
            """{"certificadoId":5,"pkcs12":"AQID","clave":"c","huella":"H5","titular":"Ana"}"""));

        var c = await CertificadosEquipoCliente.PedirParaInstalarAsync(panel.Url, 5, "equipo-1", "Linux");
        Assert.Equal((5, "c", "H5", "Ana"), (c.CertificadoId, c.Clave, c.Huella, c.Titular));
        Assert.Equal(new byte[] { 1, 2, 3 }, c.Pkcs12);
        // The device name goes in the JSON body as dispositivo.
        Assert.Equal("equipo-1", JsonDocument.Parse(panel.Peticiones.First().Cuerpo).RootElement.GetProperty("dispositivo").GetString());
    }

    [Fact]
    public async Task Subir_manda_el_pkcs12_y_la_clave_en_multipart()
    {
        using var cert = Certificado("Ana Perez");
        // A single generated password is used both to export the PFX and to upload it.
        var clave = CertificadosEquipoCliente.NuevaClave();
        var pfx = cert.Export(X509ContentType.Pkcs12, clave);
        using var panel = new ServidorLocal(_ => (200, """{"id":1,"yaEstaba":false}"""));

        var respuesta = await CertificadosEquipoCliente.SubirAsync(panel.Url, pfx, clave, CertificadosEquipoCliente.NombreFichero("Ana Perez"));

        Assert.Equal(1, respuesta.GetProperty("id").GetInt32());
        var p = Assert.Single(panel.Peticiones);
        Assert.Equal("/api/certificados/subir", p.Ruta);
        var partes = p.Partes();
        Assert.Equal("Ana Perez.pfx", partes["fichero"].Nombre);
        Assert.Equal(clave, Encoding.UTF8.GetString(partes["clave"].Datos));
        // Reloading the uploaded bytes with the same password gives back the same thumbprint,
        // which shows the file part holds the full PFX.
        using var vuelta = X509CertificateLoader.LoadPkcs12(partes["fichero"].Datos, clave);
        Assert.Equal(cert.Thumbprint, vuelta.Thumbprint);
    }

    [Fact]
    public void NuevaClave_es_distinta_cada_vez_y_NombreFichero_es_seguro()
    {
        // Twenty calls must give twenty distinct passwords, each at least 16 characters long.
        var claves = Enumerable.Range(0, 20).Select(_ => CertificadosEquipoCliente.NuevaClave()).ToHashSet();
        Assert.Equal(20, claves.Count);
        Assert.All(claves, c => Assert.True(c.Length >= 16));

        // NombreFichero trims the name and keeps spaces, accents and dashes. It turns "/", "\" and
        // ":" into underscores, reduces "../../passwd" to passwd, and falls back to
        // certificado.pfx for a blank name. It also caps the length: 200 x's come out as 84
        // characters, which is 80 plus ".pfx".
        Assert.Equal("Ana Pérez - 1234X.pfx", CertificadosEquipoCliente.NombreFichero(" Ana Pérez - 1234X "));
        Assert.Equal("a_b_c_d.pfx", CertificadosEquipoCliente.NombreFichero("a/b\\c:d"));
        Assert.Equal("passwd.pfx", CertificadosEquipoCliente.NombreFichero("../../passwd"));
        Assert.Equal("certificado.pfx", CertificadosEquipoCliente.NombreFichero("  "));
        Assert.Equal(84, CertificadosEquipoCliente.NombreFichero(new string('x', 200)).Length);
    }
}

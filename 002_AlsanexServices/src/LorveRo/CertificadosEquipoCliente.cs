using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Alsanex.Services.LorveRo;

/// <summary>
/// Lo que los certificados del equipo piden al panel: cuáles están ya importados, el PKCS#12
/// de uno para instalarlo y la subida de uno del equipo. Los errores, como en
/// <see cref="LorveRoCliente"/>.
/// </summary>
public static class CertificadosEquipoCliente
{
    /// <summary>
    /// Lo que la página ve de un certificado del equipo: huella, titular, emisor, serie, validez
    /// (fecha de caducidad, yyyy-MM-dd), si tiene clave privada y su fichero, si lo hay.
    /// </summary>
    public static Dictionary<string, object?> Describir(X509Certificate2 cert, bool tieneClave, string? ruta) => new()
    {
        ["huella"] = cert.Thumbprint,
        ["titular"] = cert.GetNameInfo(X509NameType.SimpleName, false),
        ["emisor"] = cert.GetNameInfo(X509NameType.SimpleName, true),
        ["serie"] = cert.SerialNumber,
        ["validez"] = cert.NotAfter.ToString("yyyy-MM-dd"),
        ["tieneClave"] = tieneClave,
        ["ruta"] = ruta,
    };

    /// <summary>
    /// Pregunta al panel cuáles de la lista tiene ya importados y pone <c>importado</c> en cada
    /// entrada.
    /// </summary>
    public static async Task MarcarImportadosAsync(string baseUrl, IReadOnlyList<Dictionary<string, object?>> lista)
    {
        var huellas = lista.Select(c => c["huella"] as string ?? "").ToList();
        using var resp = await LorveRoCliente.EnviarAsync(HttpMethod.Post, baseUrl, "/api/certificados/importados",
            JsonContent.Create(new { huellas }));
        var respuesta = await resp.Content.ReadFromJsonAsync<RespuestaImportadas>(LorveRoCliente.Json);
        var importadas = new HashSet<string>(respuesta?.Importadas ?? [], StringComparer.OrdinalIgnoreCase);
        foreach (var c in lista)
            c["importado"] = c["huella"] is string h && importadas.Contains(h);
    }

    public static Task<CertificadoParaInstalar> PedirParaInstalarAsync(string baseUrl, int certificadoId, string dispositivo, string sistema)
        => LorveRoCliente.EnviarAsync<CertificadoParaInstalar>(HttpMethod.Post, baseUrl,
            $"/api/certificados/{certificadoId}/instalar", new { dispositivo, sistema });

    /// <summary>Una clave de un solo uso para cifrar el PKCS#12 que se sube.</summary>
    public static string NuevaClave() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Sube un PKCS#12 (campo <c>fichero</c>) con su clave (campo <c>clave</c>); devuelve el JSON
    /// de la respuesta, que se pasa a la página tal cual.
    /// </summary>
    public static async Task<JsonElement> SubirAsync(string baseUrl, byte[] pfx, string clave, string nombreFichero)
    {
        var fichero = new ByteArrayContent(pfx);
        fichero.Headers.ContentType = new MediaTypeHeaderValue("application/x-pkcs12");
        var form = new MultipartFormDataContent
        {
            { fichero, "fichero", nombreFichero },
            { new StringContent(clave), "clave" },
        };
        using var resp = await LorveRoCliente.EnviarAsync(HttpMethod.Post, baseUrl, "/api/certificados/subir", form);
        return await resp.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Un nombre de fichero seguro a partir del titular, acabado en <c>.pfx</c>: sólo letras,
    /// cifras, espacios, guiones y puntos interiores.
    /// </summary>
    public static string NombreFichero(string titular)
    {
        var sb = new StringBuilder();
        foreach (var ch in (titular ?? "").Trim())
            sb.Append(char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '_' or '.' ? ch : '_');
        var nombre = sb.ToString().Trim(' ', '.', '_');
        if (nombre.Length > 80) nombre = nombre[..80].TrimEnd(' ', '.', '_');
        if (nombre.Length == 0) nombre = "certificado";
        return nombre + ".pfx";
    }

    private sealed class RespuestaImportadas
    {
        public List<string>? Importadas { get; set; }
    }
}

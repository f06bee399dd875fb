using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alsanex.Services.Dictado;

namespace Alsanex.Services.LorveRo;

/// <summary>
/// Las llamadas de LorveRo al panel. Una respuesta no 2xx con <c>{"error": …}</c> se convierte
/// en <see cref="LorveRoException"/> con ese texto.
/// </summary>
public static class LorveRoCliente
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Pide el certificado con el que abrir <paramref name="url"/>.</summary>
    public static Task<CertificadoSede> PedirAsync(string baseUrl, int certificadoId, string url, string dispositivo, string sistema)
        => EnviarAsync<CertificadoSede>(HttpMethod.Post, baseUrl, "/api/lorvero/abrir",
            new { certificadoId, url, dispositivo, sistema });

    /// <summary>
    /// Anota en el panel un dominio visitado con el certificado. No espera: los fallos sólo se
    /// anotan en el log.
    /// </summary>
    public static void RegistrarDominio(string baseUrl, int certificadoId, string dominio, string dispositivo, string sistema)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var _ = await EnviarAsync(HttpMethod.Post, baseUrl, "/api/lorvero/dominios",
                    JsonContent.Create(new { certificadoId, dominio, dispositivo, sistema }));
            }
            catch (Exception ex)
            {
                DictadoLogger.Log($"[LorveRo] No se pudo registrar el dominio {dominio} del certificado {certificadoId}: {ex.Message}");
            }
        });
    }

    public static Task<List<FavoritoSede>> FavoritosAsync(string baseUrl)
        => EnviarAsync<List<FavoritoSede>>(HttpMethod.Get, baseUrl, "/api/lorvero/favoritos", null);

    public static Task<FavoritoSede> GuardarFavoritoAsync(string baseUrl, int id, string nombre, string url)
        => EnviarAsync<FavoritoSede>(HttpMethod.Put, baseUrl, $"/api/lorvero/favoritos/{id}", new { nombre, url });

    public static Task<List<BuzonSede>> BuzonesAsync(string baseUrl)
        => EnviarAsync<List<BuzonSede>>(HttpMethod.Get, baseUrl, "/api/lorvero/buzones", null);

    /// <summary>
    /// La dirección sin espacios alrededor; "" si está en blanco; con <c>https://</c> delante si
    /// no trae esquema.
    /// </summary>
    public static string Normalizar(string texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return "";
        return Regex.IsMatch(t, @"^[a-zA-Z][a-zA-Z0-9+.-]*://") ? t : "https://" + t;
    }

    internal static async Task<T> EnviarAsync<T>(HttpMethod metodo, string baseUrl, string ruta, object? cuerpo)
    {
        using var resp = await EnviarAsync(metodo, baseUrl, ruta, cuerpo is null ? null : JsonContent.Create(cuerpo));
        return await resp.Content.ReadFromJsonAsync<T>(Json)
               ?? throw new InvalidOperationException($"Respuesta vacía de {ruta}");
    }

    /// <summary>
    /// Manda la petición con el token del agente; un 2xx se devuelve, y lo demás se lanza.
    /// </summary>
    internal static async Task<HttpResponseMessage> EnviarAsync(HttpMethod metodo, string baseUrl, string ruta, HttpContent? contenido)
    {
        using var req = new HttpRequestMessage(metodo, baseUrl.TrimEnd('/') + ruta) { Content = contenido };
        SesionAgente.Aplicar(req);
        var resp = await Http.SendAsync(req);
        if (resp.IsSuccessStatusCode) return resp;

        using (resp)
        {
            var texto = await resp.Content.ReadAsStringAsync();
            string? error = null;
            try
            {
                using var doc = JsonDocument.Parse(texto);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    error = e.GetString();
            }
            catch (JsonException) { }
            if (!string.IsNullOrWhiteSpace(error)) throw new LorveRoException(error);
            throw new HttpRequestException($"LorveRo {metodo} {ruta} HTTP {(int)resp.StatusCode}: {texto}");
        }
    }
}

/*
 * Posts text to a translation endpoint and returns the parsed reply. TranslateAsync serializes a
 * TranslateRequest as JSON and adds account and agent headers plus whatever SesionAgente.Aplicar
 * attaches. It sends the request through the single HttpClient held by the instance, reads the
 * reply into TraduccionResult, and throws on an error status or a null body.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
namespace Alsanex.Services.Traductor;
public class TraductorClient
{
    private readonly HttpClient _http;

    public TraductorClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
        // The 30-second timeout is applied to any client, including one passed in by the caller,
        // so it replaces that client's own setting.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task<TraduccionResult> TranslateAsync(
        string apiBaseUrl, string text,
        int cuentaId, string agenteId,
        string? targetLang = null,
        CancellationToken ct = default)
    {
        // Null, empty or whitespace-only text is rejected before any request is built.
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Texto vacío", nameof(text));

        var body = new TranslateRequest { Text = text, TargetLang = targetLang };
        using var req = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl.TrimEnd('/') + "/api/traductor/translate")
        {
            Content = JsonContent.Create(body)
        };
        req.Headers.Add("X-Cuenta-Id", cuentaId.ToString());
        req.Headers.Add("X-Agente-Id", agenteId);
        SesionAgente.Aplicar(req);

        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            // The exception message carries the numeric status code and the raw response body.
            throw new HttpRequestException($"Traductor HTTP {(int)resp.StatusCode}: {err}");
        }
        var result = await resp.Content.ReadFromJsonAsync<TraduccionResult>(ct);
        // A response body that is the JSON literal null deserializes to null and is reported here
        // as an empty translation.
        if (result is null) throw new InvalidOperationException("Respuesta de traducción vacía");
        return result;
    }

    private class TranslateRequest
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("targetLang")] public string? TargetLang { get; set; }
    }
}

public class TraduccionResult
{
    [JsonPropertyName("translatedText")] public string TranslatedText { get; set; } = "";
    [JsonPropertyName("targetLang")] public string? TargetLang { get; set; }
    [JsonPropertyName("sourceLang")] public string? SourceLang { get; set; }
    [JsonPropertyName("latencyMs")] public long LatencyMs { get; set; }
}

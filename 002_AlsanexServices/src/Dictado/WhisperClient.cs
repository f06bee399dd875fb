using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alsanex.Services.Dictado;

/// <summary>
/// Cliente de transcripción contra un endpoint OpenAI-compatible (faster-whisper, vLLM...).
///
/// POST {baseUrl}/v1/audio/transcriptions
/// Multipart: file (audio.wav), model, language (fuera si está vacío o es "auto")
/// Respuesta: { "text": "…" }
/// </summary>
public class WhisperClient
{
    private readonly HttpClient _http;

    public WhisperClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>Igual que <see cref="LlmCleanupClient.ResolverUrlChat"/>, para transcripciones.</summary>
    internal static string ResolverUrlTranscripcion(string baseUrl)
    {
        var url = (baseUrl ?? "").Trim().TrimEnd('/');
        if (url.EndsWith("/audio/transcriptions", StringComparison.OrdinalIgnoreCase)) return url;
        if (url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return url + "/audio/transcriptions";
        return url + "/v1/audio/transcriptions";
    }

    public async Task<string> TranscribeAsync(byte[] wav, WhisperEndpointConfig config, string? idioma)
    {
        if (string.IsNullOrEmpty(config.BaseUrl))
            throw new InvalidOperationException("Whisper baseUrl vacío");
        if (string.IsNullOrEmpty(config.Model))
            throw new InvalidOperationException("Whisper model vacío");

        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        var form = new MultipartFormDataContent
        {
            { audio, "file", "audio.wav" },
            { new StringContent(config.Model), "model" },
        };
        if (!string.IsNullOrWhiteSpace(idioma) && !idioma.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
            form.Add(new StringContent(idioma.Trim()), "language");

        using var req = new HttpRequestMessage(HttpMethod.Post, ResolverUrlTranscripcion(config.BaseUrl)) { Content = form };
        // An explicit ApiKey takes precedence. Only without one is SesionAgente.Aplicar used.
        if (!string.IsNullOrEmpty(config.ApiKey))
            req.Headers.Add("Authorization", $"Bearer {config.ApiKey}");
        else
            SesionAgente.Aplicar(req);

        using var resp = await _http.SendAsync(req);
        var content = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Whisper HTTP {(int)resp.StatusCode}: {content}");

        try
        {
            return (JsonSerializer.Deserialize<TranscriptionResponse>(content)?.Text ?? "").Trim();
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Whisper devolvió JSON inválido: {ex.Message}\n{content}", ex);
        }
    }

    private class TranscriptionResponse
    {
        [JsonPropertyName("text")] public string? Text { get; set; }
    }
}

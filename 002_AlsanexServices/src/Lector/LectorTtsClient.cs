/*
 * Converts text to speech by POSTing JSON to the TTS endpoint with account and agent headers plus
 * session data from SesionAgente.Aplicar. It buffers the whole response body as raw float32 PCM.
 * Sample rate and channel count come from response headers, defaulting to 24000 and 1, and
 * TtsAudio derives the duration from them.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Alsanex.Services.Lector;

/// <summary>
/// Llama a POST /api/asistente/tts/stream con el texto y devuelve el audio PCM
/// (float32, little-endian) listo para reproducir vía <see cref="Alsanex.Costuras.IReproductorAudio"/>.
/// </summary>
public class LectorTtsClient
{
    private readonly HttpClient _http;

    public LectorTtsClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
        // This also overwrites the timeout of a supplied client; HttpClient throws
        // InvalidOperationException if Timeout is changed after it has sent a request.
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    public async Task<TtsAudio> GetSpeechAsync(
        string apiBaseUrl,
        string text,
        int cuentaId,
        string agenteId,
        string? voice = null,
        int? modeloVozId = null,
        CancellationToken ct = default)
    {
        // Rejects blank text before any network call.
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Texto vacío", nameof(text));

        var body = new TtsRequest
        {
            Text = text,
            Voice = string.IsNullOrWhiteSpace(voice) ? null : voice,
            ModeloVozId = modeloVozId,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl.TrimEnd('/') + "/api/asistente/tts/stream");
        req.Content = JsonContent.Create(body);
        req.Headers.Add("X-Cuenta-Id", cuentaId.ToString());
        req.Headers.Add("X-Agente-Id", agenteId);
        SesionAgente.Aplicar(req);

        // ResponseHeadersRead completes once headers arrive, so the rate and channel headers can
        // be read before the body.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            // The server's error body goes into the message; the caller logs it and shows an error
            // state.
            throw new HttpRequestException($"TTS HTTP {(int)resp.StatusCode}: {err}");
        }

        var sampleRate = TryReadIntHeader(resp.Headers, "X-TTS-Sample-Rate") ?? 24000;
        var channels = TryReadIntHeader(resp.Headers, "X-TTS-Channels") ?? 1;

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        // The entire body is buffered, so playback starts only after the download finishes.
        await stream.CopyToAsync(ms, ct);
        return new TtsAudio
        {
            PcmFloat32Bytes = ms.ToArray(),
            SampleRate = sampleRate,
            Channels = channels,
        };
    }

    private static int? TryReadIntHeader(System.Net.Http.Headers.HttpResponseHeaders headers, string name)
    {
        // Returns the first value that parses; for values "abc" and "48000" it returns 48000, and
        // for no parseable value it returns null, which triggers the defaults.
        if (!headers.TryGetValues(name, out var values)) return null;
        foreach (var v in values)
        {
            if (int.TryParse(v, out var n)) return n;
        }
        return null;
    }

    private class TtsRequest
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("voice")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Voice { get; set; }
        [JsonPropertyName("modeloVozId")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ModeloVozId { get; set; }
    }
}

/// <summary>PCM crudo + metadata para reproducir.</summary>
public class TtsAudio
{
    public byte[] PcmFloat32Bytes { get; set; } = Array.Empty<byte>();
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    /// <summary>
    /// Each float32 sample is 4 bytes: 192000 bytes, 2 channels, 24000 Hz gives 192000/4/2/24000 =
    /// 1.0 s. A zero rate or channel count yields 0 instead of dividing by zero.
    /// </summary>
    public double DurationSeconds =>
        SampleRate > 0 && Channels > 0
            ? PcmFloat32Bytes.Length / 4.0 / Channels / SampleRate
            : 0.0;
}

using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alsanex.Services.Dictado;

/// <summary>
/// Cliente del chat del asistente público (SSE) — consume
/// `/api/asistente/chat/stream` desde el escritorio.
/// </summary>
public class AsistentePreguntarClient
{
    private readonly HttpClient _http;

    public AsistentePreguntarClient(HttpClient? http = null)
    {
        // An injected client is used as given and keeps its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }

    public class AsistenteChunk
    {
        /// <summary>Texto chico (delta) — para mostrar al usuario en tiempo real.</summary>
        public string? Text { get; set; }

        /// <summary>Respuesta completa al final del stream.</summary>
        public string? FullResponse { get; set; }

        /// <summary>True si es el chunk final.</summary>
        public bool IsFinal { get; set; }
    }

    /// <summary>
    /// Yields zero or more text deltas, then exactly one chunk with IsFinal set; server failures
    /// come out as exceptions while enumerating.
    /// </summary>
    public async IAsyncEnumerable<AsistenteChunk> PreguntarStreamAsync(
        string pregunta,
        string apiBaseUrl,
        int cuentaId,
        string agenteId,
        int modeloIAId,
        string? asistenteAgenteId,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A blank question yields nothing, not even a final chunk, and no request is sent.
        if (string.IsNullOrWhiteSpace(pregunta)) yield break;
        if (string.IsNullOrEmpty(apiBaseUrl))
            throw new InvalidOperationException("apiBaseUrl vacío");
        if (modeloIAId <= 0)
            throw new InvalidOperationException("modeloIAId inválido");

        var url = apiBaseUrl.TrimEnd('/') + "/api/asistente/chat/stream";

        var body = new ChatRequest
        {
            Messages = new[]
            {
                new ChatMessage { Role = "user", Content = pregunta }
            },
            ModelId = modeloIAId,
            // Si no se pasa, el campo se omite del request.
            AgentId = asistenteAgenteId,
            // "asistente" = chat del asistente, separado del seguimiento operativo del agente.
            Modo = "asistente"
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        // Formatted with the current culture; a negative account id keeps its sign.
        req.Headers.Add("X-Cuenta-Id", cuentaId.ToString());
        req.Headers.Add("X-Agente-Id", agenteId);
        // Sesión del agente: viaja también por SSE.
        SesionAgente.Aplicar(req);

        // Leemos respuestas en streaming
        HttpResponseMessage? response = null;
        Stream? stream = null;
        StreamReader? reader = null;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body can be read line by
            // line as the server streams it instead of being buffered whole; the 2-minute default
            // timeout then covers only up to the headers.
            response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync(ct);
                throw new HttpRequestException($"Asistente HTTP {(int)response.StatusCode}: {errBody}");
            }

            stream = await response.Content.ReadAsStreamAsync(ct);
            reader = new StreamReader(stream);

            string? lastFinal = null;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var linea = await reader.ReadLineAsync(ct);
                if (linea == null) break;
                // Only SSE "data: " lines carry payloads; blank separators, comments and other
                // fields such as "event:" are skipped.
                if (linea.Length == 0 || !linea.StartsWith("data: ")) continue;

                // Six characters is the length of "data: ", prefix and space included.
                var json = linea[6..]; // strip "data: "
                if (string.IsNullOrWhiteSpace(json)) continue;

                SsePayload? p;
                try
                {
                    // A malformed line is dropped so one bad event does not end the whole answer.
                    p = JsonSerializer.Deserialize<SsePayload>(json);
                }
                catch
                {
                    continue; // línea inválida, la ignoramos
                }

                if (p is null) continue;
                // An error event ends the stream with an exception, even after partial text has
                // already been yielded.
                if (!string.IsNullOrEmpty(p.Error))
                    throw new InvalidOperationException("Asistente devolvió error: " + p.Error);

                // An event with text is yielded as a delta; fullResponse is read only when text is
                // null, and a later one overwrites an earlier one.
                if (p.Text != null)
                {
                    yield return new AsistenteChunk { Text = p.Text, IsFinal = false };
                }
                else if (p.FullResponse != null)
                {
                    lastFinal = p.FullResponse;
                }
            }

            // The final chunk is always sent once the server closes the stream, even with no
            // fullResponse, so FullResponse can be null and callers must not assume it holds text.
            yield return new AsistenteChunk
            {
                Text = null,
                FullResponse = lastFinal,
                IsFinal = true
            };
        }
        finally
        {
            // Disposed in reverse order of creation; reader and stream are null if the request
            // failed before the body was opened.
            reader?.Dispose();
            stream?.Dispose();
            response?.Dispose();
        }
    }

    // ---------- Modelos ----------

    private class ChatRequest
    {
        [JsonPropertyName("messages")]
        public ChatMessage[] Messages { get; set; } = Array.Empty<ChatMessage>();

        [JsonPropertyName("modelId")]
        public int ModelId { get; set; }

        /// <summary>
        /// Null fields are left out of the JSON rather than sent as null.
        /// </summary>
        [JsonPropertyName("agentId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AgentId { get; set; }

        /// <summary>"asistente" para el chat del asistente.</summary>
        [JsonPropertyName("modo")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Modo { get; set; }

        /// <summary>
        /// Wikis públicas operativas explícitas. Se omite si va null.
        /// </summary>
        [JsonPropertyName("enabledWikiIds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int[]? EnabledWikiIds { get; set; }

        /// <summary>
        /// Wikis públicas internas explícitas. Se omite si va null.
        /// </summary>
        [JsonPropertyName("enabledInternalWikiIds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int[]? EnabledInternalWikiIds { get; set; }

        /// <summary>
        /// Subset explícito de tool IDs habilitadas para este chat. Se omite si va <c>null</c>.
        /// </summary>
        [JsonPropertyName("enabledToolIds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int[]? EnabledToolIds { get; set; }
    }

    private class ChatMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "";

        [JsonPropertyName("content")]
        public string Content { get; set; } = "";
    }

    /// <summary>Payload de cada chunk SSE.</summary>
    private class SsePayload
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("fullResponse")]
        public string? FullResponse { get; set; }

        [JsonPropertyName("registroConsumoIAId")]
        public long? RegistroConsumoIAId { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}

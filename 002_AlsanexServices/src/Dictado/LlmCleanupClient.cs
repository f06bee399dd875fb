/*
 * Sends speech-to-text transcripts to an OpenAI-style chat completions endpoint and returns the
 * model's cleaned version, either as one result or as a stream of text fragments. Both paths build
 * the same request from an LlmEndpointConfig: a system message with instructions (a built-in
 * Spanish default when none are configured) and the raw transcript as the user message, posted to
 * a URL normalised by ResolverUrlChat. The one-shot CleanupAsync then runs three guardrails on the
 * reply: an empty reply, a leading meta-comment and low word coverage of the original. When any
 * guardrail fails, it falls back to the trimmed raw text. The streaming CleanupStreamAsync can
 * also fold conversation context into the system prompt, reads server-sent event lines as they
 * arrive, and ends with a chunk that carries token usage.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alsanex.Services.Dictado;

/// <summary>
/// Cliente que habla con un endpoint OpenAI-compatible (vLLM, Ollama, LM Studio...) para
/// limpiar la transcripción.
///
/// POST {baseUrl}/v1/chat/completions
/// Body: { model, messages: [{role: "system", content: instructions}, {role: "user", content: rawText}],
///         temperature, max_tokens (500 por defecto) }
/// </summary>
public class LlmCleanupClient
{
    /// <summary>
    /// Shared by both cleanup methods; each request is built per call, so the client itself holds
    /// no per-request state.
    /// </summary>
    private readonly HttpClient _http;

    public LlmCleanupClient(HttpClient? http = null)
    {
        // With no injected client, a new one gets a 60-second timeout; an injected client keeps
        // whatever timeout it already has.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    internal static string ResolverUrlChat(string baseUrl)
    {
        // Trailing slashes are trimmed first so "…/v1/" still matches the /v1 check and no double
        // slash is produced.
        var url = (baseUrl ?? "").Trim().TrimEnd('/');
        if (url.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return url;
        if (url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return url + "/chat/completions";
        return url + "/v1/chat/completions";
    }

    /// <summary>
    /// Result of the non-streaming path. The token counts stay null when the reply has no usage
    /// object, and they are kept even on guardrail fallbacks because the request was still made.
    /// </summary>
    public class CleanupResult
    {
        public string Text { get; set; } = "";
        public int? PromptTokens { get; set; }
        public int? CompletionTokens { get; set; }
    }

    public async Task<CleanupResult> CleanupAsync(string rawText, LlmEndpointConfig config, CancellationToken ct = default)
    {
        // Blank input short-circuits before any config validation or network call and returns an
        // empty result with no token counts.
        if (string.IsNullOrWhiteSpace(rawText))
            return new CleanupResult { Text = string.Empty };
        if (string.IsNullOrEmpty(config.BaseUrl))
            throw new InvalidOperationException("LLM baseUrl vacío");
        if (string.IsNullOrEmpty(config.Model))
            throw new InvalidOperationException("LLM model vacío");

        // Blank configured instructions fall back to the built-in prompt; unlike the streaming
        // path, no conversation context is merged here.
        var instructions = string.IsNullOrWhiteSpace(config.Instructions)
            ? "Eres un sistema que limpia transcripciones de voz a texto. " +
              "RESPONDE ÚNICAMENTE con el texto limpio. Sin prefijos, sin \"Resultado:\", " +
              "sin negritas, sin explicaciones. Si el texto ya está limpio, devuélvelo tal cual."
            : config.Instructions!;

        var body = new ChatRequest
        {
            Model = config.Model,
            Temperature = config.Temperature,
            MaxTokens = config.MaxTokens > 0 ? config.MaxTokens : 500,
            Messages = new[]
            {
                new ChatMessage { Role = "system", Content = instructions },
                new ChatMessage { Role = "user", Content = rawText }
            }
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, ResolverUrlChat(config.BaseUrl)) { Content = JsonContent.Create(body) };
        // An explicit API key goes out as a Bearer header; otherwise the request is handed to
        // SesionAgente.Aplicar before sending.
        if (!string.IsNullOrEmpty(config.ApiKey))
            req.Headers.Add("Authorization", $"Bearer {config.ApiKey}");
        else
            SesionAgente.Aplicar(req);

        // ResponseContentRead buffers the whole body, so it can be read as one string and quoted
        // in error messages.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        var content = await resp.Content.ReadAsStringAsync(ct);
        // A non-success status raises with both the numeric code and the raw body text.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"LLM HTTP {(int)resp.StatusCode}: {content}");

        ChatResponse? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<ChatResponse>(content);
        }
        catch (JsonException ex)
        {
            // Malformed JSON is rethrown with the raw body appended, keeping the JSON exception as
            // the inner exception.
            throw new InvalidOperationException($"LLM devolvió JSON inválido: {ex.Message}\n{content}", ex);
        }

        // Only the first choice is used. A missing or empty choices array, or a null message
        // content, collapses to an empty string, which the empty-reply guardrail turns into a
        // raw-text fallback.
        var returnedText = parsed?.Choices is { Length: > 0 }
            ? parsed.Choices[0].Message?.Content ?? ""
            : "";
        var trimmed = returnedText.Trim();
        var promptTokens = parsed?.Usage?.PromptTokens;
        var completionTokens = parsed?.Usage?.CompletionTokens;

        // GUARDRAIL: si la respuesta está vacía, devuelve el texto crudo.
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            DictadoLogger.Log("[LLM] Respuesta vacía — usando texto crudo de Whisper");
            // Returning the trimmed raw text rather than an empty result keeps the dictation from
            // being lost.
            return new CleanupResult { Text = rawText.Trim(), PromptTokens = promptTokens, CompletionTokens = completionTokens };
        }

        // GUARDRAIL: detectar respuestas "meta" que agregan comentarios sobre el proceso.
        var metaCommentPatterns = new[]
        {
            @"^el texto (ya )?(est[áa]|es) (limpio|correcto)",
            @"^aqu[íi] tienes",
            @"^aqu[íi] est[áa]",
            @"^claro,? aqu[íi]",
            @"^resultado\s*:",
            @"^texto limpio\s*:",
        };
        // Patterns are anchored at the start, so only the opening of the reply counts, and not when
        // the dictation itself opens that way. Only the first match triggers extraction.
        foreach (var pattern in metaCommentPatterns)
        {
            if (Regex.IsMatch(trimmed, pattern, RegexOptions.IgnoreCase) && !Regex.IsMatch(rawText.Trim(), pattern, RegexOptions.IgnoreCase))
            {
                DictadoLogger.Log($"[LLM] Respuesta contiene meta-comentario ('{Truncate(trimmed, 50)}') — intento extraer el texto real");
                // Extraction replaces trimmed. If no marker or blank line is found, the reply
                // comes back unchanged, prefix included, and still goes on to the coverage check.
                trimmed = ExtractAfterMarkers(trimmed);
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    DictadoLogger.Log("[LLM] No se pudo extraer texto útil — usando texto crudo");
                    return new CleanupResult { Text = rawText.Trim(), PromptTokens = promptTokens, CompletionTokens = completionTokens };
                }
                break;
            }
        }

        // GUARDRAIL: cobertura de palabras del original.
        var coverage = WordCoverage(rawText, trimmed);
        // Below 40% the reply is treated as having dropped or rewritten too much. For example, raw
        // "eh pues necesito enviar el informe" counts necesito, enviar and informe. A reply
        // "Enviar reporte" matches only enviar (1/3 ≈ 0.33), so the raw text wins, while "Necesito
        // enviar el informe." scores 1.0 and is kept.
        if (coverage < 0.4)
        {
            DictadoLogger.Log($"[LLM] Cobertura de palabras del original muy baja ({coverage:P0}) — usando texto crudo. Respuesta era: '{Truncate(trimmed, 80)}'");
            return new CleanupResult { Text = rawText.Trim(), PromptTokens = promptTokens, CompletionTokens = completionTokens };
        }

        return new CleanupResult { Text = trimmed, PromptTokens = promptTokens, CompletionTokens = completionTokens };
    }

    /// <summary>
    /// Pulls the cleaned text out of a reply that opens with commentary. The first choice is the
    /// text after a "resultado:" or "texto limpio:" label anywhere in the reply. It skips up to two
    /// asterisks and any newlines, then captures that line plus the following lines up to the first
    /// blank line.
    /// </summary>
    private static string ExtractAfterMarkers(string text)
    {
        var markerMatch = Regex.Match(text, @"(?:resultado|texto limpio)\s*:\s*\*{0,2}\s*\n*([^\n]+(?:\n[^\n]+)*)", RegexOptions.IgnoreCase);
        if (markerMatch.Success)
            return markerMatch.Groups[1].Value.Trim().Trim('*', '"', '\'').Trim();

        // The fallback is everything after the first blank line: "Aquí tienes el texto:\n\nMañana
        // envío el informe." yields "Mañana envío el informe.". A reply with no blank line is
        // returned as it is.
        var paragraphs = text.Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
        if (paragraphs.Length == 2)
            return paragraphs[1].Trim().Trim('*', '"', '\'').Trim();

        return text;
    }

    /// <summary>
    /// Returns the fraction of the raw transcript's counted words that also appear in the reply.
    /// Words of two letters or fewer and the listed filler words are ignored. Repeated input words
    /// count once per occurrence, while the reply is reduced to a set, so word order there doesn't
    /// matter. An input with no counted words scores 1.0, which always passes.
    /// </summary>
    private static double WordCoverage(string input, string response)
    {
        var muletillas = new HashSet<string> { "eh", "em", "mmm", "vale", "mira", "oye", "este", "pues", "o", "sea" };
        var inputWords = ExtractWords(input).Where(w => w.Length > 2 && !muletillas.Contains(w)).ToList();
        if (inputWords.Count == 0) return 1.0;
        var responseWords = ExtractWords(response).ToHashSet();
        return (double)inputWords.Count(w => responseWords.Contains(w)) / inputWords.Count;
    }

    private static IEnumerable<string> ExtractWords(string s)
    {
        // Lowercases first because the character class lists only lowercase letters. Digits,
        // punctuation and any letter outside the class act as separators, so "e-mail" yields "e"
        // and "mail".
        return Regex.Matches(s.ToLowerInvariant(), @"[a-záéíóúñü]+").Select(m => m.Value);
    }

    // --- Streaming ---

    public class StreamChunk
    {
        /// <summary>
        /// Text is set on content fragments. The last chunk has IsFinal true, a null Text and the
        /// token counts gathered during the stream.
        /// </summary>
        public string? Text { get; set; }
        public int? PromptTokens { get; set; }
        public int? CompletionTokens { get; set; }
        public bool IsFinal { get; set; }
    }

    /// <summary>
    /// Serialised request body whose JSON names come from the attributes. Both callers overwrite
    /// the Temperature and MaxTokens defaults.
    /// </summary>
    private class ChatRequest
    {
        [JsonPropertyName("model")] public string Model { get; set; } = "";
        [JsonPropertyName("messages")] public ChatMessage[] Messages { get; set; } = Array.Empty<ChatMessage>();
        [JsonPropertyName("temperature")] public double Temperature { get; set; } = 0.2;
        [JsonPropertyName("max_tokens")] public int MaxTokens { get; set; } = 500;
        [JsonPropertyName("stream")] public bool Stream { get; set; }
        /// <summary>
        /// Left null on the non-streaming path. The streaming path sets it with include_usage so
        /// the server can report usage during the stream.
        /// </summary>
        [JsonPropertyName("stream_options")] public StreamOptions? StreamOptions { get; set; }
    }

    private class StreamOptions
    {
        [JsonPropertyName("include_usage")] public bool IncludeUsage { get; set; } = true;
    }

    private class ChatMessage
    {
        [JsonPropertyName("role")] public string Role { get; set; } = "";
        [JsonPropertyName("content")] public string Content { get; set; } = "";
    }

    /// <summary>
    /// Used both for the full response and for each streamed chunk: the one-shot path reads
    /// Choices[0].Message, the streaming path reads Choices[0].Delta.
    /// </summary>
    private class ChatResponse
    {
        [JsonPropertyName("choices")] public ChatChoice[]? Choices { get; set; }
        [JsonPropertyName("usage")] public ChatUsage? Usage { get; set; }
    }

    private class ChatChoice
    {
        [JsonPropertyName("message")] public ChatMessage? Message { get; set; }
        [JsonPropertyName("delta")] public ChatDelta? Delta { get; set; }
        [JsonPropertyName("finish_reason")] public string? FinishReason { get; set; }
    }

    private class ChatDelta
    {
        [JsonPropertyName("role")] public string? Role { get; set; }
        [JsonPropertyName("content")] public string? Content { get; set; }
    }

    private class ChatUsage
    {
        [JsonPropertyName("prompt_tokens")] public int? PromptTokens { get; set; }
        [JsonPropertyName("completion_tokens")] public int? CompletionTokens { get; set; }
        [JsonPropertyName("total_tokens")] public int? TotalTokens { get; set; }
    }

    /// <summary>
    /// Cuts to maxLen characters and appends an ellipsis, so the output can be maxLen + 1
    /// characters long; shorter strings pass through unchanged.
    /// </summary>
    private static string Truncate(string s, int maxLen) => s.Length > maxLen ? s[..maxLen] + "…" : s;

    /// <summary>
    /// Merges conversation context into the system prompt. A "{contexto}" placeholder is replaced
    /// by the context block, or removed when there is no context. Without a placeholder, the block
    /// is appended after a blank line.
    /// </summary>
    private static string ComposePromptWithContext(string baseInstructions, DictadoContext? contexto)
    {
        if (contexto is null || !contexto.HasAnyContext)
        {
            if (!baseInstructions.Contains("{contexto}")) return baseInstructions;
            return baseInstructions.Replace("{contexto}", "");
        }

        var ctxBlock = BuildContextBlock(contexto);
        if (baseInstructions.Contains("{contexto}")) return baseInstructions.Replace("{contexto}", ctxBlock);
        return baseInstructions + "\n\n" + ctxBlock;
    }

    /// <summary>
    /// Builds a Markdown-style "## CONTEXTO" section, adding each part only when its data is
    /// present. It always ends with the instruction not to invent information absent from the raw
    /// text.
    /// </summary>
    public static string BuildContextBlock(DictadoContext c)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## CONTEXTO");

        if (!string.IsNullOrWhiteSpace(c.Vocabulario))
        {
            // Vocabulary may be separated by commas or newlines, so "API, SLA\nfactura" becomes
            // "API, SLA, factura". Entries left empty after splitting and trimming are dropped,
            // and the heading is written only if at least one term remains.
            var terms = c.Vocabulario!.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            if (terms.Length > 0)
            {
                sb.AppendLine("Términos del dominio (úsalos como referencia para corregir transcripciones cuando suenen parecido):");
                sb.AppendLine(string.Join(", ", terms));
            }
        }

        if (!string.IsNullOrEmpty(c.AppContextHint))
            sb.AppendLine($"El agente está {c.AppContextHint}.");

        var conv = c.Conversacion;
        if (conv is not null)
        {
            var sujetoSb = new System.Text.StringBuilder();
            // Name and language are joined into a single "Cliente:" line, with the language in
            // parentheses after the name; the line is skipped when both are empty.
            if (!string.IsNullOrEmpty(conv.CustomerName)) sujetoSb.Append(conv.CustomerName);
            if (!string.IsNullOrEmpty(conv.CustomerLanguage)) sujetoSb.Append($" ({conv.CustomerLanguage})");
            if (sujetoSb.Length > 0) sb.AppendLine($"Cliente: {sujetoSb}");

            if (!string.IsNullOrEmpty(conv.ConversationType))
            {
                // Known conversation type codes map to readable labels; any other value is written
                // as it is.
                var typeLabel = conv.ConversationType switch
                {
                    "chat" => "Chat de soporte",
                    "email" => "Email",
                    "ticket" => "Ticket",
                    "nota_interna" => "Nota interna del equipo",
                    "asistente" => "Asistente IA interno",
                    _ => conv.ConversationType
                };
                sb.AppendLine($"Tipo de conversación: {typeLabel}");
            }

            if (conv.LastMessages is { Length: > 0 })
            {
                sb.AppendLine("Últimos mensajes:");
                foreach (var m in conv.LastMessages)
                {
                    // English and Spanish role names are normalised to cliente, agente or sistema;
                    // unknown roles pass through unchanged.
                    var role = m.Role switch
                    {
                        "cliente" or "user" => "cliente",
                        "agente" or "assistant" => "agente",
                        "sistema" or "system" => "sistema",
                        _ => m.Role
                    };
                    // Each message is cut to 120 characters to bound the prompt size; a null text
                    // becomes empty.
                    var txt = Truncate(m.Text ?? "", 120);
                    sb.AppendLine($"- [{role}]: {txt}");
                }
            }
        }

        sb.AppendLine();
        sb.AppendLine("Usa este contexto para limpiar la transcripción de forma natural y adaptada (saludo si procede, registro formal/informal según canal, referencia al cliente por nombre cuando ayude). NO inventes información que no esté en el texto crudo.");

        // TrimEnd drops the final newline so the block can be substituted or appended without
        // trailing whitespace.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Streams the cleaned text as it is generated. None of the one-shot guardrails apply here, so
    /// callers receive the model's fragments unfiltered. Because this is an async iterator, the
    /// validation below runs, and its exceptions surface, only when enumeration begins.
    /// </summary>
    public async IAsyncEnumerable<StreamChunk> CleanupStreamAsync(
        string rawText,
        LlmEndpointConfig config,
        DictadoContext? contexto = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            // Blank input ends the sequence with no chunks at all, not even the final usage chunk.
            yield break;
        }
        if (string.IsNullOrEmpty(config.BaseUrl))
            throw new InvalidOperationException("LLM baseUrl vacío");
        if (string.IsNullOrEmpty(config.Model))
            throw new InvalidOperationException("LLM model vacío");

        var baseInstructions = string.IsNullOrWhiteSpace(config.Instructions)
            ? "Eres un sistema que limpia transcripciones de voz a texto. " +
              "RESPONDE ÚNICAMENTE con el texto limpio. Sin prefijos, sin \"Resultado:\", " +
              "sin negritas, sin explicaciones. Si el texto ya está limpio, devuélvelo tal cual."
            : config.Instructions!;

        var instructions = ComposePromptWithContext(baseInstructions, contexto);

        var body = new ChatRequest
        {
            Model = config.Model,
            Temperature = config.Temperature,
            MaxTokens = config.MaxTokens > 0 ? config.MaxTokens : 500,
            Stream = true,
            StreamOptions = new StreamOptions { IncludeUsage = true },
            Messages = new[]
            {
                new ChatMessage { Role = "system", Content = instructions },
                new ChatMessage { Role = "user", Content = rawText }
            }
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, ResolverUrlChat(config.BaseUrl)) { Content = JsonContent.Create(body) };
        if (!string.IsNullOrEmpty(config.ApiKey))
            req.Headers.Add("Authorization", $"Bearer {config.ApiKey}");
        else
            SesionAgente.Aplicar(req);

        // ResponseHeadersRead returns once headers arrive so the body can be read incrementally.
        // Only on a failure status is the body read whole for the error message.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"LLM stream HTTP {(int)resp.StatusCode}: {errBody}");
        }

        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        // Usage may arrive in any chunk, including one with no choices. Each field is updated only
        // by a non-null value, so a later chunk without usage never erases an earlier count.
        int? finalPromptTokens = null;
        int? finalCompletionTokens = null;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;
            // Only server-sent event lines starting with "data: " (including the space) carry
            // payloads; blank separators, comment lines and other fields are skipped.
            if (line.Length == 0 || !line.StartsWith("data: ")) continue;

            var payload = line[6..];
            // "[DONE]" ends the loop, and so does a closed stream without it; both paths reach the
            // final chunk.
            if (payload == "[DONE]") break;

            ChatResponse? chunk;
            try
            {
                chunk = JsonSerializer.Deserialize<ChatResponse>(payload);
            }
            catch
            {
                // A payload that fails to parse is skipped silently, so one bad line does not
                // abort the stream.
                continue;
            }

            if (chunk is null) continue;
            if (chunk.Usage is not null)
            {
                finalPromptTokens = chunk.Usage.PromptTokens ?? finalPromptTokens;
                finalCompletionTokens = chunk.Usage.CompletionTokens ?? finalCompletionTokens;
            }

            var deltaText = chunk.Choices is { Length: > 0 }
                ? chunk.Choices[0].Delta?.Content
                : null;

            // Role-only or empty deltas produce no chunk.
            if (!string.IsNullOrEmpty(deltaText))
            {
                yield return new StreamChunk { Text = deltaText, IsFinal = false };
            }
        }

        // Emitted once, after the loop finishes normally. If cancellation or an exception ends the
        // loop, no final chunk is produced.
        yield return new StreamChunk
        {
            Text = null,
            IsFinal = true,
            PromptTokens = finalPromptTokens,
            CompletionTokens = finalCompletionTokens
        };
    }
}

/*
 * Runs the real dictation clients against a ServidorLocal. Each test registers handlers that
 * answer with canned JSON, server-sent events or WebSocket frames, then checks the values the
 * client returns and the requests the server recorded. Covered here: the guardrails of the LLM
 * cleanup, the context block, the {contexto} placeholder in streamed cleanup, an error event in
 * the assistant stream, and the live-dictation WebSocket in its success and failure cases.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Alsanex.Services.Dictado;

namespace AlsanexServices.Tests.Orquestacion;

/// <summary>Rules of the dictation clients: LLM guardrails and context block, assistant SSE errors, live dictation.</summary>
public class ClientesReglasTests
{
    /// <summary>
    /// Padded with spaces on purpose: every fallback case expects the trimmed text, which shows the
    /// raw input is trimmed before it is returned.
    /// </summary>
    private const string Crudo = "  eh pues el presupuesto está listo para enviar  ";

    /// <summary>
    /// Cases in order: a clean answer is kept; an empty answer falls back to the raw text; a
    /// "Resultado:" label and bold markers are removed; a preamble and quotes are removed; a
    /// preamble followed only by "**" falls back; unrelated text falls back to the raw text.
    /// </summary>
    [Theory]
    [InlineData("El presupuesto está listo para enviar.", "El presupuesto está listo para enviar.")]
    [InlineData("", "eh pues el presupuesto está listo para enviar")]
    [InlineData("Resultado: **El presupuesto está listo para enviar.**", "El presupuesto está listo para enviar.")]
    [InlineData("Aquí tienes el texto:\n\n\"El presupuesto está listo para enviar.\"", "El presupuesto está listo para enviar.")]
    [InlineData("Aquí tienes:\n\n**", "eh pues el presupuesto está listo para enviar")]
    [InlineData("Hoy hace sol en Madrid y no hay nada más.", "eh pues el presupuesto está listo para enviar")]
    public async Task LasSalvaguardasDelPulidoDevuelvenElTextoUtilOElCrudo(string respuesta, string esperado)
    {
        using var s = new ServidorLocal();
        // A chat-completions style answer whose usage carries 8 completion tokens, the count
        // asserted below.
        s.Ruta("/v1/chat/completions", (ctx, _) => ServidorLocal.Responder(ctx, 200, JsonSerializer.Serialize(new
        {
            choices = new[] { new { message = new { role = "assistant", content = respuesta } } },
            usage = new { prompt_tokens = 30, completion_tokens = 8 },
        })));
        // The ApiKey is expected to reach the server as a Bearer Authorization header.
        var cfg = new LlmEndpointConfig { BaseUrl = s.Url, Model = "pulidor", ApiKey = "clave-llm" };

        var r = await new LlmCleanupClient().CleanupAsync(Crudo, cfg);

        Assert.Equal(esperado, r.Text);
        Assert.Equal(8, r.CompletionTokens);
        Assert.Equal("Bearer clave-llm", (await s.Esperar("/v1/chat/completions")).Cabeceras["Authorization"]);
    }

    [Fact]
    public void ElBloqueDeContextoResumeVocabularioDestinoYConversacion()
    {
        // The vocabulary mixes spaces, a newline and empty entries; the expected block holds only
        // "Alsanex, Veltano", so blanks are trimmed and empty items dropped.
        var c = new DictadoContext
        {
            AppNombre = "Outlook",
            Vocabulario = " Alsanex ,\nVeltano,, ",
            AppContextHint = "redactando un email",
            Conversacion = new DictadoContextMessage
            {
                CustomerName = "Ana", CustomerLanguage = "es", ConversationType = "nota_interna",
                LastMessages = new[]
                {
                    new ContextMessageItem { Role = "user", Text = "hola" },
                    new ContextMessageItem { Role = "assistant", Text = new string('x', 130) },
                    new ContextMessageItem { Role = "bot", Text = "ok" },
                },
            },
        };

        // CRLF is replaced by LF first, so the test passes whatever line ending the builder uses.
        var lineas = LlmCleanupClient.BuildContextBlock(c).Replace("\r\n", "\n").Split('\n');

        // Roles map user to cliente and assistant to agente, while an unknown role such as bot
        // stays as it is. A 130-character message is cut to 120 plus an ellipsis, and
        // "nota_interna" becomes a readable label. The final line is checked only by its prefix.
        Assert.Equal(new[]
        {
            "## CONTEXTO",
            "Términos del dominio (úsalos como referencia para corregir transcripciones cuando suenen parecido):",
            "Alsanex, Veltano",
            "El agente está redactando un email.",
            "Cliente: Ana (es)",
            "Tipo de conversación: Nota interna del equipo",
            "Últimos mensajes:",
            "- [cliente]: hola",
            "- [agente]: " + new string('x', 120) + "…",
            "- [bot]: ok",
            "",
        }, lineas[..^1]);
        Assert.StartsWith("Usa este contexto", lineas[^1]);
    }

    [Fact]
    public async Task ElPulidoEnStreamColocaElContextoEnSuMarcaOLaQuitaSinContexto()
    {
        using var s = new ServidorLocal();
        // The stream includes a data line that is not JSON and a usage chunk with an empty choices
        // array. The first two chunks must be the text and then the final chunk, so the bad line
        // yields neither.
        s.Ruta("/v1/chat/completions", (ctx, _) => ServidorLocal.Sse(ctx,
            "{\"choices\":[{\"delta\":{\"content\":\"Listo.\"}}]}", "no es json", "{\"choices\":[],\"usage\":{\"prompt_tokens\":12,\"completion_tokens\":2}}", "[DONE]"));
        // BaseUrl here is the full endpoint path, not only the "/v1" root, and the instructions
        // hold the {contexto} mark that the block replaces.
        var cfg = new LlmEndpointConfig { BaseUrl = s.Url + "/v1/chat/completions", Model = "pulidor", Instructions = "Limpia.\n{contexto}\nFin." };
        var llm = new LlmCleanupClient();
        // The first context has a hint, so it yields a block. The second has only an app name,
        // which yields nothing: the expected prompt below is "Limpia.\n\nFin.".
        var contextos = new[] { new DictadoContext { AppContextHint = "en un chat" }, new DictadoContext { AppNombre = "Bloc de notas" } };

        foreach (var contexto in contextos)
        {
            var trozos = new List<LlmCleanupClient.StreamChunk>();
            await foreach (var t in llm.CleanupStreamAsync("listo", cfg, contexto)) trozos.Add(t);
            Assert.Equal("Listo.", trozos[0].Text);
            Assert.True(trozos[1].IsFinal);
            Assert.Equal(2, trozos[1].CompletionTokens);
        }

        // Takes the first message of each request, which is the system prompt, in the order the
        // requests were made.
        var sistemas = s.Peticiones.Select(p => JsonDocument.Parse(p.Cuerpo).RootElement.GetProperty("messages")[0].GetProperty("content").GetString()).ToList();
        Assert.Equal("Limpia.\n" + LlmCleanupClient.BuildContextBlock(contextos[0]) + "\nFin.", sistemas[0]);
        Assert.Equal("Limpia.\n\nFin.", sistemas[1]);
    }

    [Fact]
    public async Task UnErrorEnElStreamDelAsistenteCortaLaRespuestaConExcepcion()
    {
        using var s = new ServidorLocal();
        // Text, then an error event, then more text that must never reach the caller.
        s.Ruta("/api/asistente/chat/stream", (ctx, _) => ServidorLocal.Sse(ctx, "{\"text\":\"Hola\"}", "{\"error\":\"Sin saldo de IA\"}", "{\"text\":\" nunca\"}"));
        var recibidos = new List<string?>();

        // The error event must end the enumeration with InvalidOperationException; only "Hola",
        // sent before it, is delivered.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            await foreach (var c in new AsistentePreguntarClient().PreguntarStreamAsync("¿saldo?", s.Url, 7, "ag-1", 5, "as-1"))
                recibidos.Add(c.Text);
        });

        Assert.Contains("Sin saldo de IA", ex.Message);
        Assert.Equal(new[] { "Hola" }, recibidos);
    }

    /// <summary>The live-dictation peer: permission from the panel, then the WebSocket of the speech model.</summary>
    private static ServidorLocal ServidorDirecto(string final, List<string> textos, List<int> binarios)
    {
        var s = new ServidorLocal();
        // "sin-permiso" makes the panel refuse. Otherwise it grants access and points the client
        // at this same server's "/ws" path, with http swapped for ws.
        s.Ruta("/api/dictado/directo", (ctx, _) => ServidorLocal.Responder(ctx, 200, final == "sin-permiso"
            ? "{\"disponible\":false,\"motivo\":\"modelo\"}"
            : JsonSerializer.Serialize(new { disponible = true, url = s.Url.Replace("http", "ws") + "/ws", apiKey = "k-temporal", modelo = "stt-rt", terminos = new[] { "Alsanex" } })));
        s.Ruta("/ws", async (ctx, _) =>
        {
            // Counts binary frames and logs text frames until an empty text frame arrives, then
            // answers according to the scenario.
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var buf = new byte[64 * 1024];
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, default);
                if (r.MessageType == WebSocketMessageType.Binary) { binarios.Add(r.Count); continue; }
                textos.Add(Encoding.UTF8.GetString(buf, 0, r.Count));
                if (r.Count == 0) break; // empty text message: no more audio
            }
            async Task Mandar(string json) => await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default);
            // One final token and one non-final token. The expected result "Hola mundo." shows
            // that non-final tokens and the "<end>" token are left out.
            await Mandar("{\"tokens\":[{\"text\":\"Hola\",\"is_final\":true},{\"text\":\" mun\",\"is_final\":false}]}");
            // Closes without a "finished" message, which the client must report as an early close.
            if (final == "cierre") { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default); return; }
            await Mandar(final == "error"
                ? "{\"error_code\":400,\"error_message\":\"audio inválido\"}"
                : "{\"tokens\":[{\"text\":\" mundo.\",\"is_final\":true},{\"text\":\"<end>\",\"is_final\":true}]}");
            await Mandar("{\"finished\":true}");
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
        });
        return s;
    }

    [Fact]
    public async Task ElDictadoEnDirectoMandaConfiguracionYAudioYDevuelveLosTokensFinales()
    {
        List<string> textos = new(); List<int> binarios = new();
        using var s = ServidorDirecto("ok", textos, binarios);

        // The URL has a trailing slash and the language " ES " is padded and upper-case; the
        // config frame must carry "es" and the sample rate from the callback.
        var directo = DictadoDirecto.Empezar(s.Url + "/", " ES ", () => 16000);
        directo.Enviar(new byte[3200]);
        directo.Enviar(new byte[1600]);
        var texto = await directo.TerminarAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("Hola mundo.", texto);
        Assert.Equal(new[] { 3200, 1600 }, binarios);
        // The last text frame must be the empty one that marks the end of the audio.
        Assert.Equal("", textos[^1]);
        var cfg = JsonDocument.Parse(textos[0]).RootElement;
        Assert.Equal("stt-rt", cfg.GetProperty("model").GetString());
        Assert.Equal("pcm_s16le", cfg.GetProperty("audio_format").GetString());
        Assert.Equal(16000, cfg.GetProperty("sample_rate").GetInt32());
        Assert.Equal("es", cfg.GetProperty("language_hints")[0].GetString());
        Assert.Equal("Alsanex", cfg.GetProperty("context").GetProperty("terms")[0].GetString());
        Assert.Equal("Bearer k-temporal", (await s.Esperar("/ws")).Cabeceras["Authorization"]);
    }

    [Theory]
    [InlineData("error", "audio inválido")]
    [InlineData("cierre", "cerró la conexión antes de terminar")]
    [InlineData("sin-permiso", "no es de tiempo real")]
    public async Task SiElDirectoFallaNoDaTextoYDiceDondeSeQuedo(string final, string motivo)
    {
        using var s = ServidorDirecto(final, new(), new());

        // This time there is no trailing slash and the language is "auto"; each failure scenario
        // must give a null text.
        var directo = DictadoDirecto.Empezar(s.Url, "auto", () => 16000);
        directo.Enviar(new byte[320]);

        Assert.Null(await directo.TerminarAsync(TimeSpan.FromSeconds(5)));
        // Estado must name where it failed: the model's error message, the early close, or the
        // model not being real-time.
        Assert.Contains(motivo, directo.Estado);
    }
}

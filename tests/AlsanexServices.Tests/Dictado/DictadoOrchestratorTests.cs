/*
 * Runs DictadoOrchestrator end to end through Montaje. A local HTTP server answers the LLM and
 * assistant routes, fake hotkeys start and stop recording, and a fake injector records what is
 * typed or pasted. Each test first installs its routes on m.Servidor and then presses the keys. It
 * then reads back the request the orchestrator sent and the telemetry record it posted.
 * DictarAsync holds the sequence most tests share: start, press Dictar to record, press it again
 * to stop, then collect the record and the chat request.
 */
using System.Text.Json;
using Alsanex.Services.Dictado;

namespace AlsanexServices.Tests.Orquestacion;

/// <summary>Dictation through DictadoOrchestrator: Whisper, the LLM or the assistant, typing into the target.</summary>
public class DictadoOrchestratorTests
{
    /// <summary>
    /// Builds one streaming chat-completions delta. For example, Chunk("Hola") serializes to
    /// {"choices":[{"delta":{"content":"Hola"}}]}, and the orchestrator reads only
    /// choices[0].delta.content from it.
    /// </summary>
    private static string Chunk(string texto) => JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = texto } } } });

    /// <summary>Two presses of the Dictar key; returns the LLM request and the telemetry record.</summary>
    private static async Task<(Peticion Llm, JsonElement Registro)> DictarAsync(Montaje m)
    {
        await m.ArrancarAsync();
        // The hook has to be up after start, because the presses below go through it.
        Assert.True(m.Hotkeys.IsInstalled);
        m.Hotkeys.Pulsar(DictadoModo.Dictar);
        // The first press only starts recording. The second press stops it, which sets off
        // transcription and the LLM call.
        Assert.True(m.Grabador.IsRecording);
        m.Hotkeys.Pulsar(DictadoModo.Dictar);
        // The record is awaited first, so by the time the chat request is fetched the whole
        // dictation has run.
        var registro = await m.RegistroAsync();
        return (await m.Servidor.Esperar("/v1/chat/completions"), registro);
    }

    [Fact]
    public async Task DosPulsacionesDeDictarTecleanElTextoPulidoConElContextoDeLaConversacion()
    {
        using var m = new Montaje();
        m.ContextoPagina = new DictadoContextMessage
        {
            CustomerName = "Ana", CustomerLanguage = "es", ConversationType = "chat",
            LastMessages = new[] { new ContextMessageItem { Role = "user", Text = "¿Me envías el presupuesto?" } },
        };
        // Streams three deltas, then a chunk with empty choices that carries only usage, then
        // [DONE]. The deltas must be joined in order, and completion_tokens (9) must be taken from
        // the usage-only chunk.
        m.Servidor.Ruta("/v1/chat/completions", (ctx, _) => ServidorLocal.Sse(ctx,
            Chunk("El presupuesto "), Chunk("está listo para enviar."), Chunk(" Un saludo."),
            "{\"choices\":[],\"usage\":{\"prompt_tokens\":40,\"completion_tokens\":9}}", "[DONE]"));

        var (llm, registro) = await DictarAsync(m);

        // The three fragments concatenate exactly, so the inner spaces of "El presupuesto " and "
        // Un saludo." are kept rather than trimmed.
        Assert.Equal("El presupuesto está listo para enviar. Un saludo.", m.Inyector.Tecleado);
        var mensajes = JsonDocument.Parse(llm.Cuerpo).RootElement.GetProperty("messages");
        // The system prompt is messages[0]. It opens with the cleanup instruction and a CONTEXTO
        // section built from ContextoPagina, where the customer appears as name and language, and
        // a message with role "user" is rendered as "[cliente]".
        var sistema = mensajes[0].GetProperty("content").GetString()!;
        Assert.StartsWith("Limpia el dictado.\n\n## CONTEXTO", sistema);
        Assert.Contains("Alsanex, Veltano", sistema);
        Assert.Contains("Cliente: Ana (es)", sistema);
        Assert.Contains("- [cliente]: ¿Me envías el presupuesto?", sistema);
        // messages[1] is the raw transcription, passed through unchanged.
        Assert.Equal(m.Transcripcion, mensajes[1].GetProperty("content").GetString());
        Assert.Equal("ok", registro.GetProperty("resultado").GetString());
        Assert.True(registro.GetProperty("conContexto").GetBoolean());
        Assert.Equal(9, registro.GetProperty("tokensOutLlm").GetInt32());
        Assert.True(m.Hotkeys.IsInstalled); // the hook comes back after typing
    }

    [Fact]
    public async Task UnMetaComentarioDelLlmTecleaLaTranscripcion()
    {
        using var m = new Montaje();
        // The reply opens with a sentence about the text instead of the text itself. The whole
        // reply is then dropped: the transcription is typed and logged as textoLimpio, and the
        // result still counts as ok.
        m.Servidor.Ruta("/v1/chat/completions", (ctx, _) => ServidorLocal.Sse(ctx,
            Chunk("Aquí tienes el texto limpio:"), Chunk("\nEl presupuesto está listo."), "[DONE]"));

        var (_, registro) = await DictarAsync(m);

        Assert.Equal(m.Transcripcion, m.Inyector.Tecleado);
        Assert.Equal("ok", registro.GetProperty("resultado").GetString());
        Assert.Equal(m.Transcripcion, registro.GetProperty("textoLimpio").GetString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UnFalloDelLlmTecleaLaTranscripcionSoloConPegar(bool pegar)
    {
        using var m = new Montaje();
        m.Configuracion.Humano.PegarTextoDictado = pegar;
        // A 503 makes the record error_llm, with the status inside errorMensaje. The raw
        // transcription is typed only when PegarTextoDictado is on; otherwise nothing is typed.
        m.Servidor.Ruta("/v1/chat/completions", (ctx, _) => ServidorLocal.Responder(ctx, 503, "{\"error\":\"modelo caído\"}"));

        var (_, registro) = await DictarAsync(m);

        Assert.Equal(pegar ? m.Transcripcion : "", m.Inyector.Tecleado);
        Assert.Equal("error_llm", registro.GetProperty("resultado").GetString());
        Assert.Contains("503", registro.GetProperty("errorMensaje").GetString());
    }

    [Fact]
    public async Task PegarDelPopupAunAbiertoVaALaVentanaDelUltimoDictado()
    {
        using var m = new Montaje();
        m.Configuracion.Humano.MostrarPopupDictado = true;
        m.Servidor.Ruta("/v1/chat/completions", (ctx, _) => ServidorLocal.Sse(ctx, Chunk("El presupuesto está listo."), "[DONE]"));
        // Activa is the window handle seen as foreground when a dictation starts. The first
        // dictation is taken in window 0x2002.
        m.Detector.Activa = 0x2002;
        await DictarAsync(m);
        // Waits for the first dictation to end fully, so that the next two presses start a new one
        // instead of acting on the old one.
        await Espera.Hasta(() => m.Dictado.CurrentActivity == null, "fin del primer dictado");

        m.Detector.Activa = 0x1001;
        m.Hotkeys.Pulsar(DictadoModo.Dictar);
        m.Hotkeys.Pulsar(DictadoModo.Dictar);
        // Two posted records mean the second dictation has finished.
        await Espera.Hasta(() => m.Servidor.Peticiones.Count(p => p.Ruta == "/api/dictado/registro") == 2, "registro del segundo dictado");
        // Across both dictations there is still only one popup, and it stays visible.
        var popup = Assert.Single(m.Ui.PopupsTexto);
        Assert.True(popup.IsVisible);
        // Pasting from that popup targets the window of the latest dictation (0x1001), not the
        // window where the popup first appeared.
        popup.Pegar("El presupuesto está listo.");

        await Espera.Hasta(() => m.Inyector.Pegados.Count == 1, "el pegado");
        Assert.Equal(("El presupuesto está listo.", (nint)0x1001), m.Inyector.Pegados[0]);
    }

    [Fact]
    public async Task PreguntarTecleaLaRespuestaDelAsistenteSegunLlega()
    {
        using var m = new Montaje();
        m.Transcripcion = "¿cuál es la capital de Francia?";
        // The assistant stream sends "text" fragments and then a "fullResponse" event. The typed
        // text is built from the fragments as they arrive.
        m.Servidor.Ruta("/api/asistente/chat/stream", (ctx, _) => ServidorLocal.Sse(ctx,
            "{\"text\":\"La capital \"}", "{\"text\":\"es París.\"}", "{\"text\":\" Nada más.\"}", "{\"fullResponse\":\"La capital es París. Nada más.\"}"));
        await m.ArrancarAsync();
        // After start, one Preguntar hotkey is registered per assistant. Here as-1 is bound to
        // KeyP.
        Assert.Contains(m.Hotkeys.Registros, r => r.Modo == DictadoModo.Preguntar && r.AsistenteId == "as-1" && r.Config?.Code == "KeyP");

        m.Hotkeys.Pulsar(DictadoModo.Preguntar, "as-1");
        // While recording, CurrentActivity is the pair (mode, assistant id).
        Assert.Equal((DictadoModo.Preguntar, "as-1"), m.Dictado.CurrentActivity);
        m.Hotkeys.Pulsar(DictadoModo.Preguntar, "as-1");
        var registro = await m.RegistroAsync();

        Assert.Equal("La capital es París. Nada más.", m.Inyector.Tecleado);
        Assert.Equal("pregunta", registro.GetProperty("modo").GetString());
        Assert.Contains("Function:AsistenteVoz/Sabio", m.Ui.Indicadores[0].Estados);
        var peticion = await m.Servidor.Esperar("/api/asistente/chat/stream");
        // Account and agent ids travel as headers. The body carries the model id, the assistant id
        // and the transcription as the first message.
        Assert.Equal(Montaje.CuentaId.ToString(), peticion.Cabeceras["X-Cuenta-Id"]);
        Assert.Equal(Montaje.AgenteId, peticion.Cabeceras["X-Agente-Id"]);
        var cuerpo = JsonDocument.Parse(peticion.Cuerpo).RootElement;
        Assert.Equal(5, cuerpo.GetProperty("modelId").GetInt32());
        Assert.Equal("as-1", cuerpo.GetProperty("agentId").GetString());
        Assert.Equal(m.Transcripcion, cuerpo.GetProperty("messages")[0].GetProperty("content").GetString());
    }
}

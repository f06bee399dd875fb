// Stand-in of the agent panel for this project: the dictation, assistant, TTS and translation calls of
// the panel's API (shared/API.md), answered from what each request sends.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace PanelStub;

static class ApiPanel
{
    /// <summary>Términos propios de la cuenta de pruebas: van en la config y en el permiso del directo.</summary>
    static readonly string[] Terminos = ["Alsanex", "Veltano", "LorveRo"];

    static readonly char[] Signos = "¿?¡!.,;:«»\"'()".ToCharArray();

    /// <summary>Un atajo en la forma que guarda el panel: JSON con los modificadores y el KeyboardEvent.code.</summary>
    static string Atajo(string code) => JsonSerializer.Serialize(new { ctrl = true, alt = true, shift = false, meta = false, code });

    public static void MapPanel(this WebApplication app)
    {
        app.MapGet("/api/dictado/config", (HttpRequest req) =>
        {
            if (!int.TryParse(req.Headers["X-Cuenta-Id"], out var cuenta) || string.IsNullOrWhiteSpace(req.Headers["X-Agente-Id"]))
                return Http.Error(400, "Faltan la cuenta o el agente (X-Cuenta-Id, X-Agente-Id).");
            var agente = req.Headers["X-Agente-Id"].ToString();
            var origen = Http.Origen(req);
            Console.WriteLine($"[Panel] Config de dictado para la cuenta {cuenta}, agente {agente}");
            return Results.Json(new
            {
                whisper = new { baseUrl = origen, model = "whisper-pruebas", apiKey = "" },
                llm = new { baseUrl = origen, model = "redactor-pruebas", apiKey = "", temperature = 0.2, maxTokens = 500, instructions = "", vocabulario = string.Join(", ", Terminos) },
                agenteIaDictado = new { id = $"dictado-{cuenta}", nombre = "Dictado", modeloIAId = 1, modeloAudioId = 1, guardarTextoLog = true },
                lector = new { modeloVozId = 1, voz = "tono" },
                asistentesIA = new[]
                {
                    new { agenteId = $"asistente-{cuenta}", nombre = "Asistente de pruebas", modeloIAId = 1, esPredeterminado = true, teclaMenu = "1",
                          hotkey = Atajo("KeyP"), sinMarkdown = true, salidaVoz = false, voz = "tono", modeloVozId = 1, mostrarPopup = true, pegarTexto = true },
                },
                humano = new
                {
                    hotkey = Atajo("KeyD"), hotkeyLector = Atajo("KeyL"), hotkeyTraducir = Atajo("KeyT"), hotkeyMenuVeltano = Atajo("KeyM"),
                    idioma = "es", vozLector = "tono", modeloVozLectorId = 1,
                    pegarTextoDictado = true, mostrarPopupDictado = true, pulirTextoDictado = true,
                },
            });
        });

        app.MapPost("/api/dictado/registro", async (HttpRequest req) =>
        {
            if (!int.TryParse(req.Headers["X-Cuenta-Id"], out var cuenta) || string.IsNullOrWhiteSpace(req.Headers["X-Agente-Id"]))
                return Http.Error(400, "Faltan la cuenta o el agente (X-Cuenta-Id, X-Agente-Id).");
            if (await Http.Cuerpo(req) is not { ValueKind: JsonValueKind.Object } r)
                return Http.Error(400, "El registro no es un objeto JSON.");
            Console.WriteLine($"[Panel] Registro de dictado (cuenta {cuenta}, agente {req.Headers["X-Agente-Id"]}): modo={Http.Texto(r, "modo")} " +
                              $"resultado={Http.Texto(r, "resultado")} audio={Http.Entero(r, "duracionAudioMs")} ms total={Http.Entero(r, "latenciaTotalMs")} ms " +
                              $"texto='{Http.Texto(r, "textoLimpio") ?? Http.Texto(r, "textoCrudo")}'");
            return Results.NoContent();
        });

        app.MapPost("/api/dictado/directo", (HttpRequest req) =>
        {
            // Una clave de un solo uso y corta vida para el WebSocket del directo.
            var clave = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            ApiIa.ClavesDirecto[clave] = DateTime.UtcNow.AddMinutes(5);
            var ws = (req.IsHttps ? "wss://" : "ws://") + req.Host + ApiIa.RutaDirecto;
            return Results.Json(new { disponible = true, motivo = (string?)null, url = ws, apiKey = clave, modelo = "directo-pruebas", terminos = Terminos });
        });

        app.MapPost("/api/asistente/chat/stream", async (HttpContext ctx) =>
        {
            if (await Http.Cuerpo(ctx.Request) is not { ValueKind: JsonValueKind.Object } b)
                return Http.Error(400, "La petición no es un objeto JSON.");
            // La pregunta es el último mensaje del usuario.
            string? pregunta = null;
            if (b.TryGetProperty("messages", out var ms) && ms.ValueKind == JsonValueKind.Array)
                foreach (var m in ms.EnumerateArray())
                    if (Http.Texto(m, "role") == "user") pregunta = Http.Texto(m, "content");
            if (string.IsNullOrWhiteSpace(pregunta))
                return Http.Error(400, "No hay pregunta del usuario.");
            if (Http.Entero(b, "modelId") is not > 0)
                return Http.Error(400, "Falta el modelo (modelId).");

            // No model is asked: the reply only echoes the last user message with its word count
            // and its longest word once the Signos punctuation is trimmed. It is streamed one word
            // per event, 30 ms apart, then a final fullResponse event.
            var palabras = pregunta.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var respuesta = $"Has preguntado «{pregunta.Trim()}» ({palabras.Length} palabras) al asistente {Http.Texto(b, "agentId") ?? "predeterminado"}. " +
                            $"La palabra más larga es «{palabras.Select(p => p.Trim(Signos)).MaxBy(p => p.Length)}».";
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            var trozos = respuesta.Split(' ');
            for (var i = 0; i < trozos.Length; i++)
            {
                await Http.Evento(ctx.Response, new { text = (i == 0 ? "" : " ") + trozos[i] });
                await Task.Delay(30);
            }
            await Http.Evento(ctx.Response, new { fullResponse = respuesta });
            return Results.Empty;
        });

        app.MapPost("/api/asistente/tts/stream", async (HttpContext ctx) =>
        {
            var texto = await Http.Cuerpo(ctx.Request) is { } b ? Http.Texto(b, "text") : null;
            if (string.IsNullOrWhiteSpace(texto))
                return Http.Error(400, "No hay texto que leer.");
            // Un tono de 440 Hz, 60 ms por carácter (entre 0,3 y 30 s), con entrada y salida suaves.
            const int frecuencia = 24000;
            // No speech is made, only a tone whose length follows the text. Four characters give
            // 0.24 s, which is raised to 0.3 s, so 24000 × 0.3 = 7200 mono float samples go out as
            // 28800 raw bytes.
            var muestras = (int)(frecuencia * Math.Clamp(texto.Length * 0.06, 0.3, 30));
            var pcm = new float[muestras];
            for (var i = 0; i < muestras; i++)
                pcm[i] = 0.2f * (float)Math.Sin(2 * Math.PI * 440 * i / frecuencia) * Math.Min(1f, Math.Min(i, muestras - i) / 240f);
            ctx.Response.Headers["X-TTS-Sample-Rate"] = frecuencia.ToString();
            ctx.Response.Headers["X-TTS-Channels"] = "1";
            ctx.Response.ContentType = "application/octet-stream";
            await ctx.Response.Body.WriteAsync(MemoryMarshal.AsBytes(pcm.AsSpan()).ToArray());
            return Results.Empty;
        });

        // Nothing is translated: Hola with targetLang FR comes back as [FR] Hola with targetLang
        // fr. sourceLang is always auto, and an empty or missing targetLang means en.
        app.MapPost("/api/traductor/translate", async (HttpRequest req) =>
        {
            var reloj = Stopwatch.StartNew();
            if (await Http.Cuerpo(req) is not { ValueKind: JsonValueKind.Object } b || string.IsNullOrWhiteSpace(Http.Texto(b, "text")))
                return Http.Error(400, "No hay texto que traducir.");
            var destino = (Http.Texto(b, "targetLang") is { Length: > 0 } t ? t : "en").ToLowerInvariant();
            return Results.Json(new
            {
                translatedText = $"[{destino.ToUpperInvariant()}] {Http.Texto(b, "text")!.Trim()}",
                targetLang = destino,
                sourceLang = "auto",
                latencyMs = reloj.ElapsedMilliseconds,
            });
        });
    }
}

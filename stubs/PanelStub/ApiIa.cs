// Stand-in of the agent panel for this project: plain stand-ins of the AI services (speech to text,
// the live-dictation WebSocket and the OpenAI-compatible chat completions) that the dictation uses.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PanelStub;

static class ApiIa
{
    public const string RutaDirecto = "/api/dictado/directo/ws";

    /// <summary>Las claves que ha dado /api/dictado/directo y hasta cuándo valen; cada una sirve una vez.</summary>
    public static readonly ConcurrentDictionary<string, DateTime> ClavesDirecto = new();

    /// <summary>La frase que «se ha oído»: dice cuánto audio llegó.</summary>
    static string Frase(string que, double segundos) =>
        $" esto es un {que} de prueba de {segundos:0.0} segundos de audio".Replace('.', ',');

    static int Palabras(string? s) => s?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;

    public static void MapIa(this WebApplication app)
    {
        app.MapPost("/v1/audio/transcriptions", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType)
                return Http.Error(400, "Se espera multipart/form-data con el audio en «file».");
            var form = await req.ReadFormAsync();
            if (form.Files.GetFile("file") is not { Length: > 0 } fichero)
                return Http.Error(400, "Falta el audio (file).");
            using var ms = new MemoryStream();
            await fichero.CopyToAsync(ms);
            var wav = ms.ToArray();
            Console.WriteLine($"[IA] Transcripción: {wav.Length} bytes, modelo {form["model"]}, idioma '{form["language"]}'");
            return Results.Json(new { text = Frase("dictado", SegundosWav(wav)) });
        });

        app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
        {
            if (await Http.Cuerpo(ctx.Request) is not { ValueKind: JsonValueKind.Object } b || Http.Texto(b, "model") is not { Length: > 0 } modelo)
                return Http.Error(400, "Falta el modelo (model).");
            string? usuario = null;
            var entrada = 0;
            if (b.TryGetProperty("messages", out var ms) && ms.ValueKind == JsonValueKind.Array)
                foreach (var m in ms.EnumerateArray())
                {
                    entrada += Palabras(Http.Texto(m, "content"));
                    if (Http.Texto(m, "role") == "user") usuario = Http.Texto(m, "content");
                }
            if (usuario is null)
                return Http.Error(400, "No hay mensaje del usuario.");

            // El redactor de pruebas devuelve el texto del usuario puesto en limpio.
            var limpio = Http.Pulir(usuario);
            var uso = new { prompt_tokens = entrada, completion_tokens = Palabras(limpio), total_tokens = entrada + Palabras(limpio) };
            var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
            var creado = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!(b.TryGetProperty("stream", out var st) && st.ValueKind == JsonValueKind.True))
                return Results.Json(new
                {
                    id, @object = "chat.completion", created = creado, model = modelo,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = limpio }, finish_reason = "stop" } },
                    usage = uso,
                });

            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            var palabras = limpio.Split(' ');
            for (var i = 0; i < palabras.Length; i++)
            {
                await Http.Evento(ctx.Response, new
                {
                    id, @object = "chat.completion.chunk", created = creado, model = modelo,
                    choices = new[] { new { index = 0, delta = new { content = (i == 0 ? "" : " ") + palabras[i] }, finish_reason = (string?)null } },
                });
                await Task.Delay(20);
            }
            await Http.Evento(ctx.Response, new
            {
                id, @object = "chat.completion.chunk", created = creado, model = modelo,
                choices = new[] { new { index = 0, delta = new { }, finish_reason = "stop" } },
            });
            var conUso = b.TryGetProperty("stream_options", out var so) && so.ValueKind == JsonValueKind.Object
                         && so.TryGetProperty("include_usage", out var iu) && iu.ValueKind == JsonValueKind.True;
            if (conUso)
                await Http.Evento(ctx.Response, new { id, @object = "chat.completion.chunk", created = creado, model = modelo, choices = Array.Empty<object>(), usage = uso });
            await Http.Evento(ctx.Response, "[DONE]");
            return Results.Empty;
        });

        app.Map(RutaDirecto, async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
                return Http.Error(400, "Aquí solo se atiende el WebSocket del dictado en directo.");
            var auth = ctx.Request.Headers.Authorization.ToString();
            var clave = auth.StartsWith("Bearer ") ? auth[7..] : "";
            if (!ClavesDirecto.TryRemove(clave, out var caduca) || caduca < DateTime.UtcNow)
                return Http.Error(401, "Clave del directo no válida o caducada.");
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            try { await DirectoAsync(ws); }
            catch (Exception ex) when (ex is WebSocketException or JsonException) { Console.WriteLine($"[IA] Directo cortado: {ex.Message}"); }
            return Results.Empty;
        });
    }

    /// <summary>
    /// El directo: primero la configuración, luego el PCM en binario y un texto vacío para acabar.
    /// Devuelve la frase como tokens finales y «finished».
    /// </summary>
    static async Task DirectoAsync(WebSocket ws)
    {
        var (tipo, datos) = await RecibirAsync(ws);
        JsonElement cfg = default;
        try { if (tipo == WebSocketMessageType.Text) cfg = JsonSerializer.Deserialize<JsonElement>(datos); } catch (JsonException) { }
        var frecuencia = Http.Entero(cfg, "sample_rate") ?? 0;
        if (Http.Texto(cfg, "audio_format") != "pcm_s16le" || frecuencia <= 0 || Http.Entero(cfg, "num_channels") != 1)
        {
            await EnviarAsync(ws, new { error_code = 400, error_message = "Configuración no válida: se espera pcm_s16le, sample_rate y num_channels 1." });
            await ws.CloseOutputAsync(WebSocketCloseStatus.InvalidPayloadData, "configuración", CancellationToken.None);
            return;
        }
        Console.WriteLine($"[IA] Directo abierto: modelo {Http.Texto(cfg, "model")}, {frecuencia} Hz");

        long bytes = 0;
        while (true)
        {
            (tipo, datos) = await RecibirAsync(ws);
            if (tipo == WebSocketMessageType.Close) { Console.WriteLine("[IA] Directo cerrado por el cliente antes de acabar"); return; }
            if (tipo == WebSocketMessageType.Binary) { bytes += datos.Length; continue; }
            if (datos.Length == 0) break; // texto vacío: no viene más audio
        }

        var frase = Frase("dictado en directo", bytes / 2.0 / frecuencia);
        Console.WriteLine($"[IA] Directo terminado: {bytes} bytes →{frase}");
        var tokens = frase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select((p, i) => new { text = (i == 0 ? "" : " ") + p, is_final = true }).ToList();
        tokens.Add(new { text = "<end>", is_final = true });
        await EnviarAsync(ws, new { tokens });
        await EnviarAsync(ws, new { finished = true });
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fin", CancellationToken.None);
    }

    /// <summary>Un mensaje entero del WebSocket, aunque llegue en varios trozos.</summary>
    public static async Task<(WebSocketMessageType Tipo, byte[] Datos)> RecibirAsync(WebSocket ws, CancellationToken ct = default)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, ct);
            ms.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
        return (r.MessageType, ms.ToArray());
    }

    public static Task EnviarAsync(WebSocket ws, object mensaje) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(mensaje, Http.Json)), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Los segundos de un WAV PCM según su cabecera; si no es un WAV, como PCM de 16 kHz mono 16 bits.</summary>
    static double SegundosWav(byte[] wav)
    {
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            return wav.Length / 32000.0;
        int canales = BitConverter.ToInt16(wav, 22), frecuencia = BitConverter.ToInt32(wav, 24), bits = BitConverter.ToInt16(wav, 34);
        // Se busca el trozo «data»: puede haber otros antes.
        for (var p = 12; p + 8 <= wav.Length; p += 8 + Math.Max(0, BitConverter.ToInt32(wav, p + 4)))
            if (Encoding.ASCII.GetString(wav, p, 4) == "data")
                return Math.Min(BitConverter.ToInt32(wav, p + 4), wav.Length - p - 8) / (double)Math.Max(1, frecuencia * canales * bits / 8);
        return 0;
    }
}

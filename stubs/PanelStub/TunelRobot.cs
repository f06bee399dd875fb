// Stand-in of the agent panel for this project: the server end of the robot tunnel (shared/API.md).
// On connect it opens one channel to its own HTTP port, sends a GET through it, logs the first line
// that comes back, closes the channel and then the socket.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PanelStub;

static class TunelRobot
{
    public static void MapTunel(this WebApplication app)
    {
        app.Map("/api/robots/tareas/{tareaId:long}/tunel", async (long tareaId, HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
                return Http.Error(400, "Aquí solo se atiende el WebSocket del túnel.");
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || auth.Length <= 7)
                return Http.Error(401, "Falta el token del túnel.");
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            try { await TunelAsync(ws, tareaId, ctx.Request.Host.Host, ctx.Connection.LocalPort); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException)
            { Console.WriteLine($"[Túnel {tareaId}] cortado: {ex.Message}"); }
            return Results.Empty;
        });
    }

    static async Task TunelAsync(WebSocket ws, long tarea, string host, int puerto)
    {
        using var plazo = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        const int canal = 1;
        Console.WriteLine($"[Túnel {tarea}] conectado; abro el canal {canal} hacia {host}:{puerto}");
        await ApiIa.EnviarAsync(ws, new { tipo = "abrir", canal, host, puerto });

        var linea = new MemoryStream();
        while (true)
        {
            var (tipo, datos) = await ApiIa.RecibirAsync(ws, plazo.Token);
            if (tipo == WebSocketMessageType.Close) { Console.WriteLine($"[Túnel {tarea}] el robot cerró el túnel"); return; }
            if (tipo == WebSocketMessageType.Binary)
            {
                if (datos.Length < 4 || BinaryPrimitives.ReadInt32BigEndian(datos) != canal) continue;
                linea.Write(datos, 4, datos.Length - 4);
                var texto = Encoding.ASCII.GetString(linea.ToArray());
                if (texto.IndexOf('\n') is var fin and >= 0)
                {
                    Console.WriteLine($"[Túnel {tarea}] primera línea por el canal {canal}: {texto[..fin].TrimEnd('\r')}");
                    break;
                }
                continue;
            }
            using var doc = JsonDocument.Parse(datos);
            var m = doc.RootElement;
            switch (Http.Texto(m, "tipo"))
            {
                case "abierto" when Http.Entero(m, "canal") == canal:
                    var get = $"GET /api/lorvero/buzones HTTP/1.1\r\nHost: {host}:{puerto}\r\nConnection: close\r\n\r\n";
                    var trama = new byte[4 + Encoding.ASCII.GetByteCount(get)];
                    BinaryPrimitives.WriteInt32BigEndian(trama, canal);
                    Encoding.ASCII.GetBytes(get, 0, get.Length, trama, 4);
                    await ws.SendAsync(trama, WebSocketMessageType.Binary, true, plazo.Token);
                    Console.WriteLine($"[Túnel {tarea}] canal {canal} abierto; GET enviado");
                    break;
                case "error":
                    Console.WriteLine($"[Túnel {tarea}] el robot no pudo abrir el canal {Http.Entero(m, "canal")}: {Http.Texto(m, "mensaje")}");
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fin", plazo.Token);
                    return;
                case "cerrar":
                    Console.WriteLine($"[Túnel {tarea}] el robot cerró el canal {Http.Entero(m, "canal")} antes de responder");
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fin", plazo.Token);
                    return;
            }
        }
        await ApiIa.EnviarAsync(ws, new { tipo = "cerrar", canal });
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fin", plazo.Token);
        Console.WriteLine($"[Túnel {tarea}] canal {canal} y túnel cerrados");
    }
}

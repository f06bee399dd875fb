using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Alsanex.Services.Dictado;

namespace Alsanex.Services.Robots;

/// <summary>
/// Túnel de un robot del panel: un WebSocket a
/// <c>ws(s)://&lt;host de BaseUrl&gt;/api/robots/tareas/{tareaId}/tunel</c> (con
/// <c>Authorization: Bearer &lt;token&gt;</c>) por el que el panel abre conexiones TCP desde este
/// equipo. Dura hasta que el servidor cierra el socket; un túnel por tarea.
///
/// Tramas de texto (JSON): el servidor manda <c>{"tipo":"abrir","canal":n,"host":h,"puerto":p}</c>
/// y el cliente conecta por TCP a h:p y contesta <c>{"tipo":"abierto","canal":n}</c> o
/// <c>{"tipo":"error","canal":n,"mensaje":m}</c>; cualquiera de los dos cierra un canal con
/// <c>{"tipo":"cerrar","canal":n}</c>.
/// Tramas binarias, en los dos sentidos: 4 bytes con el número de canal (big-endian) y después
/// los bytes de la conexión TCP de ese canal.
/// </summary>
public static class TunelRobotCliente
{
    private static readonly ConcurrentDictionary<long, byte> Abiertos = new();

    /// <summary>
    /// Abre el túnel de la tarea en segundo plano. Si esa tarea ya tiene uno abierto, no hace nada.
    /// </summary>
    public static void Abrir(string baseUrl, long tareaId, string token)
    {
        if (!Abiertos.TryAdd(tareaId, 0))
        {
            DictadoLogger.Log($"[Tunel] La tarea {tareaId} ya tiene el túnel abierto");
            return;
        }
        _ = Task.Run(async () =>
        {
            try { await EjecutarAsync(baseUrl, tareaId, token); }
            catch (Exception ex) { DictadoLogger.Log($"[Tunel] Tarea {tareaId}: {ex.GetType().Name}: {ex.Message}"); }
            finally { Abiertos.TryRemove(tareaId, out _); }
        });
    }

    internal static Uri Direccion(string baseUrl, long tareaId)
    {
        var b = new UriBuilder(baseUrl)
        {
            Path = $"/api/robots/tareas/{tareaId}/tunel",
            Query = "",
            Fragment = "",
        };
        b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return b.Uri;
    }

    private static async Task EjecutarAsync(string baseUrl, long tareaId, string token)
    {
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
        var uri = Direccion(baseUrl, tareaId);
        await ws.ConnectAsync(uri, CancellationToken.None);
        DictadoLogger.Log($"[Tunel] Tarea {tareaId}: conectado a {uri}");

        var tunel = new Tunel(ws, tareaId);
        try { await tunel.RecibirAsync(); }
        finally { tunel.CerrarTodo(); }
        DictadoLogger.Log($"[Tunel] Tarea {tareaId}: cerrado");
    }

    private sealed class Tunel(ClientWebSocket ws, long tareaId)
    {
        private readonly ConcurrentDictionary<int, TcpClient> _canales = new();
        private readonly SemaphoreSlim _envio = new(1, 1);

        public async Task RecibirAsync()
        {
            var buffer = new byte[64 * 1024];
            using var mensaje = new MemoryStream();
            while (true)
            {
                mensaje.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                        return;
                    }
                    mensaje.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);

                var datos = mensaje.GetBuffer().AsMemory(0, (int)mensaje.Length);
                if (r.MessageType == WebSocketMessageType.Text)
                    Control(Encoding.UTF8.GetString(datos.Span));
                else if (datos.Length >= 4)
                    await HaciaTcpAsync(BinaryPrimitives.ReadInt32BigEndian(datos.Span), datos[4..]);
            }
        }

        private void Control(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var raiz = doc.RootElement;
                var tipo = raiz.GetProperty("tipo").GetString();
                var canal = raiz.GetProperty("canal").GetInt32();
                if (tipo == "abrir")
                    _ = AbrirCanalAsync(canal, raiz.GetProperty("host").GetString() ?? "", raiz.GetProperty("puerto").GetInt32());
                else if (tipo == "cerrar")
                    CerrarCanal(canal);
            }
            catch (Exception ex)
            {
                DictadoLogger.Log($"[Tunel] Tarea {tareaId}: mensaje no válido ({ex.Message}): {json}");
            }
        }

        private async Task AbrirCanalAsync(int canal, string host, int puerto)
        {
            var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(host, puerto);
            }
            catch (Exception ex)
            {
                tcp.Dispose();
                DictadoLogger.Log($"[Tunel] Tarea {tareaId}: canal {canal} a {host}:{puerto} falló: {ex.Message}");
                try { await TextoAsync(new { tipo = "error", canal, mensaje = ex.Message }); } catch { }
                return;
            }
            _canales[canal] = tcp;
            try { await TextoAsync(new { tipo = "abierto", canal }); }
            catch (Exception ex)
            {
                // The tunnel went away while connecting.
                CerrarCanal(canal);
                DictadoLogger.Log($"[Tunel] Tarea {tareaId}: canal {canal} sin túnel: {ex.Message}");
                return;
            }
            DictadoLogger.Log($"[Tunel] Tarea {tareaId}: canal {canal} abierto a {host}:{puerto}");
            await DesdeTcpAsync(canal, tcp);
        }

        /// <summary>Lo que llega por TCP va al WebSocket hasta que la conexión se acaba.</summary>
        private async Task DesdeTcpAsync(int canal, TcpClient tcp)
        {
            var buffer = new byte[16 * 1024];
            try
            {
                var stream = tcp.GetStream();
                int n;
                while ((n = await stream.ReadAsync(buffer.AsMemory(4))) > 0)
                {
                    BinaryPrimitives.WriteInt32BigEndian(buffer, canal);
                    await EnviarAsync(buffer.AsMemory(0, 4 + n), WebSocketMessageType.Binary);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
            catch (Exception ex)
            {
                DictadoLogger.Log($"[Tunel] Tarea {tareaId}: canal {canal}: {ex.Message}");
            }
            // Closed here: the server hears of it. Closed by the server: already gone from the list.
            if (_canales.TryRemove(new KeyValuePair<int, TcpClient>(canal, tcp)))
            {
                tcp.Dispose();
                try { await TextoAsync(new { tipo = "cerrar", canal }); } catch { }
            }
        }

        private async Task HaciaTcpAsync(int canal, ReadOnlyMemory<byte> datos)
        {
            if (!_canales.TryGetValue(canal, out var tcp)) return;
            try { await tcp.GetStream().WriteAsync(datos); }
            catch (Exception ex)
            {
                DictadoLogger.Log($"[Tunel] Tarea {tareaId}: escribiendo en el canal {canal}: {ex.Message}");
                tcp.Dispose();
            }
        }

        private void CerrarCanal(int canal)
        {
            if (_canales.TryRemove(canal, out var tcp)) tcp.Dispose();
        }

        public void CerrarTodo()
        {
            foreach (var canal in _canales.Keys) CerrarCanal(canal);
        }

        private Task TextoAsync(object mensaje)
            => EnviarAsync(JsonSerializer.SerializeToUtf8Bytes(mensaje), WebSocketMessageType.Text);

        private async Task EnviarAsync(ReadOnlyMemory<byte> datos, WebSocketMessageType tipo)
        {
            await _envio.WaitAsync();
            try { await ws.SendAsync(datos, tipo, true, CancellationToken.None); }
            finally { _envio.Release(); }
        }
    }
}

/*
 * Tests TunelRobotCliente, which opens one WebSocket per robot task to the panel's tunel route and
 * carries TCP connections over it. The server sends JSON "abrir" messages naming a channel, host
 * and port, and the client answers "abierto", "error" or "cerrar" for that channel. Data travels
 * as binary frames: a 4-byte big-endian channel number followed by the payload. A local TCP echo
 * and a port with no listener provide one working and one failing channel. A second Abrir for a
 * task does nothing until its tunnel closes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Alsanex.Services.Robots;
using AlsanexServices.Tests.Orquestacion;

namespace AlsanexServices.Tests.Robots;

public class TunelRobotClienteTests
{
    /// <summary>Un eco TCP en 127.0.0.1 que corta la conexión cuando recibe «fin».</summary>
    private static int EcoTcp(CancellationToken ct)
    {
        // Port 0 lets the OS choose the port. Cancelling the token stops the listener, which ends
        // the accept loop.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        ct.Register(l.Stop);
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                var c = await l.AcceptTcpClientAsync(ct);
                _ = Task.Run(async () =>
                {
                    using (c)
                    {
                        var s = c.GetStream();
                        var buf = new byte[1024];
                        int n;
                        while ((n = await s.ReadAsync(buf, ct)) > 0)
                        {
                            // Each read is compared on its own, so "fin" closes the connection
                            // only when it arrives as a single read.
                            if (Encoding.ASCII.GetString(buf, 0, n) == "fin") return;
                            await s.WriteAsync(buf.AsMemory(0, n), ct);
                        }
                    }
                });
            }
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>
    /// Keeps reading into the stream until EndOfMessage, so a message split into fragments comes
    /// back whole. The type returned is that of the last fragment.
    /// </summary>
    private static async Task<(WebSocketMessageType Tipo, byte[] Datos)> RecibirAsync(WebSocket ws, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, ct);
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return (r.MessageType, ms.ToArray());
    }

    private static Task EnviarAsync(WebSocket ws, object json, CancellationToken ct)
        => ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(json), WebSocketMessageType.Text, true, ct);

    /// <summary>
    /// For example, Trama(3, "fin") is 7 bytes: 00 00 00 03 followed by the three ASCII letters.
    /// </summary>
    private static byte[] Trama(int canal, string texto)
    {
        var t = new byte[4 + texto.Length];
        BinaryPrimitives.WriteInt32BigEndian(t, canal);
        Encoding.ASCII.GetBytes(texto, 0, texto.Length, t, 4);
        return t;
    }

    [Fact]
    public async Task Reenvia_cada_canal_a_su_conexion_TCP_y_un_tunel_por_tarea()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var ct = cts.Token;
        var eco = EcoTcp(ct);
        // The test expects nothing to listen on this port, so opening channel 4 must fail.
        var cerrado = ServidorLocal.PuertoLibre();
        using var http = new ServidorLocal();
        var baseUrl = http.Url;
        // Each tunnel request is handed to the test, which answers it; it stays open until the end.
        var llegadas = Channel.CreateUnbounded<HttpListenerContext>();
        // Every path is captured. The handler stays pending until cancellation, which keeps the
        // context alive so the test can upgrade it to a WebSocket.
        http.Ruta("*", (c, _) => { llegadas.Writer.TryWrite(c); return Task.WhenAny(Task.Delay(Timeout.Infinite, ct)); });
        const long tarea = 9101;

        TunelRobotCliente.Abrir(baseUrl, tarea, "tok-tunel");
        var ctx = await llegadas.Reader.ReadAsync(ct);
        Assert.Equal($"/api/robots/tareas/{tarea}/tunel", ctx.Request.Url!.AbsolutePath);
        Assert.Equal("Bearer tok-tunel", ctx.Request.Headers["Authorization"]);
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;

        // A second Abrir for the same task while it is open does nothing.
        TunelRobotCliente.Abrir(baseUrl, tarea, "tok-tunel");
        // Any new tunnel request would complete this read, so it must stay pending while the first
        // tunnel is open.
        var segunda = llegadas.Reader.ReadAsync(ct).AsTask();

        await EnviarAsync(ws, new { tipo = "abrir", canal = 3, host = "127.0.0.1", puerto = eco }, ct);
        await EnviarAsync(ws, new { tipo = "abrir", canal = 4, host = "127.0.0.1", puerto = cerrado }, ct);

        var textos = new List<JsonElement>();
        var eco3 = new StringBuilder();
        var enviado = false;
        // Loops until a "cerrar" arrives. Binary frames must be on channel 3 and add to the echo.
        // The first "abierto" triggers sending the text in two frames, which must come back joined
        // in order. Once the echo reads "hola tunel", "fin" makes the echo server close the
        // connection, and the client then reports "cerrar".
        while (!(textos.Any(t => t.GetProperty("tipo").GetString() == "cerrar")))
        {
            var (tipo, datos) = await RecibirAsync(ws, ct);
            if (tipo == WebSocketMessageType.Binary)
            {
                Assert.Equal(3, BinaryPrimitives.ReadInt32BigEndian(datos));
                eco3.Append(Encoding.ASCII.GetString(datos, 4, datos.Length - 4));
                if (eco3.ToString() == "hola tunel")
                    await ws.SendAsync(Trama(3, "fin"), WebSocketMessageType.Binary, true, ct);
                continue;
            }
            var m = JsonDocument.Parse(datos).RootElement;
            textos.Add(m);
            if (m.GetProperty("tipo").GetString() == "abierto" && !enviado)
            {
                enviado = true;
                await ws.SendAsync(Trama(3, "hola "), WebSocketMessageType.Binary, true, ct);
                await ws.SendAsync(Trama(3, "tunel"), WebSocketMessageType.Binary, true, ct);
            }
        }

        Assert.Equal("hola tunel", eco3.ToString());
        Assert.Contains(textos, t => t.GetProperty("tipo").GetString() == "abierto" && t.GetProperty("canal").GetInt32() == 3);
        // Channel 4 gets exactly one error, and its message is not empty.
        var error = Assert.Single(textos, t => t.GetProperty("tipo").GetString() == "error");
        Assert.Equal(4, error.GetProperty("canal").GetInt32());
        Assert.False(string.IsNullOrEmpty(error.GetProperty("mensaje").GetString()));
        // The echo closed the TCP connection of channel 3: the client says so.
        Assert.Equal(3, textos.Last().GetProperty("canal").GetInt32());
        Assert.False(segunda.IsCompleted);

        // The server closes: the tunnel ends and the task can open a new one.
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "fin", ct);
        ws.Dispose();
        ctx.Response.Close();
        // The client may not have seen the close yet. Abrir is therefore retried every 200 ms, and
        // attempts made while the old tunnel lingers are ignored, until a new request arrives
        // carrying the new token.
        while (!segunda.IsCompleted)
        {
            TunelRobotCliente.Abrir(baseUrl, tarea, "tok-2");
            await Task.WhenAny(segunda, Task.Delay(200, ct));
        }
        var otra = await segunda;
        Assert.Equal("Bearer tok-2", otra.Request.Headers["Authorization"]);
        // Drops the second tunnel and stops the echo server.
        otra.Response.Abort();
        cts.Cancel();
    }

    [Fact]
    public void La_direccion_sale_de_BaseUrl()
    {
        // Direccion turns https into wss and http into ws and keeps the host and port. The path
        // and query are replaced by the task's tunel route.
        Assert.Equal("wss://panel.example:8443/api/robots/tareas/5/tunel", TunelRobotCliente.Direccion("https://panel.example:8443/app/?x=1", 5).ToString());
        Assert.Equal("ws://localhost:5173/api/robots/tareas/6/tunel", TunelRobotCliente.Direccion("http://localhost:5173", 6).ToString());
    }
}

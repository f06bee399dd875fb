using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlsanexServices.Tests.Orquestacion;

/// <summary>A request seen by <see cref="ServidorLocal"/>, its body already read.</summary>
public sealed record Peticion(string Metodo, string Ruta, NameValueCollection Cabeceras, string Cuerpo);

/// <summary>
/// Local HTTP peer for the tests: an HttpListener on 127.0.0.1 (free port) that answers each request
/// with the handler registered for its path; a path without handler gets 404.
/// </summary>
public sealed class ServidorLocal : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Func<HttpListenerContext, Peticion, Task>> _rutas = new();
    public ConcurrentQueue<Peticion> Peticiones { get; } = new();
    public string Url { get; }

    public ServidorLocal()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var puerto = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        Url = $"http://127.0.0.1:{puerto}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(AtenderAsync);
    }

    public void Ruta(string ruta, Func<HttpListenerContext, Peticion, Task> manejador) => _rutas[ruta] = manejador;

    /// <summary>Waits for the first request to <paramref name="ruta"/> and returns it.</summary>
    public async Task<Peticion> Esperar(string ruta)
    {
        await Espera.Hasta(() => Peticiones.Any(p => p.Ruta == ruta), $"petición a {ruta}");
        return Peticiones.First(p => p.Ruta == ruta);
    }

    private async Task AtenderAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                var ruta = ctx.Request.Url!.AbsolutePath;
                var cuerpo = ctx.Request.IsWebSocketRequest ? "" : await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var p = new Peticion(ctx.Request.HttpMethod, ruta, ctx.Request.Headers, cuerpo);
                Peticiones.Enqueue(p);
                try
                {
                    if (_rutas.TryGetValue(ruta, out var m)) await m(ctx, p);
                    else await Responder(ctx, 404, "{\"error\":\"no existe\"}");
                }
                catch (Exception ex) { Console.WriteLine($"[ServidorLocal] {ruta}: {ex.Message}"); }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    public static async Task Responder(HttpListenerContext ctx, int estado, string cuerpo, string tipo = "application/json")
    {
        ctx.Response.StatusCode = estado;
        ctx.Response.ContentType = tipo;
        var bytes = Encoding.UTF8.GetBytes(cuerpo);
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>Answers server-sent events, one <c>data: …</c> line per item.</summary>
    public static Task Sse(HttpListenerContext ctx, params string[] datos) =>
        Responder(ctx, 200, string.Concat(datos.Select(d => $"data: {d}\n\n")), "text/event-stream");

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
}

public static class Espera
{
    /// <summary>Polls until <paramref name="cond"/> holds; fails the test after 10 s.</summary>
    public static async Task Hasta(Func<bool> cond, string que)
    {
        var limite = DateTime.UtcNow.AddSeconds(10);
        while (!cond())
        {
            if (DateTime.UtcNow > limite) throw new TimeoutException("Sin llegar: " + que);
            await Task.Delay(20);
        }
    }
}

using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace AlsanexServices.Tests.Orquestacion;

/// <summary>A request seen by <see cref="ServidorLocal"/>, its body already read.</summary>
public sealed record Peticion(string Metodo, string Ruta, NameValueCollection Cabeceras, string? TipoContenido, byte[] Datos)
{
    public string Cuerpo => Encoding.UTF8.GetString(Datos);

    /// <summary>The parts of a multipart/form-data body: name → (file name, bytes).</summary>
    public Dictionary<string, (string? Nombre, byte[] Datos)> Partes()
    {
        var limite = "--" + TipoContenido!.Split("boundary=")[1].Trim('"');
        var partes = new Dictionary<string, (string?, byte[])>();
        foreach (var trozo in Encoding.Latin1.GetString(Datos).Split(limite)[1..^1])
        {
            var corte = trozo.IndexOf("\r\n\r\n");
            var cabeceras = trozo[..corte];
            string? Valor(string clave) => Regex.Match(cabeceras, @"\b" + clave + @"=""?([^"";\r]+)") is { Success: true } m ? m.Groups[1].Value : null;
            partes[Valor("name")!] = (Valor("filename"), Encoding.Latin1.GetBytes(trozo[(corte + 4)..^2]));
        }
        return partes;
    }
}

/// <summary>
/// Local HTTP peer for the tests: an HttpListener on 127.0.0.1 (free port) that answers each request
/// with the handler registered for its path, else with the one registered for "*"; otherwise 404.
/// </summary>
public sealed class ServidorLocal : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Func<HttpListenerContext, Peticion, Task>> _rutas = new();
    public ConcurrentQueue<Peticion> Peticiones { get; } = new();
    public string Url { get; }

    /// <param name="resto">If given, answers every path without its own handler with its (status, JSON).</param>
    public ServidorLocal(Func<Peticion, (int Estado, string Json)>? resto = null)
    {
        Url = $"http://127.0.0.1:{PuertoLibre()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        if (resto != null) Ruta("*", (ctx, p) => { var (estado, json) = resto(p); return Responder(ctx, estado, json); });
        _ = Task.Run(AtenderAsync);
    }

    /// <summary>A port of 127.0.0.1 that nothing listens on (TCP, or UDP with <paramref name="udp"/>).</summary>
    public static int PuertoLibre(bool udp = false)
    {
        using var s = udp ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                          : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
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
                using var cuerpo = new MemoryStream();
                if (!ctx.Request.IsWebSocketRequest) await ctx.Request.InputStream.CopyToAsync(cuerpo);
                var p = new Peticion(ctx.Request.HttpMethod, ruta, ctx.Request.Headers, ctx.Request.ContentType, cuerpo.ToArray());
                Peticiones.Enqueue(p);
                try
                {
                    if (_rutas.TryGetValue(ruta, out var m) || _rutas.TryGetValue("*", out m)) await m(ctx, p);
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

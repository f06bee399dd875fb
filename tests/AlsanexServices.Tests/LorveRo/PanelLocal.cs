using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace AlsanexServices.Tests.LorveRo;

/// <summary>Una petición recibida por <see cref="PanelLocal"/>.</summary>
public sealed record PeticionLocal(string Metodo, string Ruta, NameValueCollection Cabeceras, string? TipoContenido, byte[] Cuerpo)
{
    public string Texto => Encoding.UTF8.GetString(Cuerpo);

    /// <summary>Las partes de un multipart/form-data: nombre → (fichero, bytes).</summary>
    public Dictionary<string, (string? Nombre, byte[] Datos)> Partes()
    {
        var limite = "--" + TipoContenido!.Split("boundary=")[1].Trim('"');
        var partes = new Dictionary<string, (string?, byte[])>();
        foreach (var trozo in Encoding.Latin1.GetString(Cuerpo).Split(limite)[1..^1])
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
/// Un HttpListener en 127.0.0.1 (puerto libre) que anota cada petición y contesta con
/// <c>(estado, json)</c> de la función que se le da.
/// </summary>
public sealed class PanelLocal : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentQueue<PeticionLocal> Peticiones { get; } = new();
    public string BaseUrl { get; }

    public PanelLocal(Func<PeticionLocal, (int Estado, string Json)> responder)
    {
        BaseUrl = $"http://127.0.0.1:{PuertoLibre()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                using var ms = new MemoryStream();
                await ctx.Request.InputStream.CopyToAsync(ms);
                var p = new PeticionLocal(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Headers,
                    ctx.Request.ContentType, ms.ToArray());
                Peticiones.Enqueue(p);
                var (estado, json) = responder(p);
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = estado;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public void Dispose() => _listener.Close();
}

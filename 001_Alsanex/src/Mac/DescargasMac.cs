using System.Text.Json;
using AppKit;
using CoreFoundation;
using Foundation;
using WebKit;

namespace Alsanex.Mac;

/// <summary>
/// Las descargas de la página que aquí son ficheros del agente.
/// 
/// WKWebView no guarda él solo lo que descarga: aquí se decide dónde va cada descarga, en
/// la carpeta de Descargas, y al acabar se muestra el fichero.
/// </summary>
public sealed class DescargasMac : WKDownloadDelegate
{
    /// <summary>
    /// Keyed by the native WKDownload handle, so DidFinish and DidFail find the path chosen for
    /// that same download.
    /// </summary>
    private readonly Dictionary<nint, NSUrl> _destinos = new();

    /// <summary>
    /// A single shared instance, because the destinations are kept across calls.
    /// </summary>
    public static readonly DescargasMac Instancia = new();

    /// <summary>
    /// La manera de distinguir una respuesta que es para mostrar de una que es para bajarse:
    /// por la cabecera <c>Content-Disposition</c>, o si el tipo no se puede mostrar.
    /// </summary>
    public static bool EsDescarga(WKNavigationResponse respuesta)
    {
        if (respuesta.Response is NSHttpUrlResponse http
            && http.AllHeaderFields.TryGetValue(new NSString("Content-Disposition"), out var cd)
            && cd.ToString().Contains("attachment", StringComparison.OrdinalIgnoreCase))
            return true;

        // Without an attachment header, any type WebKit cannot display is treated as a download.
        return !respuesta.CanShowMimeType;
    }

    /// <summary>
    /// La carpeta de Descargas, con el nombre que mande el servidor y sin pisar nada de lo
    /// que hubiera.
    /// </summary>
    public override void DecideDestination(
        WKDownload download, NSUrlResponse response, string? suggestedFilename,
        Action<NSUrl?> completionHandler)
    {
        var carpeta = NSFileManager.DefaultManager.GetUrls(
            NSSearchPathDirectory.DownloadsDirectory, NSSearchPathDomain.User)[0].Path!;

        // GetFileName drops any directory part of the suggested name, so the file always lands
        // directly in Downloads.
        var nombre = string.IsNullOrWhiteSpace(suggestedFilename) ? "descarga" : Path.GetFileName(suggestedFilename);
        var destino = Path.Combine(carpeta, nombre);

        // Numbering starts at 2: "informe.pdf" becomes "informe (2).pdf", then "informe (3).pdf".
        for (var i = 2; File.Exists(destino); i++)
            destino = Path.Combine(carpeta, $"{Path.GetFileNameWithoutExtension(nombre)} ({i}){Path.GetExtension(nombre)}");

        var url = NSUrl.FromFilename(destino);
        _destinos[download.Handle.Handle] = url;

        completionHandler(url);
    }

    /// <summary>La última descarga que se ha hecho, para poder ir a ella.</summary>
    public static NSUrl? Ultima { get; private set; }

    public override void DidFinish(WKDownload download)
    {
        // A download with no destination recorded by DecideDestination is ignored.
        if (!_destinos.Remove(download.Handle.Handle, out var destino)) return;

        Ultima = destino;
        Registro.Info($"[Descargas] descargado {Path.GetFileName(destino.Path)}");

        // Al acabar, se selecciona el fichero.
        NSWorkspace.SharedWorkspace.ActivateFileViewer([destino]);
    }

    public override void DidFail(WKDownload download, NSError error, NSData? resumeData)
    {
        _destinos.Remove(download.Handle.Handle);
        Registro.Aviso($"[Descargas] descarga fallida: {error.LocalizedDescription}");
    }
}

using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Alsanex;

/// <summary>
/// Qué enlaces se abren en el NAVEGADOR y cuáles se quedan dentro del Agente.
///   · Direcciones de otro host que no es el del panel: se abren en el navegador.
///   · Rutas /uploads/ y /ayuda/ del propio panel: se abren en el navegador.
///   · El resto: se quedan dentro.
/// </summary>
internal static class EnlacesAgente
{
    /// <summary>Hosts donde se guardan ficheros descargables.</summary>
    private static readonly string[] HostsDeFicheros =
    {
        "ficheros.example",
    };

    /// <summary>Rutas del propio panel que se abren en el navegador.</summary>
    private static readonly string[] RutasFuera =
    {
        "/uploads/",
        "/ayuda/",
    };

    public static void Enganchar(CoreWebView2 core)
    {
        core.NewWindowRequested += (_, e) =>
        {
            // An empty URI is swallowed: no window is opened.
            if (string.IsNullOrEmpty(e.Uri)) { e.Handled = true; return; }
            // Blob/data siguen su camino normal.
            if (e.Uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return;
            e.Handled = true;
            // The popup never becomes a separate window; either the browser opens it or the
            // current view navigates to it.
            if (AbreFuera(e.Uri)) AbrirEnNavegador(e.Uri);
            else core.Navigate(e.Uri);   // sigue dentro del Agente
        };

        // Las navegaciones normales pasan por el mismo filtro.
        core.NavigationStarting += (_, e) =>
        {
            if (!AbreFuera(e.Uri)) return;
            // Internal links return early and are allowed to load.
            e.Cancel = true;
            AbrirEnNavegador(e.Uri);
        };
    }

    /// <summary>
    /// Indica si una dirección http(s) se abre en el navegador en vez de dentro
    /// del Agente.
    /// </summary>
    public static bool AbreFuera(string url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        // Only http and https can be sent out; other schemes stay with WebView2.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        // The host is compared against the BaseUrl of the environment in use, so local and staging
        // treat their own host as internal.
        if (!EsDelAgente(uri)) return true;                 // otro sitio
        foreach (string ruta in RutasFuera)
            if (uri.AbsolutePath.StartsWith(ruta, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool EsDelAgente(Uri uri)
        => uri.Host.Equals(new Uri(App.BaseUrl).Host, StringComparison.OrdinalIgnoreCase);

    private static bool EsFichero(Uri uri)
    {
        foreach (string host in HostsDeFicheros)
            if (uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void AbrirEnNavegador(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // Only opening a file from a file host is logged; other outside links are opened
            // without a log entry.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && EsFichero(u))
                Alsanex.Services.Dictado.DictadoLogger.Log($"[Enlaces] fichero del bucket abierto en el navegador ({Path.GetFileName(u.AbsolutePath)})");
        }
        catch (Exception ex)
        {
            Alsanex.Services.Dictado.DictadoLogger.Log($"[Enlaces] no se ha podido abrir en el navegador: {ex.Message}");
        }
    }
}

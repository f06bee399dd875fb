using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Alsanex.Services.Dictado;

namespace Alsanex;

/// <summary>
/// Descargas de WebView2. Se anota cada fichero que termina de bajarse. Cuando la
/// página navega a un fichero local, se abre con su aplicación, como con un doble
/// clic, si es una de esas descargas o está en la carpeta de Descargas. Cualquier
/// otra navegación a un fichero local se cancela.
/// </summary>
internal static class AbrirDescargas
{
    /// <summary>
    /// Installs the download tracking and the local-file filter on one WebView2; the set of
    /// finished downloads lives only as long as these handlers, so it starts empty on every launch.
    /// </summary>
    public static void Enganchar(CoreWebView2 core)
    {
        HashSet<string> descargadas = new(StringComparer.OrdinalIgnoreCase);

        core.DownloadStarting += (_, e) =>
        {
            CoreWebView2DownloadOperation d = e.DownloadOperation;
            d.StateChanged += (_, _) =>
            {
                // Only completed downloads with a path are recorded, stored as full paths so that
                // the lookup in NavigationStarting compares the same form, ignoring case.
                if (d.State == CoreWebView2DownloadState.Completed
                    && !string.IsNullOrEmpty(d.ResultFilePath))
                    lock (descargadas) descargadas.Add(Path.GetFullPath(d.ResultFilePath));
            };
        };

        // Navegación a un fichero local: solo se abre si es una descarga.
        core.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u) || !u.IsFile) return;
            // Every file: navigation is cancelled before anything else, so each early return below
            // leaves the page where it was.
            e.Cancel = true;
            string ruta;
            // A path that cannot be normalised is dropped without logging; the navigation stays
            // cancelled.
            try { ruta = Path.GetFullPath(u.LocalPath); } catch { return; }
            bool es;
            lock (descargadas) es = descargadas.Contains(ruta);
            // Files in the profile's download folder also count, so a download from a previous
            // launch still opens.
            es = es || EstaDentro(ruta, CarpetaDescargas(core));
            // A recorded download that has since been deleted or moved is refused in the same way
            // as an unknown file.
            if (!es || !File.Exists(ruta))
            {
                DictadoLogger.Log($"[Descargas] navegación a un fichero local cancelada ({Path.GetFileName(ruta)}): no es una descarga");
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
                DictadoLogger.Log($"[Descargas] abierto con su aplicación: {Path.GetFileName(ruta)}");
            }
            catch (Exception ex)
            {
                DictadoLogger.Log($"[Descargas] no se ha podido abrir {Path.GetFileName(ruta)}: {ex.Message}");
            }
        };
    }

    /// <summary>
    /// Carpeta de Descargas de este perfil de WebView2. Si no se puede leer,
    /// devuelve null.
    /// </summary>
    private static string? CarpetaDescargas(CoreWebView2 core)
    {
        // A failure reading the profile becomes null, and EstaDentro treats null as "not inside".
        try { return core.Profile.DefaultDownloadFolderPath; } catch { return null; }
    }

    private static bool EstaDentro(string ruta, string? carpeta)
    {
        if (string.IsNullOrEmpty(carpeta)) return false;
        // The trailing separator stops a sibling folder from matching, for example
        // "C:\Descargas2\x" against "C:\Descargas".
        return ruta.StartsWith(Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                               StringComparison.OrdinalIgnoreCase);
    }
}

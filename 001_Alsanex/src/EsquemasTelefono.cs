using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Alsanex.Services.Dictado;

namespace Alsanex;

/// <summary>
/// tel: y callto: se abren con la aplicación que Windows tenga para ellos.
///
/// El lanzamiento se hace con UseShellExecute y se cancela el de WebView2.
/// </summary>
internal static class EsquemasTelefono
{
    public static void Enganchar(CoreWebView2 core)
    {
        core.LaunchingExternalUriScheme += (_, e) =>
        {
            string url = e.Uri;
            // Any other scheme is left to WebView2's own handling.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme is not ("tel" or "callto"))
                return;
            // Cancelling WebView2's launch and starting it through the shell keeps it from being
            // launched twice.
            e.Cancel = true;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { DictadoLogger.Log($"[Llamar] {u.Scheme}: no se ha podido abrir ({ex.Message})"); }
        };
    }
}

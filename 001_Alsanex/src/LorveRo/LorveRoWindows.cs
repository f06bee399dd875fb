using System.Text.Json;
using System.Windows;
using Alsanex.Services;
using Alsanex.Services.Dictado;
using Alsanex.Services.LorveRo;

namespace Alsanex.LorveRo;

/// <summary>
/// LorveRo, lado del equipo: abre la sede con el certificado pedido y avisa a la web
/// de cómo va.
/// </summary>
internal static class LorveRoWindows
{
    /// <summary>
    /// Recibe el certificado pedido y la dirección de la sede, y abre la sede en
    /// segundo plano. Sin un <c>certificadoId</c> válido no se hace nada.
    /// </summary>
    public static void Abrir(JsonElement mensaje, IVentanaAgente origen)
    {
        // A missing or non-integer id ends here silently, without even sending an "abriendo"
        // status to the web.
        if (!mensaje.TryGetProperty("certificadoId", out var idEl) || !idEl.TryGetInt32(out var certificadoId))
            return;

        var url = mensaje.TryGetProperty("url", out var urlEl) ? urlEl.GetString() ?? "" : "";
        // Fire-and-forget: AbrirAsync catches everything itself and reports the outcome through
        // Estado.
        _ = AbrirAsync(certificadoId, url, origen);
    }

    private static async Task AbrirAsync(int certificadoId, string url, IVentanaAgente origen)
    {
        Estado(origen, certificadoId, "abriendo");
        try
        {
            var cert = await LorveRoCliente.PedirAsync(
                App.BaseUrl,
                certificadoId,
                url,
                LocalPrefs.DeviceId,
                Sistema());

            // Las ventanas se crean en el hilo de la interfaz.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The certificate is installed before the window is created, and the returned
                // thumbprint is what the window gets.
                var huella = AlmacenTemporal.Instalar(cert.Pkcs12, cert.Clave, cert.Huella);

                // Domains are reported only when the certificate asks for traceability; otherwise
                // the window receives null.
                Action<string>? trazar = cert.Trazabilidad
                    ? dominio => LorveRoCliente.RegistrarDominio(
                        App.BaseUrl, cert.CertificadoId, dominio, LocalPrefs.DeviceId, Sistema())
                    : null;

                var ventana = new VentanaSede(cert, huella, trazar);
                ventana.Show();
                ventana.Activate();
            });

            // "abierta" means the window was shown, not that the site finished loading.
            Estado(origen, certificadoId, "abierta");
        }
        catch (LorveRoException ex)
        {
            Estado(origen, certificadoId, "error", ex.Message);
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException($"[LorveRo] abriendo la sede del certificado {certificadoId}", ex);
            Estado(origen, certificadoId, "error", "No se ha podido abrir la sede con este certificado.");
        }
    }

    /// <summary>
    /// Avisa a la web de cómo va la apertura: abriendo, abierta o error.
    /// </summary>
    private static void Estado(IVentanaAgente origen, int certificadoId, string estado, string? error = null)
    {
        var json = JsonSerializer.Serialize(new { type = "LORVERO_ESTADO", certificadoId, estado, error });
        Application.Current.Dispatcher.Invoke(() => origen.EnviarAlWeb(json));
    }

    /// <summary>
    /// Nombre del sistema operativo. En Windows 11 el nombre del producto del registro
    /// sigue diciendo «Windows 10», así que manda el número de build.
    /// </summary>
    internal static string Sistema()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var nombre = k?.GetValue("ProductName") as string ?? "Windows";

            // 22000 is the first Windows 11 build, where ProductName still reads "Windows 10".
            if (Environment.OSVersion.Version.Build >= 22000)
                nombre = nombre.Replace("Windows 10", "Windows 11");

            return "Microsoft " + nombre;
        }
        catch
        {
            // Used only if reading the registry throws; a key or value that is simply missing
            // falls back to "Windows" instead.
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
    }
}

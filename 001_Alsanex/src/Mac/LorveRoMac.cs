using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Alsanex.Services.LorveRo;
using Foundation;
using ObjCRuntime;
using Security;

namespace Alsanex.Mac;

/// <summary>
/// Conectarse a una sede con un certificado, en otra ventana.
/// 
/// El certificado se carga en memoria, con <c>kSecImportToMemoryOnly</c>: no se toca el
/// llavero ni se pide permiso para escribir en él. Al caer el identificador cae el
/// material en claro.
/// </summary>
public static class LorveRoMac
{
    /// <summary>
    /// Abrir sedes con certificado necesita macOS 15 o superior.
    /// </summary>
    public static bool Disponible => OperatingSystem.IsMacOSVersionAtLeast(15);

    /// <summary>
    /// Las ventanas de conexión que hay abiertas.
    /// </summary>
    private static readonly List<VentanaSedeMac> Abiertas = [];

    /// <summary>
    /// Without a numeric certificadoId, nothing is opened and no status is sent.
    /// </summary>
    public static void Abrir(JsonElement mensaje, Action<string> enviarAlAgente)
    {
        if (!mensaje.TryGetProperty("certificadoId", out var idEl) || !idEl.TryGetInt32(out var certificadoId))
            return;

        var url = mensaje.TryGetProperty("url", out var uEl) ? uEl.GetString() ?? "" : "";

        // Not awaited. Progress and errors reach the agent only as LORVERO_ESTADO messages.
        _ = AbrirAsync(certificadoId, url, enviarAlAgente);
    }

    private static async Task AbrirAsync(int certificadoId, string url, Action<string> enviar)
    {
        void Estado(string estado, string? error = null) => enviar(JsonSerializer.Serialize(new
        {
            tipo = "LORVERO_ESTADO",
            certificadoId,
            estado,
            error,
        }));

        // "abriendo" is sent before the version check, so on macOS below 15 it is followed by
        // "error".
        Estado("abriendo");

        if (!Disponible)
        {
            Estado("error", "Abrir sedes con certificado necesita macOS 15 o superior.");
            return;
        }

        try
        {
            var cert = await LorveRoCliente.PedirAsync(
                Entorno.BaseUrl, certificadoId, url, Preferencias.DeviceId, Sistema());

            var (identidad, cadena) = ImportarEnMemoria(cert);

            // InvokeOnMainThread waits for the block to finish, so "abierta" is sent only after
            // Mostrar has run.
            AppKit.NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                // The window gets a callback that registers domains with the server only when
                // Trazabilidad is set. Otherwise it gets null.
                Action<string>? trazar = cert.Trazabilidad
                    ? dominio => LorveRoCliente.RegistrarDominio(
                        Entorno.BaseUrl, cert.CertificadoId, dominio, Preferencias.DeviceId, Sistema())
                    : null;

                // Abiertas keeps a reference to each window. The last argument lets the window
                // remove itself from the list.
                var ventana = new VentanaSedeMac(cert, identidad, cadena, trazar, v => Abiertas.Remove(v));
                Abiertas.Add(ventana);
                ventana.Mostrar();
            });

            Estado("abierta");
        }
        catch (LorveRoException e)
        {
            Estado("error", e.Message);
        }
        catch (Exception e)
        {
            Registro.Error($"[LorveRo] abriendo la sede del certificado {certificadoId}: {e}");
            Estado("error", "No se ha podido abrir la sede con este certificado.");
        }
    }

    /// <summary>
    /// El PFX a identidad y cadena de <c>SecIdentity</c> y de <c>SecCertificate</c>, solo
    /// en memoria.
    ///
    /// La cadena lleva primero el certificado de la identidad y después los de
    /// <c>CertChain</c> que no sean él.
    ///
    /// El PFX de <paramref name="cert"/> se deja a cero.
    /// </summary>
    private static (SecIdentity identidad, SecCertificate[] cadena) ImportarEnMemoria(CertificadoSede cert)
    {
        // The check is repeated here, so this method holds even if it is called outside
        // AbrirAsync.
        if (!OperatingSystem.IsMacOSVersionAtLeast(15))
            throw new LorveRoException("Abrir sedes con certificado necesita macOS 15 o superior.");

        var opciones = new NSMutableDictionary
        {
            [SecImportExport.Passphrase] = new NSString(cert.Clave),
            [SecImportExport.ToMemoryOnly] = NSNumber.FromBoolean(true),
        };

        var estado = SecImportExport.ImportPkcs12(cert.Pkcs12, opciones, out var items);
        // The bytes are zeroed right after the import, before the result is checked, so they are
        // cleared on failure too.
        Array.Clear(cert.Pkcs12);

        if (estado != SecStatusCode.Success || items is not { Length: > 0 })
        {
            Registro.Error($"[LorveRo] SecPKCS12Import: {estado}");
            throw new LorveRoException("No se ha podido cargar el certificado.");
        }

        // Only the first imported item is used.
        var raiz = items[0];

        var identidad = Runtime.GetINativeObject<SecIdentity>(raiz[SecImportExport.Identity].Handle, false)
            ?? throw new LorveRoException("El certificado no trae la clave privada.");

        // El certificado que se importa tiene que ser el que se pidió.
        var huella = identidad.Certificate!.ToX509Certificate2().Thumbprint;
        if (!huella.Equals(cert.Huella, StringComparison.OrdinalIgnoreCase))
            throw new LorveRoException("El certificado recibido no es el que se pidió.");

        var cadena = new List<SecCertificate> { identidad.Certificate! };

        if (raiz[SecImportExport.CertChain] is NSArray intermedios)
            for (nuint i = 0; i < intermedios.Count; i++)
            {
                var c = Runtime.GetINativeObject<SecCertificate>(intermedios.ValueAt(i), false);
                // The identity's own certificate is skipped here, so it appears once, at the head
                // of the chain.
                if (c is not null && c.ToX509Certificate2().Thumbprint != huella)
                    cadena.Add(c);
            }

        Registro.Info($"[LorveRo] {huella} cargado en memoria (cadena {cadena.Count})");
        return (identidad, [.. cadena]);
    }

    private static string Sistema()
    {
        var v = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
        return $"macOS {v.Major}.{v.Minor}";
    }
}

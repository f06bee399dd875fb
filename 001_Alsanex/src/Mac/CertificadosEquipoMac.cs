using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Alsanex.Services.LorveRo;

namespace Alsanex.Mac;

/// <summary>
/// Los certificados del ordenador del usuario en macOS, que están en su llavero.
///
/// Lo que se hace aquí es lo mismo que en Windows, pero lo pide el llavero: se listan sus
/// certificados, BoxFirma importa los que se le suben, y desde BoxFirma se devuelven al
/// llavero los que toca instalar.
/// </summary>
public static class CertificadosEquipoMac
{

    /// <summary>
    /// SFCertificatePanel no tiene puente gestionado, y se abre con dlopen y enviándole los
    /// mensajes a mano. El framework se carga con dlopen antes de abrirlo, porque es él quien
    /// registra la clase.
    /// </summary>
    const string SecurityInterface = "/System/Library/Frameworks/SecurityInterface.framework/SecurityInterface";

    /// <summary>
    /// Both overloads bind to the same objc_msgSend entry point. The runtime does not check
    /// arguments, so the overload used at each call must match the Objective-C method's real
    /// signature.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receptor, nint selector);

    /// <summary>
    /// This overload is for runModalForCertificates:showGroup:, whose second argument is a BOOL,
    /// passed here as a byte.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receptor, nint selector, nint arg1, byte arg2);

    /// <summary>
    /// Atiende los mensajes de certificados del ordenador.
    /// 
    /// Devuelve si era uno de ellos.
    /// </summary>
    public static bool Atender(string tipo, JsonElement mensaje, Action<string> enviar)
    {
        // If "peticion" or "huella" is missing or null (or "peticion" is not a string), it becomes an
        // empty string, so every reply still carries a request id, even an empty one.
        var peticion = mensaje.TryGetProperty("peticion", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        var huella = mensaje.TryGetProperty("huella", out var h) ? h.GetString() ?? "" : "";

        switch (tipo)
        {
            case "CERTS_EQUIPO_LISTAR":
                Ejecutar(enviar, peticion,
                    "listando los certificados del Mac",
                    ListarAsync);
                return true;

            case "CERT_INSTALAR":
                // A CERT_INSTALAR without a numeric certificadoId counts as handled, but no reply
                // is sent.
                if (!mensaje.TryGetProperty("certificadoId", out var ci) || !ci.TryGetInt32(out var certificadoId))
                    return true;
                Ejecutar(enviar, peticion,
                    $"instalando el certificado {certificadoId}",
                    () => InstalarAsync(certificadoId));
                return true;

            // An empty huella is not rejected here. Quitar rejects it, and that error still
            // reaches the page through Ejecutar.
            case "CERT_QUITAR":
                Ejecutar(enviar, peticion,
                    $"quitando {huella}",
                    () => Task.FromResult(Quitar(huella)));
                return true;

            case "CERT_SUBIR":
                Ejecutar(enviar, peticion,
                    $"subiendo {huella}",
                    () => SubirAsync(huella));
                return true;

            // The reply is sent before the panel opens. The panel runs modally on the main thread,
            // and any failure there is only logged.
            case "CERT_PROPIEDADES":
                Responder(enviar, peticion, true, null, null);
                // BeginInvokeOnMainThread is used so Atender returns without waiting for the modal
                // panel to close.
                AppKit.NSApplication.SharedApplication.BeginInvokeOnMainThread(
                    () => Propiedades(huella));
                return true;
        }

        return false;
    }

    /// <summary>
    /// Todos los certificados del llavero, cada uno con si trae su clave privada, y marcados
    /// los que ya están importados en BoxFirma.
    /// 
    /// Van sin ruta: en el llavero un certificado no tiene fichero.
    /// </summary>
    static async Task<object> ListarAsync()
    {
        var lista = new List<Dictionary<string, object?>>();

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadOnly);
            // Each certificate read from the store is disposed once Describir has described it.
            foreach (var cert in store.Certificates)
            using (cert)
                lista.Add(CertificadosEquipoCliente.Describir(cert, cert.HasPrivateKey, ruta: null));
        }

        // Marks the certificates already imported. If this call fails, the whole listing fails
        // through Ejecutar.
        await CertificadosEquipoCliente.MarcarImportadosAsync(Entorno.BaseUrl, lista);
        return lista;
    }

    /// <summary>
    /// Mete en el llavero, en "Personales", un certificado que tiene la clave privada.
    /// 
    /// Se importa con <c>Exportable</c>: si no, todo lo que se instale desde aquí quedaría
    /// sin exportar, y después no habría manera de subirlo de nuevo a BoxFirma.
    /// </summary>
    static async Task<object> InstalarAsync(int certificadoId)
    {
        var cert = await CertificadosEquipoCliente.PedirParaInstalarAsync(
            Entorno.BaseUrl, certificadoId, Preferencias.DeviceId, Sistema());

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

        store.Open(OpenFlags.ReadWrite);

        // If a certificate with the same thumbprint is already there, it is left as it is and
        // reported with yaEstaba = true, without loading the PKCS#12.
        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Huella, false).Count > 0)
            return new { huella = cert.Huella, yaEstaba = true };

        var coleccion = X509CertificateLoader.LoadPkcs12Collection(
            cert.Pkcs12,
            cert.Clave,
            X509KeyStorageFlags.Exportable);

        try
        {
            // Only the first item with a private key is used. The other certificates in the
            // collection are not added.
            var del = coleccion.FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new LorveRoException("El certificado no trae la clave privada");

            // Thumbprints are hex, so they are compared ignoring case.
            if (!del.Thumbprint.Equals(cert.Huella, StringComparison.OrdinalIgnoreCase))
                throw new LorveRoException("El certificado recibido no es el que se pidió");

            // Lo que se mete es el certificado solo, no la colección: Add con la
            // colección mete también la cadena de confianza, y no es a lo que se viene.
            store.Add(del);
        }
        finally
        {
            // This runs whether or not the checks pass: every loaded item is disposed and the
            // PKCS#12 bytes are zeroed.
            foreach (var c in coleccion) c.Dispose();
            Array.Clear(cert.Pkcs12);
        }

        Registro.Info($"[Certificados] certificado {certificadoId} instalado en el llavero: {cert.Huella}");
        return new { huella = cert.Huella, yaEstaba = false };
    }

    /// <summary>
    /// Lo quita del llavero, incluida su clave privada: es lo que el usuario pide cuando
    /// quiere borrar un certificado.
    /// </summary>
    static object? Quitar(string huella)
    {
        if (string.IsNullOrWhiteSpace(huella))
            throw new LorveRoException("No se ha indicado el certificado");

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        // With validOnly false, expired or untrusted certificates are also found.
        var encontrados = store.Certificates.Find(X509FindType.FindByThumbprint, huella, false);
        if (encontrados.Count == 0)
            throw new LorveRoException("Ese certificado ya no está en este Mac");

        // Every match for the thumbprint is removed, not only the first one.
        foreach (var cert in encontrados)
        using (cert)
        {
            store.Remove(cert);
        }

        Registro.Info($"[Certificados] {huella} quitado del llavero, con su clave privada");
        return null;
    }

    /// <summary>
    /// Manda uno de los del llavero a BoxFirma, que es para lo que se cogió el listado.
    /// La clave privada va cifrada con una clave de un solo uso.
    /// </summary>
    static async Task<object> SubirAsync(string huella)
    {
        // A new key for each upload. It encrypts the exported PKCS#12 and is sent along with it.
        var clave = CertificadosEquipoCliente.NuevaClave();

        byte[] pfx;
        string nombre;

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadOnly);
            var cert = store.Certificates.Find(X509FindType.FindByThumbprint, huella, false).FirstOrDefault()
                ?? throw new LorveRoException("Ese certificado ya no está en este Mac");

            using (cert)
            {
                if (!cert.HasPrivateKey)
                    throw new LorveRoException("Este certificado no tiene clave privada en este Mac");

                nombre = cert.GetNameInfo(X509NameType.SimpleName, false);

                // The keychain can refuse to export the key. That failure becomes a message
                // telling the user to allow it.
                try { pfx = cert.Export(X509ContentType.Pkcs12, clave); }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    // Si macOS no deja sacar la clave, se avisa al usuario de que tiene
                    // que permitirlo en el llavero.
                    Registro.Aviso($"[Certificados] exportando {huella}: {e.Message}");
                    throw new LorveRoException(
                        "macOS no ha dejado exportar la clave de este certificado. Si te ha pedido la contraseña del llavero, hay que permitirlo.");
                }
            }
        }

        var respuesta = await CertificadosEquipoCliente.SubirAsync(
            Entorno.BaseUrl, pfx, clave, CertificadosEquipoCliente.NombreFichero(nombre));

        Array.Clear(pfx);

        Registro.Info($"[Certificados] {huella} subido a BoxFirma");
        return new { respuesta };
    }

    /// <summary>
    /// Abre el panel de propiedades del certificado del sistema, con sus opciones de
    /// confianza y uso.
    /// 
    /// Se abre como ventana modal propia, no como "sheet" colgada de la página de
    /// certificados.
    /// </summary>
    static void Propiedades(string huella)
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            using var cert = store.Certificates.Find(X509FindType.FindByThumbprint, huella, false).FirstOrDefault();
            if (cert == null) return;

            // The framework is loaded first so that SFCertificatePanel gets registered. Without
            // it, GetHandle returns zero and only a warning is logged.
            ObjCRuntime.Dlfcn.dlopen(SecurityInterface, 0);

            var clase = ObjCRuntime.Class.GetHandle("SFCertificatePanel");
            if (clase == nint.Zero)
            {
                Registro.Aviso("[Certificados] SFCertificatePanel no disponible");
                return;
            }

            // The panel takes an NSArray of SecCertificate handles, so the .NET certificate is
            // wrapped first.
            using var sec = new Security.SecCertificate(cert);
            using var certs = Foundation.NSArray.FromIntPtrs([sec.Handle]);

            // runModalForCertificates: showGroup:, sin mostrar el grupo.
            MsgSend(
                MsgSend(clase, ObjCRuntime.Selector.GetHandle("sharedCertificatePanel")),
                ObjCRuntime.Selector.GetHandle("runModalForCertificates:showGroup:"),
                certs.Handle,
                0 /* NO */);
        }
        catch (Exception ex)
        {
            // This runs on the main thread after the reply has already gone out, so errors can
            // only be logged.
            Registro.Error($"[Certificados] propiedades de {huella}: {ex.Message}");
        }
    }

    /// <summary>
    /// The work runs on the thread pool and is not awaited. Its result reaches the page only as a
    /// CERT_EQUIPO_RESPUESTA carrying the same peticion.
    /// </summary>
    static void Ejecutar(Action<string> enviar, string peticion, string que, Func<Task<object>> accion)
    {
        _ = Task.Run(async () =>
        {
            // A LorveRoException message reaches the user unchanged. Any other error is logged in
            // full and replaced with a generic message.
            try   { Responder(enviar, peticion, true, null, await accion()); }
            catch (LorveRoException e) { Responder(enviar, peticion, false, e.Message, null); }
            catch (Exception e)
            {
                Registro.Error($"[Certificados] {que}: {e}");
                Responder(enviar, peticion, false, "No se ha podido completar la operación con el certificado.", null);
            }
        });
    }

    static void Responder(Action<string> enviar, string peticion, bool ok, string? error, object? datos)
        => enviar(JsonSerializer.Serialize(new
        {
            tipo = "CERT_EQUIPO_RESPUESTA",
            peticion,
            ok,
            error,
            datos,
        }));

    /// <summary>
    /// Keeps only major and minor: 15.3.1 becomes "macOS 15.3".
    /// </summary>
    static string Sistema()
    {
        var v = Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersion;
        return $"macOS {v.Major}.{v.Minor}";
    }
}

using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Alsanex.Services;
using Alsanex.Services.Dictado;
using Alsanex.Services.LorveRo;

namespace Alsanex.LorveRo;

/// <summary>
/// Los certificados del equipo en Windows, en el almacén personal del usuario
/// (<c>CurrentUser\My</c>): se listan, se instalan los que BoxFirma manda, se quitan, se suben
/// a BoxFirma y se enseñan sus propiedades. Los mismos mensajes y respuestas que en macOS; cada
/// respuesta vuelve como <c>CERT_EQUIPO_RESPUESTA</c> por la ventana que hizo la petición, en el
/// hilo de la interfaz.
/// </summary>
internal static class CertificadosEquipoWindows
{
    /// <summary>Atiende los mensajes de certificados del equipo. Devuelve si era uno de ellos.</summary>
    public static bool Atender(string tipo, JsonElement mensaje, IVentanaAgente origen)
    {
        var peticion = mensaje.TryGetProperty("peticion", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        var huella = mensaje.TryGetProperty("huella", out var h) ? h.GetString() ?? "" : "";

        switch (tipo)
        {
            case "CERTS_EQUIPO_LISTAR":
                Ejecutar(origen, peticion, "listando los certificados del equipo", ListarAsync);
                return true;

            case "CERT_INSTALAR":
                if (!mensaje.TryGetProperty("certificadoId", out var ci) || !ci.TryGetInt32(out var certificadoId))
                    return true;
                Ejecutar(origen, peticion, $"instalando el certificado {certificadoId}",
                    () => InstalarAsync(certificadoId));
                return true;

            case "CERT_QUITAR":
                Ejecutar(origen, peticion, $"quitando {huella}", () => Task.FromResult(Quitar(huella)));
                return true;

            case "CERT_SUBIR":
                Ejecutar(origen, peticion, $"subiendo {huella}", () => SubirAsync(huella));
                return true;

            // La respuesta sale antes de abrir el diálogo, que es modal y va en el hilo de la
            // interfaz; BeginInvoke deja que Atender vuelva sin esperar a que se cierre.
            case "CERT_PROPIEDADES":
                FirmaLocalWindows.Responder(origen, peticion, true, null, null);
                Application.Current.Dispatcher.BeginInvoke(() => Propiedades(huella, origen.ComoVentana));
                return true;
        }

        return false;
    }

    /// <summary>
    /// Todos los certificados del almacén personal, cada uno con si trae su clave privada, y
    /// marcados los que ya están importados en BoxFirma. Van sin ruta: no salen de un fichero.
    /// </summary>
    static async Task<object?> ListarAsync()
    {
        var lista = new List<Dictionary<string, object?>>();

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadOnly);
            foreach (var cert in store.Certificates)
            using (cert)
                lista.Add(CertificadosEquipoCliente.Describir(cert, cert.HasPrivateKey, ruta: null));
        }

        await CertificadosEquipoCliente.MarcarImportadosAsync(App.BaseUrl, lista);
        return lista;
    }

    /// <summary>
    /// Mete en el almacén personal un certificado con su clave privada, exportable para que
    /// después se pueda volver a subir a BoxFirma.
    /// </summary>
    static async Task<object?> InstalarAsync(int certificadoId)
    {
        var cert = await CertificadosEquipoCliente.PedirParaInstalarAsync(
            App.BaseUrl, certificadoId, LocalPrefs.DeviceId, LorveRoWindows.Sistema());

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        // Uno que una ventana de LorveRo tiene solo de paso (AlmacenTemporal) no cuenta: se
        // instala ahora como uno nuevo.
        bool deLorveRo = AlmacenTemporal.EsTemporal(cert.Huella);
        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Huella, false).Count > 0 && !deLorveRo)
            return new { huella = cert.Huella, yaEstaba = true };

        // PersistKeySet: sin él la clave se borra al liberar el objeto y el certificado quedaría
        // en el almacén sin ella.
        var coleccion = X509CertificateLoader.LoadPkcs12Collection(
            cert.Pkcs12,
            cert.Clave,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);

        try
        {
            var del = coleccion.FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new LorveRoException("El certificado no trae la clave privada");

            if (!del.Thumbprint.Equals(cert.Huella, StringComparison.OrdinalIgnoreCase))
                throw new LorveRoException("El certificado recibido no es el que se pidió");

            // El de paso deja de llevarse (cerrar la ventana ya no lo quita) y sale con su clave,
            // que no es exportable, para que quede este.
            if (deLorveRo)
            {
                AlmacenTemporal.Olvidar(cert.Huella);
                AlmacenTemporal.Quitar(cert.Huella);
            }

            // Solo el certificado, no la colección con su cadena.
            store.Add(del);
        }
        finally
        {
            foreach (var c in coleccion) c.Dispose();
            Array.Clear(cert.Pkcs12);
        }

        DictadoLogger.Log($"[Certificados] certificado {certificadoId} instalado en el almacén personal: {cert.Huella}");
        return new { huella = cert.Huella, yaEstaba = false };
    }

    /// <summary>Lo quita del almacén personal, todas las copias con esa huella.</summary>
    static object? Quitar(string huella)
    {
        if (string.IsNullOrWhiteSpace(huella))
            throw new LorveRoException("No se ha indicado el certificado");

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        var encontrados = store.Certificates.Find(X509FindType.FindByThumbprint, huella, false);
        if (encontrados.Count == 0)
            throw new LorveRoException("Ese certificado ya no está en este equipo");

        foreach (var cert in encontrados)
        using (cert)
        {
            store.Remove(cert);
        }

        DictadoLogger.Log($"[Certificados] {huella} quitado del almacén personal");
        return null;
    }

    /// <summary>
    /// Manda uno del almacén a BoxFirma, con la clave privada cifrada con una clave de un solo uso.
    /// </summary>
    static async Task<object?> SubirAsync(string huella)
    {
        var clave = CertificadosEquipoCliente.NuevaClave();

        byte[] pfx;
        string nombre;

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadOnly);
            var cert = store.Certificates.Find(X509FindType.FindByThumbprint, huella, false).FirstOrDefault()
                ?? throw new LorveRoException("Ese certificado ya no está en este equipo");

            using (cert)
            {
                if (!cert.HasPrivateKey)
                    throw new LorveRoException("Este certificado no tiene clave privada en este equipo");

                nombre = cert.GetNameInfo(X509NameType.SimpleName, false);

                try { pfx = cert.Export(X509ContentType.Pkcs12, clave); }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    DictadoLogger.Log($"[Certificados] exportando {huella}: {e.Message}");
                    throw new LorveRoException(
                        "Windows no ha dejado exportar la clave de este certificado: se instaló como no exportable.");
                }
            }
        }

        var respuesta = await CertificadosEquipoCliente.SubirAsync(
            App.BaseUrl, pfx, clave, CertificadosEquipoCliente.NombreFichero(nombre));

        Array.Clear(pfx);

        DictadoLogger.Log($"[Certificados] {huella} subido a BoxFirma");
        return new { respuesta };
    }

    /// <summary>El diálogo de propiedades del certificado de Windows, modal sobre la ventana.</summary>
    static void Propiedades(string huella, Window dueno)
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            using var cert = store.Certificates.Find(X509FindType.FindByThumbprint, huella, false).FirstOrDefault();
            if (cert == null) return;

            X509Certificate2UI.DisplayCertificate(cert, new WindowInteropHelper(dueno).Handle);
        }
        catch (Exception ex)
        {
            // La respuesta ya salió: solo queda anotarlo.
            DictadoLogger.LogException($"[Certificados] propiedades de {huella}", ex);
        }
    }

    /// <summary>
    /// El trabajo va al pool de hilos; su resultado llega a la página como CERT_EQUIPO_RESPUESTA
    /// con la misma peticion.
    /// </summary>
    static void Ejecutar(IVentanaAgente origen, string peticion, string que, Func<Task<object?>> accion)
    {
        _ = Task.Run(async () =>
        {
            try { FirmaLocalWindows.Responder(origen, peticion, true, null, await accion()); }
            catch (LorveRoException e) { FirmaLocalWindows.Responder(origen, peticion, false, e.Message, null); }
            catch (Exception e)
            {
                DictadoLogger.LogException($"[Certificados] {que}", e);
                FirmaLocalWindows.Responder(origen, peticion, false, "No se ha podido completar la operación con el certificado.", null);
            }
        });
    }
}

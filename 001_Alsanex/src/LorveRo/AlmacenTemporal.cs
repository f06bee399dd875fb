using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Alsanex.Services.Dictado;
using Alsanex.Services.LorveRo;

namespace Alsanex.LorveRo;

/// <summary>
/// Los certificados que LorveRo entrega se instalan en el almacén del usuario y se
/// quitan en cuanto la firma ha terminado. No se recuerdan: cada firma piden uno nuevo.
/// Quitarlos importa dos veces: que Word no firme nunca con uno caducado y que la
/// clave privada no quede en el PC enseñoreándose.
///
/// No se mezclan con los que el usuario tenga propios de LorveRo, se reconocen por su
/// huella: si uno ya está instalado, se usa y no se toca.
/// </summary>
internal static class AlmacenTemporal
{
    private static readonly object Cerrojo = new();

    /// <summary>Huella → ventanas que lo están usando ahora.</summary>
    private static readonly Dictionary<string, int> Usos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Solo para quitarlos sin escrúpulos si la app se cae sin pasar por el Cerrar.</summary>
    public static readonly string Carpeta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Alsanexo", "LorveRo");

    private static readonly string Registro = Path.Combine(Carpeta, "instalados.json");

    public static string Instalar(byte[] pkcs12, string clave, string huellaEsperada)
    {
        lock (Cerrojo)
        {
            // Uses counts windows per thumbprint. A second window only raises the count, and the
            // certificate is removed when the last one calls Liberar.
            if (Usos.TryGetValue(huellaEsperada, out var veces))
            {
                Usos[huellaEsperada] = veces + 1;
                DictadoLogger.Log($"[LorveRo] {huellaEsperada} ya instalado por otra ventana: {veces + 1} ventanas");
                return huellaEsperada;
            }

            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            // Si ya estaba (el usuario importó este mismo en LorveRo por su cuenta), no
            // se instala ni se le quita después.
            if (store.Certificates.Find(X509FindType.FindByThumbprint, huellaEsperada, false).Count > 0)
            {
                // This one is neither counted in Usos nor written to the registry, so Liberar
                // returns early for it and LimpiarRestos never removes it.
                DictadoLogger.Log($"[LorveRo] {huellaEsperada} ya estaba en el almacén del agente: se usa y no se toca");
                return huellaEsperada;
            }

            // El registro se escribe ANTES de instalar: si la app se cae entre las dos
            // cosas, al arrancar se quita igualmente. Al revés, quedaría instalado y no
            // lo recordaríamos nunca.
            var registro = LeerRegistro();
            registro.Add(huellaEsperada);
            GuardarRegistro(registro);

            // UserKeySet with PersistKeySet keeps the private key after these objects are
            // disposed, so the store copy can still sign. That is also why Quitar has to delete
            // the key explicitly.
            var certificados = X509CertificateLoader.LoadPkcs12Collection(pkcs12, clave,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            try
            {
                var con = certificados.FirstOrDefault(c => c.HasPrivateKey)
                    ?? throw new LorveRoException("El certificado no trae la clave privada");
                // If this throws, the thumbprint stays in the registry file. Nothing was added to
                // the store, and the next LimpiarRestos clears the entry.
                if (!con.Thumbprint.Equals(huellaEsperada, StringComparison.OrdinalIgnoreCase))
                {
                    throw new LorveRoException("El certificado recibido no es el que se pidió");
                }
                store.Add(con);
            }
            finally
            {
                // This disposes only the loaded objects. The certificate added to the store stays
                // there until Quitar runs.
                foreach (var c in certificados) c.Dispose();
            }

            Usos[huellaEsperada] = 1;
            DictadoLogger.Log($"[LorveRo] {huellaEsperada} instalado temporalmente");
            return huellaEsperada;
        }
    }

    public static void Liberar(string huella)
    {
        lock (Cerrojo)
        {
            // An unknown or already released thumbprint is ignored, so a repeated Liberar for the
            // same window does nothing.
            if (!Usos.TryGetValue(huella, out var veces)) return;

            if (veces > 1)
            {
                Usos[huella] = veces - 1;
                return;
            }

            Usos.Remove(huella);
            // The store entry is removed before the registry entry. If the app dies in between,
            // the next startup removes it again.
            Quitar(huella);
            var registro = LeerRegistro();
            registro.Remove(huella);
            GuardarRegistro(registro);
        }
    }

    /// <summary>¿Este certificado lo instalamos nosotros (y hay que quitarlo)?</summary>
    public static bool EsTemporal(string huella)
    {
        lock (Cerrojo)
        {
            // The registry also holds thumbprints from a session that ended without cleanup, so
            // those still count as temporary.
            return Usos.ContainsKey(huella) || LeerRegistro().Contains(huella);
        }
    }

    /// <summary>
    /// Deja de llevarlo a cuestas: el usuario ha borrado o archivado el documento, o lo
    /// ha instalado después a mano en LorveRo. Si Word tuviera aún un Signer apuntando
    /// a él, su firma fallaría en silencio.
    /// </summary>
    public static void Olvidar(string huella)
    {
        lock (Cerrojo)
        {
            // This drops the count and the registry entry without calling Quitar, so the
            // certificate stays in the store and is no longer tracked.
            Usos.Remove(huella);
            var registro = LeerRegistro();
            if (registro.Remove(huella)) GuardarRegistro(registro);
        }
    }

    /// <summary>Al arrancar: quita los de una sesión anterior que se quedó a medias.</summary>
    public static void LimpiarRestos()
    {
        lock (Cerrojo)
        {
            try
            {
                var registro = LeerRegistro();
                foreach (var huella in registro) Quitar(huella);
                if (registro.Count > 0)
                {
                    DictadoLogger.Log($"[LorveRo] limpieza al arrancar: {registro.Count} certificado(s) de una sesión anterior");
                }
                // The registry is emptied even if some Quitar failed, because Quitar logs its
                // errors instead of throwing.
                GuardarRegistro(new HashSet<string>());

                // Los perfiles de navegador de cada inicio de sesión llevaban contraseñas
                // y cookies en claro durante la autenticación; se borran al arrancar.
                var perfiles = Path.Combine(Carpeta, "perfiles");
                if (Directory.Exists(perfiles))
                {
                    foreach (var dir in Directory.GetDirectories(perfiles))
                    {
                        // Each profile is deleted on its own, so one locked folder does not stop
                        // the rest.
                        try { Directory.Delete(dir, recursive: true); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                DictadoLogger.LogException("[LorveRo] limpieza al arrancar", ex);
            }
        }
    }

    /// <summary>Quita el certificado y borra su clave privada de la tarjeta de CryptoAPI.</summary>
    internal static void Quitar(string huella)
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var cert in store.Certificates.Find(X509FindType.FindByThumbprint, huella, false))
            {
                // The key is deleted while the certificate object still points to it. Removing the
                // certificate from the store alone would leave the key container on disk.
                BorrarClavePrivada(cert);
                store.Remove(cert);
                cert.Dispose();
            }
            DictadoLogger.Log($"[LorveRo] {huella} quitado del almacén, con su clave privada");
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException($"[LorveRo] quitando {huella}", ex);
        }
    }

    private static void BorrarClavePrivada(X509Certificate2 cert)
    {
        try
        {
            // RSA is tried first. ECDSA is only checked when there is no RSA key, or the RSA key
            // is of another provider type.
            using var rsa = cert.GetRSAPrivateKey();
            if (rsa is RSACng cng)
            {
                cng.Key.Delete();
            }
            else if (rsa is RSACryptoServiceProvider csp)
            {
                // With persistence turned off, Clear removes the CSP key container instead of only
                // releasing the handle.
                csp.PersistKeyInCsp = false;
                csp.Clear();
            }
            else
            {
                using var ecdsa = cert.GetECDsaPrivateKey();
                if (ecdsa is ECDsaCng ecng) ecng.Key.Delete();
            }
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException($"[LorveRo] borrando la clave de {cert.Thumbprint}", ex);
        }
    }

    private static HashSet<string> LeerRegistro()
    {
        try
        {
            if (File.Exists(Registro))
            {
                return new HashSet<string>(
                    JsonSerializer.Deserialize<string[]>(File.ReadAllText(Registro)) ?? [],
                    StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        // A missing, empty or unreadable file gives an empty set. Startup cleanup then removes
        // nothing, and Instalar starts a fresh list.
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void GuardarRegistro(HashSet<string> huellas)
    {
        // The folder may not exist on first use. The whole set is rewritten each time, so the last
        // write wins.
        Directory.CreateDirectory(Carpeta);
        File.WriteAllText(Registro, JsonSerializer.Serialize(huellas.ToArray()));
    }
}

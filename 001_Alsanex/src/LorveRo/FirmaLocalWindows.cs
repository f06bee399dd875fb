using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using Alsanex.Services.Dictado;
using Alsanex.Services;

namespace Alsanex.LorveRo;

/// <summary>
/// Firma con el certificado del equipo. Atiende dos mensajes de la web:
///
/// <b>CERT_CADENA</b> entrega la huella, el titular y la cadena del certificado con la
/// serie pedida, <b>sin pedir nada</b>, porque todavía no se firma nada.
/// <b>CERT_FIRMAR</b> firma los datos recibidos con el certificado de la huella dada.
///
/// <b>Nunca se firma en silencio.</b> El mensaje trae el <c>motivo</c>, y antes de firmar
/// se muestra en un diálogo junto con el certificado; si no se confirma, no hay firma.
/// Las respuestas vuelven a la web por la misma ventana.
/// </summary>
internal static class FirmaLocalWindows
{
    private const int MaxDatos = 65536;
    /// <summary>
    /// Set to 1 while a signature is in progress and back to 0 when it ends, so Firmar lets only
    /// one run at a time.
    /// </summary>
    private static int _firmando;

    public static bool Atender(string tipo, JsonElement mensaje, IVentanaAgente origen)
    {
        // Missing or non-string properties come back as an empty string, so the checks further
        // down only ever see "" and never null.
        static string Texto(JsonElement m, string nombre) =>
            m.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

        // The request id is copied into every reply so the web can pair the answer with its call;
        // without one, or with one that is not a string, it goes back empty.
        var peticion = Texto(mensaje, "peticion");

        switch (tipo)
        {
            case "CERT_CADENA":
            {
                var serie = Texto(mensaje, "serie");
                // Reading the store and building the chain runs off the UI thread, because nothing
                // here needs a dialog.
                _ = Task.Run(() =>
                {
                    try { Responder(origen, peticion, true, null, Cadena(serie)); }
                    catch (FirmaLocalException ex) { Responder(origen, peticion, false, ex.Message, null); }
                    catch (Exception ex)
                    {
                        DictadoLogger.LogException($"[FirmaLocal] cadena de {serie}", ex);
                        Responder(origen, peticion, false, "No se ha podido leer el certificado de este equipo.", null);
                    }
                });
                return true;
            }
            case "CERT_FIRMAR":
            {
                var huella = Texto(mensaje, "huella");
                var datos = Texto(mensaje, "datos");
                var motivo = Texto(mensaje, "motivo");
                // Signing runs on the UI thread because it opens a modal MessageBox owned by the
                // origin window.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    try { Responder(origen, peticion, true, null, Firmar(huella, datos, motivo, origen.ComoVentana)); }
                    catch (FirmaLocalException ex) { Responder(origen, peticion, false, ex.Message, null); }
                    catch (Exception ex)
                    {
                        DictadoLogger.LogException($"[FirmaLocal] firmando con {huella}", ex);
                        Responder(origen, peticion, false, "No se ha podido firmar con el certificado de este equipo.", null);
                    }
                });
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Makes serials comparable whatever their spacing, case or leading zeros: " 00ab 12" and
    /// "AB12" both become "AB12".
    /// </summary>
    private static string Normalizar(string serie) =>
        serie.Trim().Replace(" ", "").ToUpperInvariant().TrimStart('0');

    /// <summary>
    /// Busca el certificado por su número de serie y devuelve su huella, su titular y
    /// su cadena, sin pedir confirmación.
    /// </summary>
    private static object Cadena(string serie)
    {
        if (string.IsNullOrWhiteSpace(serie))
            throw new FirmaLocalException("Falta el número de serie del certificado.");
        var buscada = Normalizar(serie);

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var ahora = DateTime.Now;

        // Puede haber varias copias con la misma serie: primero la vigente, y de ellas
        // la que más tarde caduca.
        var candidatos = store.Certificates.Cast<X509Certificate2>()
            .Where(c => Normalizar(c.SerialNumber) == buscada && c.HasPrivateKey)
            .OrderByDescending(c => c.NotBefore <= ahora && c.NotAfter >= ahora)
            .ThenByDescending(c => c.NotAfter)
            .ToList();
        try
        {
            var cert = candidatos.FirstOrDefault()
                ?? throw new FirmaLocalException("Tu certificado no está instalado en este equipo, o está sin su clave privada.");
            // The first candidate is only expired when none is valid now; a copy that is not valid
            // yet passes this check.
            if (cert.NotAfter < ahora)
                throw new FirmaLocalException($"Tu certificado de este equipo caducó el {cert.NotAfter:dd/MM/yyyy}.");

            var cadena = new List<string> { Convert.ToBase64String(cert.RawData) };
            using var chain = new X509Chain();
            // Revocation is not checked and every verification flag is ignored, so Build always
            // returns a chain as far as Windows can find it, even when it does not validate.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.Build(cert);
            // Skip(1) drops the leaf, which is already first in the list; self-signed members
            // (Subject equal to Issuer) are left out, which normally drops the root.
            foreach (var miembro in chain.ChainElements.Cast<X509ChainElement>().Skip(1))
                if (miembro.Certificate.Subject != miembro.Certificate.Issuer)
                    cadena.Add(Convert.ToBase64String(miembro.Certificate.RawData));
            return new
            {
                huella = cert.Thumbprint,
                titular = cert.GetNameInfo(X509NameType.SimpleName, false),
                cadena,
            };
        }
        finally
        {
            // Every candidate is disposed, including the returned one; only its thumbprint, name
            // and raw data leave this method.
            foreach (var cert in candidatos) cert.Dispose();
        }
    }

    /// <summary>
    /// Pide confirmación mostrando el motivo y el certificado, y firma los datos con
    /// SHA-256 usando su clave RSA (PKCS#1) o ECDSA. Devuelve la firma y el algoritmo.
    /// Solo una firma a la vez.
    /// </summary>
    private static object Firmar(string huella, string datosB64, string motivo, Window dueno)
    {
        // Any second request that arrives while the first dialog is still open is rejected rather
        // than queued.
        if (Interlocked.Exchange(ref _firmando, 1) == 1)
            throw new FirmaLocalException("Ya hay una firma en curso en este equipo.");
        try
        {
            return FirmarTras(huella, datosB64, motivo, dueno);
        }
        finally
        {
            Interlocked.Exchange(ref _firmando, 0);
        }
    }

    private static object FirmarTras(string huella, string datosB64, string motivo, Window dueno)
    {
        byte[] datos;
        try { datos = Convert.FromBase64String(datosB64); }
        catch (FormatException) { throw new FirmaLocalException("Lo que hay que firmar no es válido."); }
        // An empty payload, or one longer than 64 KiB once decoded, is rejected before the store
        // is opened or the user is asked.
        if (datos.Length == 0 || datos.Length > MaxDatos)
            throw new FirmaLocalException("Lo que hay que firmar no es válido.");

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        using var cert = store.Certificates.Find(X509FindType.FindByThumbprint, huella, false)
            .Cast<X509Certificate2>()
            .FirstOrDefault(x => x.HasPrivateKey)
            ?? throw new FirmaLocalException("El certificado ya no está en este equipo.");

        // Se muestra qué se firma y con qué certificado, y se pide confirmación.
        var titular = cert.GetNameInfo(X509NameType.SimpleName, false);
        // The reason is cut to 200 characters so a long text cannot bloat the dialog.
        var que = string.IsNullOrWhiteSpace(motivo) ? "un documento" : "«" + Recortar(motivo, 200) + "»";
        var rep = MessageBox.Show(dueno,
            $"Alsanex.ai va a firmar {que} con tu certificado:\n\n{titular}\n" +
            $"Emitido por: {cert.GetNameInfo(X509NameType.SimpleName, true)}\n" +
            $"Válido hasta el {cert.NotAfter:dd/MM/yyyy}\n\n¿Firmar?",
            "Firmar con tu certificado", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (rep != MessageBoxResult.Yes)
            throw new FirmaLocalException("Has cancelado la firma.");

        try
        {
            // RSA is tried first; ECDSA is used only when the key is not RSA.
            using (var rsa = cert.GetRSAPrivateKey())
                if (rsa != null)
                    return new
                    {
                        firma = Convert.ToBase64String(rsa.SignData(
                            datos, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
                        algoritmo = "RSA_SHA256",
                    };

            if (cert.GetECDsaPrivateKey() is { } ecdsa)
                using (ecdsa)
                    return new
                    {
                        firma = Convert.ToBase64String(ecdsa.SignData(
                            datos, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
                        algoritmo = "ECDSA_SHA256",
                    };
        }
        catch (CryptographicException ex)
        {
            DictadoLogger.LogException($"[FirmaLocal] firmando con {huella}", ex);
            throw new FirmaLocalException("Windows no ha dejado firmar con el certificado: " + ex.Message);
        }

        // Reached only when the key is neither RSA nor ECDSA, because both branches above return.
        throw new FirmaLocalException("La clave del certificado no es RSA ni ECDSA.");
    }

    private static string Recortar(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// Devuelve la respuesta a la web por la ventana que hizo la petición, en el hilo
    /// de la interfaz.
    /// </summary>
    internal static void Responder(IVentanaAgente origen, string peticion, bool ok, string? error, object? datos)
    {
        var json = JsonSerializer.Serialize(new
        {
            type = "CERT_EQUIPO_RESPUESTA",
            peticion,
            ok,
            error,
            datos,
        });
        // Invoke is synchronous, so a background caller blocks until the UI thread has delivered
        // the message.
        Application.Current.Dispatcher.Invoke(() => origen.EnviarAlWeb(json));
    }

    private sealed class FirmaLocalException : Exception
    {
        public FirmaLocalException(string mensaje) : base(mensaje) { }
    }
}

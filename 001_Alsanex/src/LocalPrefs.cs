/*
 * Keeps per-user settings in a small JSON file under the roaming application-data folder and
 * exposes each one as a static property. Every getter reads and deserializes the whole file. Every
 * setter reads it, changes one field and writes the whole object back, so nothing is cached in
 * memory. The password is stored only as a Base64 string protected with DPAPI for the current
 * Windows user. File and crypto errors are swallowed and turn into defaults or nulls instead of
 * exceptions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alsanex
{
    /// <summary>Preferencias locales del usuario (email guardado, etc.).</summary>
    public static class LocalPrefs
    {
        private static readonly string PrefsPath =
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Alsanexo", "prefs.json");

        /// <summary>
        /// Serializes file access within this process; Read and Write each take it on their own, so
        /// a setter's read and its write are two separate locked steps.
        /// </summary>
        private static readonly object _lock = new();

        private class PrefsData
        {
            public string LastEmail { get; set; }
            public bool AutoArranquePorDefectoAplicado { get; set; }
            public string LastPasswordEnc { get; set; }
            public string DeviceId { get; set; }
        }

        public static string LastEmail
        {
            get => Read().LastEmail;
            set { var d = Read(); d.LastEmail = value; Write(d); }
        }

        /// <summary>Contraseña cifrada con DPAPI.</summary>
        public static string LastPassword
        {
            get => Decrypt(Read().LastPasswordEnc);
            set { var d = Read(); d.LastPasswordEnc = Encrypt(value); Write(d); }
        }

        private static string Encrypt(string plain)
        {
            // Null or empty input stores null, so assigning an empty password clears the saved
            // one.
            if (string.IsNullOrEmpty(plain)) return null;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plain);
                // CurrentUser scope means only the same Windows account can unprotect the value;
                // any failure here stores null.
                var enc = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                return System.Convert.ToBase64String(enc);
            }
            catch { return null; }
        }

        private static string Decrypt(string enc)
        {
            if (string.IsNullOrEmpty(enc)) return null;
            try
            {
                var bytes = System.Convert.FromBase64String(enc);
                // Malformed Base64, or data protected under another user, lands in the catch and
                // reads as null.
                var dec = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return null; }
        }

        /// <summary>ID único del PC. Se genera la 1ª vez.</summary>
        public static string DeviceId
        {
            get
            {
                var d = Read();
                if (!string.IsNullOrWhiteSpace(d.DeviceId)) return d.DeviceId;
                // If the following Write fails, nothing is persisted and the next read generates a
                // different ID.
                var id = System.Guid.NewGuid().ToString();
                d.DeviceId = id;
                Write(d);
                return id;
            }
        }

        public static bool AutoArranquePorDefectoAplicado
        {
            get => Read().AutoArranquePorDefectoAplicado;
            set { var d = Read(); d.AutoArranquePorDefectoAplicado = value; Write(d); }
        }

        private static PrefsData Read()
        {
            lock (_lock)
            {
                try
                {
                    // A missing file, unreadable text, invalid JSON or a literal null all end in
                    // an empty PrefsData, so every field reads as null or false.
                    if (File.Exists(PrefsPath))
                        return JsonSerializer.Deserialize<PrefsData>(
                            File.ReadAllText(PrefsPath)) ?? new PrefsData();
                }
                catch { }
                return new PrefsData();
            }
        }

        private static void Write(PrefsData data)
        {
            lock (_lock)
            {
                try
                {
                    // Creates the folder on first save; any write error is silently dropped.
                    Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath));
                    File.WriteAllText(PrefsPath,
                        JsonSerializer.Serialize(data));
                }
                catch { }
            }
        }
    }
}

using System;
using System.IO;

namespace Alsanex.Services.Dictado
{
    /// <summary>
    /// Un micrófono (o fuente de entrada) disponible en el sistema, para el desplegable
    /// de elección. <see cref="Id"/> es el identificador interno (lo que se le pasa a
    /// <see cref="PreferenciaMicrofono"/> al guardar);
    /// <see cref="Nombre"/> es el que se le muestra a la persona.
    /// </summary>
    public sealed record MicrofonoDictado(string Id, string Nombre);

    /// <summary>
    /// Recuerda, de una sesión a otra, qué micrófono eligió la persona para el DICTADO.
    /// Es un archivo de texto junto a los demás registros de la app, con el id de la
    /// fuente de entrada. Si no hay preferencia se usa el predeterminado del sistema.
    /// </summary>
    public static class PreferenciaMicrofono
    {
        /// <summary>
        /// The file sits next to the dictation log; if that path has no directory, "." keeps it
        /// relative to the current working directory.
        /// </summary>
        private static string Ruta => Path.Combine(Path.GetDirectoryName(DictadoLogger.LogPath) ?? ".", "dictado-microfono.txt");

        /// <summary>El micrófono guardado de la última vez, o null si no hay ninguno.</summary>
        public static string? Leer()
        {
            // Any read failure, such as a locked file or no permission, counts as no preference,
            // so dictation falls back to the system default.
            try
            {
                if (!File.Exists(Ruta)) return null;
                // Trim drops the newline or spaces a hand edit may leave, so the stored id matches
                // what Guardar wrote.
                var id = File.ReadAllText(Ruta).Trim();
                return id.Length > 0 ? id : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Guarda el micrófono elegido; null (o vacío) olvida la preferencia y vuelve al
        /// predeterminado del sistema.
        /// </summary>
        public static void Guardar(string? id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    // Deleting rather than writing an empty file means Leer returns null through
                    // File.Exists alone.
                    if (File.Exists(Ruta)) File.Delete(Ruta);
                }
                else
                {
                    File.WriteAllText(Ruta, id.Trim());
                }
                // Logged only after the write or delete succeeded; a failure jumps to the catch
                // and logs the error instead.
                DictadoLogger.Log("[Dictado] Micrófono elegido: " + (string.IsNullOrWhiteSpace(id) ? "(el predeterminado del sistema)" : id.Trim()));
            }
            catch (Exception ex)
            {
                DictadoLogger.Log("[Dictado] No se pudo guardar el micrófono: " + ex.Message);
            }
        }
    }
}

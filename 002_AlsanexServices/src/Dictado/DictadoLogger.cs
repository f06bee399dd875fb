/*
 * Writes timestamped lines to the console and to a log file, with one lock shared by path changes
 * and writes. The path defaults to the roaming application data folder unless ConfigurarRuta sets
 * another. Past 1,000,000 bytes the file becomes a single .1 backup that replaces the older one,
 * and file errors are swallowed.
 */
using System;
using System.IO;

namespace Alsanex.Services.Dictado
{
    public static class DictadoLogger
    {
        private static readonly object _lock = new object();
        private static string? _path;

        /// <summary>
        /// Ruta del log. Por defecto vive en %AppData%\Alsanexo.
        /// </summary>
        public static string LogPath
        {
            get
            {
                // The getter takes no lock, and once computed the path stays cached, so only
                // ConfigurarRuta changes it afterwards.
                if (_path != null) return _path;
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Alsanexo");
                try { Directory.CreateDirectory(dir); } catch { }
                _path = Path.Combine(dir, "dictado.log");
                return _path;
            }
        }

        /// <summary>
        /// Cambia la ruta del log, para que cada perfil escriba el suyo aparte.
        /// </summary>
        public static void ConfigurarRuta(string ruta)
        {
            lock (_lock)
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(ruta)!); } catch { }
                _path = ruta;
            }
        }

        public static void Log(string message)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            Console.WriteLine(line);
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                    // Rotación: a 1 MB lo guardamos como .1 y arrancamos uno limpio.
                    var fi = new FileInfo(LogPath);
                    // Size is checked after the append, so the line that crosses the limit stays
                    // in the rotated file and the next write starts a fresh one.
                    if (fi.Length > 1_000_000)
                    {
                        var bak = LogPath + ".1";
                        if (File.Exists(bak)) File.Delete(bak);
                        File.Move(LogPath, bak);
                    }
                }
            }
            catch { }
        }

        public static void LogException(string context, Exception ex)
        {
            Log($"{context}: {ex.GetType().Name}: {ex.Message}");
            if (ex.StackTrace != null) Log(ex.StackTrace);
            // Recurses down the inner chain, so a second-level inner exception is logged with the
            // context plus " (inner) (inner)".
            if (ex.InnerException != null) LogException(context + " (inner)", ex.InnerException);
        }
    }
}

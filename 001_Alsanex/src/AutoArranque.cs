using Microsoft.Win32;

namespace Alsanex;

/// <summary>
/// La app arranca sola con cada inicio de sesión, mediante la clave Run del usuario.
///
/// Por defecto se activa una sola vez, en el primer arranque de cada equipo. Si
/// luego alguien lo quita, no se vuelve a activar en los siguientes arranques.
///
/// En staging y local no se marca por defecto.
/// </summary>
public static class AutoArranque
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Alsanex.ai";

    /// <summary>Activado: la entrada Run existe y no está vacía.</summary>
    public static bool Activo
    {
        get
        {
            try
            {
                using RegistryKey? clave = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
                // A value that is only whitespace counts as off.
                return clave?.GetValue(ValueName) is string valor
                       && !string.IsNullOrWhiteSpace(valor);
            }
            catch
            {
                return false;
            }
        }
        set
        {
            try
            {
                using RegistryKey? clave = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
                // Write errors are only written to the console; the caller is not told the value
                // was not saved.
                if (clave is null) return;
                if (value)
                    // Arranca sola al iniciar sesión.
                    clave.SetValue(ValueName, LineaDeComando(), RegistryValueKind.String);
                else
                    clave.DeleteValue(ValueName, throwOnMissingValue: false);
                Console.WriteLine("[AUTOARRANQUE] " + (value ? "activado" : "desactivado"));
            }
            catch (Exception ex)
            {
                // Sin diálogo: solo se deja constancia en la consola.
                Console.WriteLine("[AUTOARRANQUE] No se pudo escribir la clave Run: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Se ejecuta en cada arranque pero TOMA la decisión una sola vez: si es el
    /// primer arranque de esta instalación, marca el autoarranque; a partir de
    /// ahí cada usuario manda con el interruptor de Configuración.
    /// </summary>
    public static void AplicarPorDefectoUnaVez()
    {
        if (App.Environment != "produccion") return;        // local/staging no escriben Run
        // The flag is set only after the write is attempted, so a failed write is not tried again
        // on the next launch.
        if (LocalPrefs.AutoArranquePorDefectoAplicado) return;

        Activo = true;                                       // por defecto, para todos
        LocalPrefs.AutoArranquePorDefectoAplicado = true;    // ya decidido: no volver a mandar
        Console.WriteLine("[AUTOARRANQUE] Marcado por defecto (una sola vez en este equipo)");
    }

    /// <summary>
    /// Velopack lo llama justo antes de la desinstalación: quita la entrada Run,
    /// que si no apuntaría a un ejecutable que ya no existe, y deja pendiente otra
    /// vez la decisión por defecto para una futura reinstalación.
    /// </summary>
    public static void AlDesinstalar()
    {
        Activo = false;
        // Also clears the flag, so a reinstall enables autostart by default again.
        LocalPrefs.AutoArranquePorDefectoAplicado = false;   // reinstala → decide de nuevo
    }

    /// <summary>
    /// Si el autoarranque está activo, reescribe la entrada con la línea de
    /// comandos actual. La ruta pudo cambiar al actualizar o al instalar en otra
    /// carpeta.
    /// </summary>
    public static void RefrescarSiActivo()
    {
        // Rewrites the value with the current path; it is never set if the user turned autostart
        // off.
        if (Activo) Activo = true;
    }

    private static string LineaDeComando()
    {
        // Arguments starting with --veloapp are left out of the saved command line, and arguments
        // containing a space are quoted. With no arguments the trailing space is trimmed.
        string ejecutable = Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];
        IEnumerable<string> argumentos = Environment.GetCommandLineArgs()
            .Skip(1)
            .Where(a => !a.StartsWith("--veloapp", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Contains(' ') ? "\"" + a + "\"" : a);
        return ($"\"{ejecutable}\" {string.Join(' ', argumentos)}").TrimEnd();
    }
}

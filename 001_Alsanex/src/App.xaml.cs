using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Velopack;

namespace Alsanex;

public partial class App : Application
{
    /// <summary>Ventanas secundarias abiertas, por número de instancia.</summary>
    private static readonly Dictionary<int, SecondaryWindow> SecondaryWindows = [];

    /// <summary>
    /// Production defaults; OnStartup may replace both from --env before any window is created.
    /// </summary>
    public static string BaseUrl { get; private set; } = "https://panel.alsanex.example";
    public static string Environment { get; private set; } = "produccion";

    /// <summary>Página del Agente. Apunta a /Alsanex_agente.html.</summary>
    public static string AgentUrl => BaseUrl.TrimEnd('/') + "/Alsanex_agente.html";

    /// <summary>
    /// Fixed to production, so only production checks for updates, whatever BaseUrl is.
    /// </summary>
    public static string UpdateUrl => "https://panel.alsanex.example/desktop/releases";

    public static MainWindow? PrimaryWindow { get; private set; }

    public static SecondaryWindow? SecondaryWindowInstance
    {
        // The old single-window property is mapped onto instance 2 of the registry.
        get => SecondaryWindows.TryGetValue(2, out var w) ? w : null;
        set
        {
            if (value is null)
                SecondaryWindows.Remove(2);
            else
                SecondaryWindows[2] = value;
        }
    }

    /// <summary>
    /// Todas las ventanas del Agente que están abiertas: la principal y las
    /// secundarias.
    /// </summary>
    public static IEnumerable<Services.IVentanaAgente> VentanasAgente
    {
        get
        {
            if (PrimaryWindow is { IsLoaded: true } principal)
                yield return principal;
            foreach (SecondaryWindow secundaria in SecondaryWindows.Values)
                if (secundaria.IsLoaded)
                    yield return secundaria;
        }
    }

    /// <summary>
    /// Carpeta única y compartida por todos los WebView2 de Alsanex y por sus ventanas
    /// secundarias. Debe ser estable para conservar sesión, cookies y localStorage.
    /// </summary>
    public static string WebView2BaseDataFolder
        => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Alsanexo");

    // =========================================================================
    // Entry point
    // =========================================================================

    private static Mutex? _singleInstanceMutex;

    private const int SW_RESTORE = 9;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack MUST run before anything else: handles install/update/uninstall hooks
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Alsanex.AutoArranque.AlDesinstalar())
            .Run();

        bool isFirstInstance;
        // The mutex name covers only this session (Local\), so each Windows session can run its
        // own copy; the held mutex is released in the finally below when Run returns.
        _singleInstanceMutex = new Mutex(true, @"Local\Alsanexo_SingleInstance", out isFirstInstance);

        if (!isFirstInstance)
        {
            // App already open — bring its window to front and exit this process.
            BringExistingInstanceToFront();
            // The second process exits before building App, so it never creates windows or
            // WebView2.
            return;
        }

        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        finally
        {
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
    }

    /// <summary>
    /// Finds the already-running Alsanex process and brings its main window to the front.
    /// </summary>
    private static void BringExistingInstanceToFront()
    {
        var current = Process.GetCurrentProcess();
        foreach (var other in Process.GetProcessesByName(current.ProcessName))
        {
            // Only another process with the same name in the same session; a process without a
            // main window is skipped.
            if (other.Id == current.Id || other.SessionId != current.SessionId)
                continue;
            if (other.MainWindowHandle == IntPtr.Zero)
                continue;

            if (IsIconic(other.MainWindowHandle))
                ShowWindow(other.MainWindowHandle, SW_RESTORE);
            SetForegroundWindow(other.MainWindowHandle);
            break;
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Parsear --env antes de crear cualquier ventana
        string[] args = e.Args;
        // Stops one short of the end because --env needs a value after it; a trailing --env on its
        // own is ignored.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--env", StringComparison.OrdinalIgnoreCase))
            {
                string env = args[i + 1].ToLowerInvariant();
                switch (env)
                {
                    case "local":
                        BaseUrl = "http://localhost:5173"; Environment = "local"; break;
                    case "staging":
                        BaseUrl = "https://staging.alsanex.example"; Environment = "staging"; break;
                    case "produccion" or "prod":
                        BaseUrl = "https://panel.alsanex.example";   Environment = "produccion"; break;
                    default:
                        // An unknown environment only shows a warning; the production defaults
                        // stay in place.
                        MessageBox.Show(
                            $"Entorno '{env}' no reconocido.\n\nOpciones válidas: local, staging, produccion",
                            "Alsanex.ai - Error de entorno",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                }
                // Only the first --env is used.
                break;
            }
        }

        Console.WriteLine($"[Alsanexo] Entorno: {Environment} → {BaseUrl}");

        // Autoarranque al iniciar sesión: se marca por defecto una sola vez
        // (solo en producción) y, si ya está activo, se reescribe con la ruta
        // actual por si el instalador ha cambiado de carpeta.
        Alsanex.AutoArranque.AplicarPorDefectoUnaVez();
        // Runs after the environment is known, because AplicarPorDefectoUnaVez returns early
        // outside production.
        Alsanex.AutoArranque.RefrescarSiActivo();

        // Solo producción comprueba y avisa de actualizaciones.
        if (Environment == "produccion")
            _ = StartupUpdateThenLaunchAsync(e.Args);
        else
            LaunchMainWindow();
    }

    private void LaunchMainWindow()
    {
        // Limpieza de los ficheros temporales que hubieran quedado de una
        // ejecución anterior.
        Alsanex.LorveRo.AlmacenTemporal.LimpiarRestos();
        // The primary window is created only here, after the update check, so an update restart
        // never leaves a half-open session.
        PrimaryWindow = new MainWindow();
        PrimaryWindow.Show();
    }

    /// <summary>
    /// Silent startup: checks Velopack for updates while showing a small splash.
    /// If an update is found, downloads it in the background and applies+restarts.
    /// If no update or all fails (network, timeout), launches the normal app.
    /// </summary>
    private async Task StartupUpdateThenLaunchAsync(string[] startupArgs)
    {
        Window? splash = null;
        try
        {
            // --- Splash small --------------------------------------------------
            var statusLabel = new TextBlock
            {
                Text = "Buscando actualizaciones…",
                Foreground = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
            };
            var bar = new ProgressBar
            {
                Width = 260,
                Height = 8,
                Minimum = 0,
                Maximum = 100,
                IsIndeterminate = true,
            };
            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            stack.Children.Add(new TextBlock
            {
                Text = "Alsanex.ai",
                Foreground = Brushes.White,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
            });
            stack.Children.Add(statusLabel);
            stack.Children.Add(bar);

            splash = new Window
            {
                Title = "Alsanex.ai",
                Width = 380,
                Height = 190,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                ShowInTaskbar = true,
                Topmost = true,
                Content = stack,
            };
            splash.Show();

            // --- Check for update (with 15s timeout) --------------------------
            var mgr = new UpdateManager(UpdateUrl);
            var checkTask = mgr.CheckForUpdatesAsync();
            var timeout = Task.Delay(TimeSpan.FromSeconds(15));
            // The 15 s timeout does not cancel the check; it only stops waiting for it, and a late
            // result is ignored.
            var winning = await Task.WhenAny(checkTask, timeout);

            UpdateInfo? update = null;
            if (winning == checkTask)
                update = await checkTask;

            if (update != null)
            {
                Console.WriteLine($"[Update] Nueva versión: {update.TargetFullRelease.Version}. Descargando…");
                statusLabel.Text = $"Actualizando a v{update.TargetFullRelease.Version}…";
                bar.IsIndeterminate = false;

                await mgr.DownloadUpdatesAsync(update, pct =>
                {
                    // Progress can arrive off the UI thread; errors, for example from a splash
                    // already closed, are ignored so they cannot stop the download.
                    try { splash.Dispatcher.Invoke(() => bar.Value = pct); } catch { }
                });

                statusLabel.Text = "Reiniciando…";
                bar.IsIndeterminate = true;
                // Passes the startup arguments on so the restarted copy keeps the same --env and
                // other options.
                mgr.ApplyUpdatesAndRestart(update.TargetFullRelease, startupArgs);
                return; // Velopack relaunches the app
            }

            Console.WriteLine("[Update] Sin actualizaciones (o timeout). Abriendo la app.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Update] Error en arranque con update: {ex.Message}");
        }

        // Reached after no update, a timeout or any exception, so the app always opens unless it
        // is restarting. The main window is shown before the splash closes, so the app never has
        // zero windows in between.
        LaunchMainWindow();
        try { splash?.Close(); } catch { }
    }

    /// <summary>Opens or focuses a secondary window by instance number (≥1).</summary>
    public static void OpenOrFocusSecondaryWindow(int instanceNumber = 2)
    {
        // An entry whose window has already unloaded is replaced by a new window with the same
        // number.
        if (SecondaryWindows.TryGetValue(instanceNumber, out var existing) && existing.IsLoaded)
        {
            existing.Activate();
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Maximized;
            return;
        }
        var nueva = new SecondaryWindow(instanceNumber);
        SecondaryWindows[instanceNumber] = nueva;
        nueva.Show();
    }

    /// <summary>Removes a secondary window from the tracking registry (called on close).</summary>
    public static void ClearSecondaryWindow(int instanceNumber)
    {
        SecondaryWindows.Remove(instanceNumber);
    }

    /// <summary>
    /// Lleva al frente la ventana principal, si está abierta.
    /// </summary>
    public static void FocusPrimaryWindow()
    {
        if (PrimaryWindow is { IsLoaded: true } principal)
        {
            principal.Activate();
            if (principal.WindowState == WindowState.Minimized)
                principal.WindowState = WindowState.Maximized;
        }
    }

    /// <summary>Force-closes every open secondary window (used on logout / app shutdown).</summary>
    public static void CloseAllSecondaryWindows()
    {
        // Iterates over a copy, because closing a window can remove it from the registry through
        // ClearSecondaryWindow.
        foreach (SecondaryWindow win in new List<SecondaryWindow>(SecondaryWindows.Values))
        {
            if (win.IsLoaded)
                win.ForceClose();
        }
        SecondaryWindows.Clear();
    }

    /// <summary>
    /// Final shutdown path used when the main window's close is accepted. Outstanding secondary
    /// WebViews must be closed before the WPF process exits.
    /// </summary>
    public static void ShutdownAll()
    {
        // The secondary windows are closed first so their WebViews shut down before the process
        // ends.
        CloseAllSecondaryWindows();
        Current.Shutdown();
    }
}

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Alsanex.Services.Dictado;
using Alsanex.Services.LorveRo;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Alsanex.LorveRo;

/// <summary>
/// Navegador fino de una sede electrónica.
///
/// Solo se entrega el certificado cuya huella se ha indicado al abrir
/// la ventana; a cualquier otro reto se responde sin certificado.
/// Las herramientas de desarrollo solo están activas fuera de
/// producción.
/// </summary>
public partial class VentanaSede : Window
{
    private readonly string _huella;
    private readonly string _urlInicio;
    private readonly string _carpetaPerfil;
    private readonly string _titular;

    /// <summary>
    /// Recibe el dominio al que se está entrando. Null si nadie necesita
    /// enterarse.
    /// </summary>
    private readonly Action<string>? _alCambiarDominio;
    private string? _ultimoDominio;

    /// <summary>Retos de certificado atendidos por esta ventana (traza).</summary>
    private int _retos;

    private CoreWebView2Environment? _entorno;
    private bool _cerrada;
    private DateTime _ultimoCorte = DateTime.MinValue;
    private int _reintentos;
    private int _segundos;
    private DispatcherTimer? _cuenta;
    private readonly Dictionary<ulong, string> _navegaciones = new();
    private string? _buzonActual;
    private string? _destinoReintento;
    private readonly CoreWebView2NewWindowRequestedEventArgs? _pedida;
    private readonly CoreWebView2Deferral? _espera;
    private List<FavoritoSede>? _favoritos;
    private string? _errorFavoritos;
    private bool _pidiendoFavoritos;
    private DateTime _favoritosPedidos = DateTime.MinValue;
    private List<BuzonSede>? _buzones;
    private string? _errorBuzones;

    /// <summary>
    /// Puertas de entrada ya pulsadas en esta ventana, para no pulsar dos
    /// veces la misma.
    /// </summary>
    private readonly HashSet<string> _puertasUsadas = new();

    /// <summary>Segundos de espera antes de cada reintento.</summary>
    private static readonly int[] Esperas = { 3, 6, 10, 15, 20, 30, 40 };

    /// <param name="alCambiarDominio">
    /// Recibe el dominio de cada página a la que se entra.
    /// </param>
    public VentanaSede(CertificadoSede cert, string huellaInstalada,
                       Action<string>? alCambiarDominio)
    {
        InitializeComponent();
        _huella = huellaInstalada;
        _urlInicio = cert.Url;
        // Un perfil propio para cada ventana de sede; se borra al cerrarla.
        _carpetaPerfil = Path.Combine(AlmacenTemporal.Carpeta, "perfiles",
            Guid.NewGuid().ToString("N"));
        _titular = cert.Titular;
        _alCambiarDominio = alCambiarDominio;
        // The starting domain is recorded so that the first navigation to it is not reported as a
        // change.
        _ultimoDominio = Host(cert.Url);

        Montar(cert.Url);
    }

    /// <summary>
    /// La ventana que abre la propia sede: se monta sobre el entorno de la
    /// ventana madre, en su perfil, para conservar las cookies de la
    /// sesión. La petición queda aplazada hasta que el navegador de esta
    /// ventana esté listo.
    /// </summary>
    private VentanaSede(VentanaSede madre,
                        CoreWebView2NewWindowRequestedEventArgs pedida)
    {
        InitializeComponent();
        _huella = madre._huella;
        _urlInicio = madre._urlInicio;
        _carpetaPerfil = madre._carpetaPerfil;
        _titular = madre._titular;
        _alCambiarDominio = madre._alCambiarDominio;
        _ultimoDominio = madre._ultimoDominio;
        _entorno = madre._entorno;
        _pedida = pedida;
        // The deferral holds the sede's window.open request open until IniciarAsync has a
        // CoreWebView2 to hand back. It must be completed on both the success path and the failure
        // path, or the opener waits forever.
        _espera = pedida.GetDeferral();

        Owner = madre;
        // La ventana que la sede ha abierto trae su tamaño en los
        // "window features"; sin ello abriría del tamaño de la madre.
        if (pedida.WindowFeatures.HasSize)
        {
            // The requested size must not go below 640×480, the same minimum the XAML sets for the
            // window.
            Width = Math.Max(pedida.WindowFeatures.Width, 640);
            // The extra 90 pixels allow for the toolbar, so the page area keeps roughly the height
            // the sede asked for.
            Height = Math.Max(pedida.WindowFeatures.Height + 90, 480);
        }

        Montar(pedida.Uri);
    }

    private void Montar(string direccion)
    {
        if (_alCambiarDominio is not null)
            TextoTraza.Visibility = Visibility.Visible;
        Title = "Navegador · " + _titular;
        TextoTitular.Text = _titular;
        Direccion.Text = direccion;

        Closed += AlCerrar;
        // Favourites are requested on every activation. CargarFavoritosAsync allows at most one
        // request every five seconds and never two at once.
        Activated += (_, _) => _ = CargarFavoritosAsync();
        MontarMenuFavoritos();
        MontarMenuBuzones();
        _ = CargarBuzonesAsync();
        _ = IniciarAsync();
    }

    private async Task IniciarAsync()
    {
        try
        {
            // Las ventanas que abre la sede heredan el entorno de la madre.
            _entorno ??= await CoreWebView2Environment.CreateAsync(
                null, _carpetaPerfil);

            await Web.EnsureCoreWebView2Async(_entorno);
            var core = Web.CoreWebView2;

            // Developer tools are enabled in every environment except produccion.
            core.Settings.AreDevToolsEnabled = App.Environment != "produccion";
            core.Settings.IsStatusBarEnabled = false;

            // Retos de certificado de cliente.
            core.ClientCertificateRequested += AlPedirCertificado;

            AbrirDescargas.Enganchar(core);

            // Lo que la sede abre en otra ventana se abre en una ventana
            // hija, con el mismo perfil.
            core.NewWindowRequested += (_, args) =>
                new VentanaSede(this, args).Show();

            // Una ventana hija se cierra cuando la sede llama a
            // window.close().
            if (_pedida is not null)
                core.WindowCloseRequested +=
                    (_, _) => Close();

            core.SourceChanged += (_, _) =>
            {
                var dir = core.Source;
                // about: pages, such as the retry pause, are kept out of the address bar.
                if (!dir.StartsWith("about:", StringComparison.Ordinal))
                    Direccion.Text = dir;
            };

            // Avisa de cada cambio de dominio.
            core.NavigationStarting += (_, args) =>
            {
                if (_alCambiarDominio is null || args.Cancel
                    || !args.Uri.StartsWith("http",
                        StringComparison.OrdinalIgnoreCase))
                    return;
                var host = Host(args.Uri);
                // Host returns "?" for an address that cannot be parsed. Those are never reported
                // as a domain change.
                if (host == "?" || host.Equals(_ultimoDominio,
                        StringComparison.OrdinalIgnoreCase))
                    return;
                _ultimoDominio = host;
                _alCambiarDominio(host);
            };

            // La URL pedida, para saber en NavigationCompleted qué falló.
            core.NavigationStarting += (_, args) =>
                _navegaciones[args.NavigationId] = args.Uri;

            core.HistoryChanged += (_, _) =>
            {
                BotonAtras.IsEnabled = core.CanGoBack;
                BotonAdelante.IsEnabled = core.CanGoForward;
            };
            core.NavigationCompleted += AlTerminarNavegacion;

            if (_pedida is not null)
            {
                // Order matters here. NewWindow must be set before Handled and before the deferral
                // completes, so the popup's content loads in this window's view and not in a
                // default one.
                _pedida.NewWindow = core;
                _pedida.Handled = true;
                _espera.Complete();
                DictadoLogger.Log($"[LorveRo] {_huella}: la sede abre una ventana ({Host(_pedida.Uri)})");
                // A child window never navigates to the start page. Its content comes from the
                // request it was given.
                return;
            }

            IrAlInicio();
        }
        catch (Exception ex)
        {
            // Si no arranca, se suelta la petición pendiente y se cierra
            // la ventana.
            DictadoLogger.LogException("[LorveRo] iniciando la ventana de sede", ex);
            if (_pedida is not null)
            {
                // The deferral may already have been completed, and then this would throw. The
                // exception is swallowed so the window can still close.
                try { _pedida.Handled = true; _espera.Complete(); }
                catch { /* ya la tiene */ }
            }
            MessageBox.Show(this, "No se ha podido abrir la sede. " +
                "Inténtalo de nuevo.", "Navegador", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Close();
        }
    }

    private void IrAlInicio(string? url = null)
    {
        if (_cerrada || Web.CoreWebView2 is null) return;
        // Cada ida al inicio vuelve a permitir las puertas de entrada.
        _puertasUsadas.Clear();
        Web.CoreWebView2.Navigate(url ?? _urlInicio);
    }

    private void AlTerminarNavegacion(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_cerrada) return;
        var dir = "";
        try { dir = Web.CoreWebView2?.Source ?? ""; }
        catch { /* el navegador ya no existe */ }
        // Removing the entry keeps the dictionary from growing with every navigation. If no entry
        // is found, the view's current Source is used as the failed address.
        var destino = _navegaciones.Remove(e.NavigationId, out var pedida)
            ? pedida : dir;

        if (e.IsSuccess)
        {
            // about:blank is loaded as a pause while a retry is pending. If its completion were
            // counted, it would hide the retry panel.
            if (dir.StartsWith("about:", StringComparison.Ordinal))
                return; // es la pauta, no cuenta como una vuelta
            _buzonActual = ReintentoSede.BuzonTrasCargar(_buzonActual, dir);
            if (PanelReintento.Visibility == Visibility.Visible)
                DictadoLogger.Log($"[LorveRo] {_huella}: la sede vuelve a responder tras {_reintentos} reintento(s)");
            OcultarPanel();
            // Si la página es una puerta de entrada conocida, se pulsa
            // una sola vez.
            if (EntradaAutomatica.Puerta(dir) is { } puerta
                && _puertasUsadas.Add(puerta.Nombre))
                _ = EntrarSoloAsync(puerta);
            return;
        }

        DictadoLogger.Log($"[LorveRo] {_huella}: fallo al cargar {Host(destino)} ({e.WebErrorStatus}, HTTP {e.HttpStatusCode})");
        var porRed = e.WebErrorStatus is CoreWebView2WebErrorStatus.ConnectionAborted
            or CoreWebView2WebErrorStatus.ConnectionReset
            or CoreWebView2WebErrorStatus.Disconnected;
        // Una página de error de la sede también puede ser una puerta.
        if (!porRed && e.HttpStatusCode >= 400)
            if (EntradaAutomatica.Puerta(dir) is { } denegada
                && _puertasUsadas.Add(denegada.Nombre))
                _ = EntrarSoloAsync(denegada);
        // Solo se reintenta tras un corte de red, y nunca en una ventana
        // hija.
        if (_pedida is not null || !porRed)
            return;

        var buzon = ReintentoSede.BuzonDelCorte(destino, _buzonActual);
        if (buzon is null)
        {
            DictadoLogger.Log($"[LorveRo] {_huella}: {Host(destino)} no es un buzón; no se reintenta");
            return;
        }
        // An enabled timer means a countdown is already running. A second failure must not restart
        // it or add to the retry count.
        if (_cuenta?.IsEnabled == true) return; // ya hay un reintento en marcha
        _destinoReintento = ReintentoSede.Destino(
            buzon, _urlInicio, _buzones?.Select(b => b.Url));
        ProgramarReintento();
    }

    private void ProgramarReintento()
    {
        // Un corte a más de tres minutos del anterior vuelve a empezar la
        // cuenta de reintentos.
        if (DateTime.UtcNow - _ultimoCorte > TimeSpan.FromMinutes(3))
            _reintentos = 0;
        _ultimoCorte = DateTime.UtcNow;

        _cuenta?.Stop();
        // Blanking the view stops the browser's own error page from showing behind the retry
        // panel.
        try { Web.CoreWebView2?.Navigate("about:blank"); } catch { }

        Web.Visibility = Visibility.Hidden;
        PanelReintento.Visibility = Visibility.Visible;

        // Once all seven waits are used, no timer is started. Only the button or Inicio can
        // restart the retries.
        if (_reintentos >= Esperas.Length)
        {
            DictadoLogger.Log($"[LorveRo] {_huella}: la sede sigue sin responder tras {_reintentos} reintentos; se deja de intentar");
            TituloReintento.Text = "No hemos podido conectar con la sede";
            DetalleReintento.Text = "Puedes intentarlo de nuevo en unos minutos.";
            BarraReintento.Visibility = Visibility.Collapsed;
            BotonReintento.Content = "Intentar de nuevo";
            return;
        }

        _segundos = Esperas[_reintentos];
        _reintentos++;
        DictadoLogger.Log($"[LorveRo] {_huella}: la sede cortó la conexión; reintento {_reintentos} de {Esperas.Length} en {_segundos} s");
        TituloReintento.Text = "Conectando con la sede…";
        BarraReintento.Visibility = Visibility.Visible;
        BotonReintento.Content = "Reintentar ahora";
        PintarCuenta();

        _cuenta = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _cuenta.Tick += (_, _) =>
        {
            // The counter is decremented before it is compared. With a 3 s wait, the first two
            // ticks show 2 and 1, and the third tick navigates.
            if (--_segundos > 0)
            {
                PintarCuenta();
                return;
            }
            _cuenta?.Stop();
            DetalleReintento.Text = "Conectando…";
            IrAlInicio(_destinoReintento);
        };
        _cuenta.Start();
    }

    /// <summary>
    /// Pulsa la entrada de una puerta conocida y, si lleva a Cl@ve, elige
    /// allí «Certificado electrónico».
    /// </summary>
    private async Task EntrarSoloAsync(PuertaSede puerta)
    {
        if (!await PulsarAsync(puerta.Script, 30,
                u => EntradaAutomatica.EsDe(puerta, u)))
            return;
        DictadoLogger.Log($"[LorveRo] {_huella}: pulsado {puerta.Nombre}");

        // En Cl@ve hay que elegir además el método de entrada.
        if (!puerta.PorClave) return;
        if (await PulsarAsync(EntradaAutomatica.ScriptCertificadoClave, 40,
                EntradaAutomatica.EsClave,
                saltar: u => !EntradaAutomatica.EsClave(u)))
            DictadoLogger.Log($"[LorveRo] {_huella}: elegido «Certificado electrónico» en Cl@ve");
    }

    /// <summary>
    /// Ejecuta <paramref name="js"/> cada medio segundo, hasta
    /// <paramref name="veces"/> intentos, mientras la página sea la que
    /// acepta <paramref name="donde"/> (las que indica
    /// <paramref name="saltar"/> se esperan sin ejecutar nada). Devuelve
    /// si el script ha respondido <c>true</c>.
    /// </summary>
    private async Task<bool> PulsarAsync(string js, int veces,
        Func<string, bool> donde, Func<string, bool>? saltar = null)
    {
        // Each attempt waits 500 ms first. So 30 attempts give up after about 15 s, and 40
        // attempts after about 20 s.
        for (var i = 0; i < veces && !_cerrada; i++)
        {
            await Task.Delay(500);
            try
            {
                var core = Web.CoreWebView2;
                if (core is null) return false;
                var u = core.Source;
                // Pages accepted by saltar still use up attempts. The wait while they load comes
                // out of the same budget.
                if (saltar?.Invoke(u) == true) continue;
                // If the page has moved somewhere donde does not accept, the script is not run
                // there.
                if (!donde(u)) return false;
                // ExecuteScriptAsync returns the result as JSON, so a script that returns the
                // boolean true produces exactly the text "true".
                if (await core.ExecuteScriptAsync(js) == "true") return true;
            }
            catch { return false; } // el navegador ya no está
        }
        return false;
    }

    private void PintarCuenta() =>
        DetalleReintento.Text =
            $"La conexión se ha interrumpido. Lo intentamos de nuevo en {_segundos} s.";

    private void OcultarPanel()
    {
        _cuenta?.Stop();
        PanelReintento.Visibility = Visibility.Collapsed;
        Web.Visibility = Visibility.Visible;
    }

    private void ReintentarAhora_Click(object sender, RoutedEventArgs e)
    {
        _cuenta?.Stop();
        // After the give-up state, a manual retry starts the sequence again from the first wait.
        if (_reintentos >= Esperas.Length)
            _reintentos = 0;
        TituloReintento.Text = "Conectando con la sede…";
        BarraReintento.Visibility = Visibility.Visible;
        DetalleReintento.Text = "Conectando…";
        BotonReintento.Content = "Reintentar ahora";
        IrAlInicio(_destinoReintento);
    }

    private void AlPedirCertificado(object? sender,
        CoreWebView2ClientCertificateRequestedEventArgs e)
    {
        _retos++;
        var candidatos = e.MutuallyTrustedCertificates;
        foreach (var cert in candidatos)
        {
            string huella;
            try
            {
                // The thumbprint is taken from the certificate's PEM encoding. It is compared with
                // the stored one without regard to case, since thumbprints are hex text.
                using var x = X509Certificate2.CreateFromPem(
                    cert.ToPemEncoding().AsSpan());
                huella = x.Thumbprint;
            }
            catch
            {
                // A candidate that fails to parse is skipped. The other candidates are still
                // checked.
                continue; // un candidato ilegible no es el certificado
            }
            if (!huella.Equals(_huella, StringComparison.OrdinalIgnoreCase)) continue;

            // El certificado de esta ventana: se entrega.
            e.SelectedCertificate = cert;
            e.Handled = true;
            DictadoLogger.Log(
                $"[LorveRo] reto de {e.Host}: entregado {_huella} (reto {_retos} de esta ventana, {candidatos.Count} candidatos)");
            return;
        }

        // Si no está entre los candidatos, no se entrega ninguno: nunca
        // otro certificado del equipo.
        e.SelectedCertificate = null;
        e.Handled = true;
        DictadoLogger.Log($"[LorveRo] reto de {e.Host}: {_huella} NO está entre los {candidatos.Count} que acepta; se sigue sin certificado");
    }

    private void AlCerrar(object? sender, EventArgs e)
    {
        _cerrada = true;
        _cuenta?.Stop();

        // Una ventana hija comparte el perfil de la madre: no lo borra.
        if (_pedida is not null)
        {
            Web.Dispose();
            DictadoLogger.Log($"[LorveRo] {_huella}: cerrada una ventana que abrió la sede");
            return;
        }

        // El perfil se borra cuando ha terminado el proceso del navegador,
        // fuera del hilo de la ventana.
        uint pid = 0;
        // The browser process id has to be read before Dispose, while CoreWebView2 still exists.
        try { pid = Web.CoreWebView2?.BrowserProcessId ?? 0; } catch { }
        Web.Dispose();
        // The stored certificate is released as soon as the view is disposed, without waiting for
        // the folder to be deleted.
        AlmacenTemporal.Liberar(_huella);
        // The wait and the delete run on a worker thread, so closing never blocks the window's
        // thread. It waits at most 15 s.
        _ = Task.Run(() =>
        {
            try
            {
                if (pid != 0)
                    // Esperar con un tope, no sin él: si el motor no
                    // termina, QUEDA el perfil en el disco hasta la
                    // próxima vez, que es mejor que bloquear aquí.
                    try { Process.GetProcessById((int)pid).WaitForExit(15_000); }
                    catch { /* ya no está */ }
                if (Directory.Exists(_carpetaPerfil))
                    Directory.Delete(_carpetaPerfil, recursive: true);
            }
            catch (Exception ex)
            {
                DictadoLogger.Log($"[LorveRo] perfil no borrado al cerrar ({ex.Message}); se borra al arrancar");
            }
        });

        DictadoLogger.Log($"[LorveRo] ventana de {_huella} cerrada tras {_retos} reto(s)");
    }

    private static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "?";

    // ---- navegación ---------------------------------------------------

    private void Atras_Click(object sender, RoutedEventArgs e)
    {
        if (Web.CoreWebView2?.CanGoBack == true)
            Web.CoreWebView2.GoBack();
    }

    private void Adelante_Click(object sender, RoutedEventArgs e)
    {
        if (Web.CoreWebView2?.CanGoForward == true)
            Web.CoreWebView2.GoForward();
    }

    private void Recargar_Click(object sender, RoutedEventArgs e) =>
        Web.CoreWebView2?.Reload();

    /// <summary>
    /// Vuelve a la sede del certificado, no a la página en la que haya
    /// acabado la navegación.
    /// </summary>
    private void Inicio_Click(object sender, RoutedEventArgs e)
    {
        // Going home clears the retry count, so a later cut starts again at the shortest wait.
        _reintentos = 0;
        OcultarPanel();
        IrAlInicio();
    }

    private void Direccion_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Ir(Direccion.Text);
    }

    private void Ir(string texto)
    {
        if (Web.CoreWebView2 is null) return;
        // Only absolute http and https addresses are followed. Any other text in the address bar
        // is ignored.
        if (Uri.TryCreate(LorveRoCliente.Normalizar(texto), UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
        {
            OcultarPanel();
            // A manual navigation also makes the doors available again.
            _puertasUsadas.Clear();
            Web.CoreWebView2.Navigate(u.AbsoluteUri);
        }
    }

    // ---- atajos de teclado --------------------------------------------

    /// <summary>
    /// Alt+F abre el menú de favoritos como desde el botón, Ctrl+J abre o
    /// cierra el panel de descargas y Ctrl+P manda imprimir.
    /// </summary>
    private void Ventana_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Con Alt la tecla llega como Key.System, y la pulsada en SystemKey.
        if (e.Key == Key.System && e.SystemKey == Key.F
            && Keyboard.Modifiers == ModifierKeys.Alt)
            AbrirMenuFavoritos();
        else if (e.Key == Key.J && Keyboard.Modifiers == ModifierKeys.Control)
            AlternarDescargas();
        else if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
            Imprimir();
        else return;
        // Marking the event handled keeps the shortcut from also reaching the page or the address
        // bar.
        e.Handled = true;
    }

    // ---- favoritos y buzones ------------------------------------------

    private void Favoritos_Click(object sender, RoutedEventArgs e) =>
        AbrirMenuFavoritos();

    /// <summary>
    /// Los buzones de las sedes que da el servicio; se piden si aún no
    /// se tienen.
    /// </summary>
    private void Buzones_Click(object sender, RoutedEventArgs e)
    {
        // If the mailboxes have not loaded yet, the menu opens showing the loading message or the
        // last error.
        if (_buzones is null)
            _ = CargarBuzonesAsync();
        MenuBuzones.PlacementTarget = BotonBuzones;
        MenuBuzones.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        MenuBuzones.IsOpen = true;
    }

    private async Task CargarBuzonesAsync()
    {
        try
        {
            _buzones = await LorveRoCliente.BuzonesAsync(App.BaseUrl);
            _errorBuzones = null;
        }
        catch (LorveRoException ex)
        {
            _errorBuzones = ex.Message;
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[LorveRo] cargando los buzones", ex);
            _errorBuzones = "No se han podido cargar los buzones.";
        }
        // An open menu is not rebuilt while it is showing. The rebuild waits for the menu to
        // close, and the handler unsubscribes itself.
        if (MenuBuzones.IsOpen)
            MenuBuzones.Closed += AlCerrarMenuBuzones;
        else
            MontarMenuBuzones();
    }

    private void AlCerrarMenuBuzones(object? _, RoutedEventArgs __)
    {
        MenuBuzones.Closed -= AlCerrarMenuBuzones;
        MontarMenuBuzones();
    }

    private void MontarMenuBuzones()
    {
        MenuBuzones.Items.Clear();
        if (_buzones is null)
        {
            var mensaje = new System.Windows.Controls.MenuItem
            {
                Header = Texto(_errorBuzones ?? "Cargando buzones…"),
                IsEnabled = false
            };
            MenuBuzones.Items.Add(mensaje);
            return;
        }

        foreach (var b in _buzones)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = Texto(b.Nombre),
                ToolTip = b.Url
            };
            var url = b.Url;
            item.Click += (_, _) => Ir(url);
            MenuBuzones.Items.Add(item);
        }
    }

    /// <summary>
    /// Abre el menú de favoritos bajo su botón, también desde el teclado.
    /// </summary>
    private void AbrirMenuFavoritos()
    {
        MenuFavoritos.PlacementTarget = BotonFavoritos;
        MenuFavoritos.Placement =
            System.Windows.Controls.Primitives.PlacementMode.Bottom;
        MenuFavoritos.IsOpen = true;
    }

    /// <summary>
    /// Lee los favoritos del servicio.
    /// </summary>
    private async Task CargarFavoritosAsync()
    {
        // Se pide en cada activación de la ventana, pero como mucho una
        // vez cada cinco segundos y nunca dos a la vez.
        if (_pidiendoFavoritos
            || DateTime.UtcNow - _favoritosPedidos < TimeSpan.FromSeconds(5))
            return;
        _pidiendoFavoritos = true;
        _favoritosPedidos = DateTime.UtcNow;
        try
        {
            _favoritos = await LorveRoCliente.FavoritosAsync(App.BaseUrl);
            _errorFavoritos = null;
        }
        catch (LorveRoException ex)
        {
            _errorFavoritos = ex.Message;
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[LorveRo] cargando los favoritos", ex);
            _errorFavoritos = "No se han podido cargar los favoritos.";
        }
        finally
        {
            _pidiendoFavoritos = false;
        }

        if (MenuFavoritos.IsOpen)
            MenuFavoritos.Closed += AlCerrarMenuFavoritos;
        else
            MontarMenuFavoritos();
    }

    /// <summary>
    /// Con el menú abierto no se repinta: se espera a que se cierre.
    /// </summary>
    private void AlCerrarMenuFavoritos(object? _, RoutedEventArgs __)
    {
        MenuFavoritos.Closed -= AlCerrarMenuFavoritos;
        MontarMenuFavoritos();
    }

    private void MontarMenuFavoritos()
    {
        MenuFavoritos.Items.Clear();
        if (_favoritos is null)
        {
            var mensaje = new System.Windows.Controls.MenuItem
            {
                Header = Texto(_errorFavoritos ?? "Cargando favoritos…"),
                IsEnabled = false
            };
            MenuFavoritos.Items.Add(mensaje);
        }
        else
        {
            foreach (var f in _favoritos)
            {
                var url = LorveRoCliente.Normalizar(f.Url);
                // A favourite whose address normalises to an empty string is left out of the menu.
                if (url.Length == 0) continue;
                // Sin nombre, se ve la dirección.
                var etiqueta = f.Nombre.Trim().Length > 0 ? f.Nombre : url;
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = Texto(etiqueta),
                    ToolTip = url
                };
                item.Click += (_, _) => Ir(url);
                MenuFavoritos.Items.Add(item);
            }
        }

        // Accesos fijos.
        MenuFavoritos.Items.Add(new System.Windows.Controls.Separator());
        var google = new System.Windows.Controls.MenuItem
        {
            Header = Texto("Buscar con Google"),
            ToolTip = "https://google.es"
        };
        google.Click += (_, _) => Ir("https://google.es");
        MenuFavoritos.Items.Add(google);

        MenuFavoritos.Items.Add(new System.Windows.Controls.Separator());
        var guardar = new System.Windows.Controls.MenuItem
        {
            Header = Texto("☆ Guardar esta página como favorito…"),
            IsEnabled = _favoritos is not null
        };
        guardar.Click += (_, _) => GuardarPaginaComoFavorito();
        MenuFavoritos.Items.Add(guardar);
    }

    /// <summary>Abre o cierra el panel de descargas.</summary>
    private void Descargas_Click(object sender, RoutedEventArgs e) =>
        AlternarDescargas();

    /// <summary>Imprime la página.</summary>
    private void Imprimir_Click(object sender, RoutedEventArgs e) =>
        Imprimir();

    private void AlternarDescargas()
    {
        var core = Web.CoreWebView2;
        if (core is null) return;
        if (core.IsDefaultDownloadDialogOpen)
            core.CloseDefaultDownloadDialog();
        else
            core.OpenDefaultDownloadDialog();
    }

    /// <summary>El diálogo de impresión del propio navegador.</summary>
    private void Imprimir() =>
        Web.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);

    /// <summary>
    /// Abre el editor de favoritos con el título y la URL de la página ya
    /// puestos, para que el usuario no los escriba a mano.
    /// </summary>
    private void GuardarPaginaComoFavorito()
    {
        var core = Web.CoreWebView2;
        if (core is null || _favoritos is null) return;
        var editor = new GuardarFavoritoSede(_favoritos, core.DocumentTitle,
            core.Source) { Owner = this };
        // A cancelled dialog, or one that returns no saved entry, leaves the list as it was.
        if (editor.ShowDialog() != true || editor.Guardado is not { } guardado)
            return;

        // The saved entry replaces the item with the same Id, and the menu is rebuilt from the new
        // list.
        _favoritos = _favoritos
            .Select(f => f.Id == guardado.Id ? guardado : f)
            .ToList();
        MontarMenuFavoritos();
    }

    private static System.Windows.Controls.TextBlock Texto(string texto) =>
        new() { Text = texto };
}

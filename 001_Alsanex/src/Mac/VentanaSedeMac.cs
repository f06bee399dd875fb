/*
 * Shows a site in a WKWebView inside its own AppKit window, answering every TLS client-certificate
 * challenge with the identity and chain given to the constructor. Website data goes to a
 * non-persistent store, so two windows on the same URL keep separate sessions. The constructor
 * builds the toolbar, web view, favorites menu and a local key monitor, then loads the certificate
 * URL. The nested Navegacion and Interfaz delegates reach back into the window's private fields.
 * Favorites are fetched when the window becomes key and rebuilt into the menu on the main thread.
 * WillClose undoes the monitor and delegates, then calls the close callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using CoreFoundation;
using CoreGraphics;
using Alsanex.Services.LorveRo;
using Foundation;
using ObjCRuntime;
using Security;
using WebKit;

namespace Alsanex.Mac;

/// <summary>
/// Una ventana por certificado: WKWebView cargando la sede, con el certificado entregado
/// (<c>NSUrlCredential.FromIdentityCertificatesPersistance</c>) y un almacén de datos SIN
/// persistir (misma URL, dos identidades). Con favoritos de la sede, descargas, impresión,
/// barra de direcciones y atajos de teclado propios (monitor local de teclado).
/// </summary>
public sealed class VentanaSedeMac : NSWindowDelegate
{
    /// <summary>
    /// Height of the top toolbar. The web view takes the rest of the content height: at 820 points
    /// tall it gets 780, and the bar sits at y = 780.
    /// </summary>
    private const float AltoBarra = 40f;
    // Teclas virtuales (kVK_ANSI_*).
    private const ushort TeclaF = 3, TeclaP = 35, TeclaL = 37;

    private readonly CertificadoSede _cert;
    /// <summary>
    /// Identity and chain handed over as the credential on every client-certificate challenge. They
    /// are never replaced after construction.
    /// </summary>
    private readonly SecIdentity _identidad;
    private readonly SecCertificate[] _cadena;
    private readonly Action<VentanaSedeMac> _alCerrar;
    /// <summary>
    /// When null, no domain is reported and the "Navegación registrada" note is not added to the
    /// toolbar.
    /// </summary>
    private readonly Action<string>? _alCambiarDominio;
    /// <summary>
    /// Host last reported. It starts as the certificate URL's host, so loading the site itself
    /// triggers no report.
    /// </summary>
    private string _ultimoDominio;
    private readonly NSWindow _ventana;
    private readonly WKWebView _web;
    private readonly NSTextField _direccion;
    private readonly NSButton _atras, _adelante;
    private readonly Navegacion _navegacion;
    private readonly Interfaz _interfaz;
    private readonly NSMenu _menuFavoritos = new() { AutoEnablesItems = false };
    private readonly NSButton _botonFavoritos;
    /// <summary>
    /// Token returned by the local key monitor. WillClose needs it to remove the monitor.
    /// </summary>
    private readonly NSObject _teclado;
    // null = aún no llegó la lista (el menú dice «Cargando favoritos…»).
    private List<FavoritoSede>? _favoritos;
    /// <summary>
    /// Text shown in the disabled placeholder item, but only while _favoritos is still null.
    /// </summary>
    private string? _errorFavoritos;
    /// <summary>
    /// Stops a second request from starting while one is in flight.
    /// </summary>
    private bool _pidiendoFavoritos;
    // Para no repetir la petición cada vez que la ventana vuelve al frente.
    private DateTime _favoritosPedidos = DateTime.MinValue;
    /// <summary>
    /// Number of client-certificate challenges answered in this window, logged when it closes.
    /// </summary>
    private int _retos;

    public VentanaSedeMac(CertificadoSede cert, SecIdentity identidad, SecCertificate[] cadena,
                          Action<string>? alCambiarDominio, Action<VentanaSedeMac> alCerrar)
    {
        _cert = cert;
        _alCambiarDominio = alCambiarDominio;
        _ultimoDominio = new NSUrl(cert.Url).Host ?? "";
        _identidad = identidad;
        _cadena = cadena;
        _alCerrar = alCerrar;

        var cuerpo = new CGRect(0, 0, 1200, 820);
        var configuracion = new WKWebViewConfiguration
        {
            // Aislada del resto de ventanas: sin datos persistidos.
            WebsiteDataStore = WKWebsiteDataStore.NonPersistentDataStore,
        };
        // Both delegates must exist before the web view initializer assigns them. Each keeps a
        // reference back to this window.
        _navegacion = new Navegacion(this);
        _interfaz = new Interfaz(this);

        // The web view covers the body below the bar (1200 × 780 at the origin) and grows with the
        // window.
        _web = new WKWebView(new CGRect(0, 0, cuerpo.Width, cuerpo.Height - AltoBarra), configuracion)
        {
            AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable,
            NavigationDelegate = _navegacion,
            UIDelegate = _interfaz,
        };

        // Barra arriba: navegación, favoritos, descargas, imprimir y dirección.
        var barra = new NSView(new CGRect(0, cuerpo.Height - AltoBarra, cuerpo.Width, AltoBarra))
        {
            AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.MinYMargin,
        };
        // Toolbar buttons sit at fixed x steps of 32 points (8, 40, 72, 104), each 28 wide as set
        // by Boton.
        _atras = Boton("chevron.left", "Atrás", 8, () => { if (_web.CanGoBack) _web.GoBack(); });
        _adelante = Boton("chevron.right", "Adelante", 40, () => { if (_web.CanGoForward) _web.GoForward(); });
        var recargar = Boton("arrow.clockwise", "Recargar", 72, () => _web.Reload());
        var inicio = Boton("house", "Volver a la sede", 104, () => Ir(_cert.Url));
        // El menú de favoritos de la sede.
        _botonFavoritos = NSButton.CreateButton("▾", NSImage.GetSystemSymbol("list.star", "Favoritos") ?? new NSImage(), AbrirMenuFavoritos);
        // This button is 44 wide to fit the arrow title next to the symbol. The next button starts
        // at 184 = 136 + 44 + 4.
        _botonFavoritos.Frame = new CGRect(136, 6, 44, 28);
        _botonFavoritos.BezelStyle = NSBezelStyle.TexturedRounded;
        _botonFavoritos.ImagePosition = NSCellImagePosition.ImageLeading;
        _botonFavoritos.ToolTip = "Favoritos (⌥F)";
        var descargas = Boton("arrow.down.circle", "Descargas (⌥⌘L)", 184, MostrarDescargas);
        var imprimir = Boton("printer", "Imprimir (⌘P)", 216, Imprimir);

        // El certificado con el que se entra en esta ventana: en el margen derecho, a la altura de la
        // dirección.
        var etiqueta = new NSTextField(new CGRect(0, 10, 10, 20))
        {
            StringValue = cert.Titular,
            Editable = false,
            Bordered = false,
            DrawsBackground = false,
            Font = NSFont.BoldSystemFontOfSize(12),
            TextColor = NSColor.SystemBlue,
            ToolTip = "Certificado con el que se entra en esta ventana",
        };
        etiqueta.SizeToFit();
        // The label is capped at 320 points and pinned 12 points from the right edge. For example,
        // a 180-wide name gives x = 1200 − 180 − 12 = 1008.
        var anchoEtiqueta = Math.Min(etiqueta.Frame.Width, 320);
        etiqueta.Frame = new CGRect(cuerpo.Width - anchoEtiqueta - 12, 10, anchoEtiqueta, 20);
        etiqueta.AutoresizingMask = NSViewResizingMask.MinXMargin;

        // La dirección: la ventana arranca en la sede, y desde aquí se escribe otra.
        float xDireccion = 252;
        // The field fills the space between x = 252 and the label. With a 180-wide label its width
        // is 1200 − 252 − 180 − 28 = 740, ending at 992, 16 points before the label.
        _direccion = new NSTextField(new CGRect(xDireccion, 8, cuerpo.Width - xDireccion - anchoEtiqueta - 28, 24))
        {
            StringValue = cert.Url,
            AutoresizingMask = NSViewResizingMask.WidthSizable,
        };
        // Enter in the field goes through IrA, so text that does not become an absolute http or
        // https address is ignored.
        _direccion.Activated += (_, _) => IrA(_direccion.StringValue);

        foreach (var boton in new NSView[] { _atras, _adelante, recargar, inicio, _botonFavoritos, descargas, imprimir, _direccion, etiqueta })
            barra.AddSubview(boton);

        // With domain reporting on, a small note is placed 10 points left of the certificate
        // label. The address field shrinks by the note's width plus 10 to make room.
        if (alCambiarDominio != null)
        {
            var titulo = new NSTextField(new CGRect(0, 10, 10, 18))
            {
                StringValue = "Navegación registrada",
                Editable = false,
                Bordered = false,
                DrawsBackground = false,
                Font = NSFont.SystemFontOfSize(10),
                TextColor = NSColor.SecondaryLabel,
                ToolTip = "Tu oficina registra los dominios que visitas con este certificado",
                AutoresizingMask = NSViewResizingMask.MinXMargin,
            };
            titulo.SizeToFit();
            titulo.Frame = new CGRect(etiqueta.Frame.X - titulo.Frame.Width - 10, 11, titulo.Frame.Width, 18);
            _direccion.Frame = new CGRect(_direccion.Frame.X, _direccion.Frame.Y, _direccion.Frame.Width - titulo.Frame.Width - 10, _direccion.Frame.Height);
            barra.AddSubview(titulo);
        }

        var vista = new NSView(cuerpo);
        vista.AddSubview(_web);
        vista.AddSubview(barra);

        // AppKit does not release the window on close, so its lifetime follows this object.
        _ventana = new NSWindow(cuerpo, NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false)
        {
            Title = "Navegador · " + cert.Titular,
            ContentView = vista,
            Delegate = this,
            ReleasedWhenClosed = false,
            MinSize = new CGSize(800, 500),
        };
        // Back and forward start disabled because the web view has no history yet.
        ActualizarBotones();
        // The first build shows the loading placeholder, since _favoritos is null until
        // CargarFavoritosAsync completes.
        MontarMenuFavoritos();

        // Atajos de la ventana: ⌥F favoritos, ⌘P imprimir, ⌥⌘L descargas.
        _teclado = NSEvent.AddLocalMonitorForEventsMatchingMask(NSEventMask.KeyDown, e =>
        {
            // The local monitor receives key-down events for every window of the app. Events for
            // other windows pass through untouched, and handled shortcuts return null to consume
            // the key.
            if (e.Window != _ventana) return e;
            // Only device-independent modifiers are compared, and the comparison is exact. ⌥F
            // therefore fires with Option alone, not with Option+Shift.
            const NSEventModifierMask mascara = NSEventModifierMask.DeviceIndependentModifierFlagsMask;
            var modificadores = e.ModifierFlags & mascara;
            if (e.KeyCode == TeclaF && modificadores == NSEventModifierMask.Option)
            {
                // ⌥F: el menú de favoritos.
                AbrirMenuFavoritos();
                return null;
            }
            if (e.KeyCode == TeclaP && modificadores == NSEventModifierMask.Command)
            {
                Imprimir();
                return null;
            }
            if (e.KeyCode == TeclaL && modificadores == (NSEventModifierMask.Command | NSEventModifierMask.Option))
            {
                MostrarDescargas();
                return null;
            }
            return e;
        })!;
        // The first load starts last, once the delegates, toolbar and window all exist.
        Ir(cert.Url);
    }

    public void Mostrar()
    {
        // Centres the window and activates the app even if another app is frontmost.
        _ventana.Center();
        _ventana.MakeKeyAndOrderFront(null);
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
    }

    private void QuizaTraza(NSUrl? url)
    {
        // Reports a host only when it differs, ignoring case, from the last one reported. Null or
        // empty hosts are skipped. Going from example.org to EXAMPLE.org reports nothing; going on
        // to example.net reports once.
        if (_alCambiarDominio is null) return;
        // Solo se avisa cuando el dominio cambia.
        var dominio = url?.Host;
        if (string.IsNullOrEmpty(dominio) || dominio.Equals(_ultimoDominio, StringComparison.OrdinalIgnoreCase)) return;
        _ultimoDominio = dominio;
        _alCambiarDominio(dominio);
    }

    /// <summary>
    /// Used for the certificate URL and for addresses already checked by IrA.
    /// </summary>
    private void Ir(string url) => _web.LoadRequest(new NSUrlRequest(new NSUrl(url)));

    /// <summary>
    /// Va a lo que se ha escrito en la barra de direcciones, normalizado; solo http y https.
    /// </summary>
    private void IrA(string texto)
    {
        // The normalized text must parse as an absolute URI with scheme http or https. Anything
        // else, such as an ftp address, does nothing.
        var normalizada = LorveRoCliente.Normalizar(texto);
        if (Uri.TryCreate(normalizada, UriKind.Absolute, out var destino) &&
            (destino.Scheme == "https" || destino.Scheme == "http"))
            Ir(destino.AbsoluteUri);
    }

    // --- Favoritos ---

    private void AbrirMenuFavoritos()
        => _menuFavoritos.PopUpMenu(null, new CGPoint(0, _botonFavoritos.Bounds.Height + 4), _botonFavoritos);

    /// <summary>Cada cinco segundos de margen; vuelve a pedir al traer la ventana al frente.</summary>
    private async Task CargarFavoritosAsync()
    {
        // The timestamp is set when a request starts, not when it succeeds. A failed request
        // therefore also blocks new attempts for five seconds.
        if (_pidiendoFavoritos || (DateTime.UtcNow - _favoritosPedidos) < TimeSpan.FromSeconds(5)) return;
        _pidiendoFavoritos = true;
        _favoritosPedidos = DateTime.UtcNow;
        try
        {
            // A failure leaves any earlier list in place and only sets the error, which the menu
            // shows only while the list is null.
            _favoritos = await LorveRoCliente.FavoritosAsync(Entorno.BaseUrl);
            _errorFavoritos = null;
        }
        catch (LorveRoException ex) { _errorFavoritos = ex.Message; }
        catch (Exception ex) { Registro.Error($"[LorveRo] cargando los favoritos: {ex}"); _errorFavoritos = "No se han podido cargar los favoritos."; }
        finally { _pidiendoFavoritos = false; }
        // Runs after success and after failure alike. InvokeOnMainThread puts the rebuild on the
        // AppKit main thread whatever thread the await resumed on.
        NSApplication.SharedApplication.InvokeOnMainThread(MontarMenuFavoritos);
    }

    private void MontarMenuFavoritos()
    {
        // The menu is always rebuilt from scratch, so repeated calls never duplicate items.
        _menuFavoritos.RemoveAllItems();
        if (_favoritos is null)
        {
            // The item is disabled: it only shows the loading text or the last error.
            _menuFavoritos.AddItem(new NSMenuItem(_errorFavoritos ?? "Cargando favoritos…") { Enabled = false });
        }
        else
        {
            foreach (var fav in _favoritos)
            {
                // Slots whose normalized URL is empty are left out. A name that is blank after
                // trimming falls back to the URL as the title. Each closure captures its own url,
                // because foreach makes a new variable per pass.
                var url = LorveRoCliente.Normalizar(fav.Url);
                if (url.Length == 0) continue; // huecos vacíos fuera del menú
                _menuFavoritos.AddItem(new NSMenuItem(fav.Nombre.Trim().Length > 0 ? fav.Nombre : url, (_, _) => IrA(url))
                {
                    ToolTip = url,
                });
            }
        }
        _menuFavoritos.AddItem(NSMenuItem.SeparatorItem);
        // This entry is present whether or not the list loaded.
        _menuFavoritos.AddItem(new NSMenuItem("Buscar con Google", (_, _) => IrA("https://google.es")) { ToolTip = "https://google.es" });
        _menuFavoritos.AddItem(NSMenuItem.SeparatorItem);
        // Sin lista no hay hueco en el que guardar.
        _menuFavoritos.AddItem(new NSMenuItem("Guardar esta página como favorito…",
            (_, _) => PedirFavorito(null, _web.Title, _web.Url?.AbsoluteString))
        { Enabled = _favoritos is not null });
    }

    /// <summary>
    /// La última descarga revelada en el Finder; si el archivo ya no está (se movió), la carpeta.
    /// </summary>
    private static void MostrarDescargas()
    {
        // Reveals the last download in the Finder only if its file still exists. Otherwise it
        // opens the first Downloads folder URL returned for the user domain.
        var ultima = DescargasMac.Ultima;
        if (ultima?.Path is { } ruta && File.Exists(ruta))
        {
            NSWorkspace.SharedWorkspace.ActivateFileViewer([ultima]);
            return;
        }
        NSWorkspace.SharedWorkspace.OpenUrl(NSFileManager.DefaultManager
            .GetUrls(NSSearchPathDirectory.DownloadsDirectory, NSSearchPathDomain.User)[0]);
    }

    // --- Imprimir ---

    private void Imprimir()
    {
        try
        {
            // GetPrintOperation sobre el navegador: el documento que se ve.
            var operacion = _web.GetPrintOperation(NSPrintInfo.SharedPrintInfo);
            // Both the print panel and the progress panel are shown to the user.
            operacion.ShowsPrintPanel = true;
            operacion.ShowsProgressPanel = true;
            // The print view is sized to the web view's bounds before the operation runs.
            if (operacion.View is not null) operacion.View.Frame = _web.Bounds;
            // Runs as a sheet on this window. The selector string must match the Export name on
            // ImpresionTerminada for the callback to be found.
            operacion.RunOperationModal(_ventana, this, new Selector("impresionTerminada:ok:contexto:"), IntPtr.Zero);
        }
        catch (Exception ex)
        {
            Registro.Error($"[LorveRo] imprimir: {ex}");
        }
    }

    /// <summary>
    /// Logs whether printing was done or cancelled, tagged with the certificate's Huella.
    /// </summary>
    [Export("impresionTerminada:ok:contexto:")]
    private void ImpresionTerminada(NSPrintOperation operacion, bool ok, IntPtr contexto)
        => Registro.Info($"[LorveRo] {_cert.Huella}: impresión {(ok ? "hecha" : "cancelada")}");

    // --- Editar un favorito ---

    private void PedirFavorito(int? id, string? nombre, string? url, string? error = null)
    {
        // Works on a snapshot of the list and returns at once if the list is not loaded yet.
        var favoritos = _favoritos;
        if (favoritos is null) return;
        var accesorio = new NSView(new CGRect(0, 0, 420, 130));

        // Qué hueco es el que se cambia — también en los vacíos, que es donde hay que poder guardar.
        var huecos = new NSPopUpButton(new CGRect(90, 98, 330, 26), false);
        // Each slot shows its name and host, or "Hueco libre" when empty. Its Tag holds the
        // favorite id, which is what gets saved.
        foreach (var f in favoritos)
        {
            var limpia = LorveRoCliente.Normalizar(f.Url);
            var antes = limpia.Length == 0 ? "Hueco libre (vacío)" : $"{f.Nombre}  —  {(Uri.TryCreate(limpia, UriKind.Absolute, out var u) ? u.Host : limpia)}";
            huecos.Menu!.AddItem(new NSMenuItem(antes) { Tag = f.Id });
        }
        // A retry with an id reselects that slot; otherwise the first empty slot is chosen. If
        // nothing matches, the last slot is chosen: with five filled slots, index 4.
        var indice = id is { } n ? favoritos.FindIndex(f => f.Id == n) : favoritos.FindIndex(f => LorveRoCliente.Normalizar(f.Url).Length == 0);
        huecos.SelectItem(indice >= 0 ? indice : favoritos.Count - 1);

        // For a new favorite, the page title is cut to 50 characters with trailing spaces removed.
        // On a retry the typed name is kept whole.
        var actual = (nombre ?? "").Trim();
        var campoNombre = new NSTextField(new CGRect(90, 56, 330, 24))
        {
            StringValue = id is null && actual.Length > 50
                ? actual[..50].TrimEnd() : actual,
        };
        var campoUrl = new NSTextField(new CGRect(90, 14, 330, 24)) { StringValue = url ?? "" };
        // Labels fill an 84-wide column on the left, and the fields start at x = 90 at matching
        // heights.
        foreach (var (etiqueta, y) in new[] { ("Sustituye a", 102f), ("Nombre", 59f), ("Dirección", 17f) })
        {
            var rotulo = NSTextField.CreateLabel(etiqueta);
            rotulo.Frame = new CGRect(0, y, 84, 18);
            accesorio.AddSubview(rotulo);
        }
        foreach (var campo in new NSView[] { huecos, campoNombre, campoUrl }) accesorio.AddSubview(campo);

        // When an error is passed in, it replaces the explanatory text and the alert switches to
        // warning style.
        var aviso = new NSAlert
        {
            MessageText = "Guardar como favorito",
            InformativeText = error ?? "Lo verás también en «Seleccione un favorito», al abrir la sede de cualquier certificado.",
            AccessoryView = accesorio,
            AlertStyle = error is null ? NSAlertStyle.Informational : NSAlertStyle.Warning,
        };
        aviso.AddButton("Guardar");
        aviso.AddButton("Cancelar");
        aviso.Layout();
        // Typing starts in the name field.
        aviso.Window.InitialFirstResponder = campoNombre;
        aviso.BeginSheet(_ventana, r =>
        {
            // Only the first button, Guardar, with a slot selected goes on to save. The name is
            // trimmed and the URL normalized. GuardarFavoritoAsync reports its own failures by
            // reopening this dialog.
            if ((long)r != (long)NSAlertButtonReturn.First || huecos.SelectedItem is not { } elegido) return;
            GuardarFavoritoAsync((int)elegido.Tag, campoNombre.StringValue.Trim(),
                LorveRoCliente.Normalizar(campoUrl.StringValue));
        });
    }

    private async Task GuardarFavoritoAsync(int id, string nombre, string url)
    {
        try
        {
            var guardado = await LorveRoCliente.GuardarFavoritoAsync(Entorno.BaseUrl, id, nombre, url);
            // Se sustituye solo el favorito guardado.
            NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                // Only the entry with the returned id is replaced; the rest of the list stays as
                // it was. If the list is null it stays null.
                _favoritos = _favoritos?.Select(f => f.Id == guardado.Id ? guardado : f).ToList();
                MontarMenuFavoritos();
            });
        }
        catch (Exception ex)
        {
            // A LorveRoException shows its own message. Any other error shows generic text, and
            // only those errors are logged.
            var motivo = ex is LorveRoException ue ? ue.Message : "No se ha podido guardar el favorito.";
            if (ex is not LorveRoException) Registro.Error($"[LorveRo] guardando un favorito: {ex}");
            // De vuelta en el hilo de la interfaz, el diálogo otra vez con el motivo.
            NSApplication.SharedApplication.InvokeOnMainThread(() => PedirFavorito(id, nombre, url, motivo));
        }
    }

    /// <summary>
    /// Fires every time the window becomes key. The five-second throttle in CargarFavoritosAsync
    /// keeps this from re-requesting on every activation. The task is discarded.
    /// </summary>
    public override void DidBecomeKey(NSNotification notification)
        => _ = CargarFavoritosAsync();

    private void ActualizarBotones()
    {
        // Called after each commit and finish, so the buttons follow the web view's history.
        _atras.Enabled = _web.CanGoBack;
        _adelante.Enabled = _web.CanGoForward;
    }

    /// <summary>Botón con símbolo del sistema; si no hay símbolo, con el texto de ayuda.</summary>
    private static NSButton Boton(string simbolo, string ayuda, float x, Action accion)
    {
        var imagen = NSImage.GetSystemSymbol(simbolo, ayuda);
        // If the system has no such symbol, the button shows the help text instead.
        var boton = imagen is not null ? NSButton.CreateButton(imagen, accion) : NSButton.CreateButton(ayuda, accion);
        // Each button is 28 × 28 at y = 6, centred in the 40-point bar.
        boton.Frame = new CGRect(x, 6, 28, 28);
        boton.BezelStyle = NSBezelStyle.TexturedRounded;
        boton.ToolTip = ayuda;
        return boton;
    }

    public override void WillClose(NSNotification notification)
    {
        // The monitor is removed first so its closure stops receiving events for a closed window.
        // The delegates are detached before the owner is told.
        NSEvent.RemoveMonitor(_teclado);
        _web.StopLoading();
        _web.NavigationDelegate = null;
        _web.UIDelegate = null;
        Registro.Info($"[LorveRo] ventana de {_cert.Huella} cerrada tras {_retos} reto(s)");
        _alCerrar(this);
    }

    /// <summary>Los retos de cliente TLS, al certificado de la ventana, y las descargas.</summary>
    internal sealed class Navegacion : WKNavigationDelegate
    {
        /// <summary>
        /// Back-reference used to reach the window's private fields.
        /// </summary>
        private readonly VentanaSedeMac _v;
        public Navegacion(VentanaSedeMac v) => _v = v;

        public override void DidReceiveAuthenticationChallenge(
            WKWebView webView, NSUrlAuthenticationChallenge challenge,
            Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential?> completionHandler)
        {
            // The protection space says which kind of authentication the server is asking for.
            var espacio = challenge.ProtectionSpace;
            // Lo que no es un reto de certificado de cliente, al manejo por defecto del sistema.
            if (espacio.AuthenticationMethod != NSUrlProtectionSpace.AuthenticationMethodClientCertificate)
            {
                completionHandler(NSUrlSessionAuthChallengeDisposition.PerformDefaultHandling, null);
                return;
            }
            // Counts each client-certificate challenge answered.
            _v._retos++;
            // The credential persists only for the session, in line with the window's
            // non-persistent data store.
            var credencial = NSUrlCredential.FromIdentityCertificatesPersistance(
                _v._identidad, _v._cadena, NSUrlCredentialPersistence.ForSession);
            // Always the same identity for any host that asks, whatever the host.
            completionHandler(NSUrlSessionAuthChallengeDisposition.UseCredential, credencial);
            Registro.Info($"[LorveRo] reto de {espacio.Host}: entregado {_v._cert.Huella} (reto {_v._retos} de esta ventana)");
        }

        /// <summary>
        /// Called at the start of each navigation, so a typed or clicked domain change is reported
        /// before the page commits.
        /// </summary>
        public override void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
            => _v.QuizaTraza(webView.Url);

        /// <summary>
        /// Redirects are checked too, so each new domain in a redirect chain is reported once.
        /// </summary>
        public override void DidReceiveServerRedirectForProvisionalNavigation(WKWebView webView, WKNavigation navigation)
            => _v.QuizaTraza(webView.Url);

        public override void DidCommitNavigation(WKWebView webView, WKNavigation navigation)
        {
            // The address field shows the committed URL, replacing whatever was typed.
            _v._direccion.StringValue = webView.Url?.AbsoluteString ?? "";
            _v.ActualizarBotones();
        }

        public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
            => _v.ActualizarBotones();

        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            // Cancelled loads, such as one replaced by a new navigation, are not logged.
            if (error.Code != (nint)NSUrlError.Cancelled)
                Registro.Aviso($"[LorveRo] {_v._cert.Huella}: fallo al cargar ({error.Code} {error.LocalizedDescription})");
        }

        // --- Descargas: las lleva DescargasMac ---

        public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
            => decisionHandler(navigationAction.ShouldPerformDownload
                ? WKNavigationActionPolicy.Download : WKNavigationActionPolicy.Allow);

        // La respuesta decide también: lo que DescargasMac tiene por descarga no se abre en el navegador.
        public override void DecidePolicy(WKWebView webView, WKNavigationResponse navigationResponse, Action<WKNavigationResponsePolicy> decisionHandler)
            => decisionHandler(DescargasMac.EsDescarga(navigationResponse)
                ? WKNavigationResponsePolicy.Download : WKNavigationResponsePolicy.Allow);

        /// <summary>
        /// Downloads that start from a response and those that start from an action both go to the
        /// single DescargasMac.Instancia delegate.
        /// </summary>
        public override void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse navigationResponse, WKDownload download)
            => download.Delegate = DescargasMac.Instancia;

        // Las acciones que se vuelven descarga, al mismo delegado.
        public override void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction navigationAction, WKDownload download)
            => download.Delegate = DescargasMac.Instancia;
    }

    /// <summary>Que una ventana que lanza un «window.open» se abre en la misma.</summary>
    internal sealed class Interfaz : WKUIDelegate
    {
        /// <summary>
        /// Back-reference used to place sheets on the window.
        /// </summary>
        private readonly VentanaSedeMac _v;
        public Interfaz(VentanaSedeMac v) => _v = v;

        public override WKWebView? CreateWebView(WKWebView webView, WKWebViewConfiguration configuration,
            WKNavigationAction navigationAction, WKWindowFeatures windowFeatures)
        {
            // A window.open request loads in this same web view. Returning null means no new view
            // is created.
            if (navigationAction.Request?.Url is not null) webView.LoadRequest(navigationAction.Request);
            return null;
        }

        // alert() y confirm() de la sede como hojas de AppKit sobre la ventana: sin implementarlos,
        // la web no avisa.
        public override void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action completionHandler)
        {
            // The page stays blocked until the sheet is dismissed and completionHandler runs.
            var aviso = new NSAlert { MessageText = message };
            aviso.BeginSheet(_v._ventana, _ => completionHandler());
        }

        public override void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> completionHandler)
        {
            var aviso = new NSAlert { MessageText = message };
            aviso.AddButton("Aceptar");
            aviso.AddButton("Cancelar");
            // The page gets true only for the first button, Aceptar, and false for Cancelar.
            aviso.BeginSheet(_v._ventana, r => completionHandler((long)r == (long)NSAlertButtonReturn.First));
        }
    }
}

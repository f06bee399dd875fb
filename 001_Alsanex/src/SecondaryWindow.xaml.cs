/*
 * Hosts the agent web app in a WebView2 control as a numbered secondary window (instance 2 by
 * default, up to 4). The constructor sets the number and title, starts the asynchronous WebView2
 * setup without waiting for it, and hooks Ctrl+digit switching and the system menu.
 * InitializeAsync injects startup globals and a script, attaches link, phone and download
 * handlers, then navigates, adding a URL bar outside production. The page talks back through
 * string messages: bare or "count:" integers set the taskbar badge, "URL:" updates the bar, and
 * JSON objects are dispatched by their "type". A normal close unregisters the instance from App,
 * while ForceClose skips that step.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Web.WebView2.Core;


namespace Alsanex
{
    public partial class SecondaryWindow : Window, Services.IVentanaAgente
    {
        /// <summary>
        /// Set only by ForceClose; OnClosing reads it to decide whether to call
        /// App.ClearSecondaryWindow.
        /// </summary>
        private bool _isForceClose = false;
        
        /// <summary>
        /// Fixed at construction; it goes into the title and into the page as
        /// window.__boxdiloo_instance, and is compared with Ctrl+digit and menu targets so the
        /// window never switches to itself.
        /// </summary>
        public int InstanceNumber { get; }

        /// <summary>True si esta ventana es la que está en foco. Se usa para que
        /// una notificación de escritorio muestre el pop-up solo en la ventana
        /// activa (las demás lo ignoran y quedan solo en la campana).</summary>
        public bool EstaActiva => IsActive && WindowState != WindowState.Minimized;

        /// <summary>
        /// The null-conditionals drop the message silently while InitializeAsync has not yet
        /// created CoreWebView2.
        /// </summary>
        public void EnviarAlWeb(string json) => webView?.CoreWebView2?.PostWebMessageAsString(json);

        public Window ComoVentana => this;

        public SecondaryWindow(int instanceNumber = 2)
        {
            InstanceNumber = instanceNumber;
            InitializeComponent();
            Title = $"Alsanex.ai [{instanceNumber}]";

            // This is async void and is not awaited, so the constructor returns before WebView2
            // exists; any member that touches CoreWebView2 must allow it to be null.
            InitializeAsync();

            KeyDown += SecondaryWindow_KeyDown;

            // The helper only subscribes to SourceInitialized, so calling it before the window has
            // a handle is fine.
            SystemMenuHelper.SetupForSecondaryWindow(this, instanceNumber);
        }

        private async void InitializeAsync()
        {
            // The null first argument makes WebView2 use the installed runtime, and the user data
            // folder comes from App.WebView2BaseDataFolder.
            var webView2Env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, App.WebView2BaseDataFolder);
            await webView.EnsureCoreWebView2Async(webView2Env);

            // Every environment name other than "produccion" counts as development, which enables
            // dev tools, the URL bar and the environment tag in the title.
            bool devTools = App.Environment != "produccion";
            webView.CoreWebView2.Settings.AreDevToolsEnabled = devTools;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

            // In production the default context menu stays on, but FilterDevContextMenuItems
            // strips the developer and navigation entries from it.
            if (!devTools)
            {
                webView.CoreWebView2.ContextMenuRequested += FilterDevContextMenuItems;
            }
            
            webView.CoreWebView2.WebMessageReceived += HandleWebMessage;

            // This is subscribed only after the core exists; the handler still null-checks it.
            StateChanged += SecondaryWindow_StateChanged;


            // JSON serialization produces quoted, escaped string literals, so the values can be
            // embedded directly as JavaScript; a null email or password becomes "".
            string lastEmailJson = System.Text.Json.JsonSerializer.Serialize(LocalPrefs.LastEmail ?? "");
            string lastPasswordJson = System.Text.Json.JsonSerializer.Serialize(LocalPrefs.LastPassword ?? "");
            string deviceIdJson = System.Text.Json.JsonSerializer.Serialize(LocalPrefs.DeviceId);
            string autoArranqueJs = AutoArranque.Activo ? "true" : "false";
            // The script runs before each new document's own scripts, so the globals exist at page
            // load. The 500 ms interval keeps hiding the nearest ".relative" ancestor of any
            // [data-softphone-input] element, covering inputs that are rendered later.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($@"
                window.__boxdiloo_capacidades={CapacidadesHost.Js};
                window.__boxdiloo_instance = {InstanceNumber};
                window.__boxdiloo_last_email = {lastEmailJson};
                {MainWindow.SoloEnOrigenPropio($"window.__boxdiloo_last_password = {lastPasswordJson};")}
                window.__boxdiloo_device_id = {deviceIdJson};
                window.__boxdiloo_autoarranque = {autoArranqueJs};
            " + @"
setInterval(function(){
  var inp = document.querySelector('[data-softphone-input]');
  if(inp){
    var root = inp.closest('.relative');
    if(root) root.style.display='none';
  }
}, 500);
");

            // Captura y gestiona enlaces desde WebView2
            EnlacesAgente.Enganchar(webView.CoreWebView2);

            // Esquemas de teléfono
            EsquemasTelefono.Enganchar(webView.CoreWebView2);

            // Descargas: abrir automáticamente lo descargado
            AbrirDescargas.Enganchar(webView.CoreWebView2);

            // Navigation comes after every handler and script is registered, so the first page
            // already gets them.
            webView.CoreWebView2.Navigate(App.AgentUrl);

            if (App.Environment != "produccion")
            {
                Title = $"Alsanex.ai [{InstanceNumber}] [{App.Environment.ToUpper()}]";
                UrlBar.Visibility = Visibility.Visible;
                UrlBarText.Text = App.AgentUrl;

                // NavigationCompleted does not fire on in-page route changes. The injected script
                // therefore wraps pushState and replaceState and listens to popstate, posting
                // "URL:"+href. The __urlBarHooked flag stops repeated wrapping within one
                // document.
                webView.CoreWebView2.NavigationCompleted += async (s, e) =>
                {
                    UrlBarText.Text = webView.CoreWebView2.Source;
                    await webView.CoreWebView2.ExecuteScriptAsync(@"
                        (function() {
                            if (window.__urlBarHooked) return;
                            window.__urlBarHooked = true;
                            var notify = function() {
                                window.chrome.webview.postMessage('URL:' + location.href);
                            };
                            var origPush = history.pushState;
                            var origReplace = history.replaceState;
                            history.pushState = function() {
                                origPush.apply(this, arguments);
                                notify();
                            };
                            history.replaceState = function() {
                                origReplace.apply(this, arguments);
                                notify();
                            };
                            window.addEventListener('popstate', notify);
                        })();
                    ");
                };
            }
        }

        private void SecondaryWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers must be exactly Control, so Ctrl+Shift+1 or Ctrl+Alt+1 is ignored.
            if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control)
                return;

            var key = e.Key;
            // Only the top-row digit keys are mapped; numpad digits give null.
            int? targetInstance = key switch
            {
                System.Windows.Input.Key.D1 => 1,
                System.Windows.Input.Key.D2 => 2,
                System.Windows.Input.Key.D3 => 3,
                System.Windows.Input.Key.D4 => 4,
                _ => null
            };

            // Pressing the window's own number, or any other key, leaves the event unhandled.
            if (targetInstance == null || targetInstance == InstanceNumber) return;

            // Instance 1 is the primary window and is only focused; instances 2–4 are opened or
            // focused through App.
            if (targetInstance == 1)
                App.FocusPrimaryWindow();
            else
                App.OpenOrFocusSecondaryWindow(targetInstance.Value);

            e.Handled = true;
        }

        private void HandleWebMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            var message = e.TryGetWebMessageAsString();

            // This prefix comes from the injected history script; 4 is the length of "URL:". The
            // message is consumed even in production, where the bar is hidden.
            if (message.StartsWith("URL:"))
            {
                if (App.Environment != "produccion")
                    UrlBarText.Text = message.Substring(4);
                return;
            }

            // A bare integer such as "3" sets the badge to 3; "0" or a negative value clears it.
            if (int.TryParse(message, out int count))
            {
                UpdateTaskbarIcon(count);
            }
            else if (message.StartsWith("count:"))
            {
                // 6 is the length of "count:", so "count:12" gives 12; a non-numeric tail is
                // ignored.
                if (int.TryParse(message.Substring(6), out int pc))
                {
                    UpdateTaskbarIcon(pc);
                }
            }
            else if (message.StartsWith("{"))
            {
                // A parse failure or a wrongly typed property (for example a non-boolean "activo")
                // lands in the catch, which logs it and drops the message.
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(message);
                    var root = doc.RootElement;

                    // A JSON object without "type" is ignored.
                    if (root.TryGetProperty("type", out var typeEl))
                    {
                        // These two handlers get the message first, in this order; if either
                        // returns true, the switch is never reached.
                        if (LorveRo.CertificadosEquipoWindows.Atender(typeEl.GetString() ?? "", root, this)) return;
                        if (LorveRo.FirmaLocalWindows.Atender(typeEl.GetString() ?? "", root, this)) return;
                        switch (typeEl.GetString())
                        {
                            case "LORVERO_ABRIR":
                                LorveRo.LorveRoWindows.Abrir(root, this);
                                break;
                            case "TUNEL_ROBOT_ABRIR":
                                // The tunnel opens only when tareaId is an integer that fits Int64
                                // and token is a string; otherwise the message is silently
                                // ignored.
                                if (root.TryGetProperty("tareaId", out var tareaEl)
                                    && tareaEl.TryGetInt64(out var tareaId)
                                    && root.TryGetProperty("token", out var tokenEl)
                                    && tokenEl.GetString() is string tok)
                                    Services.Robots.TunelRobotCliente.Abrir(App.BaseUrl, tareaId, tok);
                                break;
                            case "REMEMBER_EMAIL":
                                // A missing field stores "". The stored email and password are
                                // injected into the page on the next InitializeAsync.
                                LocalPrefs.LastEmail = root.TryGetProperty("email", out var em) ? (em.GetString() ?? "") : "";
                                break;
                            case "REMEMBER_PASSWORD":
                                LocalPrefs.LastPassword = root.TryGetProperty("password", out var pw) ? (pw.GetString() ?? "") : "";
                                break;
                            case "AUTOARRANQUE":
                                // A missing "activo" turns auto-start off.
                                AutoArranque.Activo = root.TryGetProperty("activo", out var aa) && aa.GetBoolean();
                                break;
                            // Instance2 no maneja softphone
                            case "SOFTPHONE_RESTART":
                            // These types are only logged and have no effect here.
                            case "SOFTPHONE_DTMF":
                            case "SOFTPHONE_ANSWER":
                            case "SOFTPHONE_REJECT":
                            case "SOFTPHONE_HOLD":
                            case "SOFTPHONE_MUTE":
                            case "SOFTPHONE_HANGUP":
                            case "SOFTPHONE_TRANSFER_ATTENDED":
                            case "SOFTPHONE_GET_AUDIO_DEVICES":
                            case "SOFTPHONE_TOGGLE_CONNECTION":
                            case "SOFTPHONE_MODE":
                            case "SOFTPHONE_TRANSFER_BLIND":
                            case "SOFTPHONE_CANCEL_CONSULT":
                            case "SOFTPHONE_SET_NOISE_GATE":
                            case "SOFTPHONE_SET_AUDIO_DEVICE":
                            case "SIP_CREDENTIALS":
                            case "SOFTPHONE_CLOSE":
                            case "TRANSFER_AGENTS":
                                System.Console.WriteLine("[Instance2] Ignorando comando softphone: " + typeEl.GetString());
                                break;
                            case "CALL_NUMBER":
                                // GetProperty throws when "number" is absent, which the outer
                                // catch handles. The call is passed to the primary window only if
                                // the number is non-empty and the primary window exists, and then
                                // that window is focused.
                                var number = root.GetProperty("number").GetString() ?? "";
                                string? contactName = root.TryGetProperty("contactName", out var cn) ? cn.GetString() : null;
                                if (!string.IsNullOrEmpty(number) && App.PrimaryWindow != null)
                                {
                                    App.PrimaryWindow.MakeCallFromSecondary(number, contactName);
                                    App.FocusPrimaryWindow();
                                }
                                break;
                            case "NOTIFY":
                                Services.DesktopNotifier.Procesar(root);
                                break;
                            case "REMINDER":
                                Services.DesktopNotifier.ProcesarRecordatorio(root);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[Instance2] Error parsing WebMessage: {ex.Message}");
                }
            }
        }

        internal void ForceClose()
        {
            // The flag must be set before Close, because Close runs OnClosing synchronously.
            _isForceClose = true;
            Close();
        }

        /// <summary>
        /// Both branches run base.OnClosing; only a normal close also tells App to clear this
        /// instance number.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_isForceClose)
            {
                base.OnClosing(e);
                return;
            }

            App.ClearSecondaryWindow(InstanceNumber);
            base.OnClosing(e);
        }
        
        private void SecondaryWindow_StateChanged(object? sender, EventArgs e)
        {
            if (webView != null && webView.CoreWebView2 != null)
            {
                if (WindowState == WindowState.Minimized)
                {
                    // The page is told when the window is minimized or restored.
                    webView.CoreWebView2.PostWebMessageAsString("STATE:MINIMIZED");
                }
                else if (WindowState == WindowState.Normal || WindowState == WindowState.Maximized)
                {
                    webView.CoreWebView2.PostWebMessageAsString("STATE:RESTORED");
                }
            }
        }

        private void FilterDevContextMenuItems(
            object? sender, 
            Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // Matches are gathered first and removed afterwards, because removing items while
            // enumerating e.MenuItems would modify the collection being iterated.
            var itemsToRemove = new System.Collections.Generic.List<CoreWebView2ContextMenuItem>();

            foreach (var item in e.MenuItems)
            {
                var name = item.Name;
                if (name == "inspectElement" || name == "openDevToolsMenuItem" || name == "viewSource" || 
                    name == "saveAs" || name == "print" || name == "createQRCode" || name == "share" || name == "webCapture" || 
                    name == "openLinkInNewTab" || name == "openLinkInNewWindow" || name == "openLinkInInPrivateWindow" || name == "saveLink" || name == "copyLink" || 
                    name == "openImageInNewTab" || name == "saveImage" || name == "searchWebFor")
                {
                    itemsToRemove.Add(item);
                }
            }

            foreach (var item in itemsToRemove)
            {
                e.MenuItems.Remove(item);
            }
        }

        private void UpdateTaskbarIcon(int count)
        {
            // count ≤ 0 clears the overlay.
            if (count > 0)
            {
                int w = 24;
                int h = 24;
                // A 24×24 bitmap at 96 DPI, so one pixel equals one device-independent unit.
                var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                var visual = new System.Windows.Media.DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    // A red circle of radius 12 centred at (12,12) fills the bitmap.
                    dc.DrawEllipse(System.Windows.Media.Brushes.Red, null, 
                        new System.Windows.Point(w / 2, h / 2), w / 2, h / 2);
                        
                    var ft = new System.Windows.Media.FormattedText(
                        count.ToString(), 
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Windows.FlowDirection.LeftToRight, 
                        new System.Windows.Media.Typeface("Arial"), 
                        14, 
                        System.Windows.Media.Brushes.White, 
                        System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
                        
                    // The text is centred using its measured size; for example, a glyph 8 wide and
                    // 16 high is drawn at (8,4). Numbers wider than 24 spill outside the bitmap
                    // area.
                    dc.DrawText(ft, new System.Windows.Point((w - ft.Width) / 2, (h - ft.Height) / 2));
                }
                bmp.Render(visual);
                TaskbarConfig.Overlay = bmp;
            }
            else
            {
                TaskbarConfig.Overlay = null;
            }
        }
    }
}

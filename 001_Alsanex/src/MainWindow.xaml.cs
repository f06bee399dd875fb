/*
 * Hosts the agent web app in a WebView2 control and bridges it to native desktop features: a
 * softphone panel, dictation, selection reading, translation and a contextual menu, plus taskbar
 * badges and desktop notifications. The constructor builds the dictation-related orchestrators
 * synchronously, then starts WebView2 setup asynchronously; that setup injects startup globals,
 * hooks web messages and navigates to the agent URL. Messages from the page reach
 * HandleWebMessage, are accepted only from the own-host allowlist, and are routed by prefix or by
 * a JSON "type" field to the softphone control, local preferences or the orchestrators. Native
 * state goes back as JSON strings through PostWebMessageAsString, including a one-second softphone
 * state push. Closing is intercepted by a confirmation dialog, and services are torn down in a
 * fixed order before the whole application shuts down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Alsanex.Services.Dictado;
using Alsanex.Services.Lector;
using Alsanex.Services.Traductor;
using Alsanex.Services.MenuVeltano;
using Alsanex.Services;

namespace Alsanex
{
    public partial class MainWindow : Window, IVentanaAgente
    {
        /// <summary>
        /// Ticks on the UI thread once a second to push softphone state; it is started in the
        /// constructor and nothing in this class stops it, so it runs for the window's lifetime.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _stateTimer;
        /// <summary>
        /// Built in InitializeDictado and left null if that setup throws, which is why each later
        /// use goes through a null check or the null-conditional operator.
        /// </summary>
        private DictadoOrchestrator _dictadoOrchestrator;
        /// <summary>
        /// These three are also built in InitializeDictado and are only touched again when the
        /// window closes, where each one is disposed.
        /// </summary>
        private LectorOrchestrator _lectorOrchestrator;
        private TraductorOrchestrator _traductorOrchestrator;
        private MenuVeltanoOrchestrator _menuVeltanoOrchestrator;
        /// <summary>
        /// Set only after the user confirms the exit dialog; while it is true OnClosing lets a
        /// close through without asking, so the Close issued at the end of shutdown does not reopen
        /// the dialog.
        /// </summary>
        private bool _isInternalClose = false;

        /// <summary>
        /// Part of the agent-window contract: true only while the window has focus and is not
        /// minimized, so a focused but minimized window counts as inactive.
        /// </summary>
        public bool EstaActiva => IsActive && WindowState != WindowState.Minimized;

        /// <summary>
        /// Sends a raw string to the page, which receives it as a web message.
        /// </summary>
        public void EnviarAlWeb(string json)
        {
            // Does nothing until WebView2 has finished initializing, because the control or its
            // CoreWebView2 may still be null; messages sent that early are dropped, not queued.
            webView?.CoreWebView2?.PostWebMessageAsString(json);
        }

        /// <summary>
        /// Exposes this window as a plain Window for code that works through the agent-window
        /// interface.
        /// </summary>
        public System.Windows.Window ComoVentana => this;

        /// <summary>
        /// Read by UpdateSoftphoneLayout to choose between the full softphone panel and the narrow
        /// collapsed strip; reset to true whenever a lateral mode is chosen.
        /// </summary>
        private bool _softphoneExpanded = true;
        /// <summary>
        /// Holds "derecha" or "izquierda"; it only decides the direction of the toggle arrow,
        /// because the grid column and the dock side are set directly when the mode changes.
        /// </summary>
        private string _softphoneSide = "derecha";

        /// <summary>
        /// InitializeComponent must create the named controls before anything touches them.
        /// InitializeDictado runs synchronously, so the orchestrators already exist by the time any
        /// page message can arrive.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitializeDictado();
            // InitializeAsync is async void: it returns at its first await and the constructor
            // carries on while WebView2 is still being created, and exceptions thrown inside it
            // are not observed here.
            InitializeAsync();

            // Sync SIP registration events to frontend
            SoftphoneControl.IncomingCallReceived += OnIncomingCallReceived;
            // Each of these handlers forces an immediate state push, so the page does not wait for
            // the next timer tick to see the change.
            SoftphoneControl.SipRegistrationChanged += OnSipRegistrationChanged;
            SoftphoneControl.CallStateChanged += OnCallStateChanged;
            SoftphoneControl.ConsultDecisionRequested += OnConsultDecisionRequested;
            
            // Periodically send call state updates to frontend
            _stateTimer = new System.Windows.Threading.DispatcherTimer();
            // One second is the longest a state change that raises no event can wait before
            // reaching the page; the tick handler swallows its own errors, so a failed push does
            // not surface as an unhandled exception on the dispatcher.
            _stateTimer.Interval = TimeSpan.FromSeconds(1);
            _stateTimer.Tick += (s, e) => SendSoftphoneStateToFrontend();
            _stateTimer.Start();
            
            // Ctrl+2/3/4 para ventanas secundarias
            this.KeyDown += MainWindow_KeyDown;

            SystemMenuHelper.SetupForPrimaryWindow(this);
        }

        /// <summary>
        /// Runs in a strict order: environment and core creation, settings and event hooks, the
        /// document-created script, link and scheme handlers, and only then navigation, so the
        /// first page load already has the injected globals and its messages and permission
        /// requests are handled.
        /// </summary>
        private async void InitializeAsync()
        {
            string userDataFolder = App.WebView2BaseDataFolder;
            // The user data folder passed here decides where profile data such as cookies and
            // local storage persists. EnsureCoreWebView2Async must complete before CoreWebView2 is
            // non-null, and every later line depends on it.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            await webView.EnsureCoreWebView2Async(env);

            // DevTools: habilitados solo fuera de producción
            bool devToolsEnabled = App.Environment != "produccion";
            // An exact, case-sensitive string match: any other value counts as non-production,
            // both here and in the URL-bar block below.
            webView.CoreWebView2.Settings.AreDevToolsEnabled = devToolsEnabled;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

            // En producción: filtrar ítems de dev del menú clic-derecho
            if (!devToolsEnabled)
            {
                // Default context menus stay enabled in production. Rather than turning the menu
                // off, this handler strips developer and navigation entries each time the menu
                // opens.
                webView.CoreWebView2.ContextMenuRequested += FilterDevContextMenuItems;
            }

            // Attached before Navigate, so messages posted by the first page are not missed.
            webView.CoreWebView2.WebMessageReceived += HandleWebMessage;
            StateChanged += MainWindow_StateChanged;

            // Permitir acceso al micrófono automáticamente desde WebView2
            // pero SOLO para origenes pertenecientes a Alsanex (agent, hermanos, dev)
            webView.CoreWebView2.PermissionRequested += (s, e) =>
            {
                // Only microphone requests from allowlisted origins are granted; for every other
                // permission or origin the state is left unchanged, so WebView2 applies its
                // default handling.
                if (e.PermissionKind == CoreWebView2PermissionKind.Microphone && EsOrigenPropio(e.Uri))
                {
                    e.State = CoreWebView2PermissionState.Allow;
                }
            };

            // Inyectamos las capacidades de esta instancia nativa antes de que corra la página
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string versionStr = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "?";
            // JsonSerializer produces quoted, escaped JavaScript string literals, so quotes or
            // backslashes in stored values stay inside the string; a null email or password
            // becomes "".
            string savedEmail = System.Text.Json.JsonSerializer.Serialize(LocalPrefs.LastEmail ?? "");
            string savedPassword = System.Text.Json.JsonSerializer.Serialize(LocalPrefs.LastPassword ?? "");
            string savedDeviceId = System.Text.Json.JsonSerializer.Serialize(LocalPrefs.DeviceId);
            string autoArranqueJs = AutoArranque.Activo ? "true" : "false";

            // The script runs in each new document before the page's own scripts. Everything
            // except the saved password is set in every document. The password assignment is
            // wrapped by SoloEnOrigenPropio, a JavaScript hostname test that mirrors
            // EsOrigenPropio, so it is set only on own-host pages. The version sits inside single
            // quotes, which holds because versionStr contains only digits, dots or "?".
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                $"window.__boxdiloo_capacidades = {CapacidadesHost.Js}; window.__boxdiloo_version = '{versionStr}'; window.__boxdiloo_instance = 1; window.__boxdiloo_last_email = {savedEmail}; {SoloEnOrigenPropio($"window.__boxdiloo_last_password = {savedPassword};")} window.__boxdiloo_device_id = {savedDeviceId}; window.__boxdiloo_autoarranque = {autoArranqueJs};");

            // Enlaces agente, esquemas de teléfono y descargas.
            EnlacesAgente.Enganchar(webView.CoreWebView2);
            EsquemasTelefono.Enganchar(webView.CoreWebView2);
            AbrirDescargas.Enganchar(webView.CoreWebView2);

            // Navigation starts only after every hook is in place.
            webView.CoreWebView2.Navigate(App.AgentUrl);

            // Mostrar barra de URL solo fuera de producción
            if (App.Environment != "produccion")
            {
                // Outside production the title carries the environment name in upper case, for
                // example "[DEV]" when the environment is "dev".
                Title = $"Alsanex.ai [{App.Environment.ToUpper()}]";
                UrlBar.Visibility = Visibility.Visible;
                UrlBarText.Text = App.AgentUrl;
                // Runs after each completed navigation. It writes the actual source URL into the
                // bar, then wraps history.pushState and replaceState and listens to popstate, so
                // client-side route changes post "URL:"-prefixed messages that HandleWebMessage
                // writes into the same bar. The __urlBarHooked flag keeps the wrappers from
                // stacking twice in one document; a full navigation creates a fresh window object,
                // so the hook is installed again.
                webView.CoreWebView2.NavigationCompleted += async (s, e) =>
                {
                    UrlBarText.Text = webView.CoreWebView2.Source;
                    // Track SPA navigation (pushState + popstate)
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

        /// <summary>
        /// Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+2 does not match. Only the
        /// top-row keys D2 to D4 map to windows 2 to 4; numpad digits arrive as NumPad2 and so on
        /// and fall to null. A matched key is marked handled so it is not routed further.
        /// </summary>
        private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+2/3/4 para abrir ventanas secundarias
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                int? windowIndex = e.Key switch
                {
                    Key.D2 => 2,
                    Key.D3 => 3,
                    Key.D4 => 4,
                    _ => null
                };
                if (windowIndex.HasValue)
                {
                    App.OpenOrFocusSecondaryWindow(windowIndex.Value);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Removes developer, save/print, sharing, link and image entries by their WebView2 item
        /// names. Only the top-level list is scanned, so entries nested inside a submenu are not
        /// inspected.
        /// </summary>
        private void FilterDevContextMenuItems(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // Matches are collected first and removed in a second pass, so the menu list is not
            // changed while the foreach is enumerating it.
            var itemsToRemove = new System.Collections.Generic.List<CoreWebView2ContextMenuItem>();
            foreach (var item in e.MenuItems)
            {
                switch (item.Name)
                {
                    case "inspectElement":
                    case "openDevToolsMenuItem":
                    case "viewSource":
                    case "saveAs":
                    case "print":
                    case "createQRCode":
                    case "share":
                    case "webCapture":
                    case "openLinkInNewTab":
                    case "openLinkInNewWindow":
                    case "openLinkInInPrivateWindow":
                    case "saveLink":
                    case "copyLink":
                    case "openImageInNewTab":
                    case "saveImage":
                    case "searchWebFor":
                        itemsToRemove.Add(item);
                        break;
                }
            }
            foreach (var item in itemsToRemove)
            {
                e.MenuItems.Remove(item);
            }
        }

        /// <summary>
        /// Tells the page when the window is minimized or shown again. Normal and Maximized both
        /// send "STATE:RESTORED", so maximizing an already visible window sends it too. Nothing is
        /// sent before WebView2 exists.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (webView != null && webView.CoreWebView2 != null)
            {
                if (WindowState == WindowState.Minimized)
                {
                    webView.CoreWebView2.PostWebMessageAsString("STATE:MINIMIZED");
                }
                else if (WindowState == WindowState.Normal || WindowState == WindowState.Maximized)
                {
                    webView.CoreWebView2.PostWebMessageAsString("STATE:RESTORED");
                }
            }
        }

        /// <summary>
        /// Entry point for every message the page posts. Messages from origins that EsOrigenPropio
        /// rejects are dropped before they are read. Other strings are routed in this order: a
        /// "URL:" prefix, a bare integer, a "count:" prefix, then JSON objects starting with "{";
        /// anything else is ignored.
        /// </summary>
        private void HandleWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!EsOrigenPropio(e.Source))
                return;

            string message = e.TryGetWebMessageAsString();

            // URL updates are applied only outside production, the same condition under which the
            // history hook is injected.
            if (message.StartsWith("URL:"))
            {
                if (App.Environment != "produccion")
                {
                    UrlBarText.Text = message.Substring(4);
                }
            }
            else if (int.TryParse(message, out int count))
            {
                // A bare integer is an unread count for the taskbar badge: "5" draws a badge
                // showing 5, while "0" or a negative number clears it.
                UpdateTaskbarIcon(count);
            }
            else if (message.StartsWith("count:"))
            {
                // The same badge update with a prefix: "count:12" shows 12, and text after the
                // prefix that is not an integer, such as "count:x", is ignored.
                string countStr = message.Substring(6);
                if (int.TryParse(countStr, out int cnt))
                    UpdateTaskbarIcon(cnt);
            }
            else if (message.StartsWith("{"))
            {
                try
                {
                    // Any parse or property error in this block is caught below and only logged,
                    // including a required field missing from a known message type, and that case
                    // stops where the error happened. The using declaration disposes the document
                    // when the method leaves this block.
                    using var json = JsonDocument.Parse(message);
                    var root = json.RootElement;
                    // Messages without a "type" property are ignored. The certificate and
                    // local-signing handlers are asked first, and when either returns true the
                    // message is consumed and the switch never sees it. A non-string "type" makes
                    // GetString throw, which lands in the catch.
                    if (root.TryGetProperty("type", out var typeProp))
                    {
                        // ── Certificados de equipo ──
                        if (LorveRo.CertificadosEquipoWindows.Atender(typeProp.GetString() ?? "", root, this))
                            return;

                        // ── Firma local ──
                        if (LorveRo.FirmaLocalWindows.Atender(typeProp.GetString() ?? "", root, this))
                            return;

                        switch (typeProp.GetString())
                        {
                            case "REMEMBER_EMAIL":
                                string email = root.TryGetProperty("email", out var emailProp) ? emailProp.GetString() ?? "" : "";
                                // A missing or null "email" stores an empty string and does not
                                // keep the previous value.
                                LocalPrefs.LastEmail = email;
                                break;
                            case "REMEMBER_PASSWORD":
                                string password = root.TryGetProperty("password", out var passProp) ? passProp.GetString() ?? "" : "";
                                LocalPrefs.LastPassword = password;
                                break;
                            // A missing "activo" turns auto-start off; a non-boolean value makes
                            // GetBoolean throw into the outer catch.
                            case "AUTOARRANQUE":
                                // El frontend pide activar/desactivar el arranque con Windows.
                                AutoArranque.Activo = root.TryGetProperty("activo", out var arrProp) && arrProp.GetBoolean();
                                break;
                            // "server", "username" and "password" are required: if any is missing,
                            // GetProperty throws and the softphone is not touched. The port
                            // defaults to 5060, the standard SIP port. Registration starts only
                            // when server and username are non-empty; an empty password is passed
                            // through.
                            case "SIP_CREDENTIALS":
                                // Recibir credenciales SIP del frontend
                                string sipServer = root.GetProperty("server").GetString() ?? "";
                                string sipUsername = root.GetProperty("username").GetString() ?? "";
                                string sipPassword = root.GetProperty("password").GetString() ?? "";
                                int sipPort = root.TryGetProperty("port", out var portProp) ? portProp.GetInt32() : 5060;
                                Console.WriteLine($"[SIP] Credenciales recibidas: {sipUsername}@{sipServer}:{sipPort}");
                                if (!string.IsNullOrEmpty(sipServer) && !string.IsNullOrEmpty(sipUsername))
                                {
                                    SoftphoneControl.Initialize(sipServer, sipUsername, sipPassword, sipPort);
                                }
                                break;
                            // The required fields are read before Dispose, so a message missing
                            // one throws and leaves the current session running. With an empty
                            // server or username the softphone is disposed and not started again.
                            case "SOFTPHONE_RESTART":
                                // Reiniciar el softphone con credenciales frescas
                                string restartServer = root.GetProperty("server").GetString() ?? "";
                                string restartUsername = root.GetProperty("username").GetString() ?? "";
                                string restartPassword = root.GetProperty("password").GetString() ?? "";
                                int restartPort = root.TryGetProperty("port", out var rPortProp) ? rPortProp.GetInt32() : 5060;
                                Console.WriteLine($"[SIP] Reiniciando softphone: {restartUsername}@{restartServer}:{restartPort}");
                                SoftphoneControl.Dispose();
                                if (!string.IsNullOrEmpty(restartServer) && !string.IsNullOrEmpty(restartUsername))
                                {
                                    SoftphoneControl.Initialize(restartServer, restartUsername, restartPassword, restartPort);
                                }
                                break;
                            case "SOFTPHONE_CLOSE":
                                // El frontend pide cerrar el softphone nativo (logout)
                                Console.WriteLine("[SIP] Cerrando softphone por solicitud");
                                SoftphoneControl.Dispose();
                                break;
                            // "number" is required and "contactName" is optional, passed as null
                            // when absent; an empty number places no call.
                            case "CALL_NUMBER":
                                // Llamada iniciada desde el frontend web (click-to-call)
                                string callNumber = root.GetProperty("number").GetString() ?? "";
                                string? callContactName = root.TryGetProperty("contactName", out var cnProp) ? cnProp.GetString() : null;
                                if (!string.IsNullOrEmpty(callNumber))
                                {
                                    Console.WriteLine($"[SIP] Llamada desde frontend: {callNumber}");
                                    SoftphoneControl.MakeRemoteCall(callNumber, callContactName);
                                }
                                break;
                            case "TRANSFER_AGENTS":
                                // Recibe la lista de agentes disponibles para transferencias.
                                if (root.TryGetProperty("agents", out var agentsElement) && agentsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    // Each entry must carry "id", "nombre" and "sipUri"; if any
                                    // entry lacks one, GetProperty throws and SetTransferAgents is
                                    // not called, so the previous list stays. "extension" defaults
                                    // to "". A missing or non-array "agents" is ignored.
                                    var agentsList = new System.Collections.Generic.List<(string Id, string Nombre, string SipUri, string Extension)>();
                                    foreach (var a in agentsElement.EnumerateArray())
                                    {
                                        var id = a.GetProperty("id").GetString() ?? "";
                                        var nombre = a.GetProperty("nombre").GetString() ?? "";
                                        var sipUri = a.GetProperty("sipUri").GetString() ?? "";
                                        var extension = a.TryGetProperty("extension", out var extProp) ? extProp.GetString() ?? "" : "";
                                        agentsList.Add((id, nombre, sipUri, extension));
                                    }
                                    SoftphoneControl.SetTransferAgents(agentsList);
                                }
                                break;
                            // "digit" is required; without it GetProperty throws and no tone is
                            // sent.
                            case "SOFTPHONE_DTMF":
                                // Tecla DTMF enviada desde el frontend.
                                SoftphoneControl.SendDtmf(root.GetProperty("digit").GetString() ?? "");
                                break;
                            case "SOFTPHONE_HANGUP":
                                SoftphoneControl.HangupFromWeb();
                                break;
                            case "SOFTPHONE_ANSWER":
                                SoftphoneControl.AnswerFromWeb();
                                break;
                            case "SOFTPHONE_REJECT":
                                SoftphoneControl.RejectFromWeb();
                                break;
                            // Both fields are optional and default to empty strings, so the
                            // softphone still receives the call when the page sends only one of
                            // them.
                            case "INCOMING_CALLER_NAME":
                                // Actualiza el nombre del contacto en el toast de llamada entrante
                                // tras la resolución asíncrona del lado web.
                                string toastNumber = root.TryGetProperty("number", out var numProp) ? numProp.GetString() ?? "" : "";
                                string toastNombre = root.TryGetProperty("nombre", out var nombreProp) ? nombreProp.GetString() ?? "" : "";
                                SoftphoneControl.UpdateIncomingCallerName(toastNumber, toastNombre);
                                break;
                            // Only a literal JSON true suppresses the toast; false, the string
                            // "true" or a missing field all count as not suppressed.
                            case "CALL_TOAST_SUPPRESSED":
                                // La web indica si el toast nativo de llamada se suprime.
                                bool suppressed = root.TryGetProperty("suppressed", out var supProp) && supProp.ValueKind == System.Text.Json.JsonValueKind.True;
                                SoftphoneControl.SetCallToastSuppressed(suppressed);
                                break;
                            case "CONSULT_INCOMING":
                                // Consulta del agente IA al supervisor humano.
                                var consultId = root.TryGetProperty("consultId", out var ciProp) ? ciProp.GetString() ?? "" : "";
                                var consultResumen = root.TryGetProperty("resumen", out var rsProp) ? rsProp.GetString() ?? "" : "";
                                var consultTitulo = root.TryGetProperty("titulo", out var tiProp) ? tiProp.GetString() ?? "" : "";
                                // Every field here is optional: the three strings default to "",
                                // and "decision" is true only for a literal JSON true.
                                var consultDecision = root.TryGetProperty("decision", out var deProp) && deProp.ValueKind == System.Text.Json.JsonValueKind.True;
                                Console.WriteLine($"[SIP] Consulta del agente IA: {consultId} (decision={consultDecision})");
                                SoftphoneControl.SetPendingConsult(consultId, consultResumen, consultTitulo, consultDecision);
                                break;
                            case "CONSULT_ENDED":
                                // La consulta se cerró por la vía web — el toast se retira.
                                SoftphoneControl.ClearPendingConsult();
                                break;
                            // These cases carry no payload and forward straight to the softphone's
                            // web-triggered actions.
                            case "SOFTPHONE_HOLD":
                                SoftphoneControl.HoldFromWeb();
                                break;
                            case "SOFTPHONE_MUTE":
                                SoftphoneControl.MuteFromWeb();
                                break;
                            case "SOFTPHONE_TOGGLE_CONNECTION":
                                SoftphoneControl.ToggleConnectionFromWeb();
                                break;
                            // "targetSipUri" is required for both transfer kinds; if it is
                            // missing, the lookup throws before any transfer starts.
                            case "SOFTPHONE_TRANSFER_BLIND":
                                string targetUri = root.GetProperty("targetSipUri").GetString() ?? "";
                                Console.WriteLine($"[SIP] Transferencia blind desde web: {targetUri}");
                                SoftphoneControl.TransferBlindFromWeb(targetUri);
                                break;
                            case "SOFTPHONE_TRANSFER_ATTENDED":
                                string attTargetUri = root.GetProperty("targetSipUri").GetString() ?? "";
                                Console.WriteLine($"[SIP] Transferencia attended desde web: {attTargetUri}");
                                SoftphoneControl.TransferAttendedFromWeb(attTargetUri);
                                break;
                            case "SOFTPHONE_CANCEL_CONSULT":
                                Console.WriteLine($"[SIP] Cancelar consulta desde web");
                                SoftphoneControl.CancelConsultFromWeb();
                                break;
                            // The reply is posted back to the page by SendAudioDevicesToFrontend;
                            // no reply goes out if WebView2 is gone or the lookup throws.
                            case "SOFTPHONE_GET_AUDIO_DEVICES":
                                SendAudioDevicesToFrontend();
                                break;
                            case "SOFTPHONE_SET_AUDIO_DEVICE":
                                string deviceType = root.GetProperty("deviceType").GetString() ?? "";
                                // "deviceIndex" must be a JSON number that fits in Int32;
                                // otherwise GetInt32 throws and the device is not changed.
                                int deviceIndex = root.GetProperty("deviceIndex").GetInt32();
                                SoftphoneControl.SetAudioDeviceFromWeb(deviceType, deviceIndex);
                                break;
                            case "SOFTPHONE_SET_NOISE_GATE":
                                // Both "enabled" (a boolean) and "threshold" (an Int32) are
                                // required, and the threshold is forwarded unchanged.
                                bool ngEnabled = root.GetProperty("enabled").GetBoolean();
                                int ngThreshold = root.GetProperty("threshold").GetInt32();
                                SoftphoneControl.SetNoiseGateFromWeb(ngEnabled, ngThreshold);
                                break;
                            case "DICTADO_BOOTSTRAP":
                                // Asistente de dictado: el frontend conoce la cuenta
                                // y el agente post-auth y los pasa al orchestrator.
                                string dictadoApiBaseUrl = root.GetProperty("apiBaseUrl").GetString() ?? "";
                                // "apiBaseUrl" and "agenteId" are required; "cuentaId" falls back
                                // to 1 when it is missing or not a number, while a number with a
                                // fraction or outside Int32 makes GetInt32 throw.
                                int dictadoCuentaId = root.TryGetProperty("cuentaId", out var ccProp) && ccProp.ValueKind == System.Text.Json.JsonValueKind.Number
                                    ? ccProp.GetInt32()
                                    : 1;
                                string dictadoAgenteId = root.GetProperty("agenteId").GetString() ?? "";
                                // Si llega el token de sesión, se actualiza la sesión del agente.
                                if (root.TryGetProperty("token", out var tkPropB) && tkPropB.ValueKind == System.Text.Json.JsonValueKind.String)
                                    Alsanex.Services.SesionAgente.Actualizar(tkPropB.GetString());
                                Console.WriteLine($"[Dictado] DICTADO_BOOTSTRAP recibido (apiBaseUrl={dictadoApiBaseUrl} cuenta={dictadoCuentaId} agente={dictadoAgenteId})");
                                // A string token is stored before bootstrap starts. The bootstrap
                                // task is discarded, and BootstrapDictadoAsync catches and logs
                                // its own errors, so this handler returns at once.
                                _ = BootstrapDictadoAsync(dictadoApiBaseUrl, dictadoCuentaId, dictadoAgenteId);
                                break;
                            case "LORVERO_ABRIR":
                                // Ventana de LorveRo.
                                Alsanex.LorveRo.LorveRoWindows.Abrir(root, this);
                                break;
                            case "TUNEL_ROBOT_ABRIR":
                                // Abre el túnel del robot para la tarea indicada.
                                if (root.TryGetProperty("tareaId", out var tpTarea)
                                    && tpTarea.TryGetInt64(out var tareaId)
                                    && root.TryGetProperty("token", out var tpToken))
                                {
                                    // Needs a numeric "tareaId" that fits in Int64 and a "token".
                                    // A JSON null token yields null and nothing opens, and a
                                    // non-string token makes GetString throw into the outer catch.
                                    var t = tpToken.GetString();
                                    if (t != null)
                                        Alsanex.Services.Robots.TunelRobotCliente.Abrir(App.BaseUrl, tareaId, t);
                                }
                                break;
                            case "SESION_TOKEN":
                                // Token de sesión publicado por el frontend.
                                string? tkToken = root.TryGetProperty("token", out var tkProp) ? tkProp.GetString() : null;
                                // A missing token calls Actualizar(null), the same call that
                                // teardown uses to clear the session.
                                Alsanex.Services.SesionAgente.Actualizar(tkToken);
                                break;
                            case "DICTADO_MICROFONOS_PEDIR":
                                // Micrófono del dictado: el frontend pide la lista al abrir el menú.
                                EnviarMicrofonosDictado();
                                break;
                            case "DICTADO_MICROFONO_ELEGIR":
                                // Micrófono del dictado: el agente eligió uno — se guarda y se confirma.
                                string? idMicElegido = root.TryGetProperty("id", out var micProp) && micProp.ValueKind == System.Text.Json.JsonValueKind.String
                                    ? micProp.GetString()
                                    : null;
                                // A missing or non-string "id" is passed to Guardar as null.
                                // Sending the list again right away lets the page show what
                                // PreferenciaMicrofono.Leer now returns.
                                Alsanex.Services.Dictado.PreferenciaMicrofono.Guardar(idMicElegido);
                                EnviarMicrofonosDictado();
                                break;
                            case "DICTADO_RELOAD":
                                // Re-descarga de configuración del dictado.
                                Console.WriteLine("[Dictado] DICTADO_RELOAD recibido — recargando config");
                                // If the orchestrator was never built, the null-conditional yields
                                // null and the discard does nothing; the reload task is not
                                // awaited, so its errors are not observed here.
                                _ = _dictadoOrchestrator?.ReloadAsync();
                                break;
                            case "DICTADO_TEARDOWN":
                                // Logout o cambio de cuenta: desactiva el dictado.
                                Console.WriteLine("[Dictado] DICTADO_TEARDOWN recibido — desactivando dictado");
                                // The session token is cleared even when the orchestrator is null,
                                // because only the Teardown call is null-conditional.
                                _dictadoOrchestrator?.Teardown();
                                // El token de sesión se borra con la sesión (logout o cambio de cuenta).
                                Alsanex.Services.SesionAgente.Actualizar(null);
                                break;
                            case "DICTADO_CONTEXT":
                                // Resultado de la captura del contexto solicitada por el orchestrator.
                                try
                                {
                                    // The whole original message string is deserialized again into
                                    // DictadoContextMessage instead of being read from the parsed
                                    // root. The inner try logs a malformed context reply under the
                                    // dictation prefix and keeps it away from the generic parse
                                    // error.
                                    var ctxMsg = JsonSerializer.Deserialize<Alsanex.Services.Dictado.DictadoContextMessage>(message);
                                    if (ctxMsg != null)
                                    {
                                        _dictadoOrchestrator?.OnContextReceived(ctxMsg);
                                    }
                                }
                                catch (Exception ctxEx)
                                {
                                    Console.WriteLine($"[Dictado] DICTADO_CONTEXT parse error: {ctxEx.Message}");
                                }
                                break;
                            // The JsonElement handed over stays valid only until the using
                            // declaration disposes the document at the end of this method.
                            case "NOTIFY":
                                // Notificaciones recibidas desde el frontend web.
                                DesktopNotifier.Procesar(root);
                                break;
                            case "REMINDER":
                                // Recordatorios de agenda.
                                DesktopNotifier.ProcesarRecordatorio(root);
                                break;
                            case "SOFTPHONE_MODE":
                                // Cambiar modo de softphone entre integrado y lateral-*
                                var mode = root.GetProperty("mode").GetString() ?? "integrado";
                                Console.WriteLine($"[UI] Softphone mode: {mode}");
                                
                                // A missing "mode" throws, and a null mode becomes "integrado".
                                // Dispatcher.Invoke applies the layout change synchronously before
                                // the case ends.
                                Dispatcher.Invoke(() =>
                                {
                                    // Left layout: the panel moves to grid column 0, the toggle
                                    // strip docks on its right edge, and the panel is forced back
                                    // to expanded.
                                    if (mode == "lateral-izquierda")
                                    {
                                        _softphoneSide = "izquierda";
                                        Grid.SetColumn(SoftphoneBorder, 0);
                                        DockPanel.SetDock(ToggleBar, Dock.Right);
                                        _softphoneExpanded = true;
                                        SoftphoneBorder.Visibility = Visibility.Visible;
                                        UpdateSoftphoneLayout();
                                    }
                                    else if (mode == "lateral-derecha")
                                    {
                                        // Right layout mirrors it: grid column 2 with the toggle
                                        // strip on the left edge.
                                        _softphoneSide = "derecha";
                                        Grid.SetColumn(SoftphoneBorder, 2);
                                        DockPanel.SetDock(ToggleBar, Dock.Left);
                                        _softphoneExpanded = true;
                                        SoftphoneBorder.Visibility = Visibility.Visible;
                                        UpdateSoftphoneLayout();
                                    }
                                    else // integrado
                                    {
                                        // Ocultar el panel nativo (el softphone ahora es web, no nativo)
                                        SoftphoneBorder.Visibility = Visibility.Collapsed;
                                        // Any mode other than the two lateral ones, including
                                        // unknown strings, hides the panel at zero width.
                                        // _softphoneExpanded and _softphoneSide keep their old
                                        // values and UpdateSoftphoneLayout is not called.
                                        SoftphoneBorder.Width = 0;
                                    }
                                });
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from any case end up here; the message is logged and dropped, and
                    // no reply goes to the page.
                    Console.WriteLine($"Error parsing WebMessage: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Flips between the full panel and the collapsed strip; the side stays the same.
        /// </summary>
        private void ToggleBar_Click(object sender, MouseButtonEventArgs e)
        {
            _softphoneExpanded = !_softphoneExpanded;
            UpdateSoftphoneLayout();
        }
        
        private void ToggleBar_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover feedback for the toggle strip; ToggleBar_MouseLeave puts back the idle colour.
            ToggleBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D7E0"));
        }
        
        private void ToggleBar_MouseLeave(object sender, MouseEventArgs e)
        {
            ToggleBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDF2"));
        }
        
        private void UpdateSoftphoneLayout()
        {
            // Example: panel on the right and expanded gives width 338 and arrow "›"; after one
            // click the border shrinks to 18, the softphone control is collapsed and the arrow
            // becomes "‹".
            if (_softphoneExpanded)
            {
                SoftphoneBorder.Width = 338;
                SoftphoneControl.Visibility = Visibility.Visible;
                // Arrow direction: points away from toggle edge toward where panel goes
                // Panel on right → toggle on left → arrow points right (›)
                // Panel on left → toggle on right → arrow points left (‹)
                ToggleArrow.Text = _softphoneSide == "derecha" ? "›" : "‹";
            }
            else
            {
                SoftphoneBorder.Width = 18;
                SoftphoneControl.Visibility = Visibility.Collapsed;
                // Arrow points opposite: to indicate "click to re-expand"
                ToggleArrow.Text = _softphoneSide == "derecha" ? "‹" : "›";
            }
        }
        
        // Enviar estado del softphone al frontend web cada segundo
        private void SendSoftphoneStateToFrontend()
        {
            // Called from the timer and from the SIP event handlers; it posts whatever
            // GetStateForWeb returns, serialized to JSON. All exceptions are swallowed, so a
            // failed push from a tick or an event does not propagate.
            try
            {
                if (webView?.CoreWebView2 == null) return;
                
                var state = SoftphoneControl.GetStateForWeb();
                var json = System.Text.Json.JsonSerializer.Serialize(state);
                webView.CoreWebView2.PostWebMessageAsString(json);
            }
            catch { }
        }

        // ── La decisión del supervisor vuelve al frontend web ──────
        private void OnConsultDecisionRequested(string consultId, string decision)
        {
            try
            {
                if (webView?.CoreWebView2 == null) return;
                // Anonymous-type property names become the JSON keys: consultId "c1" is sent as
                // {"type":"CONSULT_DECISION","consultId":"c1","decision":...}. Nothing is sent if
                // WebView2 is unavailable.
                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    type = "CONSULT_DECISION",
                    consultId,
                    decision,
                });
                webView.CoreWebView2.PostWebMessageAsString(json);
            }
            catch { }
        }

        // ── Micrófono del dictado ────────────
        // Envía la lista de micrófonos de captura y cuál es el elegido.
        private void EnviarMicrofonosDictado()
        {
            try
            {
                // Runs both when the page asks for the list and right after a choice is saved.
                var microfonos = AudioRecordingService.ListarMicrofonos();
                var elegido = PreferenciaMicrofono.Leer();
                // Se marca si no hay elección guardada o si la guardada está en la lista.
                bool predefinidaEstaElegida = elegido is null;
                var lista = new List<object>();
                foreach (var m in microfonos)
                {
                    lista.Add(new { id = m.Id, nombre = m.Nombre });
                    // Ids compare case-insensitively: a saved "Mic-A" with a device listed as
                    // "mic-a" sets the flag. A saved id whose device is no longer listed leaves
                    // the flag false, while "elegido" still carries that saved id.
                    if (elegido is not null && string.Equals(m.Id, elegido, StringComparison.OrdinalIgnoreCase))
                        predefinidaEstaElegida = true;
                }
                // Goes through EnviarAlWeb, so the message is dropped before WebView2 is ready;
                // enumeration failures are logged and do not reach the message handler.
                EnviarAlWeb(JsonSerializer.Serialize(new
                {
                    type = "DICTADO_MICROFONOS",
                    microfonos = lista,
                    elegido,
                    predefinidaEstaElegida
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dictado] No se pudo enviar la lista de micrófonos: {ex.Message}");
            }
        }

        // ── Audio Devices ──────────────────────────────────────────────────────
        
        private void SendAudioDevicesToFrontend()
        {
            try
            {
                if (webView?.CoreWebView2 == null) return;
                
                // The device object is sent exactly as GetAudioDevicesForWeb shapes it; this
                // method adds no "type" wrapper of its own.
                var devices = SoftphoneControl.GetAudioDevicesForWeb();
                var json = System.Text.Json.JsonSerializer.Serialize(devices);
                webView.CoreWebView2.PostWebMessageAsString(json);
            }
            catch { }
        }

        // ── SIP State Event Handlers ───────────────────────────────────────────

        private void OnIncomingCallReceived(string callerNumber)
        {
            // SendSoftphoneStateToFrontend is called by the timer already,
            // but we can force an immediate update here
            SendSoftphoneStateToFrontend();
        }

        private void OnSipRegistrationChanged(bool isRegistered)
        {
            // Registration and call-state changes trigger the same immediate full-state push as
            // incoming calls.
            SendSoftphoneStateToFrontend();
        }

        private void OnCallStateChanged()
        {
            SendSoftphoneStateToFrontend();
        }

        /// <summary>
        /// Realiza una llamada 
        /// saliente iniciada desde la segunda instancia (ventanas secundarias).
        /// </summary>
        public void MakeCallFromSecondary(string number, string contactName)
        {
            // Dispatcher.Invoke runs the call on this window's UI thread and blocks the caller
            // until MakeRemoteCall returns, so the method can be called from a thread other than
            // the UI thread.
            Dispatcher.Invoke(() =>
            {
                Console.WriteLine($"[SIP] Llamada desde instancia 2: {number}");
                SoftphoneControl.MakeRemoteCall(number, contactName);
            });
        }

        /// <summary>
        /// This override is async void, so the Cancel flag has to be decided before the first
        /// await: WPF reads it as soon as OnClosing returns control. Every close by the user is
        /// therefore cancelled up front and, if confirmed, the window is closed again later with
        /// _isInternalClose set. When that flag is already true the method does nothing and the
        /// close goes ahead.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs e)
        {
            if (!_isInternalClose)
            {
                e.Cancel = true;
                
                var dialog = new ExitDialog
                {
                    Owner = this
                };
                // ShowDialog is modal and blocks here until the dialog closes; if the user does
                // not confirm, the window simply stays open.
                dialog.ShowDialog();

                if (dialog.IsConfirmed)
                {
                    // Set before any await, so the later Close, and any other close that arrives
                    // during the shutdown steps, goes through without a second dialog.
                    _isInternalClose = true;
                    // Teardown order: secondary windows, web logout, softphone, then the four
                    // orchestrators. An exception at any step skips the remaining steps of this
                    // try, but the window is still closed and the app shut down below.
                    try
                    {
                        // Cierre de ventanas secundarias primero
                        App.CloseAllSecondaryWindows();

                        // Ejecutar logout en el frontend web para detener satélites
                        if (webView != null && webView.CoreWebView2 != null)
                        {
                            Console.WriteLine($"[Exit] Cerrando sesión del agente...");
                            // The page's logout function is called only if it is defined. The
                            // fixed 500 ms wait gives its requests time to go out, and nothing
                            // here confirms they finished.
                            await webView.CoreWebView2.ExecuteScriptAsync("if(typeof cerrarSesionCompleta === 'function') cerrarSesionCompleta();");
                            // Esperar un momento para que las peticiones asíncronas terminen
                            await Task.Delay(500);
                        }

                        // Liberar SIP ANTES de cerrar
                        SoftphoneControl.Dispose();

                        // Liberar dictado (hotkeys + PTT + WS), lectura de selección y traductor
                        _dictadoOrchestrator?.Dispose();
                        _lectorOrchestrator?.Dispose();
                        _traductorOrchestrator?.Dispose();
                        _menuVeltanoOrchestrator?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Exit] Error durante el cierre: {ex.Message}");
                    }
                    
                    // Cerramos la ventana y forzamos la terminación de la aplicación, ya fuera de este
                    // OnClosing: sin un await antes (WebView2 aún sin iniciar) seguiría cerrándose.
                    await Task.Yield();
                    // Close re-enters OnClosing with _isInternalClose true, so it is not
                    // cancelled; ShutdownAll then ends the application.
                    this.Close();
                    App.ShutdownAll();
                }
            }
        }


        // ── Dictado ──────────────────────────

        private void InitializeDictado()
        {
            try
            {
                // One instance of each service is created and shared: the config service, hotkey
                // service and UI go to all four orchestrators, the text capture to the reader and
                // the translator, the injector and target detector to dictation and the
                // translator, and the TTS client and audio playback to dictation and the reader.
                var configService = new DictadoConfigService();
                var hotkeyService = new GlobalHotkeyService();
                var recorder = new AudioRecordingService();
                var whisper = new WhisperClient();
                var llmCleanup = new LlmCleanupClient();
                var asistente = new AsistentePreguntarClient();
                var injector = new TextInjectionService();
                var telemetry = new DictadoTelemetryClient();
                var detector = new DetectorDestinoWindows();
                var ui = new UiVeltanoWpf();
                var ttsClient = new LectorTtsClient();
                var audioPlayback = new AudioPlaybackService();

                _dictadoOrchestrator = new DictadoOrchestrator(
                    configService, hotkeyService, recorder, whisper, llmCleanup, asistente,
                    injector, telemetry, detector, ui, ttsClient, audioPlayback);

                // Pegado y streaming cuando el destino es el propio WebView2.
                _dictadoOrchestrator.SetOwnWindowPasteHandler(TryPasteInOwnWebViewAsync);
                // Callbacks used when the dictation target is this window: a one-shot paste, and a
                // begin/append pair for streamed text. The paste and begin callbacks check the
                // target handle themselves and return false for other windows.
                _dictadoOrchestrator.SetOwnWindowStreamHandlers(BeginWebViewStreamAsync, AppendWebViewChunkAsync);
                // El orchestrator pide al frontend capturar el contexto y devolverlo
                // por DICTADO_CONTEXT.
                _dictadoOrchestrator.SetRequestContextFromFrontend(SendContextRequestToFrontend);

                // ── Lector de selección de texto (TTS) ──
                var capture = new SelectedTextCaptureService();
                _lectorOrchestrator = new LectorOrchestrator(
                    configService,
                    hotkeyService,
                    capture,
                    ttsClient,
                    audioPlayback,
                    ui);

                // ── Traductor (hotkeys globales) ──
                var traductorClient = new TraductorClient();
                // Must exist before the menu orchestrator below, which takes the dictation, reader
                // and translator orchestrators as constructor arguments.
                _traductorOrchestrator = new TraductorOrchestrator(
                    configService,
                    hotkeyService,
                    capture,
                    traductorClient,
                    injector,
                    detector,
                    ui);

                // ── Menú Veltano contextual ──
                _menuVeltanoOrchestrator = new MenuVeltanoOrchestrator(
                    hotkeyService,
                    configService,
                    _dictadoOrchestrator,
                    _lectorOrchestrator,
                    _traductorOrchestrator,
                    ui);
                
                Console.WriteLine("[Dictado] Orchestrators (Dictado + Lector + Traductor + MenuVeltano) inicializados, esperando DICTADO_BOOTSTRAP del frontend");
            }
            catch (Exception ex)
            {
                // A failure anywhere in this setup is only logged. Fields assigned before the
                // failing constructor keep their instances and the rest stay null, which the class
                // handles through null checks.
                Console.WriteLine($"[Dictado] Error inicializando orchestrator: {ex.Message}");
            }
        }

        /// <summary>
        /// Auto-paste cuando el target es un input propio de Veltano cargado en este WebView2.
        /// Inyecta el texto vía execCommand('insertText') preservando React state y undo
        /// nativo. Devuelve true si el JS reportó éxito; false si el foco no está en un
        /// elemento editable o el navegador no soporta insertText (entonces el orchestrator
        /// degrada a notificación "Texto disponible").
        /// </summary>
        private async Task<bool> TryPasteInOwnWebViewAsync(string text, IntPtr targetHwnd)
        {
            try
            {
                // Compares the target handle with this window's own handle; the paste is tried
                // only when dictation is aimed at this window.
                var selfHwnd = new WindowInteropHelper(this).Handle;
                if (targetHwnd != selfHwnd)
                {
                    // El destino no es esta ventana.
                    return false;
                }
                if (webView?.CoreWebView2 == null)
                {
                    Console.WriteLine("[Dictado] TryPasteInOwnWebView: WebView2 no disponible");
                    return false;
                }

                // Serialization turns the text into a JavaScript string literal, so quotes,
                // backslashes and newlines arrive intact inside the script.
                var jsonText = JsonSerializer.Serialize(text);
                // For inputs and textareas the text replaces the current selection and the caret
                // moves after it: value "hola mundo" with selection 5 to 10 and text "amigo"
                // becomes "hola amigo" with the caret at 10. The value is written through the
                // prototype's native setter and followed by a bubbling input event, so frameworks
                // that track the value see the change. Contenteditable elements use
                // execCommand('insertText'). Each branch returns a status string.
                var script = $@"
(function() {{
    var text = {jsonText};
    var el = document.activeElement;
    if (!el || el === document.body) return 'no-active-element';

    // Foco en input/textarea estándar
    if (el.tagName === 'INPUT' || el.tagName === 'TEXTAREA') {{
        var start = el.selectionStart != null ? el.selectionStart : el.value.length;
        var end = el.selectionEnd != null ? el.selectionEnd : el.value.length;
        var nativeSetter = Object.getOwnPropertyDescriptor(
            el.tagName === 'INPUT' ? window.HTMLInputElement.prototype : window.HTMLTextAreaElement.prototype,
            'value'
        ).set;
        var newValue = el.value.slice(0, start) + text + el.value.slice(end);
        nativeSetter.call(el, newValue);
        el.dispatchEvent(new Event('input', {{ bubbles: true }}));
        try {{ el.setSelectionRange(start + text.length, start + text.length); }} catch (e) {{}}
        return 'input';
    }}

    // Foco en contenteditable (algunos editores tipo Slack/Notion lo usan)
    if (el.isContentEditable) {{
        var ok = document.execCommand('insertText', false, text);
        return ok ? 'contenteditable' : 'contenteditable-failed';
    }}

    return 'no-supported-element';
}})();
";
                // El script se ejecuta en el hilo de la UI.
                var raw = await System.Windows.Application.Current.Dispatcher
                    .InvokeAsync(async () => await webView.CoreWebView2.ExecuteScriptAsync(script))
                    .Task.Unwrap();
                // InvokeAsync with an async lambda yields a task of a task, and Unwrap gives the
                // script result. Running through the dispatcher keeps CoreWebView2 on the thread
                // that created it, so this method can be called from any thread.
                Console.WriteLine($"[Dictado] WebView2 JS paste result: {raw}");
                // ExecuteScriptAsync returns the value as JSON, so statuses arrive quoted, for
                // example "\"input\"". The check for "input" matches that status; the
                // contenteditable check includes the closing quote, so "contenteditable-failed"
                // does not count as success. The other statuses contain neither and give false.
                return raw?.Contains("input") == true || raw?.Contains("contenteditable\"") == true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dictado] TryPasteInOwnWebView error: {ex.Message}");
                return false;
            }
        }

        private async Task BootstrapDictadoAsync(string apiBaseUrl, int cuentaId, string agenteId)
        {
            // Called fire-and-forget from HandleWebMessage, so it catches everything itself;
            // without an orchestrator the bootstrap is logged and skipped.
            if (_dictadoOrchestrator == null)
            {
                Console.WriteLine("[Dictado] BootstrapDictadoAsync ignorado: orchestrator no inicializado");
                return;
            }

            try
            {
                await _dictadoOrchestrator.BootstrapAsync(apiBaseUrl, cuentaId, agenteId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dictado] Bootstrap error: {ex.Message}");
            }
        }

        /// <summary>
        /// Marca el input propio de Veltano enfocado como target del streaming y precalcula
        /// la lógica de inserción para reusarla por chunk (vía __boxDictadoChunk).
        /// </summary>
        private async Task<bool> BeginWebViewStreamAsync(IntPtr targetHwnd)
        {
            try
            {
                // The same handle check as the one-shot paste: streaming only targets this window.
                var selfHwnd = new WindowInteropHelper(this).Handle;
                if (targetHwnd != selfHwnd)
                {
                    return false;
                }
                if (webView?.CoreWebView2 == null)
                {
                    return false;
                }

                // Works in two steps. The chunk function is defined once per document and kept,
                // and the focused input, textarea or contenteditable is stored in
                // __boxDictadoTarget, replacing any earlier target. For inputs each chunk is
                // inserted at the caret and leaves the caret after itself, so "Hola" then " mundo"
                // end up in order. A target removed from the document makes later chunks report
                // 'no-target'.
                var script = @"
(function() {
    if (!window.__boxDictadoChunk) {
        window.__boxDictadoChunk = function(text) {
            var el = window.__boxDictadoTarget;
            if (!el || !document.contains(el)) return 'no-target';
            if (el.tagName === 'INPUT' || el.tagName === 'TEXTAREA') {
                var start = el.selectionStart != null ? el.selectionStart : el.value.length;
                var end = el.selectionEnd != null ? el.selectionEnd : el.value.length;
                var setter = Object.getOwnPropertyDescriptor(
                    el.tagName === 'INPUT' ? window.HTMLInputElement.prototype : window.HTMLTextAreaElement.prototype,
                    'value'
                ).set;
                var newValue = el.value.slice(0, start) + text + el.value.slice(end);
                setter.call(el, newValue);
                el.dispatchEvent(new Event('input', { bubbles: true }));
                try { el.setSelectionRange(start + text.length, start + text.length); } catch (e) {}
                return 'ok';
            }
            if (el.isContentEditable) {
                var ok = document.execCommand('insertText', false, text);
                return ok ? 'ok' : 'failed';
            }
            return 'unsupported';
        };
    }
    var el = document.activeElement;
    if (!el || el === document.body) return 'no-active';
    if (el.tagName !== 'INPUT' && el.tagName !== 'TEXTAREA' && !el.isContentEditable) return 'unsupported';
    window.__boxDictadoTarget = el;
    return 'ok';
})();
";
                var raw = await System.Windows.Application.Current.Dispatcher
                    .InvokeAsync(async () => await webView.CoreWebView2.ExecuteScriptAsync(script))
                    .Task.Unwrap();
                Console.WriteLine($"[Dictado] WebView2 stream begin: {raw}");
                // Only the begin step's own "ok" counts; 'no-active' and 'unsupported' both give
                // false, as does any exception.
                return raw?.Contains("\"ok\"") == true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dictado] BeginWebViewStream error: {ex.Message}");
                return false;
            }
        }

        private void SendContextRequestToFrontend(string requestId)
        {
            try
            {
                if (webView?.CoreWebView2 == null) return;
                // The page replies with a DICTADO_CONTEXT message, which HandleWebMessage parses
                // and passes to OnContextReceived; this side only forwards requestId and does not
                // track it.
                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    type = "DICTADO_REQUEST_CONTEXT",
                    requestId = requestId
                });
                webView.CoreWebView2.PostWebMessageAsString(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dictado] SendContextRequestToFrontend error: {ex.Message}");
            }
        }

        private async Task AppendWebViewChunkAsync(string chunk)
        {
            // Empty chunks are skipped without a script round trip.
            if (string.IsNullOrEmpty(chunk)) return;
            try
            {
                if (webView?.CoreWebView2 == null) return;
                var jsonChunk = JsonSerializer.Serialize(chunk);
                // The guard makes the call do nothing when the chunk function is absent, for
                // example in a new document where no begin has run; the chunk's status result is
                // not checked.
                var script = $"window.__boxDictadoChunk && window.__boxDictadoChunk({jsonChunk});";
                await System.Windows.Application.Current.Dispatcher
                    .InvokeAsync(async () => await webView.CoreWebView2.ExecuteScriptAsync(script))
                    .Task.Unwrap();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dictado] AppendWebViewChunk error: {ex.Message}");
            }
        }

        private void UpdateTaskbarIcon(int count)
        {
            if (count > 0)
            {
                // Draws a 24×24 badge: a red circle centred at (12, 12) with radius 12, and the
                // count in white 14-unit Arial centred by subtracting its measured size, so the
                // text origin is (24 − width) / 2 across and (24 − height) / 2 down.
                int size = 24;
                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawEllipse(Brushes.Red, null, new System.Windows.Point(size / 2, size / 2), size / 2, size / 2);
                    
                    // FormattedText needs a culture and PixelsPerDip; taking PixelsPerDip from
                    // this window matches the text to the monitor's DPI.
                    var formattedText = new FormattedText(
                        count.ToString(),
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Arial"),
                        14,
                        Brushes.White,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    
                    dc.DrawText(formattedText, new System.Windows.Point((size - formattedText.Width) / 2, (size - formattedText.Height) / 2));
                }
                
                // Rendered at 96 DPI so the bitmap is exactly 24 by 24 pixels; Pbgra32 is the
                // pixel format RenderTargetBitmap accepts. The result becomes the overlay on the
                // taskbar button.
                var renderTargetBitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(visual);
                TaskbarConfig.Overlay = renderTargetBitmap;
            }
            else
            {
                // Zero or negative counts remove the overlay entirely.
                TaskbarConfig.Overlay = null;
            }
        }

        // Allowlist de Microphone grants y mensajes web: solo para los hosts corporativos de Alsanex.
        // Cualquier otro origen del WebView2 no recibe el permiso automáticamente.
        private static bool EsOrigenPropio(string uri)
        {
            if (string.IsNullOrEmpty(uri) || !System.Uri.TryCreate(uri, System.UriKind.Absolute, out var u))
                return false;
            var host = u.Host;
            return host == "localhost"
                || host == "127.0.0.1"
                || host.EndsWith(".alsanex.ai", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".alsanex.com", StringComparison.OrdinalIgnoreCase)
                || host.Equals(new Uri(App.BaseUrl).Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps script that runs as each document is created so that it runs only in documents of
        /// the hosts that <see cref="EsOrigenPropio"/> accepts.
        /// </summary>
        internal static string SoloEnOrigenPropio(string js) =>
            "if (/^(localhost|127\\.0\\.0\\.1)$|\\.alsanex\\.(ai|com)$/i.test(location.hostname) || location.hostname === "
            + System.Text.Json.JsonSerializer.Serialize(new Uri(App.BaseUrl).Host.ToLowerInvariant()) + ") { " + js + " }";
    }
}

/*
 * The panel keeps one SipService at a time, built on a shared NAudio audio object, and stores what
 * must outlive it: the last credentials, the audio settings, and per-call state such as remote
 * name, mute, hold and codec. Commands come from the web host and from the panel's own buttons.
 * Each command reads _sip once, acts on that instance and refreshes the view. Service events are
 * marshalled through EnUi, which drops any event from a service that has since been replaced. A
 * lazily created toast window is shared by call alerts and pending consults; a call alert takes
 * precedence, and a consult it covered is shown again afterwards. GetStateForWeb and
 * GetAudioDevicesForWeb build the objects sent back as SOFTPHONE_STATE and
 * SOFTPHONE_AUDIO_DEVICES.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alsanex.Services;
using Alsanex.Views;
using NAudio.Wave;

namespace Alsanex.Controls;

/// <summary>
/// Softphone nativo de la ventana principal: un <see cref="SipService"/> sobre el audio de NAudio,
/// manejado por los mensajes de la web (SOFTPHONE_*) y por su propia vista mínima. Los eventos del
/// SipService llegan de otros hilos y se pasan al hilo de este control. Las llamadas entrantes y
/// las consultas del agente IA se avisan con <see cref="IncomingCallToastWindow"/>.
/// </summary>
public partial class SoftphonePanel : UserControl
{
    /// <summary>
    /// Created once and handed to every SipService that Initialize builds, so it survives
    /// reconnections.
    /// </summary>
    private readonly AudioSoftphoneNAudio _audio = new();
    private SipService? _sip;
    private IncomingCallToastWindow? _toast;

    // Últimas credenciales, para volver a conectar desde la web.
    private string _server = "";
    private string _user = "";
    private string _password = "";
    /// <summary>
    /// Stays at 5060 until Initialize stores the port it is given.
    /// </summary>
    private int _port = 5060;

    // Ajustes de audio: pasan de un SipService al siguiente.
    private int _inputIndex = -1;
    /// <summary>
    /// -1 selects the Windows default device, matching the lower bound that SetAudioDeviceFromWeb
    /// accepts.
    /// </summary>
    private int _outputIndex = -1;
    private bool _noiseGateEnabled = true;
    /// <summary>
    /// SetNoiseGateFromWeb keeps this within 0..32767, the magnitude range of a signed 16-bit
    /// sample.
    /// </summary>
    private int _noiseGateThreshold = 300;

    // Estado de la llamada que el SipService no guarda.
    private string? _remoteName;
    /// <summary>
    /// _muted and _onHold are flipped here and then pushed to the service. They are reset when the
    /// call returns to Idle and in Dispose.
    /// </summary>
    private bool _muted;
    private bool _onHold;
    private string _codec = "";
    private string _reconnectStatus = "";
    /// <summary>
    /// While this is true, AlEntrarLlamada skips the alert. Clearing it during a ringing call shows
    /// the alert late (see SetCallToastSuppressed).
    /// </summary>
    private bool _toastSuppressed;
    /// <summary>
    /// TransferirAtendidaAsync looks up a SIP URI in this list to find the extension to dial.
    /// </summary>
    private List<(string Id, string Nombre, string SipUri, string Extension)> _transferAgents = new();

    // Consulta del agente IA pendiente de decisión.
    private (string Id, string Resumen, string Titulo, bool Decision)? _consulta;

    public event Action<string>? IncomingCallReceived;
    public event Action<bool>? SipRegistrationChanged;
    public event Action? CallStateChanged;
    /// <summary>
    /// Raised with the consult id and either "aceptar" or "rechazar", from the toast's consult
    /// buttons.
    /// </summary>
    public event Action<string, string>? ConsultDecisionRequested;

    public SoftphonePanel()
    {
        InitializeComponent();
        // With _sip still null, the view starts as "Desconectado" with only the idle states
        // enabled.
        ActualizarVista();
    }

    // ── Conexión ─────────────────────────────────────────────────────

    /// <summary>
    /// Arranca un SipService nuevo con estas credenciales. Si ya hay uno registrado (o
    /// reconectando) con las mismas, se deja: la web las vuelve a mandar al recargar y no debe
    /// cortar la llamada en curso.
    /// </summary>
    public void Initialize(string server, string user, string password, int port)
    {
        // The password is compared as well. Any difference, even 5061 against 5060 for the port,
        // falls through to Dispose and tears down a call in progress.
        if (_sip != null && (_sip.IsRegistered || _sip.IsReconnecting)
            && server == _server && user == _user && password == _password && port == _port)
        {
            Console.WriteLine($"[SIP] {user}@{server} ya está conectado; se mantiene");
            return;
        }

        // Clears per-call state and raises SipRegistrationChanged(false) if a previous service
        // existed. The new credentials are stored only after that.
        Dispose();
        _server = server;
        _user = user;
        _password = password;
        _port = port;

        var sip = new SipService(_audio)
        {
            InputDeviceIndex = _inputIndex,
            OutputDeviceIndex = _outputIndex,
            NoiseGateEnabled = _noiseGateEnabled,
            NoiseGateThreshold = _noiseGateThreshold,
        };
        sip.LogMessage += m => Console.WriteLine("[SIP] " + m);
        // Each handler captures the local sip rather than the field, so EnUi can tell whether its
        // source is still current.
        sip.RegistrationStateChanged += r => EnUi(sip, () =>
        {
            ActualizarVista();
            SipRegistrationChanged?.Invoke(r);
        });
        sip.CallStateChanged += s => EnUi(sip, () => AlCambiarLlamada(s));
        sip.IncomingCall += n => EnUi(sip, () => AlEntrarLlamada(n));
        sip.CodecNegotiated += c => EnUi(sip, () => _codec = c);
        sip.ReconnectStatusChanged += (_, _, estado) => EnUi(sip, () =>
        {
            _reconnectStatus = estado;
            ActualizarVista();
        });
        sip.ReconnectExhausted += () => EnUi(sip, () =>
        {
            ActualizarVista();
            SipRegistrationChanged?.Invoke(false);
        });
        // Assigned before ArrancarAsync starts, so the identity checks in EnUi and ArrancarAsync
        // already see this instance.
        _sip = sip;
        ActualizarVista();

        // Fire-and-forget: ArrancarAsync catches startup failures itself and only logs them.
        _ = ArrancarAsync(sip, server, user, password, port);
    }

    private async Task ArrancarAsync(SipService sip, string server, string user, string password, int port)
    {
        try
        {
            await sip.InitializeAsync(server, user, password, port);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SIP] No se pudo iniciar el softphone: {ex.Message}");
        }
        // If Initialize or Dispose ran during the await, this service is stale. Its result is then
        // neither shown nor reported as a registration change.
        if (sip == _sip)
        {
            ActualizarVista();
            SipRegistrationChanged?.Invoke(sip.IsRegistered);
        }
    }

    /// <summary>Para el SipService (da de baja el registro y cuelga lo que haya).</summary>
    public void Dispose()
    {
        // The field is cleared first, so callbacks already queued by the old service fail the
        // check in EnUi.
        var sip = _sip;
        _sip = null;
        // Only a call alert is hidden; a consult toast stays on screen across the disconnect.
        if (_toast is { Mode: CallToastMode.Llamada })
            _toast.HideCall();
        if (sip != null)
        {
            try { sip.Dispose(); }
            catch (Exception ex) { Console.WriteLine($"[SIP] Error cerrando el softphone: {ex.Message}"); }
        }

        _remoteName = null;
        _muted = false;
        _onHold = false;
        _codec = "";
        _reconnectStatus = "";
        ActualizarVista();
        if (sip != null)
            SipRegistrationChanged?.Invoke(false);
    }

    /// <summary>Desconecta si está registrado o reconectando; si no, vuelve a conectar.</summary>
    public void ToggleConnectionFromWeb()
    {
        // Uses the same "active" test as Initialize, so a service that is reconnecting is
        // disconnected rather than restarted.
        if (_sip != null && (_sip.IsRegistered || _sip.IsReconnecting))
        {
            Console.WriteLine("[SIP] Desconexión pedida desde la web");
            Dispose();
        }
        else if (!string.IsNullOrEmpty(_server) && !string.IsNullOrEmpty(_user))
        {
            Console.WriteLine("[SIP] Conexión pedida desde la web");
            // Reconnects with the last credentials stored, which may still be the initial empty
            // password and default port.
            Initialize(_server, _user, _password, _port);
        }
        else
        {
            Console.WriteLine("[SIP] Conexión pedida sin credenciales recibidas");
        }
    }

    // ── Llamadas ─────────────────────────────────────────────────────

    public void MakeRemoteCall(string number, string? contactName)
    {
        var sip = _sip;
        if (sip == null)
        {
            Console.WriteLine($"[SIP] Softphone sin iniciar: no se puede llamar a {number}");
            return;
        }
        // A blank contact name becomes null, so the view and the web show the bare number.
        _remoteName = string.IsNullOrWhiteSpace(contactName) ? null : contactName;
        _ = LlamarAsync(sip, number);
    }

    private async Task LlamarAsync(SipService sip, string number)
    {
        if (!await sip.MakeCallAsync(number))
        {
            Console.WriteLine($"[SIP] La llamada a {number} no se ha podido hacer");
            // The name is cleared only when the service is back at Idle, so a call that still
            // holds a state keeps its label.
            if (sip.CurrentState == SipCallState.Idle)
                _remoteName = null;
            ActualizarVista();
        }
    }

    public void AnswerFromWeb()
    {
        var sip = _sip;
        // Answering only makes sense while an incoming call is ringing; any other state is
        // ignored.
        if (sip == null || sip.CurrentState != SipCallState.IncomingCall)
            return;
        if (_toast is { Mode: CallToastMode.Llamada })
            _toast.HideCall();
        _ = ContestarAsync(sip);
    }

    private static async Task ContestarAsync(SipService sip)
    {
        if (!await sip.AcceptCallAsync())
            Console.WriteLine("[SIP] No se ha podido contestar la llamada");
    }

    public void RejectFromWeb()
    {
        // Solo con una llamada sonando: RejectCall sin llamada pendiente pondría Idle a la vigente.
        if (_sip is { CurrentState: SipCallState.IncomingCall } sip)
            sip.RejectCall();
    }

    public void HangupFromWeb()
    {
        var sip = _sip;
        if (sip == null) return;
        // Hanging up while an incoming call rings rejects it. HangUp is reserved for the other
        // states.
        if (sip.CurrentState == SipCallState.IncomingCall)
            sip.RejectCall();
        else
            sip.HangUp();
    }

    public void HoldFromWeb()
    {
        var sip = _sip;
        if (sip == null || sip.CurrentState != SipCallState.InCall) return;
        // SipService keeps reporting InCall while on hold, so this flag is the only record of it.
        // GetStateForWeb turns it into OnHold.
        _onHold = !_onHold;
        sip.SetHold(_onHold);
        ActualizarVista();
        CallStateChanged?.Invoke();
    }

    public void MuteFromWeb()
    {
        var sip = _sip;
        if (sip == null || sip.CurrentState != SipCallState.InCall) return;
        _muted = !_muted;
        sip.SetMute(_muted);
        ActualizarVista();
        CallStateChanged?.Invoke();
    }

    public void SendDtmf(string digits)
    {
        // Empty or null digits send nothing.
        if (_sip is { } sip && !string.IsNullOrEmpty(digits))
            _ = EnviarDtmfAsync(sip, digits);
    }

    private static async Task EnviarDtmfAsync(SipService sip, string digits)
    {
        try
        {
            // Tones go out one character at a time, each awaited, so the order is kept. An
            // exception stops the remaining digits.
            foreach (var c in digits)
                await sip.SendDtmfAsync(c);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SIP] Error enviando DTMF: {ex.Message}");
        }
    }

    // ── Transferencias ───────────────────────────────────────────────

    public void SetTransferAgents(List<(string Id, string Nombre, string SipUri, string Extension)> agents)
        => _transferAgents = agents;

    public void TransferBlindFromWeb(string targetUri)
    {
        if (_sip is { } sip && !string.IsNullOrWhiteSpace(targetUri))
            sip.TransferCall(targetUri);
    }

    /// <summary>
    /// Transferencia atendida por DTMF: si el destino es un agente de la lista con extensión, se
    /// marca su extensión; si no, la que saque SipService de la URI.
    /// </summary>
    public void TransferAttendedFromWeb(string targetUri)
    {
        if (_sip is { } sip && !string.IsNullOrWhiteSpace(targetUri))
            _ = TransferirAtendidaAsync(sip, targetUri);
    }

    private async Task TransferirAtendidaAsync(SipService sip, string targetUri)
    {
        // When no agent matches, FirstOrDefault gives the default tuple, whose Extension is null.
        // The URI itself is then passed on. For example, a listed agent with extension 204 is
        // dialled as "204".
        var agente = _transferAgents.FirstOrDefault(a => a.SipUri == targetUri);
        var destino = string.IsNullOrEmpty(agente.Extension) ? targetUri : agente.Extension;
        if (!await sip.SendAttendedTransferDtmfAsync(destino))
            Console.WriteLine($"[SIP] Transferencia atendida a {targetUri} no enviada");
        // The web is notified whatever the outcome, so it can refresh the consulting flag.
        CallStateChanged?.Invoke();
    }

    public void CancelConsultFromWeb()
    {
        if (_sip is { } sip)
            _ = CancelarConsultaAsync(sip);
    }

    private async Task CancelarConsultaAsync(SipService sip)
    {
        if (!await sip.SendCancelConsultDtmfAsync())
            Console.WriteLine("[SIP] No había consulta que cancelar");
        CallStateChanged?.Invoke();
    }

    // ── Aviso de llamada y consultas ─────────────────────────────────

    public void UpdateIncomingCallerName(string number, string nombre)
    {
        // Without a service the number compares against "", which MismoNumero only matches when
        // both strings have digits or are identical and non-empty.
        var actual = _sip?.CurrentRemoteNumber ?? "";
        if (string.IsNullOrWhiteSpace(nombre) || !MismoNumero(number, actual))
            return;
        _remoteName = nombre;
        // The toast is redrawn with the name only while it is showing a call. A consult in view is
        // left untouched.
        if (_toast is { Mode: CallToastMode.Llamada, IsVisible: true })
            _toast.ShowCall(nombre, actual);
        ActualizarVista();
    }

    public void SetCallToastSuppressed(bool suppressed)
    {
        _toastSuppressed = suppressed;
        if (suppressed)
        {
            if (_toast is { Mode: CallToastMode.Llamada, IsVisible: true })
                _toast.HideCall();
        }
        else if (_sip is { CurrentState: SipCallState.IncomingCall } sip)
        {
            // Lifting suppression while a call still rings shows its alert now, using any name
            // learned in the meantime.
            MostrarLlamada(sip.CurrentRemoteNumber);
        }
    }

    public void SetPendingConsult(string consultId, string resumen, string titulo, bool decision)
    {
        // The consult is stored even when it cannot be shown yet. AlCambiarLlamada shows it again
        // once the call alert goes away.
        _consulta = (consultId, resumen, titulo, decision);
        // Con el aviso de una llamada a la vista, la consulta espera a que se vaya (AlCambiarLlamada).
        if (_toast is not { Mode: CallToastMode.Llamada, IsVisible: true })
            Toast().ShowConsult(titulo, null, resumen, decision);
    }

    public void ClearPendingConsult()
    {
        _consulta = null;
        // Hides the toast only when it is not in call mode, so clearing a consult never removes an
        // incoming-call alert.
        if (_toast != null && _toast.Mode != CallToastMode.Llamada)
            _toast.HideCall();
    }

    private void MostrarLlamada(string number)
    {
        // A name from MakeRemoteCall or UpdateIncomingCallerName is shown with the number;
        // otherwise only the number appears.
        if (_remoteName != null)
            Toast().ShowCall(_remoteName, number);
        else
            Toast().ShowCall(number);
    }

    private void DecidirConsulta(string decision)
    {
        if (_consulta is { } c)
            ConsultDecisionRequested?.Invoke(c.Id, decision);
    }

    /// <summary>
    /// The window is created on first use and its handlers are wired once. Its answer and reject
    /// buttons go through the same state checks as the web commands.
    /// </summary>
    private IncomingCallToastWindow Toast()
    {
        if (_toast == null)
        {
            _toast = new IncomingCallToastWindow();
            _toast.AnswerRequested += AnswerFromWeb;
            _toast.RejectRequested += RejectFromWeb;
            _toast.ConsultAcceptRequested += () => DecidirConsulta("aceptar");
            _toast.ConsultRejectRequested += () => DecidirConsulta("rechazar");
        }
        return _toast;
    }

    /// <summary>Compara dos números por sus cifras, admitiendo un prefijo de más en uno de ellos.</summary>
    private static bool MismoNumero(string a, string b)
    {
        // Only digits are compared. "+34 600 123 456" against "600123456" gives da "34600123456"
        // and db "600123456"; da ends with db, so they match.
        var da = new string(a.Where(char.IsDigit).ToArray());
        var db = new string(b.Where(char.IsDigit).ToArray());
        // When either side has no digits, for example a SIP user name, only an exact, non-empty
        // match counts.
        if (da.Length == 0 || db.Length == 0)
            return a.Length > 0 && a == b;
        return da.EndsWith(db) || db.EndsWith(da);
    }

    // ── Eventos del SipService (otros hilos) ─────────────────────────

    /// <summary>Pasa al hilo del control; lo que llegue de un SipService ya sustituido se ignora.</summary>
    private void EnUi(SipService origen, Action accion)
    {
        // BeginInvoke queues the work without blocking the SipService thread. The identity check
        // runs only when the work executes on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            if (origen == _sip)
                accion();
        });
    }

    private void AlEntrarLlamada(string number)
    {
        // Each new call starts without a name; UpdateIncomingCallerName can fill one in later.
        _remoteName = null;
        if (!_toastSuppressed)
            MostrarLlamada(number);
        ActualizarVista();
        IncomingCallReceived?.Invoke(number);
    }

    private void AlCambiarLlamada(SipCallState estado)
    {
        // Any state other than IncomingCall means the ringing is over, whether answered, rejected
        // or cancelled, so the call alert is removed.
        if (estado != SipCallState.IncomingCall && _toast is { Mode: CallToastMode.Llamada, IsVisible: true })
        {
            _toast.HideCall();
            // Una consulta pendiente que el aviso de llamada tapó vuelve a verse.
            if (_consulta is { } c)
                _toast.ShowConsult(c.Titulo, null, c.Resumen, c.Decision);
        }
        if (estado == SipCallState.Idle)
        {
            _remoteName = null;
            _muted = false;
            _onHold = false;
            // Back at Idle, the local call flags and the service's consult state are reset, so the
            // next call starts clean.
            _sip?.ResetConsultState();
        }
        ActualizarVista();
        CallStateChanged?.Invoke();
    }

    // ── Lo que se manda a la web ─────────────────────────────────────

    public object GetStateForWeb()
    {
        var sip = _sip;
        var estado = sip?.CurrentState ?? SipCallState.Idle;
        // Hold is tracked only in this panel, so InCall is reported as OnHold while _onHold is
        // set.
        if (_onHold && estado == SipCallState.InCall)
            estado = SipCallState.OnHold;
        return new
        {
            type = "SOFTPHONE_STATE",
            registered = sip?.IsRegistered ?? false,
            reconnecting = sip?.IsReconnecting ?? false,
            callState = estado.ToString(),
            remoteNumber = sip?.CurrentRemoteNumber ?? "",
            remoteName = _remoteName,
            muted = _muted,
            onHold = _onHold,
            consulting = sip?.IsConsulting ?? false,
            codec = _codec,
            packetsTx = sip?.PacketsTx ?? 0,
            packetsRx = sip?.PacketsRx ?? 0,
            jitterMs = sip?.JitterMs ?? 0,
            packetLossPercent = sip?.PacketLossPercent ?? 0,
        };
    }

    public object GetAudioDevicesForWeb()
    {
        var inputs = new List<object>();
        // Input indices are WaveIn device numbers, the same numbers that SetAudioDeviceFromWeb
        // checks against.
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            inputs.Add(new { index = i, name = WaveInEvent.GetCapabilities(i).ProductName });
        var outputs = new List<object>();
        // Output devices come from the WinMM count; each name is read through NombreSalida.
        for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
            outputs.Add(new { index = i, name = NombreSalida(i) });
        return new
        {
            type = "SOFTPHONE_AUDIO_DEVICES",
            inputs,
            outputs,
            inputIndex = _inputIndex,
            outputIndex = _outputIndex,
            noiseGateEnabled = _noiseGateEnabled,
            noiseGateThreshold = _noiseGateThreshold,
        };
    }

    /// <summary>
    /// Nombre de un dispositivo de salida de WinMM. NAudio.WinMM no trae la clase WaveOut (va en
    /// NAudio.WinForms), así que se pregunta a waveOutGetDevCaps por su interop.
    /// </summary>
    private static string NombreSalida(int indice)
    {
        var caps = new WaveOutCapabilities();
        // MmException.Try throws when the call returns a non-zero result, so a bad index ends in
        // an exception rather than an empty name.
        NAudio.MmException.Try(WaveInterop.waveOutGetDevCaps(indice, out caps, Marshal.SizeOf(caps)), "waveOutGetDevCaps");
        return caps.ProductName;
    }

    /// <summary>"input" o "output"; -1 es el dispositivo predeterminado de Windows.</summary>
    public void SetAudioDeviceFromWeb(string deviceType, int deviceIndex)
    {
        // Accepts -1 up to count-1. With 2 microphones, -1, 0 and 1 are valid and 2 is logged as
        // invalid.
        if (deviceType == "input" && deviceIndex >= -1 && deviceIndex < WaveInEvent.DeviceCount)
        {
            _inputIndex = deviceIndex;
            // The index is stored even without a service, so the next Initialize passes it to the
            // new SipService.
            _ = _sip?.SetInputDeviceAsync(deviceIndex);
        }
        else if (deviceType == "output" && deviceIndex >= -1 && deviceIndex < WaveInterop.waveOutGetNumDevs())
        {
            _outputIndex = deviceIndex;
            _ = _sip?.SetOutputDeviceAsync(deviceIndex);
        }
        else
        {
            Console.WriteLine($"[SIP] Dispositivo de audio no válido: {deviceType} {deviceIndex}");
        }
    }

    public void SetNoiseGateFromWeb(bool enabled, int threshold)
    {
        _noiseGateEnabled = enabled;
        // For example, 40000 becomes 32767 and -5 becomes 0. The clamped value is what reaches the
        // service.
        _noiseGateThreshold = Math.Clamp(threshold, 0, 32767);
        if (_sip is { } sip)
        {
            sip.NoiseGateEnabled = enabled;
            sip.NoiseGateThreshold = _noiseGateThreshold;
        }
    }

    // ── Vista ────────────────────────────────────────────────────────

    private void ActualizarVista()
    {
        var sip = _sip;
        // Checked in order: no service, then registered, then reconnecting with the latest status
        // text or a generic one, then unregistered.
        RegistroText.Text = sip == null ? "Desconectado"
            : sip.IsRegistered ? $"Registrado: {_user}@{_server}"
            : sip.IsReconnecting ? (_reconnectStatus.Length > 0 ? _reconnectStatus : "Reconectando…")
            : "No registrado";

        var estado = sip?.CurrentState ?? SipCallState.Idle;
        var numero = sip?.CurrentRemoteNumber ?? "";
        var quien = _remoteName != null ? $"{_remoteName} ({numero})" : numero;
        LlamadaText.Text = estado switch
        {
            SipCallState.Connecting => "Llamando a " + quien,
            SipCallState.Ringing => "Sonando: " + quien,
            SipCallState.IncomingCall => "Llamada entrante de " + quien,
            SipCallState.InCall or SipCallState.OnHold => (_onHold ? "En espera con " : "En llamada con ") + quien,
            _ => "Sin llamada",
        };

        // Calling needs a registered service and no call in progress, since MakeRemoteCall itself
        // only checks that a service exists.
        LlamarButton.IsEnabled = sip?.IsRegistered == true && estado == SipCallState.Idle;
        ContestarButton.IsEnabled = estado == SipCallState.IncomingCall;
        ColgarButton.IsEnabled = estado != SipCallState.Idle;
        EsperaButton.IsEnabled = estado == SipCallState.InCall;
        // The hold and mute buttons show the action that a click would take next.
        EsperaButton.Content = _onHold ? "Reanudar" : "Espera";
        SilencioButton.IsEnabled = estado == SipCallState.InCall;
        SilencioButton.Content = _muted ? "Activar micro" : "Silenciar";
    }

    private void Llamar_Click(object sender, RoutedEventArgs e)
    {
        // The typed number is trimmed, and a blank box is ignored.
        var numero = NumeroBox.Text.Trim();
        if (numero.Length > 0)
            MakeRemoteCall(numero, null);
    }

    private void NumeroBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Llamar_Click(sender, e);
            // Marks the Enter key as handled, so it does nothing further after starting the call.
            e.Handled = true;
        }
    }

    private void Contestar_Click(object sender, RoutedEventArgs e) => AnswerFromWeb();

    private void Colgar_Click(object sender, RoutedEventArgs e) => HangupFromWeb();

    private void Espera_Click(object sender, RoutedEventArgs e) => HoldFromWeb();

    private void Silencio_Click(object sender, RoutedEventArgs e) => MuteFromWeb();
}

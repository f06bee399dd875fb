using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using Alsanex.Costuras;
using Microsoft.Extensions.Logging;
using SIPSorcery;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace Alsanex.Services;

public partial class SipService
{
    private readonly IAudioSoftphone _audio;
    private readonly bool _canalTcp;
    private SIPTransport _sipTransport;
    private SIPUserAgent _userAgent;
    private SIPRegistrationUserAgent _regAgent;
    private SIPRequest _pendingIncomingRequest;
    private SIPServerUserAgent _pendingUas;

    // Keep-alive de mantenimiento del pinhole NAT.
    // Sin esto el router corta el flujo SIP si el softphone calla mucho tiempo
    // y los transfers a la extensión dejan de llegar. Se envía un CRLF nativo
    // (CRLFCRLF, RFC 5626) por el mismo SIPUDPChannel → mismo 5-tupla de origen.
    private Timer _natKeepAliveTimer;
    private const int NAT_KEEPALIVE_SECONDS = 12;

    // Canal UDP usado para transmitir el NAT keep-alive (CRLF).
    private SIPUDPChannel _udpChannel;
    private SIPEndPoint _serverKeepAliveEndPoint;

    // Watchdog de reachability (bidireccional real): Asterisk hace OPTIONS
    // periódicos como keepalive. Si tras cierto tiempo no llega ninguno el
    // peer está inactivo aunque el REGISTER siga en 200 OK (registro fantasma
    // → los transfers se "envían" pero no suenan). En ese caso forzamos un
    // re-registro que crea un socket nuevo.
    private Timer _reachabilityWatchdog;
    private DateTime _lastInboundOptionsUtc = DateTime.MinValue;

    // Prueba REAL de vida de Asterisk: tiempo de la última vez que recibimos
    // su OPTIONS de keepalive. Es la ÚNICA señal fiable de que el peer de
    // salida (PBX) sigue vivo; el OK de nuestro REGISTER NO lo es (viene del
    // distribuidor/A2Billing, que responde aunque Asterisk esté muerto).
    // La usa Salvavidas para decidir si la app está viva de verdad.
    private DateTime _lastRealOptionsUtc = DateTime.MinValue;

    /// <summary>
    /// Segundos transcurridos desde el último OPTIONS REAL de Asterisk
    /// (Double.MaxValue si no se ha visto ninguno desde que se arrancó).
    /// </summary>
    public double SegundosSinOptions => _lastRealOptionsUtc == DateTime.MinValue
        ? double.MaxValue
        : (DateTime.UtcNow - _lastRealOptionsUtc).TotalSeconds;
    private const int REACHABILITY_TIMEOUT_SECONDS = 100;
    private bool _forceFullRecreate;

    private VoIPMediaSession _mediaSession;
    private ISumideroAudioSoftphone _audioSink;
    private IFuenteAudioSoftphone _nativeSource;
    private bool _isConsulting;
    private bool _isRegistered;
    private SipCallState _currentState = SipCallState.Idle;
    private bool _isMuted;
    private bool _isCanceling;

    // Estadísticas de llamada activa
    private int _packetsTx;
    private int _packetsRx;
    private double _jitter;
    private int _packetsLost;

    // Reconnect con backoff exponencial
    private Timer _reconnectTimer;
    private int _reconnectAttempts;
    private const int MAX_RECONNECT_ATTEMPTS = 10;
    private const int BASE_RECONNECT_DELAY_MS = 3000;
    private const int MAX_RECONNECT_DELAY_MS = 60000;
    private bool _isDisposing;
    private bool _isReconnecting;
    private string _sipServer = "";
    private string _sipUser = "";
    private string _sipPassword = "";
    private int _sipPort = 5060;
    private const int FULL_RECREATE_THRESHOLD = 5;
    private const int REGISTER_RESPONSE_TIMEOUT_SECONDS = 10;
    private volatile bool _teardownInProgress;
    private Task _teardown = Task.CompletedTask;

    public event Action<SipCallState> CallStateChanged;
    public event Action<string> IncomingCall;
    public event Action<bool> RegistrationStateChanged;
    public event Action<string> LogMessage;
    public event Action<string> CodecNegotiated;
    public event Action<int, int, string> ReconnectStatusChanged; // attempt, max, status
    public event Action ReconnectExhausted;

    public bool IsReconnecting => _isReconnecting;

    public bool IsRegistered => _isRegistered;

    // Estado de la llamada vigente. Consumido por "Estado del acceso" (solo los
    // agentes de consulta) para saber si puede modificar la extensión; quien lo
    // necesite en otra app se suscribe al evento CallStateChanged.
    public SipCallState CurrentState => _currentState;

    // Número del interlocutor de la llamada vigente (el que marcó si es entrante, el
    // marcado si es saliente); "" cuando no hay llamada. Lo consume la ventana de la
    // llamada.
    private string _remoteNumber = "";
    public string CurrentRemoteNumber => _remoteNumber;

    // Métricas de llamada activa
    public int PacketsTx => _packetsTx;
    public int PacketsRx => _packetsRx;
    public double JitterMs => Math.Round(_jitter, 1);
    /// <summary>
    /// Loss is lost / (received + lost). For example, 5 lost and 95 received gives 5.0 %. It
    /// reports 0 until something has been received.
    /// </summary>
    public double PacketLossPercent => _packetsRx > 0 ? Math.Round((double)_packetsLost / (_packetsRx + _packetsLost) * 100, 1) : 0;

    // Dispositivos de audio
    private int _inputDeviceIndex = -1;
    private int _outputDeviceIndex = -1;

    public int InputDeviceIndex
    {
        get => _inputDeviceIndex;
        set => _inputDeviceIndex = value;
    }

    public int OutputDeviceIndex
    {
        get => _outputDeviceIndex;
        set => _outputDeviceIndex = value;
    }

    // Noise Gate
    private bool _noiseGateEnabled = true;
    private int _noiseGateThreshold = 300;
    private int _noiseGateHoldMs = 2000;
    public bool NoiseGateEnabled
    {
        get => _noiseGateEnabled;
        set
        {
            _noiseGateEnabled = value;
            if (_nativeSource != null)
            {
                _nativeSource.NoiseGateEnabled = value;
                // With the gate off, it is forced open so the microphone is not left shut.
                if (!value) _nativeSource.GateOpen = true;
            }
            Log(value ? "🔇 Noise Gate activado" : "🔊 Noise Gate desactivado");
        }
    }

    public int NoiseGateThreshold
    {
        get => _noiseGateThreshold;
        set
        {
            // The threshold is limited to 0–32767, the range of a 16-bit PCM sample magnitude.
            _noiseGateThreshold = Math.Clamp(value, 0, 32767);
            if (_nativeSource != null) _nativeSource.NoiseGateThreshold = _noiseGateThreshold;
            Log($"🔇 Noise Gate threshold: {_noiseGateThreshold}");
        }
    }

    public Task SetInputDeviceAsync(int deviceIndex)
    {
        _inputDeviceIndex = deviceIndex;
        Log($"Dispositivo de entrada configurado: {deviceIndex}");
        if (_currentState == SipCallState.InCall)
            Log("⚠️ El cambio de micrófono se aplicará en la próxima llamada");
        return Task.CompletedTask;
    }

    public Task SetOutputDeviceAsync(int deviceIndex)
    {
        _outputDeviceIndex = deviceIndex;
        Log($"Dispositivo de salida configurado: {deviceIndex}");
        if (_currentState == SipCallState.InCall)
            Log("⚠️ El cambio de altavoz se aplicará en la próxima llamada");
        return Task.CompletedTask;
    }

    // Transferencia Atendida vía DTMF
    // Patrón DTMF para transferencia atendida ({ext} = extensión destino).
    public string AttendedTransferDtmfPattern { get; set; } = "*{ext}#";

    // Patrón DTMF para cancelar la consulta (volver a llamada original).
    public string CancelConsultDtmfPattern { get; set; } = "#";

    public SipService(IAudioSoftphone audio, bool canalTcp = true)
    {
        _audio = audio;
        _canalTcp = canalTcp;
    }

    public async Task InitializeAsync(string server, string username, string password, int port = 5060)
    {
        _sipServer = server;
        _sipUser = username;
        _sipPassword = password;
        _sipPort = port;

        Log($"Inicializando SIP: {username}@{server}:{port}");

        try
        {
            ConfigureSipSorceryLogging();

            CreateSipTransport();
            CreateUserAgent();

            // Reaccionar al cambio de red (ej. Wi-Fi/VPN encendidos) para re-registrar
            // en seguida en lugar de quedar atrapado en un backoff de 60 s.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            await RegisterAsync();

            Log("Servicio SIP inicializado correctamente");
        }
        catch (Exception ex)
        {
            Log("Error inicializando SIP: " + ex.Message);
            throw;
        }
    }

    private void CreateSipTransport()
    {
        _sipTransport = new SIPTransport();

        var udpChannel = new SIPUDPChannel(new IPEndPoint(IPAddress.Any, 0), false);
        _sipTransport.AddSIPChannel(udpChannel);
        _udpChannel = udpChannel;

        if (_canalTcp)
        {
            var tcpChannel = new SIPTCPChannel(new IPEndPoint(IPAddress.Any, 0), false);
            _sipTransport.AddSIPChannel(tcpChannel);
        }

        _sipTransport.EnableTraceLogs();

        _sipTransport.SIPResponseOutTraceEvent += (ep, dst, resp) =>
        {
            Log($"SIP TX -> {dst}: {resp.StatusCode} {resp.ReasonPhrase}");
        };

        _sipTransport.SIPRequestInTraceEvent += (ep, src, req) =>
        {
            // No logear OPTIONS aquí: los keepalive periódicos de Asterisk
            // llenarían el panel de líneas inútiles. El watchdog de
            // reachability manda el log específico cuando corresponde.
            if (req.Method == SIPMethodsEnum.ACK)
            {
                Log($"SIP RX <- {src}: ACK recibido");
            }
        };

        // Procesar OPTIONS entrantes (keepalive de Asterisk) y RESPONDER 200 OK.
        // Sin esto Asterisk no sabe que estamos vivos y elimina el registro →
        // cada llamada posterior daba Request Terminated.
        _sipTransport.SIPTransportRequestReceived += async (localEP, remoteEP, req) =>
        {
            // Only OPTIONS is handled here; every other request is left to the user agent's own
            // handlers.
            if (req.Method != SIPMethodsEnum.OPTIONS)
            {
                return;
            }

            // Marca de vida: Asterisk está vivo (el watchdog y Salvavidas lo miran).
            _lastInboundOptionsUtc = DateTime.UtcNow;
            _lastRealOptionsUtc = DateTime.UtcNow;

            try
            {
                SIPResponse okResp = SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null);
                await _sipTransport.SendResponseAsync(okResp);
            }
            catch (Exception exOpts)
            {
                Log($"⚠️ no se pudo responder OPTIONS: {exOpts.Message}");
            }
        };
    }

    private void CreateUserAgent()
    {
        _userAgent = new SIPUserAgent(_sipTransport, null);
        _userAgent.ClientCallTrying += (uac, resp) =>
        {
            if (_isCanceling) return;
            Log("Llamada intentando...");
            UpdateState(SipCallState.Connecting);
        };

        _userAgent.ClientCallRinging += (uac, resp) =>
        {
            if (_isCanceling)
            {
                Log("Ignorando ringing (llamada cancelada)");
                return;
            }
            Log("Llamada sonando...");
            UpdateState(SipCallState.Ringing);
            // Reproducir ringback local solo sin early media del PBX
            // Si el PBX envía early media (183 con SDP), ese audio ya suena
            // Reproducir ambos simultáneamente causa cacofonía
            if (resp.StatusCode == 183 && !string.IsNullOrWhiteSpace(resp.Body))
            {
                // PBX envía early media — parar ringback local
                StopRingback();
            }
            else
            {
                // Sin early media — reproducir ringback local
                StartRingback();
            }
        };

        _userAgent.ClientCallAnswered += async (uac, resp) =>
        {
            // The answer arrived after the user hung up: the dialog now exists, so it has to be
            // closed with BYE rather than CANCEL.
            if (_isCanceling)
            {
                Log("Llamada contestada pero ya cancelada - enviando BYE");
                try { _userAgent.Hangup(); } catch { }
                return;
            }
            Log("Llamada contestada!");
            StopRingback();
            UpdateState(SipCallState.InCall);
            await StartAudioAsync();
        };

        _userAgent.ClientCallFailed += (uac, error, resp) =>
        {
            Log("Llamada fallida: " + error);
            StopRingback();
            UpdateState(SipCallState.Idle);
            // Limpiar el MediaSession en un hilo aparte (no en el de SIP, que queda libre de inmediato)
            StartTeardown(sendBye: false, sendCancel: false);
        };

        // Caller: el llamado ha colgado (BYE)
        _userAgent.OnCallHungup += (dialog) =>
        {
            Log("Llamada colgada (remoto)");
            StopRingback();
            UpdateState(SipCallState.Idle);
            StartTeardown(sendBye: false, sendCancel: false);
        };

        _userAgent.OnIncomingCall += (ua, req) =>
        {
            _pendingIncomingRequest = req;
            OnIncomingCallHandler(ua, req);
        };

        _userAgent.ServerCallCancelled += (uas, cancelRequest) =>
        {
            Log("Llamada entrante cancelada por el llamante");
            _pendingIncomingRequest = null;
            _pendingUas = null;
            UpdateState(SipCallState.Idle);
        };
    }

    /// <summary>
    /// La red cambió: si ya no está disponible, avisamos; si vuelve, re-registramos
    /// con el backoff reiniciado en lugar de dejar el softphone atrapado en un
    /// backoff de hasta 60 s (p. ej. al encender Wi-Fi o la VPN).
    /// </summary>
    private void OnNetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (_isDisposing)
        {
            return;
        }

        if (e.IsAvailable)
        {
            Log("🌐 Red recuperada — reiniciando reconexión SIP");
            // Solo reconectar si no estamos ya registrados
            if (_isRegistered)
            {
                return;
            }
            _reconnectAttempts = 0;
            _isReconnecting = true;
            // La red cambió: el contacto/socket previo está muerto → forzar
            // socket nuevo en el próximo intento.
            _forceFullRecreate = true;
            ReconnectStatusChanged?.Invoke(0, MAX_RECONNECT_ATTEMPTS, "Red recuperada, reconectando...");
            // Re-registro con el backoff reiniciado (primer intento a los 3 s)
            ScheduleReconnect();
        }
        else
        {
            Log("⚠️ Red perdida — esperando recuperación");
            // Keep-alive and watchdog stop so they do not send or judge over a network that is
            // gone. Reconnection waits for the network to come back.
            _isRegistered = false;
            StopNatKeepAlive();
            StopReachabilityWatchdog();
            RegistrationStateChanged?.Invoke(false);
            ReconnectStatusChanged?.Invoke(_reconnectAttempts, MAX_RECONNECT_ATTEMPTS, "Sin red, esperando...");
        }
    }

    private async Task RegisterAsync()
    {
        if (_sipTransport is null)
            return;

        try
        {
            _regAgent = CrearAgenteRegistro(esReconexion: false);
            _regAgent.Start();

            // The fixed 2 s pause gives the first REGISTER time to complete. The result still
            // arrives only through the agent's events, not through this await.
            await Task.Delay(2000);
        }
        catch (Exception ex)
        {
            Log("Error en registro SIP: " + ex.Message);
            _isRegistered = false;
            RegistrationStateChanged?.Invoke(false);
            ScheduleReconnect();
        }
    }

    // Crea un agente de registro y añade sus handlers con guarda de identidad
    // (_regAgent == agente) y _fallido para evitar desbordamiento de pila.
    private SIPRegistrationUserAgent CrearAgenteRegistro(bool esReconexion)
    {
        // Registration is asked to expire after 120 s. The remaining numeric arguments are passed
        // straight to SIPSorcery's registration agent.
        var agente = new SIPRegistrationUserAgent(_sipTransport, _sipUser, _sipPassword, $"{_sipServer}:{_sipPort}", 120, 10, 300, 3, true, false);
        bool fallido = false;

        agente.RegistrationSuccessful += (uri, resp) =>
        {
            // A success clears `fallido`, so a later failure of this same agent is reported again.
            fallido = false;
            _isRegistered = true;
            _reconnectAttempts = 0;
            _isReconnecting = false;
            CancelReconnectTimer();
            StartNatKeepAlive();
            // Refresca la marca de vida (si ya llegó algún OPTIONS) y arranca el
            // watchdog. Si después dejan de llegar OPTIONS de Asterisk, forzamos re-registro.
            if (_lastInboundOptionsUtc != DateTime.MinValue)
            {
                _lastInboundOptionsUtc = DateTime.UtcNow;
            }
            StartReachabilityWatchdog();
            if (esReconexion)
            {
                Log($"✅ Re-registro exitoso: {uri}");
                ReconnectStatusChanged?.Invoke(0, MAX_RECONNECT_ATTEMPTS, "Reconectado");
            }
            else
            {
                Log($"Registrado exitosamente: {uri}");
            }
            RegistrationStateChanged?.Invoke(true);
        };

        agente.RegistrationFailed += (uri, resp, err) =>
        {
            // Guard against stale agents: after a reconnect, events from a replaced agent must not
            // change state or schedule another reconnect. The per-agent `fallido` flag makes each
            // agent report at most one failure, so repeated callbacks cannot chain reconnects into
            // each other.
            if (agente != _regAgent || fallido)
            {
                return;
            }
            fallido = true;
            _isRegistered = false;
            Log(esReconexion ? $"❌ Re-registro fallido: {err}" : $"Registro fallido: {err}");
            RegistrationStateChanged?.Invoke(false);
            ScheduleReconnect();
        };

        agente.RegistrationTemporaryFailure += (uri, resp, err) =>
        {
            if (agente != _regAgent || fallido)
            {
                return;
            }
            // No hubo respuesta al REGISTER (típico tras una VPN/red corporativa):
            // el socket/sesión del agente queda vivo pero no registrado, y "parar y
            // reintentar" no basta. Forzamos socket nuevo y re-registro.
            // Si hay una llamada en curso (señalización/audio), se aplaza para no
            // atropellarla.
            if (_currentState != SipCallState.Idle)
            {
                Log($"⏳ REGISTER sin respuesta ({err}) durante una llamada: se reintenta al colgar");
                return;
            }
            fallido = true;
            _isRegistered = false;
            Log($"⏳ REGISTER sin respuesta ({err}) → socket nuevo y reintento");
            StopReachabilityWatchdog();
            RegistrationStateChanged?.Invoke(false);
            try { agente.Stop(false); } catch { }
            // A full rebuild is forced because stopping and restarting on the same socket does not
            // recover a REGISTER that got no answer.
            _forceFullRecreate = true;
            ScheduleReconnect(temporal: true);
        };

        agente.RegistrationRemoved += (uri, resp) =>
        {
            if (agente != _regAgent || fallido)
            {
                return;
            }
            fallido = true;
            _isRegistered = false;
            Log(esReconexion ? "Registro eliminado durante reconexión" : "Registro eliminado");
            RegistrationStateChanged?.Invoke(false);
            ScheduleReconnect();
        };

        return agente;
    }

    // Fuerza reconexión SIP inmediata sin esperar al backoff.
    // motivo = etiqueta para el log (red, llamada_cortada).
    // Deja el socket sin re-registrar y deja que la re-registración cree uno nuevo
    // y envíe REGISTER ya, enganchando de forma activa solo la ruta nueva.
    public void ForzarReconexion(string motivo)
    {
        if (_isDisposing) return;

        Log($"🔁 Reconexión forzada ({motivo}): socket nuevo y registro inmediato");

        // Deja que el agente RE-REGISTRE de forma activa y recree
        // socket+transporte (engancha la ruta nueva). Más fiable que un socket
        // suelto (que no envía ningún REGISTER → la PBX mantiene el contacto viejo).
        _isRegistered = false;
        // Setting the timestamp to now stops a watchdog tick that is already queued from seeing a
        // stale time and scheduling a second reconnect on top of this one.
        _lastInboundOptionsUtc = DateTime.UtcNow; // abortar watchdog hasta la prueba
        StopReachabilityWatchdog();
        RegistrationStateChanged?.Invoke(false);
        _forceFullRecreate = true;
        _reconnectAttempts = 0;
        // A delay of 0 with temporal false runs at once, but it still counts as attempt 1 toward
        // the limit of 10.
        ScheduleReconnect(0, false);
    }

    // Programa un re-registro con backoff exponencial; delayMs, si se indica,
    // fija el retardo (0 = inmediato).
    // `temporal` significa que venimos de un REGISTER sin respuesta (VPN): si ya
    // se gastaron los 10 intentos, NO se abandona: se sigue reintentando con el
    // retardo máximo.
    private void ScheduleReconnect(int? delayMs = null, bool temporal = false)
    {
        if (_isDisposing) return;

        // A temporary failure with no REGISTER response never gives up: the counter is pinned one
        // below the limit, so the increment below lands on the last attempt and reuses the 60 s
        // maximum delay on every retry.
        if (_reconnectAttempts >= MAX_RECONNECT_ATTEMPTS && temporal)
        {
            // The counter is held at 9 so that the increment lands on 10, which keeps the delay at
            // the cap and the counter shown as 10/10.
            _reconnectAttempts = MAX_RECONNECT_ATTEMPTS - 1;
        }
        else if (_reconnectAttempts >= MAX_RECONNECT_ATTEMPTS)
        {
            Log($"⚠️ Re-registro abandonado tras {MAX_RECONNECT_ATTEMPTS} intentos. Requiere reconexión manual.");
            _isReconnecting = false;
            ReconnectStatusChanged?.Invoke(MAX_RECONNECT_ATTEMPTS, MAX_RECONNECT_ATTEMPTS, "Reconexión fallida");
            ReconnectExhausted?.Invoke();
            return;
        }

        // The counter goes up before the delay is computed, so the first attempt uses exponent 0,
        // which gives the 3 s base delay.
        _reconnectAttempts++;
        _isReconnecting = true;
        // Backoff doubles from 3 s and caps at 60 s: attempt 1 waits 3 s, 2 waits 6 s, 3 waits 12
        // s, 4 waits 24 s, 5 waits 48 s, and attempts 6 to 10 all wait 60 s. A non-null delayMs,
        // including 0, bypasses this formula.
        int delay = delayMs ?? Math.Min(BASE_RECONNECT_DELAY_MS * (int)Math.Pow(2, _reconnectAttempts - 1), MAX_RECONNECT_DELAY_MS);
        string status = $"Reintento en {delay / 1000}s ({_reconnectAttempts}/{MAX_RECONNECT_ATTEMPTS})";

        Log($"🔄 {status}");
        ReconnectStatusChanged?.Invoke(_reconnectAttempts, MAX_RECONNECT_ATTEMPTS, status);
        // Only one reconnect timer may be live at a time; a new schedule replaces any pending one,
        // so two re-registrations never race.
        CancelReconnectTimer();

        _reconnectTimer = new Timer(async _ =>
        {
            if (_isDisposing) return;
            try
            {
                string statusIntento = $"Reconectando... ({_reconnectAttempts}/{MAX_RECONNECT_ATTEMPTS})";
                Log($"🔄 {statusIntento}");
                ReconnectStatusChanged?.Invoke(_reconnectAttempts, MAX_RECONNECT_ATTEMPTS, statusIntento);

                // Recrear AMBOS el agente de registro como el transporte cuando el
                // anterior está muy perdido (trae el contacto/socket nuevo). El
                // agente siempre se recrea (Stop+New) para arrancar con intervalo
                // inicial rápido; el transporte sí solo si es necesario.
                if (_reconnectAttempts >= FULL_RECREATE_THRESHOLD || _forceFullRecreate)
                {
                    // The flag is cleared before the rebuild so that a failure inside it does not
                    // force another full rebuild on the next attempt unless someone sets the flag
                    // again.
                    _forceFullRecreate = false;
                    Log($"🔧 Intento {_reconnectAttempts}: recreando SIPTransport completo");
                    _regAgent?.Stop(true);
                    // The old agent is stopped before the transport shuts down, so its unregister
                    // still has a channel to leave on. CreateUserAgent must follow
                    // CreateSipTransport because the user agent binds to whatever transport exists
                    // at that moment.
                    _sipTransport?.Shutdown();
                    CreateSipTransport();
                    CreateUserAgent();
                }
                else
                {
                    _regAgent?.Stop(true);
                }
                _regAgent = CrearAgenteRegistro(esReconexion: true);
                _regAgent.Start();
            }
            catch (Exception ex)
            {
                Log($"❌ Error en re-registro: {ex.Message}");
                // An exception while rebuilding counts as a failed attempt and goes back through
                // the backoff, which also makes it subject to the 10-attempt limit.
                ScheduleReconnect();
            }
        }, null, delay, Timeout.Infinite);
    }

    private void CancelReconnectTimer()
    {
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
    }

    private void OnIncomingCallHandler(SIPUserAgent ua, SIPRequest sipRequest)
    {
        string callerNumber = sipRequest.Header.From.FromURI.User ?? "";
        Log($"Llamada entrante de: {callerNumber}");
        _remoteNumber = callerNumber;

        // Eliminar 100rel del Require y Supported header para evitar
        // que SIPSorcery intente usar respuestas fiables provisionales (PRACK)
        try
        {
            if (!string.IsNullOrEmpty(sipRequest.Header.Supported))
            {
                // 100rel is removed from both headers before accepting the call, so provisional
                // responses go out unreliable and no PRACK is ever expected.
                sipRequest.Header.Supported = string.Join(",",
                    sipRequest.Header.Supported.Split(',')
                        .Select(s => s.Trim())
                        .Where(s => !s.Equals("100rel", StringComparison.OrdinalIgnoreCase)));
            }
            if (!string.IsNullOrEmpty(sipRequest.Header.Require))
            {
                sipRequest.Header.Require = string.Join(",",
                    sipRequest.Header.Require.Split(',')
                        .Select(s => s.Trim())
                        .Where(s => !s.Equals("100rel", StringComparison.OrdinalIgnoreCase)));
            }

            // CRÍTICO: Obtener UAS ANTES de enviar 180 Ringing
            // Sin esto, el UAS queda en estado inválido y Answer() falla
            var uas = ua.AcceptCall(sipRequest);
            uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);
            _pendingUas = uas;
            Log("180 Ringing (no fiable) enviado");
        }
        catch (Exception exRinging)
        {
            Log($"⚠️ no se pudo enviar 180 Ringing: {exRinging.Message}");
        }

        UpdateState(SipCallState.IncomingCall);
        IncomingCall?.Invoke(callerNumber);
    }

    private async Task StartAudioAsync()
    {
        try
        {
            if (_audioSink != null)
            {
                await _audioSink.StartAudioSink();
                Log("Audio iniciado - Micrófono y altavoz activos");

                StartNoiseGateMonitor();
            }
        }
        catch (Exception ex)
        {
            Log("Error iniciando audio: " + ex.Message);
        }
    }

    private void StopAudio()
    {
        try
        {
            StopRingback();
            StopNoiseGateMonitor();
            _nativeSource?.CloseAudio();
            _audioSink?.CloseAudioSink();
            Log("Audio detenido");
        }
        catch (Exception ex)
        {
            Log("Error deteniendo audio: " + ex.Message);
        }
    }

    private void StartRingback()
    {
        _audio.IniciarRingback(_outputDeviceIndex, Log);
    }

    private void StopRingback()
    {
        _audio.PararRingback();
    }

    private void StartNoiseGateMonitor()
    {
        if (_nativeSource != null && _noiseGateEnabled)
        {
            _nativeSource.NoiseGateEnabled = true;
            _nativeSource.GateOpen = true;
            Log($"🔇 Noise Gate monitor iniciado (threshold={_noiseGateThreshold}, hold={_noiseGateHoldMs}ms)");
        }
    }

    private void StopNoiseGateMonitor()
    {
        if (_nativeSource != null)
        {
            _nativeSource.GateOpen = true;
            Log("🔇 Noise Gate monitor detenido");
        }
    }

    public async Task<bool> AcceptCallAsync()
    {
        if (_userAgent == null || _pendingIncomingRequest == null)
        {
            Log("Error: UserAgent o pendingRequest es null");
            return false;
        }

        try
        {
            Log("Aceptando llamada...");

            _mediaSession = CreateMediaSession();

            Log("Enviando respuesta SIP...");

            // The stored server user agent is reused when there is one. Creating a new one is only
            // the fallback for when sending the 180 failed.
            var uas = _pendingUas ?? _userAgent.AcceptCall(_pendingIncomingRequest);

            Log("Enviando Answer...");

            // The media session is created before Answer because its SDP goes into the 200 OK.
            var answer = await _userAgent.Answer(uas, _mediaSession);

            if (answer)
            {
                await StartAudioAsync();

                UpdateState(SipCallState.InCall);
                Log("Llamada aceptada - Audio activo");

                _pendingIncomingRequest = null;
                _pendingUas = null;
                return true;
            }
            else
            {
                Log("Answer devolvió false");
                StopAudio();
                _mediaSession?.Close("Answer failed");
                _mediaSession = null;
                return false;
            }
        }
        catch (Exception ex)
        {
            Log("Error aceptando llamada: " + ex.Message);
            Log("Stack: " + ex.StackTrace);
            StopAudio();
            _mediaSession?.Close("Answer failed");
            _mediaSession = null;
            return false;
        }
    }

    public void RejectCall()
    {
        Log($"RejectCall: transport={_sipTransport != null}, pending={_pendingIncomingRequest != null}, state={_currentState}");

        if (_sipTransport != null && _pendingIncomingRequest != null)
        {
            try
            {
                // Rejecting through the stored server user agent sends the 603 inside the same
                // transaction that sent the 180.
                if (_pendingUas != null)
                {
                    // Usar el UAS que ya envió el 180 Ringing para mantener la dialog activa
                    _pendingUas.Reject(SIPResponseStatusCodesEnum.Decline, "Decline");
                }
                else
                {
                    // Fallback: construir respuesta 603 manualmente
                    var declineResp = SIPResponse.GetResponse(
                        _pendingIncomingRequest,
                        SIPResponseStatusCodesEnum.Decline,
                        "Decline");
                    _sipTransport.SendResponseAsync(declineResp);
                }
                Log("Llamada rechazada (603 Decline)");
            }
            catch (Exception ex)
            {
                Log($"Error rechazando llamada: {ex.Message}");
            }
            _pendingIncomingRequest = null;
            _pendingUas = null;
            UpdateState(SipCallState.Idle);
        }
        else if (_pendingIncomingRequest == null)
        {
            Log("RejectCall: No hay request pendiente — posiblemente ya se rechazó o expiró");
            UpdateState(SipCallState.Idle);
        }
    }

    public async Task<bool> MakeCallAsync(string number)
    {
        if (_userAgent == null || !_isRegistered)
        {
            Log("No se puede llamar: no registrado o no inicializado");
            return false;
        }

        // Only one call is allowed at a time; a dial while any non-Idle state is active is
        // refused.
        if (_currentState != SipCallState.Idle)
        {
            Log("Ya hay una llamada en curso");
            return false;
        }

        // MUY IMPORTANTE: Resetear estado de cancelación para nueva llamada
        _isCanceling = false;

        try
        {
            Log("Llamando a: " + number);
            _remoteNumber = number ?? "";

            UpdateState(SipCallState.Connecting);

            // The teardown of a call hung up just before ends first; its CleanupCall would close
            // this call's media.
            await _teardown;

            _mediaSession = CreateMediaSession();

            SIPURI destination = SIPURI.ParseSIPURI($"sip:{number}@{_sipServer}:{_sipPort}");

            bool success = await _userAgent.Call(destination.ToString(), _sipUser, _sipPassword, _mediaSession);

            if (success)
            {
                Log("Llamada establecida");
                return true;
            }
            else
            {
                Log("No se pudo establecer la llamada");
                CleanupCall();
                UpdateState(SipCallState.Idle);
                return false;
            }
        }
        catch (Exception ex)
        {
            Log("Error realizando llamada: " + ex.Message);
            CleanupCall();
            UpdateState(SipCallState.Idle);
            return false;
        }
    }

    // BYE/CANCEL + limpieza de audio en un hilo del threadpool aparte ("fire and forget"):
    // el hilo de SIP queda libre de inmediato y no espera al teardown de audio.
    // Protegido contra ejecuciones solapadas con un flag.
    private void StartTeardown(bool sendBye, bool sendCancel)
    {
        // The volatile flag drops overlapping teardowns, for example a remote BYE and a local
        // hang-up arriving together. The second caller returns without cleaning up, because the
        // first one will.
        if (_teardownInProgress) return;
        _teardownInProgress = true;
        // The user agent is captured now because a reconnect may replace `_userAgent` before the
        // pooled task runs.
        var ua = _userAgent;
        _teardown = Task.Run(() =>
        {
            try
            {
                if (ua != null)
                {
                    try
                    {
                        // CANCEL takes precedence over BYE. When neither flag is set, only local
                        // cleanup happens, which is the case when the remote side has already
                        // ended the call.
                        if (sendCancel) ua.Cancel();
                        else if (sendBye) ua.Hangup();
                    }
                    catch (Exception ex)
                    {
                        Log("Error en BYE/CANCEL: " + ex.Message);
                    }
                }
                CleanupCall();
            }
            catch (Exception ex)
            {
                Log("Error en desmontaje de llamada: " + ex.Message);
            }
            finally { _teardownInProgress = false; }
        });
    }

    public void HangUp()
    {
        var state = _currentState;
        if (_userAgent == null) return;

        if (state != SipCallState.InCall && state != SipCallState.Ringing && state != SipCallState.Connecting && state != SipCallState.IncomingCall)
            return;

        // A ringing incoming call has no dialog to BYE: it is declined.
        if (state == SipCallState.IncomingCall)
        {
            RejectCall();
            return;
        }

        bool outbound = state == SipCallState.Connecting || state == SipCallState.Ringing;

        if (outbound)
        {
            // `_isCanceling` makes late Trying/Ringing callbacks ignore the call, and a late 200
            // OK sends an immediate BYE.
            _isCanceling = true;
            Log("Cancelando llamada saliente (CANCEL)...");
        }
        else
        {
            Log("Colgando llamada (BYE)...");
        }

        // State goes to Idle before teardown, so the UI updates at once and later ringing or
        // answered callbacks see the change.
        UpdateState(SipCallState.Idle);
        // El teardown (BYE/CANCEL + limpieza de audio) corre en un hilo aparte para no
        // bloquear el hilo de SIP, que se queda libre de inmediato (ver StartTeardown).
        StartTeardown(sendBye: !outbound, sendCancel: outbound);
    }

    public async Task SendDtmfAsync(char digit)
    {
        if (_userAgent != null && _currentState == SipCallState.InCall)
        {
            byte tone = DtmfTone(digit);
            if (tone == 255)
            {
                Log($"⚠️ Carácter DTMF no válido: '{digit}', ignorando");
                return;
            }
            await _userAgent.SendDtmf(tone);
            Log($"DTMF enviado: {digit} (tono {tone})");
        }
    }

    // Mapeo de caracteres DTMF a tonos RTP (tabla estándar de telefonía):
    // 0-9, *, # → 0-11, A→12, B→13, C→14, D→15.
    // Devuelve 255 para caracteres no reconocidos (se ignoran en el envío).
    private static byte DtmfTone(char c) => char.ToUpperInvariant(c) switch
    {
        '0' => 0,
        '1' => 1,
        '2' => 2,
        '3' => 3,
        '4' => 4,
        '5' => 5,
        '6' => 6,
        '7' => 7,
        '8' => 8,
        '9' => 9,
        '*' => 10,
        '#' => 11,
        'A' => 12,
        'B' => 13,
        'C' => 14,
        'D' => 15,
        _ => 255
    };

    public void SetMute(bool mute)
    {
        _isMuted = mute;
        // NO modificar Level — eso descalibra el VAD handler de SIPSorcery
        // y provoca silencios de cancelación permanentes.
        // En su lugar, pausamos la ruta de audio directamente.
        if (_nativeSource != null)
        {
            if (mute)
                _nativeSource.PauseAudio();
            else
                _nativeSource.ResumeAudio();
        }
        Log(mute ? "Micrófono silenciado" : "Micrófono activo");
    }

    public void ResetGateOpen()
    {
        if (_nativeSource != null)
        {
            _nativeSource.ResetGate();
        }
    }

    public void SetHold(bool hold)
    {
        if (_userAgent == null || _currentState != SipCallState.InCall) return;

        try
        {
            if (hold)
            {
                _userAgent.PutOnHold();
                Log("Llamada en espera (Hold)");
            }
            else
            {
                _userAgent.TakeOffHold();
                Log("Llamada reanudada (Off Hold)");
            }
        }
        catch (Exception ex)
        {
            Log("Error en Hold: " + ex.Message);
        }
    }

    public async void TransferCall(string destination)
    {
        if (_userAgent == null || _currentState != SipCallState.InCall)
        {
            Log("No hay llamada activa para transferir");
            return;
        }

        try
        {
            string dest = destination.Contains("@")
                ? destination
                : $"sip:{destination}@{_sipServer}:{_sipPort}";

            Log($"Transfiriendo llamada (blind) a: {dest}");

            var ok = await _userAgent.BlindTransfer(SIPURI.ParseSIPURI(dest), TimeSpan.FromSeconds(10), System.Threading.CancellationToken.None);
            if (ok)
            {
                Log("Transferencia blind exitosa");
                CleanupCall();
                UpdateState(SipCallState.Idle);
            }
            else
            {
                Log("Transferencia blind fallida");
            }
        }
        catch (Exception ex)
        {
            Log($"Error en transferencia blind: {ex.Message}");
        }
    }

    /// <summary>
    /// Transferencia atendida via DTMF.
    /// Envía el patrón AttendedTransferDtmfPattern para iniciar la consulta.
    /// Luego permite hablar con la extensión antes de conferenciar.
    /// </summary>
    public async Task<bool> SendAttendedTransferDtmfAsync(string extension)
    {
        if (_userAgent == null || _currentState != SipCallState.InCall)
        {
            Log("No hay llamada activa para transferir");
            return false;
        }

        try
        {
            // Extraer solo el número si viene formato SIP
            string ext = extension;
            // "sip:ext@host" becomes "ext", and "id-number" becomes its last segment. A plain
            // extension passes through unchanged.
            if (ext.Contains("@"))
            {
                ext = ext.Replace("sip:", "").Split('@')[0];
            }
            if (ext.Contains("-"))
            {
                // Formato "id-numero" → tomar solo el numero
                ext = ext.Split('-').Last();
            }

            // Patrón DTMF de transferencia atendida ({ext} = extensión destino).
            var patron = AttendedTransferDtmfPattern.Replace("{ext}", ext);
            Log($"🔄 Transferencia atendida vía DTMF: {patron} (patrón: {AttendedTransferDtmfPattern})");

            foreach (char c in patron)
            {
                byte tone = DtmfTone(c);
                if (tone == 255)
                {
                    Log($"⚠️ Carácter DTMF no válido: '{c}', ignorando");
                    continue;
                }
                Log($"  DTMF enviado: {c}");
                await _userAgent.SendDtmf(tone);
                // There is a 300 ms gap between tones so the PBX detects each digit separately.
                // For example, "*123#" takes about 1.5 s of delay.
                await Task.Delay(300);
            }

            Log($"✅ Secuencia DTMF enviada — la PBX gestiona la transferencia");
            // The consult flag is set only once the whole sequence has been sent. Tones that are
            // not valid are skipped, not treated as errors.
            _isConsulting = true;
            return true;
        }
        catch (Exception ex)
        {
            Log($"❌ Error enviando DTMF: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Obtiene si hay una consulta activa (enviaste DTMF pero no completaste).
    /// </summary>
    public bool IsConsulting => _isConsulting;

    /// <summary>
    /// Cancela una transferencia atendida en curso (consulta activa).
    /// Envía el patrón DTMF para volver al llamante original.
    /// </summary>
    public async Task<bool> SendCancelConsultDtmfAsync()
    {
        if (_userAgent == null || !_isConsulting)
        {
            Log("No hay consulta activa para cancelar");
            return false;
        }

        try
        {
            Log($"🔙 Cancelando consulta vía DTMF: {CancelConsultDtmfPattern}");
            foreach (char c in CancelConsultDtmfPattern)
            {
                byte tone = DtmfTone(c);
                if (tone == 255) continue;
                Log($"  DTMF cancelación enviado: {c}");
                await _userAgent.SendDtmf(tone);
                await Task.Delay(300);
            }

            _isConsulting = false;
            Log($"✅ Cancelación enviada — debería volver al llamante original");
            return true;
        }
        catch (Exception ex)
        {
            Log($"❌ Error cancelando consulta: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Resetea el estado de consulta (no afecta a la llamada activa).
    /// Útil al finalizar una transferencia atendida exitosa.
    /// </summary>
    public void ResetConsultState()
    {
        _isConsulting = false;
    }

    private void CleanupCall()
    {
        StopAudio();
        _audioSink = null;
        // The sink is cleared before the media session is closed. Codec and sequence tracking are
        // reset so the next call's statistics start fresh.
        _mediaSession?.Close("Call ended");
        _mediaSession = null;
        _pendingIncomingRequest = null;
        _pendingUas = null;

        // Limpiar codec y métricas
        _negotiatedCodec = "";
        _jitter = 0;
        _lastRxTime = DateTime.MinValue;
        _packetsLost = 0;
        _lastSeqNumber = -1;
        CodecNegotiated?.Invoke("");
    }

    private void UpdateState(SipCallState newState)
    {
        // The remote number is cleared on every change to Idle, so `CurrentRemoteNumber` is ""
        // whenever there is no call.
        if (newState == SipCallState.Idle) _remoteNumber = "";
        _currentState = newState;
        CallStateChanged?.Invoke(newState);
    }

    // ==================== MEDIA SESSION ====================
    private string _negotiatedCodec = "";
    private DateTime _lastRxTime = DateTime.MinValue;
    private int _lastSeqNumber = -1;

    private void Log(string message)
    {
        LogMessage?.Invoke(message);
    }

    // ==================== NAT KEEP-ALIVE ====================
    private void StartNatKeepAlive()
    {
        StopNatKeepAlive();
        if (_isDisposing) return;

        // The first keep-alive fires one period (12 s) after registration and then every 12 s.
        // Starting again disposes any previous timer first.
        _natKeepAliveTimer = new Timer(_ => SendNatKeepAlive(), null,
            TimeSpan.FromSeconds(NAT_KEEPALIVE_SECONDS),
            TimeSpan.FromSeconds(NAT_KEEPALIVE_SECONDS));
    }

    private void StopNatKeepAlive()
    {
        try { _natKeepAliveTimer?.Dispose(); } catch { }
        _natKeepAliveTimer = null;
    }

    private void SendNatKeepAlive()
    {
        var transport = _sipTransport;
        var udp = _udpChannel;
        // A snapshot of transport and channel is taken so that a reconnect swapping the fields
        // mid-tick cannot leave a half-replaced pair. Nothing is sent while unregistered.
        if (transport is null || udp is null || !_isRegistered || _isDisposing) return;

        try
        {
            var destino = ResolveServerKeepAliveEndPoint();
            if (destino is null) return;

            // CRLFCRLF nativo (RFC 5626 keep-alive) por el mismo puerto UDP local
            byte[] crlf = { 0x0D, 0x0A, 0x0D, 0x0A };
            // The send goes out from the UDP channel's own listening endpoint, so the NAT mapping
            // that gets refreshed is the same one that carries SIP.
            transport.SendRawAsync(udp.ListeningSIPEndPoint, destino, crlf);
        }
        catch (Exception ex)
        {
            Log($"⚠️ keepalive NAT (CRLF) falló: {ex.Message}");
        }
    }

    private SIPEndPoint ResolveServerKeepAliveEndPoint()
    {
        // The server address is resolved once and cached. It is not reset when the transport is
        // rebuilt, so a DNS change is not picked up until a new instance.
        if (_serverKeepAliveEndPoint != null) return _serverKeepAliveEndPoint;

        try
        {
            if (!IPAddress.TryParse(_sipServer, out var ip))
            {
                var addrs = Dns.GetHostAddresses(_sipServer);
                // An IPv4 address is preferred because the UDP channel is bound to IPAddress.Any,
                // which is IPv4. Otherwise the first address is used.
                ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.FirstOrDefault();
            }

            if (ip is null) return null;

            _serverKeepAliveEndPoint = new SIPEndPoint(SIPProtocolsEnum.udp, ip, _sipPort);
            return _serverKeepAliveEndPoint;
        }
        catch (Exception ex)
        {
            Log($"⚠️ no se pudo resolver el PBX para keepalive: {ex.Message}");
            return null;
        }
    }

    // ==================== REACHABILITY WATCHDOG ====================
    private void StartReachabilityWatchdog()
    {
        StopReachabilityWatchdog();
        if (_isDisposing) return;

        _reachabilityWatchdog = new Timer(_ => CheckReachability(), null,
            TimeSpan.FromSeconds(REACHABILITY_TIMEOUT_SECONDS),
            TimeSpan.FromSeconds(30));
    }

    private void StopReachabilityWatchdog()
    {
        try { _reachabilityWatchdog?.Dispose(); } catch { }
        _reachabilityWatchdog = null;
    }

    private void CheckReachability()
    {
        if (_isDisposing || !_isRegistered) return;
        // Nunca llegó un OPTIONS aún: arranque reciente o el PBX no sondea.
        // El watchdog solo actúa cuando ha habido al menos uno y ya se pasó.
        if (_lastInboundOptionsUtc == DateTime.MinValue) return;
        // Hay una llamada → el softphone está respondiendo, no es "inactivo"
        if (_currentState != SipCallState.Idle) return;

        double segundos = (DateTime.UtcNow - _lastInboundOptionsUtc).TotalSeconds;
        // The watchdog first fires 100 s after registration and then every 30 s, so a silent peer
        // is detected between 100 and about 130 s after the last OPTIONS.
        if (segundos <= REACHABILITY_TIMEOUT_SECONDS) return;

        Log($"⚠️ Sin OPTIONS de Asterisk desde hace {(int)segundos}s → contacto fantasma. Reconectando (socket nuevo).");

        _isRegistered = false;
        // Engancha el próximo OPTIONS de Asterisk (si llega) al nuevo contacto
        _lastInboundOptionsUtc = DateTime.UtcNow;
        StopReachabilityWatchdog();
        RegistrationStateChanged?.Invoke(false);
        _forceFullRecreate = true;
        // The counter resets so this reconnect starts at the 3 s delay and cannot inherit an
        // exhausted count.
        _reconnectAttempts = 0;
        ScheduleReconnect();
    }

    public void Dispose()
    {
        // Setting this first makes every timer callback and scheduler return early while the rest
        // of disposal runs.
        _isDisposing = true;

        // Unsubscribe network change to avoid callbacks after dispose
        try { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; } catch { }

        StopNatKeepAlive();
        StopReachabilityWatchdog();
        StopNoiseGateMonitor();
        CancelReconnectTimer();
        _isReconnecting = false;
        // An established call ends with its BYE before the transport closes.
        if (_currentState is SipCallState.InCall or SipCallState.OnHold)
            try { _userAgent?.Hangup(); } catch { }
        CleanupCall();

        // Apagar SIPSorcery esperando a que termine (no fire-and-forget): si no, el
        // socket UDP en segundo plano puede seguir vivo tras salir y, si el usuario
        // cambia de red/VPN, el keep-alive sale por una ruta muerta y Asterisk borra el
        // registro.
        // Corremos el apagado en un hilo de fondo y esperamos un máximo corto, para no
        // bloquear el cierre de la ventana si la red está caída (socket atascado).
        var regAgent = _regAgent;
        var transport = _sipTransport;
        // The agent is stopped first, then there is a 1.2 s pause so its unregister can leave
        // before the transport closes the socket.
        var shutdownTask = Task.Run(async () =>
        {
            try { regAgent?.Stop(true); } catch { }
            try { await Task.Delay(1200); } catch { }
            try { transport?.Shutdown(); } catch { }
        });
        // Disposal waits at most 4 s, so a stuck socket cannot block shutdown. If the wait times
        // out, the task keeps running in the background.
        try { shutdownTask.Wait(TimeSpan.FromSeconds(4)); } catch { }
    }

    private void ConfigureSipSorceryLogging()
    {
        try
        {
            LogFactory.Set(new SipSorceryLoggerFactory(Log));
            Log("SIPSorcery logging configurado");
        }
        catch (Exception ex)
        {
            Log("⚠️ No se pudo configurar SIPSorcery logging: " + ex.Message);
        }
    }
}

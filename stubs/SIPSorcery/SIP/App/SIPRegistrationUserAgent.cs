// Replacement of the SIPSorcery library for this project: keeps a SIP registration (RFC 3261 §10)
// alive, answering digest challenges and refreshing before it expires.
using System.Net;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP.App;

public class SIPRegistrationUserAgent
{
    private static readonly ILogger Logger = LogFactory.CreateLogger<SIPRegistrationUserAgent>();

    private readonly SIPTransport _transport;
    private readonly string _user, _password, _server;
    private readonly int _expiry, _retryIntervalSeconds, _failureRetrySeconds, _maxTimeouts;
    private readonly bool _userInContact, _stopOnFailure;
    private readonly SIPURI _aor;
    private readonly string _callId = CallProperties.NewCallId();
    private readonly string _fromTag = CallProperties.NewTag();
    private int _cseq;
    private CancellationTokenSource? _cts;
    private volatile bool _registered;

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    /// <summary>A final failure: a 4xx/5xx/6xx, or a challenge again after credentials were sent.</summary>
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    /// <summary>A REGISTER that got no final answer before the transaction timed out.</summary>
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    /// <summary>A refresh whose 2xx no longer lists this agent's Contact.</summary>
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

    /// <param name="server">Registrar as host[:port] (port 5060 when absent).</param>
    /// <param name="expiry">Requested registration lifetime in seconds.</param>
    /// <param name="retryIntervalSeconds">Wait before the next REGISTER after one that got no answer.</param>
    /// <param name="failureRetrySeconds">Wait before trying again after a final failure (unless <paramref name="stopOnFailure"/>).</param>
    /// <param name="maxTimeouts">Unanswered REGISTERs in a row after which the agent reports a failure and stops.</param>
    /// <param name="userInContact">Put the user part in the Contact URI (sip:user@host:port rather than sip:host:port).</param>
    /// <param name="stopOnFailure">Stop after a final failure instead of trying again.</param>
    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry,
        int retryIntervalSeconds, int failureRetrySeconds, int maxTimeouts, bool userInContact, bool stopOnFailure)
    {
        _transport = transport;
        _user = username;
        _password = password;
        _server = server;
        _expiry = expiry;
        _retryIntervalSeconds = retryIntervalSeconds;
        _failureRetrySeconds = failureRetrySeconds;
        _maxTimeouts = maxTimeouts;
        _userInContact = userInContact;
        _stopOnFailure = stopOnFailure;
        _aor = SIPURI.ParseSIPURI($"sip:{username}@{server}");
    }

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => RunAsync(ct));
    }

    /// <summary>Stops refreshing; with <paramref name="unregister"/>, a registered binding is removed with Expires: 0.</summary>
    public void Stop(bool unregister)
    {
        _cts?.Cancel();
        if (unregister && _registered)
        {
            _registered = false;
            _ = RegisterOnceAsync(0, CancellationToken.None).ContinueWith(t =>
            {
                if (t.IsFaulted) Logger.LogWarning("Unregistering {Aor} failed: {Message}", _aor, t.Exception!.InnerException!.Message);
            });
        }
    }

    private enum Outcome { Success, Timeout, Failure, Cancelled }

    private async Task RunAsync(CancellationToken ct)
    {
        int timeouts = 0;
        bool refreshing = false;
        while (!ct.IsCancellationRequested)
        {
            int waitSeconds;
            var (outcome, response, error) = await RegisterOnceAsync(_expiry, ct).ContinueWith(t =>
                t.IsFaulted ? (Outcome.Timeout, null, t.Exception!.InnerException!.Message) : t.Result).ConfigureAwait(false);
            switch (outcome)
            {
                case Outcome.Cancelled:
                    return;
                case Outcome.Success when refreshing && !HoldsOurContact(response!):
                    _registered = false;
                    refreshing = false;
                    RegistrationRemoved?.Invoke(_aor, response);
                    waitSeconds = _retryIntervalSeconds;
                    break;
                case Outcome.Success:
                    timeouts = 0;
                    refreshing = true;
                    _registered = true;
                    RegistrationSuccessful?.Invoke(_aor, response!);
                    int granted = GrantedExpiry(response!);
                    waitSeconds = Math.Max(1, granted * 9 / 10);
                    break;
                case Outcome.Timeout:
                    refreshing = false;
                    RegistrationTemporaryFailure?.Invoke(_aor, response, error);
                    if (++timeouts >= _maxTimeouts)
                    {
                        RegistrationFailed?.Invoke(_aor, response, $"{timeouts} registration attempts got no answer.");
                        return;
                    }
                    waitSeconds = _retryIntervalSeconds;
                    break;
                default:
                    refreshing = false;
                    _registered = false;
                    RegistrationFailed?.Invoke(_aor, response, error);
                    if (_stopOnFailure) return;
                    waitSeconds = _failureRetrySeconds;
                    break;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(waitSeconds), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private IPEndPoint? _contact;

    /// <summary>One REGISTER (answering one challenge) with the given expiry.</summary>
    private async Task<(Outcome, SIPResponse?, string)> RegisterOnceAsync(int expiry, CancellationToken ct)
    {
        var destination = SIPURI.ResolveHost(_server);
        _contact = _transport.GetLocalEndPoint(destination.Address);
        var request = new SIPRequest(SIPMethodsEnum.REGISTER, SIPURI.ParseSIPURI($"sip:{_server}"));
        var h = request.Header;
        h.From = new SIPFromHeader(SIPNameAddr.Parse($"<{_aor}>")) { FromTag = _fromTag };
        h.To = new SIPToHeader(SIPNameAddr.Parse($"<{_aor}>"));
        h.CallId = _callId;
        h.CSeqMethod = "REGISTER";
        h.Contact.Add(new SIPContactHeader(SIPNameAddr.Parse($"<sip:{(_userInContact ? _user + "@" : "")}{_contact.Address}:{_contact.Port}>")));
        h.Expires = expiry;
        bool authenticated = false;
        while (true)
        {
            h.CSeq = Interlocked.Increment(ref _cseq);
            h.Vias.Clear();
            var response = await _transport.SendRequestAsync(request, destination, null, ct).ConfigureAwait(false);
            if (response == null)
                return ct.IsCancellationRequested ? (Outcome.Cancelled, null, "") : (Outcome.Timeout, null, $"REGISTER to {_server} got no answer.");
            if (response.StatusCode is 401 or 407)
            {
                if (authenticated) return (Outcome.Failure, response, $"Authentication rejected: {response.StatusCode} {response.ReasonPhrase}");
                if (!SIPDigest.Authenticate(request, response, _user, _password))
                    return (Outcome.Failure, response, $"Unsupported challenge: {response.StatusCode} {response.ReasonPhrase}");
                authenticated = true;
                continue;
            }
            if (response.StatusCode is >= 200 and < 300) return (Outcome.Success, response, "");
            return (Outcome.Failure, response, $"{response.StatusCode} {response.ReasonPhrase}");
        }
    }

    private SIPContactHeader? OurContact(SIPResponse response) =>
        response.Header.Contact.FirstOrDefault(c => c.ContactURI.Host == $"{_contact!.Address}:{_contact.Port}");

    /// <summary>A 2xx without any Contact says nothing about bindings and is taken as holding ours.</summary>
    private bool HoldsOurContact(SIPResponse response) =>
        response.Header.Contact.Count == 0 || OurContact(response) is { } c && c.Expires != 0;

    private int GrantedExpiry(SIPResponse response) => OurContact(response)?.Expires ?? response.Header.Expires ?? _expiry;
}

// Replacement of the SIPSorcery library for this project: a user agent for one call at a time —
// outbound INVITE with digest, CANCEL, inbound INVITE answered or rejected, BYE, re-INVITE hold,
// REFER blind transfer and RFC 4733 DTMF through the call's media session.
using System.Net;
using Microsoft.Extensions.Logging;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>An established call: the identifiers and addresses in-dialog requests need (RFC 3261 §12).</summary>
public class SIPDialogue
{
    public string CallId { get; }
    internal SIPNameAddr Local, Remote;
    internal string LocalTag;
    internal string? RemoteTag;
    internal SIPURI RemoteTarget;
    internal List<string> RouteSet;
    internal string LocalContact;
    internal SIPEndPoint Destination;
    internal int LocalCSeq;

    internal SIPDialogue(string callId, SIPNameAddr local, string localTag, SIPNameAddr remote, string? remoteTag,
        SIPURI remoteTarget, List<string> routeSet, string localContact, int localCSeq, SIPEndPoint? outboundProxy)
    {
        CallId = callId;
        Local = local;
        LocalTag = localTag;
        Remote = remote;
        RemoteTag = remoteTag;
        RemoteTarget = remoteTarget;
        RouteSet = routeSet;
        LocalContact = localContact;
        LocalCSeq = localCSeq;
        Destination = outboundProxy ?? (routeSet.Count > 0 ? SIPNameAddr.Parse(routeSet[0]).URI : remoteTarget).Resolve();
    }

    /// <summary>A request inside the dialog; ACK reuses <paramref name="ackCSeq"/>, anything else takes the next CSeq.</summary>
    internal SIPRequest CreateRequest(SIPMethodsEnum method, int ackCSeq = 0)
    {
        var request = new SIPRequest(method, RemoteTarget);
        var h = request.Header;
        h.From = new SIPFromHeader(Local) { FromTag = LocalTag };
        h.To = new SIPToHeader(Remote) { ToTag = RemoteTag };
        h.CallId = CallId;
        h.CSeq = method == SIPMethodsEnum.ACK ? ackCSeq : Interlocked.Increment(ref LocalCSeq);
        h.CSeqMethod = method.ToString();
        h.Routes.AddRange(RouteSet);
        h.Contact.Add(new SIPContactHeader(SIPNameAddr.Parse(LocalContact)));
        return request;
    }
}

/// <summary>The server side of one incoming INVITE: provisional and final responses, and the wait for the ACK.</summary>
public class SIPServerUserAgent
{
    private readonly SIPTransport _transport;
    private readonly SIPUserAgent _owner;
    private readonly TaskCompletionSource<SIPRequest?> _ack = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal SIPRequest Invite { get; }
    internal string LocalTag { get; } = CallProperties.NewTag();
    internal bool IsFinal { get; private set; }

    internal SIPServerUserAgent(SIPTransport transport, SIPUserAgent owner, SIPRequest invite)
    {
        _transport = transport;
        _owner = owner;
        Invite = invite;
    }

    internal SIPResponse CreateResponse(SIPResponseStatusCodesEnum status, string? reason)
    {
        var response = SIPResponse.GetResponse(Invite, status, reason);
        if (status != SIPResponseStatusCodesEnum.Trying) response.Header.To.ToTag = LocalTag;
        return response;
    }

    /// <summary>Sends a provisional response (unreliable, no PRACK).</summary>
    public void Progress(SIPResponseStatusCodesEnum status, string? reason, string[]? customHeaders, string? contentType, string? body)
    {
        if (IsFinal) return;
        var response = CreateResponse(status, reason);
        var local = _transport.GetLocalEndPoint(Invite.RemoteSIPEndPoint!.Address);
        response.Header.Contact.Add(new SIPContactHeader(SIPNameAddr.Parse($"<sip:{Invite.URI.User}@{local.Address}:{local.Port}>")));
        if (customHeaders != null) response.Header.UnknownHeaders.AddRange(customHeaders);
        if (body != null)
        {
            response.Header.ContentType = contentType ?? "application/sdp";
            response.Body = body;
        }
        _transport.SendResponseAsync(response);
    }

    /// <summary>Refuses the call with a final response, sent again until the ACK comes.</summary>
    public void Reject(SIPResponseStatusCodesEnum status, string? reason)
    {
        if (IsFinal) return;
        _owner.Release(this);
        _ = SendFinalAsync(CreateResponse(status, reason));
    }

    /// <summary>Sends a final response, again at T1 doubling up to T2, until the ACK arrives (the ACK) or 64·T1 pass (null).</summary>
    internal async Task<SIPRequest?> SendFinalAsync(SIPResponse response)
    {
        IsFinal = true;
        _owner.AwaitingAck(this, true);
        int interval = SIPTransport.T1;
        for (int elapsed = 0; elapsed < SIPTransport.TimerB; elapsed += interval, interval = Math.Min(interval * 2, SIPTransport.T2))
        {
            await _transport.SendResponseAsync(response).ConfigureAwait(false);
            if (await Task.WhenAny(_ack.Task, Task.Delay(interval)).ConfigureAwait(false) == _ack.Task) break;
        }
        _ack.TrySetResult(null);
        _owner.AwaitingAck(this, false);
        return await _ack.Task.ConfigureAwait(false);
    }

    internal void GotAck(SIPRequest ack) => _ack.TrySetResult(ack);
}

public class SIPUserAgent
{
    private static readonly ILogger Logger = LogFactory.CreateLogger<SIPUserAgent>();

    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private readonly object _lock = new();

    // Outbound call being set up.
    private SIPRequest? _invite;
    private SIPEndPoint? _inviteDestination;
    private bool _provisionalSeen, _cancelRequested, _cancelSent;
    private CancellationTokenSource? _inviteCts;
    // Inbound call not yet answered.
    private SIPServerUserAgent? _pending;
    // Established call.
    private SIPDialogue? _dialogue;
    private VoIPMediaSession? _media;

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    /// <summary>180 or 183; the response's Body holds early-media SDP when present.</summary>
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    /// <summary>A final non-2xx answer or a timeout (response null then).</summary>
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    /// <summary>The other side ended the established call with BYE.</summary>
    public event Action<SIPDialogue>? OnCallHungup;
    /// <summary>A new INVITE, already answered with 100 Trying.</summary>
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
    public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;

    /// <param name="outboundProxy">When set, every request goes to this end point.</param>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        _transport.SIPTransportRequestReceived += OnRequestReceived;
    }

    private static string Contact(string? user, IPEndPoint local) => $"<sip:{(string.IsNullOrEmpty(user) ? "" : user + "@")}{local.Address}:{local.Port}>";

    /// <summary>Places a call: INVITE with the session's offer, digest on 401/407, ACK on 2xx, then the answer applied and the session started.</summary>
    public async Task<bool> Call(string uri, string user, string password, VoIPMediaSession mediaSession)
    {
        // Unlike the library's Call, this one takes no ring-timeout argument and accepts only a
        // VoIPMediaSession, not any IMediaSession; a call that is never answered ends only when
        // SendRequestAsync returns null.
        var target = SIPURI.ParseSIPURI(uri);
        var destination = _outboundProxy ?? target.Resolve();
        var local = _transport.GetLocalEndPoint(destination.Address);
        var invite = new SIPRequest(SIPMethodsEnum.INVITE, target);
        var h = invite.Header;
        h.From = new SIPFromHeader(SIPNameAddr.Parse($"<sip:{user}@{target.Host}>")) { FromTag = CallProperties.NewTag() };
        h.To = new SIPToHeader(SIPNameAddr.Parse($"<{target}>"));
        h.CallId = CallProperties.NewCallId();
        h.CSeq = 1;
        h.CSeqMethod = "INVITE";
        h.Contact.Add(new SIPContactHeader(SIPNameAddr.Parse(Contact(user, local))));
        h.ContentType = "application/sdp";
        invite.Body = mediaSession.CreateOffer(local.Address);
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            if (_invite != null || _dialogue != null || _pending != null) throw new InvalidOperationException("A call is already in progress.");
            _invite = invite;
            _inviteDestination = destination;
            _inviteCts = cts;
            _media = mediaSession;
            _provisionalSeen = _cancelRequested = _cancelSent = false;
        }
        try
        {
            bool authenticated = false;
            while (true)
            {
                var response = await _transport.SendRequestAsync(invite, destination, r => OnProvisional(r, mediaSession), cts.Token).ConfigureAwait(false);
                if (response == null)
                {
                    ClientCallFailed?.Invoke(this, _cancelRequested ? "Call cancelled without a final response." : "Call timed out without an answer.", null);
                    return false;
                }
                if (response.StatusCode is 401 or 407 && !authenticated && !_cancelRequested && SIPDigest.Authenticate(invite, response, user, password))
                {
                    authenticated = true;
                    h.CSeq++;
                    h.Vias.Clear();
                    lock (_lock) _provisionalSeen = false;
                    continue;
                }
                if (response.StatusCode >= 300)
                {
                    ClientCallFailed?.Invoke(this, $"{response.StatusCode} {response.ReasonPhrase}", response);
                    return false;
                }
                var remoteTarget = response.Header.Contact.FirstOrDefault()?.ContactURI ?? target;
                var dialogue = new SIPDialogue(h.CallId, h.From.Value, h.From.FromTag!, response.Header.To.Value, response.Header.To.ToTag,
                    remoteTarget, Enumerable.Reverse(response.Header.RecordRoutes).ToList(), Contact(user, local), h.CSeq, _outboundProxy);
                _transport.SendAck(dialogue.CreateRequest(SIPMethodsEnum.ACK, h.CSeq), dialogue.Destination, invite);
                lock (_lock) _dialogue = dialogue;
                if (!mediaSession.SetRemoteDescription(response.Body))
                {
                    ClientCallFailed?.Invoke(this, "No audio codec in common with the answer.", response);
                    Hangup();
                    return false;
                }
                await mediaSession.Start().ConfigureAwait(false);
                ClientCallAnswered?.Invoke(this, response);
                return true;
            }
        }
        finally
        {
            lock (_lock)
            {
                if (_invite == invite) _invite = null;
                if (_dialogue == null && _media == mediaSession) _media = null;
            }
            cts.Dispose();
        }
    }

    private void OnProvisional(SIPResponse response, VoIPMediaSession media)
    {
        bool cancel;
        lock (_lock)
        {
            _provisionalSeen = true;
            cancel = _cancelRequested && !_cancelSent;
        }
        if (cancel) SendCancel();
        if (response.StatusCode == 100) ClientCallTrying?.Invoke(this, response);
        else if (response.StatusCode is 180 or 183)
        {
            if (response.StatusCode == 183 && !string.IsNullOrWhiteSpace(response.Body) && media.SetRemoteDescription(response.Body))
                _ = media.Start();
            ClientCallRinging?.Invoke(this, response);
        }
    }

    /// <summary>Cancels the outbound call being set up (the CANCEL waits for a first provisional response, RFC 3261 §9.1).</summary>
    public void Cancel()
    {
        lock (_lock)
        {
            if (_invite == null) return;
            _cancelRequested = true;
            if (!_provisionalSeen) return;
        }
        SendCancel();
    }

    private void SendCancel()
    {
        SIPRequest invite;
        SIPEndPoint destination;
        lock (_lock)
        {
            if (_invite == null || _cancelSent) return;
            _cancelSent = true;
            invite = _invite;
            destination = _inviteDestination!;
            _inviteCts?.CancelAfter(SIPTransport.TimerB);
        }
        var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
        var h = cancel.Header;
        h.Vias.Add(invite.Header.Vias[0]);
        h.Routes.AddRange(invite.Header.Routes);
        h.From = invite.Header.From;
        h.To = invite.Header.To;
        h.CallId = invite.Header.CallId;
        h.CSeq = invite.Header.CSeq;
        h.CSeqMethod = "CANCEL";
        _ = _transport.SendRequestAsync(cancel, destination);
    }

    /// <summary>Ends the call: BYE when established, CANCEL while an outbound call rings, a decline for an unanswered inbound call.</summary>
    public void Hangup()
    {
        SIPDialogue? dialogue;
        VoIPMediaSession? media;
        SIPServerUserAgent? pending;
        bool outbound;
        lock (_lock)
        {
            dialogue = _dialogue;
            media = _media;
            pending = _pending;
            outbound = _invite != null;
            _dialogue = null;
            if (dialogue != null) _media = null;
        }
        if (dialogue != null)
        {
            _ = SendInDialogue(dialogue, dialogue.CreateRequest(SIPMethodsEnum.BYE));
            media?.Close("Hung up");
        }
        else if (outbound) Cancel();
        else pending?.Reject(SIPResponseStatusCodesEnum.Decline, null);
    }

    private async Task<SIPResponse?> SendInDialogue(SIPDialogue dialogue, SIPRequest request, CancellationToken ct = default)
    {
        var response = await _transport.SendRequestAsync(request, dialogue.Destination, null, ct).ConfigureAwait(false);
        if (response == null || response.StatusCode >= 300)
            Logger.LogWarning("{Method} in call {CallId} got {Answer}.", request.MethodName, dialogue.CallId, response == null ? "no answer" : $"{response.StatusCode} {response.ReasonPhrase}");
        return response;
    }

    /// <summary>The server user agent for an incoming INVITE, to send provisional responses, reject, or answer it.</summary>
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        lock (_lock)
        {
            if (_pending?.Invite == inviteRequest) return _pending;
            return _pending = new SIPServerUserAgent(_transport, this, inviteRequest);
        }
    }

    internal void Release(SIPServerUserAgent uas)
    {
        lock (_lock) if (_pending == uas) _pending = null;
    }

    /// <summary>Answers with the session's SDP in a 200 OK sent until the ACK; true once the ACK came and the session started.</summary>
    public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession)
    {
        if (uas.IsFinal) return false;
        var invite = uas.Invite;
        var local = _transport.GetLocalEndPoint(invite.RemoteSIPEndPoint!.Address);
        bool offerInInvite = !string.IsNullOrWhiteSpace(invite.Body);
        var sdp = offerInInvite ? mediaSession.CreateAnswer(invite.Body, local.Address) : mediaSession.CreateOffer(local.Address);
        if (sdp == null)
        {
            uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
            return false;
        }
        var contact = Contact(invite.URI.User, local);
        var ok = uas.CreateResponse(SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.Contact.Add(new SIPContactHeader(SIPNameAddr.Parse(contact)));
        ok.Header.RecordRoutes.AddRange(invite.Header.RecordRoutes);
        ok.Header.ContentType = "application/sdp";
        ok.Body = sdp;
        var dialogue = new SIPDialogue(invite.Header.CallId, invite.Header.To.Value, uas.LocalTag, invite.Header.From.Value, invite.Header.From.FromTag,
            invite.Header.Contact.FirstOrDefault()?.ContactURI ?? invite.Header.From.FromURI, invite.Header.RecordRoutes.ToList(), contact, 0, _outboundProxy);
        lock (_lock)
        {
            _dialogue = dialogue;
            _media = mediaSession;
            if (_pending == uas) _pending = null;
        }
        var ack = await uas.SendFinalAsync(ok).ConfigureAwait(false);
        if (ack == null || (!offerInInvite && !mediaSession.SetRemoteDescription(ack.Body)))
        {
            Logger.LogWarning("Call {CallId} answered but {Problem}; hanging up.", dialogue.CallId, ack == null ? "no ACK came" : "the ACK's SDP shares no codec");
            Hangup();
            return false;
        }
        await mediaSession.Start().ConfigureAwait(false);
        return true;
    }

    public Task SendDtmf(byte tone)
    {
        VoIPMediaSession? media;
        lock (_lock) media = _dialogue != null ? _media : null;
        return media?.SendDtmf(tone) ?? Task.CompletedTask;
    }

    /// <summary>Re-INVITE offering a=sendonly.</summary>
    public void PutOnHold() => _ = ReInvite("sendonly");

    /// <summary>Re-INVITE offering a=sendrecv.</summary>
    public void TakeOffHold() => _ = ReInvite("sendrecv");

    private async Task ReInvite(string direction)
    {
        SIPDialogue? dialogue;
        VoIPMediaSession? media;
        lock (_lock) { dialogue = _dialogue; media = _media; }
        if (dialogue == null || media == null) return;
        var request = dialogue.CreateRequest(SIPMethodsEnum.INVITE);
        request.Header.ContentType = "application/sdp";
        request.Body = media.CreateOffer(_transport.GetLocalEndPoint(dialogue.Destination.Address).Address, direction);
        var response = await SendInDialogue(dialogue, request).ConfigureAwait(false);
        if (response is { StatusCode: >= 200 and < 300 })
        {
            _transport.SendAck(dialogue.CreateRequest(SIPMethodsEnum.ACK, request.Header.CSeq), dialogue.Destination, request);
            media.SetRemoteDescription(response.Body);
        }
    }

    /// <summary>REFER with Refer-To the target; true on a 2xx within <paramref name="timeout"/>, after which the call is hung up.</summary>
    public async Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct)
    {
        SIPDialogue? dialogue;
        lock (_lock) dialogue = _dialogue;
        if (dialogue == null) return false;
        var refer = dialogue.CreateRequest(SIPMethodsEnum.REFER);
        refer.Header.ReferTo = $"<{destination}>";
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var response = await SendInDialogue(dialogue, refer, cts.Token).ConfigureAwait(false);
        if (response is not { StatusCode: >= 200 and < 300 }) return false;
        // Accepted: the other side carries the transfer on, so our leg ends with a BYE.
        bool same;
        lock (_lock) same = _dialogue == dialogue;
        if (same) Hangup();
        return true;
    }

    /// <summary>Server user agents whose final response waits for its ACK, by Call-ID.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SIPServerUserAgent> _awaitingAck = new();

    internal void AwaitingAck(SIPServerUserAgent uas, bool waiting)
    {
        if (waiting) _awaitingAck[uas.Invite.Header.CallId] = uas;
        else _awaitingAck.TryRemove(new(uas.Invite.Header.CallId, uas));
    }

    /// <summary>Answers an in-dialog INVITE (hold or media change from the other side) with our SDP.</summary>
    private async Task AnswerReInvite(SIPRequest request)
    {
        VoIPMediaSession? media;
        lock (_lock) media = _media;
        var local = _transport.GetLocalEndPoint(request.RemoteSIPEndPoint!.Address);
        var sdp = string.IsNullOrWhiteSpace(request.Body) ? media?.CreateOffer(local.Address) : media?.CreateAnswer(request.Body, local.Address);
        if (sdp == null)
        {
            await _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotAcceptableHere, null));
            return;
        }
        var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.Contact.Add(new SIPContactHeader(SIPNameAddr.Parse(Contact(request.URI.User, local))));
        ok.Header.ContentType = "application/sdp";
        ok.Body = sdp;
        await _transport.SendResponseAsync(ok);
    }

    private async Task OnRequestReceived(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
    {
        SIPDialogue? dialogue;
        SIPServerUserAgent? pending;
        lock (_lock) { dialogue = _dialogue?.CallId == request.Header.CallId ? _dialogue : null; pending = _pending?.Invite.Header.CallId == request.Header.CallId ? _pending : null; }
        Task Respond(SIPResponseStatusCodesEnum status) => _transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null));
        switch (request.Method)
        {
            case SIPMethodsEnum.INVITE when request.Header.To.ToTag == null:
                bool busy;
                lock (_lock) busy = _invite != null || _dialogue != null || _pending != null;
                if (busy) { await Respond(SIPResponseStatusCodesEnum.BusyHere); return; }
                var uas = AcceptCall(request);
                await _transport.SendResponseAsync(uas.CreateResponse(SIPResponseStatusCodesEnum.Trying, null));
                OnIncomingCall?.Invoke(this, request);
                break;
            case SIPMethodsEnum.INVITE:
                if (dialogue == null) { await Respond(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist); return; }
                await AnswerReInvite(request);
                break;
            case SIPMethodsEnum.ACK:
                if (_awaitingAck.TryGetValue(request.Header.CallId, out var answered)) answered.GotAck(request);
                break;
            case SIPMethodsEnum.CANCEL:
                if (pending == null || pending.Invite.Header.Vias[0].Branch != request.Header.Vias[0].Branch)
                {
                    await Respond(pending == null && dialogue != null ? SIPResponseStatusCodesEnum.Ok : SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
                    return;
                }
                await Respond(SIPResponseStatusCodesEnum.Ok);
                if (pending.IsFinal) return;
                Release(pending);
                _ = pending.SendFinalAsync(pending.CreateResponse(SIPResponseStatusCodesEnum.RequestTerminated, null));
                ServerCallCancelled?.Invoke(pending, request);
                break;
            case SIPMethodsEnum.BYE:
                if (dialogue == null) { await Respond(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist); return; }
                await Respond(SIPResponseStatusCodesEnum.Ok);
                VoIPMediaSession? media;
                lock (_lock)
                {
                    if (_dialogue != dialogue) return;
                    _dialogue = null;
                    media = _media;
                    _media = null;
                }
                media?.Close("Remote hung up");
                OnCallHungup?.Invoke(dialogue);
                break;
            case SIPMethodsEnum.NOTIFY:
                await Respond(dialogue != null ? SIPResponseStatusCodesEnum.Ok : SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
                break;
            case SIPMethodsEnum.OPTIONS:
                break; // answered by whoever subscribes to the transport for them
            default:
                // A REFER from the other side lands here and gets 501 Not Implemented, whereas the
                // library's user agent handles an incoming REFER as a transfer request.
                await Respond(SIPResponseStatusCodesEnum.NotImplemented);
                break;
        }
    }
}

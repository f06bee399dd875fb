// Replacement of the SIPSorcery library for this project: SIP transport over UDP with client
// transactions (retransmission and timeout, RFC 3261 §17.1) and absorption of retransmitted requests.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP;

/// <summary>A socket the transport sends and receives on.</summary>
public abstract class SIPChannel
{
    /// <summary>The bound end point (the port the system chose when 0 was asked).</summary>
    public SIPEndPoint ListeningSIPEndPoint { get; protected set; } = null!;
    internal abstract void Close();
}

/// <summary>A UDP socket carrying SIP.</summary>
public class SIPUDPChannel : SIPChannel
{
    internal Socket Socket { get; }

    /// <param name="reuseAddress">Lets the socket bind an address another socket already uses.</param>
    public SIPUDPChannel(IPEndPoint endPoint, bool reuseAddress)
    {
        Socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        if (reuseAddress) Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        Socket.Bind(endPoint);
        var bound = (IPEndPoint)Socket.LocalEndPoint!;
        ListeningSIPEndPoint = new SIPEndPoint(SIPProtocolsEnum.udp, bound.Address, bound.Port);
    }

    internal void Send(IPEndPoint destination, byte[] data) => Socket.SendTo(data, destination);

    internal override void Close() => Socket.Dispose();
}

/// <summary>A TCP listener bound for SIP; it reports its end point, while SIP traffic itself goes over UDP.</summary>
public class SIPTCPChannel : SIPChannel
{
    private readonly TcpListener _listener;

    /// <param name="reuseAddress">Lets the listener bind an address another socket already uses.</param>
    public SIPTCPChannel(IPEndPoint endPoint, bool reuseAddress)
    {
        _listener = new TcpListener(endPoint);
        if (reuseAddress) _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // The listener is started but never accepts a connection, so TCP clients stay queued and
        // are never served, whereas the SIPSorcery library's SIPTCPChannel accepts connections and
        // reads and sends SIP over them.
        _listener.Start();
        var bound = (IPEndPoint)_listener.LocalEndpoint;
        ListeningSIPEndPoint = new SIPEndPoint(SIPProtocolsEnum.tcp, bound.Address, bound.Port);
    }

    internal override void Close() => _listener.Stop();
}

public class SIPTransport
{
    internal const int T1 = 500, T2 = 4000, TimerB = 64 * T1;
    private static readonly ILogger Logger = LogFactory.CreateLogger<SIPTransport>();

    private readonly List<SIPChannel> _channels = new();
    private readonly ConcurrentDictionary<string, ClientTransaction> _clientTransactions = new();
    private readonly ConcurrentDictionary<string, ServerTransaction> _serverTransactions = new();
    private readonly Timer _cleanup;
    private volatile bool _shutdown;
    private bool _trace;

    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestInTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseOutTraceEvent;
    /// <summary>Raised for every incoming request that is not a retransmission (local end point, remote end point, request).</summary>
    public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;

    public SIPTransport()
    {
        _cleanup = new Timer(_ => RemoveOldServerTransactions(), null, 5000, 5000);
    }

    private sealed class ClientTransaction
    {
        public required SIPRequest Request;
        public required SIPUDPChannel Channel;
        public required IPEndPoint Destination;
        public Action<SIPResponse>? Provisional;
        public readonly TaskCompletionSource<SIPResponse?> Final = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool GotProvisional;
        /// <summary>The ACK sent for the final response, sent again when the final response is retransmitted.</summary>
        public byte[]? Ack;
    }

    private sealed class ServerTransaction
    {
        public byte[]? LastResponse;
        public SIPUDPChannel? Channel;
        public IPEndPoint? Destination;
        public long LastActivity = Environment.TickCount64;
    }

    public void AddSIPChannel(SIPChannel channel)
    {
        _channels.Add(channel);
        if (channel is SIPUDPChannel udp) _ = Task.Run(() => ReceiveLoop(udp));
    }

    /// <summary>
    /// This only sets a flag that lets SIPRequestInTraceEvent and SIPResponseOutTraceEvent fire,
    /// and nothing is written to the logger, whereas in the SIPSorcery library EnableTraceLogs
    /// makes the transport log each traced message.
    /// </summary>
    public void EnableTraceLogs() => _trace = true;

    private SIPUDPChannel UdpChannel => _channels.OfType<SIPUDPChannel>().FirstOrDefault()
        ?? throw new InvalidOperationException("The SIP transport has no UDP channel.");

    /// <summary>The local address that routes to <paramref name="destination"/>, and the UDP channel's port: what goes in Via, Contact and SDP.</summary>
    internal IPEndPoint GetLocalEndPoint(IPAddress destination)
    {
        var channel = UdpChannel.ListeningSIPEndPoint;
        if (!channel.Address.Equals(IPAddress.Any) && !channel.Address.Equals(IPAddress.IPv6Any))
            return new IPEndPoint(channel.Address, channel.Port);
        using var probe = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(destination, 9);
        return new IPEndPoint(((IPEndPoint)probe.LocalEndPoint!).Address, channel.Port);
    }

    private static string Key(string branch, string method) => branch + " " + method.ToUpperInvariant();

    /// <summary>
    /// Sends a request in a client transaction and returns its final response, or null on timeout or
    /// cancellation. A top Via is added unless the request already has one (CANCEL, ACK). Provisional
    /// responses go to <paramref name="provisional"/>. A non-2xx final response to an INVITE is acknowledged here.
    /// </summary>
    internal async Task<SIPResponse?> SendRequestAsync(SIPRequest request, SIPEndPoint destination, Action<SIPResponse>? provisional = null, CancellationToken ct = default)
    {
        if (_shutdown) throw new ObjectDisposedException(nameof(SIPTransport));
        var channel = UdpChannel;
        AddVia(request, destination);
        var tx = new ClientTransaction { Request = request, Channel = channel, Destination = destination.GetIPEndPoint(), Provisional = provisional };
        var key = Key(request.Header.Vias[0].Branch, request.Header.CSeqMethod);
        _clientTransactions[key] = tx;
        var bytes = request.GetBytes();
        bool invite = request.Method == SIPMethodsEnum.INVITE;
        var clock = Stopwatch.StartNew();
        int interval = T1;
        try
        {
            channel.Send(tx.Destination, bytes);
            while (!tx.Final.Task.IsCompleted)
            {
                bool waitingForFinalOnly = invite && tx.GotProvisional;
                var delay = Task.Delay(waitingForFinalOnly ? Timeout.Infinite : (int)Math.Clamp(TimerB - clock.ElapsedMilliseconds, 0, interval), ct);
                await Task.WhenAny(tx.Final.Task, delay).ConfigureAwait(false);
                if (tx.Final.Task.IsCompleted || ct.IsCancellationRequested || _shutdown) break;
                if (tx.GotProvisional && invite) continue;
                if (clock.ElapsedMilliseconds >= TimerB)
                {
                    Logger.LogWarning("{Method} to {Destination} timed out without a final response.", request.MethodName, destination);
                    break;
                }
                channel.Send(tx.Destination, bytes);
                interval = invite ? interval * 2 : (tx.GotProvisional ? T2 : Math.Min(interval * 2, T2));
            }
        }
        finally
        {
            tx.Final.TrySetResult(null);
            _ = Task.Delay(TimerB).ContinueWith(_ => _clientTransactions.TryRemove(new KeyValuePair<string, ClientTransaction>(key, tx)));
        }
        return await tx.Final.Task.ConfigureAwait(false);
    }

    /// <summary>Sends a request once, without a transaction (the ACK for a 2xx). When <paramref name="invite"/> is given, the same ACK answers that INVITE's retransmitted 2xx.</summary>
    internal void SendAck(SIPRequest ack, SIPEndPoint destination, SIPRequest? invite)
    {
        AddVia(ack, destination);
        var bytes = ack.GetBytes();
        UdpChannel.Send(destination.GetIPEndPoint(), bytes);
        if (invite != null && _clientTransactions.TryGetValue(Key(invite.Header.Vias[0].Branch, invite.Header.CSeqMethod), out var tx)) tx.Ack = bytes;
    }

    private void AddVia(SIPRequest request, SIPEndPoint destination)
    {
        if (request.Header.Vias.Count > 0) return;
        var local = GetLocalEndPoint(destination.Address);
        request.Header.Vias.Add(new SIPViaHeader { SentBy = $"{local.Address}:{local.Port}", Branch = CallProperties.NewBranch(), RPortRequested = true });
    }

    /// <summary>Sends a response to the end point its request came from (its Via otherwise) and keeps it to answer retransmissions of the request.</summary>
    public Task SendResponseAsync(SIPResponse response)
    {
        // Only UDP channels are considered, and the first UDP channel is used when none matches,
        // whereas the SIPSorcery library picks the channel by the response's protocol and can send
        // over TCP or TLS.
        var channel = _channels.OfType<SIPUDPChannel>().FirstOrDefault(c => c.ListeningSIPEndPoint == response.LocalSIPEndPoint) ?? UdpChannel;
        var destination = response.RemoteSIPEndPoint ?? ViaDestination(response.Header.Vias[0]);
        var bytes = response.GetBytes();
        channel.Send(destination.GetIPEndPoint(), bytes);
        var via = response.Header.Vias.FirstOrDefault();
        if (via != null && _serverTransactions.TryGetValue(Key(via.Branch, response.Header.CSeqMethod), out var st))
        {
            st.LastResponse = bytes;
            st.Channel = channel;
            st.Destination = destination.GetIPEndPoint();
            st.LastActivity = Environment.TickCount64;
        }
        if (_trace) SIPResponseOutTraceEvent?.Invoke(channel.ListeningSIPEndPoint, destination, response);
        return Task.CompletedTask;
    }

    private static SIPEndPoint ViaDestination(SIPViaHeader via)
    {
        var sentBy = SIPURI.ResolveHost(via.SentBy);
        return new SIPEndPoint(SIPProtocolsEnum.udp, via.Received != null ? IPAddress.Parse(via.Received) : sentBy.Address, via.RPort ?? sentBy.Port);
    }

    /// <summary>Sends raw bytes from the channel bound at <paramref name="from"/>.</summary>
    public Task SendRawAsync(SIPEndPoint from, SIPEndPoint to, byte[] data)
    {
        var channel = _channels.OfType<SIPUDPChannel>().FirstOrDefault(c => c.ListeningSIPEndPoint == from) ?? UdpChannel;
        channel.Send(to.GetIPEndPoint(), data);
        return Task.CompletedTask;
    }

    public void Shutdown()
    {
        _shutdown = true;
        _cleanup.Dispose();
        foreach (var tx in _clientTransactions.Values) tx.Final.TrySetResult(null);
        foreach (var channel in _channels)
        {
            try { channel.Close(); } catch (Exception ex) { Logger.LogWarning("Closing {Channel} failed: {Message}", channel.ListeningSIPEndPoint, ex.Message); }
        }
    }

    private async Task ReceiveLoop(SIPUDPChannel channel)
    {
        var buffer = new byte[65535];
        EndPoint any = new IPEndPoint(channel.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!_shutdown)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await channel.Socket.ReceiveFromAsync(buffer, SocketFlags.None, any).ConfigureAwait(false);
            }
            catch (SocketException ex) when (!_shutdown && ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception ex)
            {
                if (!_shutdown) Logger.LogError(ex, "SIP receive on {Channel} stopped.", channel.ListeningSIPEndPoint);
                return;
            }
            var remote = (IPEndPoint)result.RemoteEndPoint;
            try
            {
                if (buffer.AsSpan(0, result.ReceivedBytes).Trim("\r\n \t\0"u8).IsEmpty) continue; // keep-alive
                var message = SIPMessage.Parse(buffer, result.ReceivedBytes);
                if (message == null)
                {
                    Logger.LogWarning("Discarded a datagram from {Remote} that is not a SIP message.", remote);
                    continue;
                }
                message.LocalSIPEndPoint = channel.ListeningSIPEndPoint;
                message.RemoteSIPEndPoint = new SIPEndPoint(SIPProtocolsEnum.udp, remote.Address, remote.Port);
                if (message is SIPResponse response) OnResponse(response);
                else OnRequest((SIPRequest)message, channel);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Handling a SIP message from {Remote} failed.", remote);
            }
        }
    }

    private void OnResponse(SIPResponse response)
    {
        var via = response.Header.Vias.FirstOrDefault();
        if (via == null || !_clientTransactions.TryGetValue(Key(via.Branch, response.Header.CSeqMethod), out var tx)) return;
        if (tx.Final.Task.IsCompleted)
        {
            if (response.StatusCode >= 200 && tx.Ack != null) tx.Channel.Send(tx.Destination, tx.Ack);
            return;
        }
        if (response.StatusCode < 200)
        {
            tx.GotProvisional = true;
            tx.Provisional?.Invoke(response);
            return;
        }
        if (tx.Request.Method == SIPMethodsEnum.INVITE && response.StatusCode >= 300)
        {
            var ack = new SIPRequest(SIPMethodsEnum.ACK, tx.Request.URI);
            ack.Header.Vias.Add(tx.Request.Header.Vias[0]);
            ack.Header.Routes.AddRange(tx.Request.Header.Routes);
            ack.Header.From = tx.Request.Header.From;
            ack.Header.To = response.Header.To;
            ack.Header.CallId = tx.Request.Header.CallId;
            ack.Header.CSeq = tx.Request.Header.CSeq;
            ack.Header.CSeqMethod = "ACK";
            tx.Ack = ack.GetBytes();
            tx.Channel.Send(tx.Destination, tx.Ack);
        }
        tx.Final.TrySetResult(response);
    }

    private void OnRequest(SIPRequest request, SIPUDPChannel channel)
    {
        var remote = request.RemoteSIPEndPoint!;
        var via = request.Header.Vias.FirstOrDefault();
        if (via == null) return;
        if (via.RPortRequested) via.RPort = remote.Port;
        if (SIPURI.SplitHost(via.SentBy).Host != remote.Address.ToString()) via.Received = remote.Address.ToString();
        if (_trace) SIPRequestInTraceEvent?.Invoke(channel.ListeningSIPEndPoint, remote, request);

        if (request.Method != SIPMethodsEnum.ACK)
        {
            var key = Key(via.Branch, request.Header.CSeqMethod);
            if (_serverTransactions.TryGetValue(key, out var existing))
            {
                existing.LastActivity = Environment.TickCount64;
                if (existing.LastResponse != null) existing.Channel!.Send(existing.Destination!, existing.LastResponse);
                return;
            }
            _serverTransactions[key] = new ServerTransaction();
        }

        var handlers = SIPTransportRequestReceived;
        if (handlers == null) return;
        foreach (Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task> handler in handlers.GetInvocationList())
        {
            Task task;
            try { task = handler(channel.ListeningSIPEndPoint, remote, request); }
            catch (Exception ex) { Logger.LogWarning(ex, "A handler of {Method} failed.", request.MethodName); continue; }
            task.ContinueWith(t => Logger.LogWarning(t.Exception, "A handler of {Method} failed.", request.MethodName), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    private void RemoveOldServerTransactions()
    {
        long now = Environment.TickCount64;
        foreach (var (key, st) in _serverTransactions)
            if (now - st.LastActivity > TimerB) _serverTransactions.TryRemove(key, out _);
    }
}

// Replacement of the SIPSorcery library for this project: an audio-only RTP session (RFC 3550) with
// SDP offer/answer, G.711 and RFC 4733 DTMF.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>Named only because the session's constructor takes it; this replacement carries no video, so the only value is null.</summary>
public sealed class VideoTestPatternSource
{
    private VideoTestPatternSource() { }
}

/// <summary>
/// One RTP socket for one call: sends what the audio source hands out in the negotiated format and
/// hands every received audio packet to the sink.
/// </summary>
public class VoIPMediaSession
{
    private const int DtmfClockRate = 8000;
    private static readonly ILogger Logger = LogFactory.CreateLogger<VoIPMediaSession>();

    private readonly MediaEndPoints _endPoints;
    private readonly Socket _socket;
    private readonly object _sendLock = new();
    private readonly ulong _sessionId = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
    private int _sdpVersion;
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private ushort _sequence = (ushort)Random.Shared.Next();
    private uint _timestamp = (uint)Random.Shared.Next();
    private bool _firstPacket = true;
    private bool _dtmfSending;
    private volatile bool _started, _closed;
    private IPEndPoint? _remote;
    private AudioFormat _format;
    private int _remoteDtmfPayloadType = 101;

    /// <summary>The codec both sides agreed on, raised on every offer/answer that settles one.</summary>
    public event Action<AudioFormat>? OnAudioFormatNegotiated;
    /// <summary>Every RTP packet received (audio and DTMF events).</summary>
    public event Action<RTPPacket>? OnRtpPacketReceived;
    /// <summary>Every RTP packet sent (audio and DTMF events).</summary>
    public event Action<RTPPacket>? OnRtpPacketSent;

    public VoIPMediaSession(MediaEndPoints mediaEndPoints, IPAddress? bindAddress, int bindPort, VideoTestPatternSource? videoSource)
    {
        _endPoints = mediaEndPoints;
        var address = bindAddress ?? IPAddress.Any;
        _socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(address, bindPort));
        if (_endPoints.AudioSource != null) _endPoints.AudioSource.OnAudioSourceEncodedSample += SendAudio;
    }

    internal int LocalPort => ((IPEndPoint)_socket.LocalEndPoint!).Port;

    /// <summary>The formats both the source and the sink can handle, in the source's order.</summary>
    private List<AudioFormat> LocalFormats()
    {
        var source = _endPoints.AudioSource?.GetAudioSourceFormats();
        var sink = _endPoints.AudioSink?.GetAudioSinkFormats();
        var formats = source ?? sink ?? new AudioEncoder().SupportedFormats;
        return sink == null ? formats : formats.Where(f => sink.Any(s => s.FormatID == f.FormatID)).ToList();
    }

    /// <summary>SDP offer with every local codec plus telephone-event, with the given direction.</summary>
    internal string CreateOffer(IPAddress localAddress, string direction = "sendrecv")
    {
        var sdp = new SDP { Address = localAddress, Port = LocalPort, Direction = direction };
        foreach (var f in LocalFormats()) sdp.Formats.Add((f.FormatID, f.FormatName));
        sdp.Formats.Add((101, SDP.TelephoneEvent));
        return sdp.ToString(_sessionId, _sdpVersion++);
    }

    /// <summary>Applies the remote side's SDP (an answer to our offer): the first of its codecs we share wins. False when none is shared.</summary>
    internal bool SetRemoteDescription(string? body)
    {
        var remote = SDP.Parse(body);
        var local = LocalFormats();
        var chosen = remote?.Formats.Select(r => local.FirstOrDefault(l => l.FormatName.Equals(r.Name, StringComparison.OrdinalIgnoreCase) && l.FormatID == r.PayloadType))
            .FirstOrDefault(f => !f.IsEmpty()) ?? default;
        if (remote == null || chosen.IsEmpty())
        {
            Logger.LogWarning("No audio codec in common with the remote SDP.");
            return false;
        }
        _remote = remote.Port == 0 || remote.Address == null ? null : new IPEndPoint(remote.Address, remote.Port);
        _remoteDtmfPayloadType = remote.TelephoneEventPayloadType ?? 101;
        if (_format.FormatID != chosen.FormatID || _format.IsEmpty())
        {
            _format = chosen;
            _endPoints.AudioSource?.SetAudioSourceFormat(chosen);
            _endPoints.AudioSink?.SetAudioSinkFormat(chosen);
        }
        OnAudioFormatNegotiated?.Invoke(chosen);
        return true;
    }

    /// <summary>Applies a remote offer and returns our answer (the chosen codec, telephone-event when offered), or null when no codec is shared.</summary>
    internal string? CreateAnswer(string? offer, IPAddress localAddress)
    {
        if (!SetRemoteDescription(offer)) return null;
        var remote = SDP.Parse(offer)!;
        var sdp = new SDP
        {
            Address = localAddress,
            Port = LocalPort,
            Direction = remote.Direction switch { "sendonly" => "recvonly", "recvonly" => "sendonly", "inactive" => "inactive", _ => "sendrecv" }
        };
        sdp.Formats.Add((_format.FormatID, _format.FormatName));
        if (remote.TelephoneEventPayloadType is int dtmf) sdp.Formats.Add((dtmf, SDP.TelephoneEvent));
        return sdp.ToString(_sessionId, _sdpVersion++);
    }

    /// <summary>Starts the audio source and sink and the RTP receive loop.</summary>
    public virtual async Task Start()
    {
        if (_started || _closed) return;
        _started = true;
        if (_endPoints.AudioSource != null) await _endPoints.AudioSource.StartAudio().ConfigureAwait(false);
        if (_endPoints.AudioSink != null) await _endPoints.AudioSink.StartAudioSink().ConfigureAwait(false);
        _ = Task.Run(ReceiveLoop);
    }

    public void Close(string reason)
    {
        if (_closed) return;
        _closed = true;
        Logger.LogDebug("Media session closed: {Reason}", reason);
        if (_endPoints.AudioSource != null) _endPoints.AudioSource.OnAudioSourceEncodedSample -= SendAudio;
        try { _endPoints.AudioSource?.CloseAudio(); } catch (Exception ex) { Logger.LogWarning(ex, "Closing the audio source failed."); }
        try { _endPoints.AudioSink?.CloseAudioSink(); } catch (Exception ex) { Logger.LogWarning(ex, "Closing the audio sink failed."); }
        _socket.Dispose();
    }

    private void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        if (!_started || _closed || _format.IsEmpty()) return;
        lock (_sendLock)
        {
            if (!_dtmfSending) Send(_format.FormatID, _firstPacket, _timestamp, sample);
            _firstPacket = false;
            _timestamp += durationRtpUnits;
        }
    }

    private void Send(int payloadType, bool marker, uint timestamp, byte[] payload)
    {
        var remote = _remote;
        if (remote == null || _closed) return;
        var packet = new RTPPacket { PayloadType = payloadType, Marker = marker, SequenceNumber = _sequence++, Timestamp = timestamp, SSRC = _ssrc, Payload = payload };
        try
        {
            _socket.SendTo(packet.GetBytes(), remote);
            OnRtpPacketSent?.Invoke(packet);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            if (!_closed) Logger.LogWarning("RTP send to {Remote} failed: {Message}", remote, ex.Message);
        }
    }

    /// <summary>Sends one DTMF tone (0–15) as RFC 4733 events: 100 ms of updates every 20 ms, then three end packets.</summary>
    internal async Task SendDtmf(byte tone, int durationMs = 100)
    {
        uint start;
        lock (_sendLock) { _dtmfSending = true; start = _timestamp; }
        int step = DtmfClockRate / 50;
        int total = durationMs * DtmfClockRate / 1000;
        try
        {
            for (int duration = step; ; duration += step)
            {
                bool end = duration >= total;
                int repeats = end ? 3 : 1;
                for (int i = 0; i < repeats; i++)
                {
                    var payload = new byte[4];
                    payload[0] = tone;
                    payload[1] = (byte)((end ? 0x80 : 0) | 10);
                    BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2), (ushort)Math.Min(duration, total));
                    lock (_sendLock) Send(_remoteDtmfPayloadType, duration == step && i == 0, start, payload);
                }
                if (end) break;
                await Task.Delay(20).ConfigureAwait(false);
            }
        }
        finally
        {
            // With no audio flowing (muted) the clock stood still: move it past this event so the next one starts at its own timestamp.
            lock (_sendLock)
            {
                _dtmfSending = false;
                if (_timestamp == start) _timestamp += (uint)total;
            }
        }
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[2048];
        EndPoint any = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!_closed)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any).ConfigureAwait(false);
            }
            catch (SocketException ex) when (!_closed && ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception) when (_closed) { return; }
            catch (Exception ex)
            {
                Logger.LogWarning("RTP receive failed: {Message}", ex.Message);
                return;
            }
            var packet = RTPPacket.Parse(buffer.AsSpan(0, result.ReceivedBytes));
            if (packet == null) continue;
            var format = packet.PayloadType == _format.FormatID ? _format
                : LocalFormats().FirstOrDefault(f => f.FormatID == packet.PayloadType);
            try
            {
                OnRtpPacketReceived?.Invoke(packet);
                if (packet.PayloadType != _remoteDtmfPayloadType && !format.IsEmpty())
                    _endPoints.AudioSink?.GotEncodedMediaFrame(new EncodedAudioFrame(format, packet.Payload));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Handling a received RTP packet failed.");
            }
        }
    }
}

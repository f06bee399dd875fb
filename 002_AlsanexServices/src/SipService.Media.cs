using Alsanex.Costuras;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Alsanex.Services;

public partial class SipService
{
    // Marca RTP del último paquete recibido (para el jitter entre llegadas, RFC 3550 §6.4.1).
    private uint _lastRtpTimestamp;

    /// <summary>
    /// Sesión de medios de una llamada: fuente y sumidero de la costura de audio, codificador G.711
    /// y los contadores de la llamada (paquetes, pérdidas por saltos de secuencia, jitter y codec).
    /// </summary>
    private VoIPMediaSession CreateMediaSession()
    {
        // Estadísticas a cero al empezar cada llamada.
        _packetsTx = 0;
        _packetsRx = 0;
        _packetsLost = 0;
        _jitter = 0;
        _lastSeqNumber = -1;
        _lastRxTime = DateTime.MinValue;
        _negotiatedCodec = "";

        var encoder = new AudioEncoder();
        _nativeSource = _audio.CrearFuente(encoder, _inputDeviceIndex, Log);
        _nativeSource.NoiseGateEnabled = _noiseGateEnabled;
        _nativeSource.NoiseGateThreshold = _noiseGateThreshold;
        _nativeSource.NoiseGateHoldMs = _noiseGateHoldMs;
        _audioSink = _audio.CrearSumidero(encoder, _outputDeviceIndex, Log);

        var session = new DiagnosticVoIPMediaSession(new MediaEndPoints { AudioSource = _nativeSource, AudioSink = _audioSink }, Log);
        int clockRate = 8000, audioPayloadType = -1;

        session.OnAudioFormatNegotiated += format =>
        {
            clockRate = format.RtpClockRate;
            audioPayloadType = format.FormatID;
            _negotiatedCodec = $"{format.Codec}/{format.ClockRate}";
            Log($"Codec negociado: {_negotiatedCodec}");
            CodecNegotiated?.Invoke(_negotiatedCodec);
        };

        session.OnRtpPacketSent += _ => Interlocked.Increment(ref _packetsTx);

        session.OnRtpPacketReceived += packet =>
        {
            var now = DateTime.UtcNow;
            _packetsRx++;
            // Huecos en la secuencia (16 bits, con vuelta) = paquetes perdidos; los repetidos o
            // atrasados no cuentan.
            if (_lastSeqNumber >= 0)
            {
                int gap = (ushort)(packet.SequenceNumber - _lastSeqNumber);
                if (gap > 1 && gap < 0x8000) _packetsLost += gap - 1;
                if (gap == 0 || gap >= 0x8000) return;
            }
            _lastSeqNumber = packet.SequenceNumber;
            // Jitter RFC 3550: J += (|D| - J) / 16, con D la diferencia de tránsito entre dos paquetes
            // de audio, en ms (los eventos DTMF repiten la marca de tiempo de su inicio).
            if (packet.PayloadType != audioPayloadType) return;
            if (_lastRxTime != DateTime.MinValue)
            {
                double arrivalMs = (now - _lastRxTime).TotalMilliseconds;
                double rtpMs = (int)(packet.Timestamp - _lastRtpTimestamp) * 1000.0 / clockRate;
                _jitter += (Math.Abs(arrivalMs - rtpMs) - _jitter) / 16;
            }
            _lastRxTime = now;
            _lastRtpTimestamp = packet.Timestamp;
        };

        return session;
    }
}

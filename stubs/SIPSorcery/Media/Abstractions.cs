// Replacement of the SIPSorcery library for this project: audio source/sink contracts and formats.
namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, PCMA, G722 }

public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000 }

/// <summary>An audio format as carried in SDP: codec, RTP payload type and clock rates.</summary>
public readonly struct AudioFormat
{
    public AudioCodecsEnum Codec { get; }
    /// <summary>RTP payload type (0 for PCMU, 8 for PCMA).</summary>
    public int FormatID { get; }
    /// <summary>Sampling rate of the audio.</summary>
    public int ClockRate { get; }
    /// <summary>Rate of the RTP timestamp.</summary>
    public int RtpClockRate { get; }

    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int rtpClockRate)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        RtpClockRate = rtpClockRate;
    }

    /// <summary>Name in an SDP rtpmap line, e.g. "PCMU".</summary>
    public string FormatName => Codec.ToString();

    /// <summary>True for the default value (no format set).</summary>
    public bool IsEmpty() => ClockRate == 0;
}

public class EncodedAudioFrame
{
    public AudioFormat AudioFormat { get; }
    public byte[] EncodedAudio { get; }

    public EncodedAudioFrame(AudioFormat audioFormat, byte[] encodedAudio)
    {
        AudioFormat = audioFormat;
        EncodedAudio = encodedAudio;
    }
}

/// <param name="durationRtpUnits">Length of the sample in RTP timestamp units.</param>
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
public delegate void SourceErrorDelegate(string errorMessage);
public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);

/// <summary>Where a media session takes the audio to send from: encoded samples in the format set with SetAudioSourceFormat.</summary>
public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    event RawAudioSampleDelegate? OnAudioSourceRawSample;
    event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    event SourceErrorDelegate? OnAudioSourceError;

    Task StartAudio();
    Task PauseAudio();
    Task ResumeAudio();
    Task CloseAudio();
    List<AudioFormat> GetAudioSourceFormats();
    void SetAudioSourceFormat(AudioFormat audioFormat);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    bool HasEncodedAudioSubscribers();
    bool IsAudioSourcePaused();
    void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
}

/// <summary>Where a media session hands the audio it receives.</summary>
public interface IAudioSink
{
    event SourceErrorDelegate? OnAudioSinkError;

    List<AudioFormat> GetAudioSinkFormats();
    void SetAudioSinkFormat(AudioFormat audioFormat);
    void GotAudioRtp(System.Net.IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
    void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    Task StartAudioSink();
    Task PauseAudioSink();
    Task ResumeAudioSink();
    Task CloseAudioSink();
    bool IsAudioSinkPaused();
}

public class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}

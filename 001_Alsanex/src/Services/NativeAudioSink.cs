/*
 * Decodes incoming RTP audio frames and plays them through NAudio on a chosen output device. The
 * playback device is built lazily. SetAudioSinkFormat or the first non-empty encoded frame picks
 * the sample rate, and InitPlaybackDevice then builds a new buffer and WaveOutEvent under
 * _initLock. Later frames are decoded with the shared encoder and appended to that buffer. The
 * started and paused flags decide whether the device plays and whether frames are accepted.
 * CloseAudioSink, which Dispose also runs, tears everything down and sets _isClosed, so a later
 * init cannot rebuild the device.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace Alsanex.Services;

/// <summary>
/// Sumidero de audio del softphone sobre NAudio (<c>WaveOutEvent</c> + <c>BufferedWaveProvider</c>):
/// decodifica los frames RTP recibidos y los reproduce en el dispositivo de salida elegido.
/// </summary>
public class NativeAudioSink : Costuras.ISumideroAudioSoftphone, IAudioSink, IDisposable
{
    /// <summary>
    /// Replaced as a pair with _waveProvider by InitPlaybackDevice and nulled by CloseAudioSink;
    /// GotAudioSample reads the buffer without taking _initLock.
    /// </summary>
    private NAudio.Wave.WaveOutEvent _waveOut;
    private NAudio.Wave.BufferedWaveProvider _waveProvider;
    private readonly int _deviceIndex;
    private readonly SIPSorcery.Media.AudioEncoder _audioEncoder;
    /// <summary>
    /// A copy of the encoder's formats; RestrictFormats removes from it, and GetAudioSinkFormats
    /// hands out this same list, so callers see the removals.
    /// </summary>
    private readonly List<SIPSorceryMedia.Abstractions.AudioFormat> _supportedFormats;
    private bool _isStarted;
    private bool _isPaused;
    private bool _isClosed;
    private readonly object _initLock = new object();
    /// <summary>
    /// Set only after a device opens successfully; while it stays false, every encoded frame tries
    /// InitPlaybackDevice again.
    /// </summary>
    private bool _playbackInitialized;
    private Action<string> _logAction;
    /// <summary>
    /// Counts decoded frames and decode failures alike; the first-frame logs and the throttled
    /// error log both key off it.
    /// </summary>
    private int _sampleCount;

    public NativeAudioSink(SIPSorcery.Media.AudioEncoder encoder, int outputDeviceIndex, Action<string> logAction = null)
    {
        _audioEncoder = encoder;
        _deviceIndex = outputDeviceIndex;
        _logAction = logAction;
        _supportedFormats = new List<SIPSorceryMedia.Abstractions.AudioFormat>(encoder.SupportedFormats);
    }

    private void Log(string msg)
    {
        _logAction?.Invoke(msg);
    }

    /// <summary>
    /// Playback rate for a format: G.722 is played back at 16kHz, every other codec at its clock rate.
    /// </summary>
    private int GetActualSampleRate(SIPSorceryMedia.Abstractions.AudioFormat format)
    {
        if (format.Codec == SIPSorceryMedia.Abstractions.AudioCodecsEnum.G722)
            return 16000;
        // For example, PCMU with ClockRate 8000 plays at 8000 Hz.
        return format.ClockRate;
    }

    public List<SIPSorceryMedia.Abstractions.AudioFormat> GetAudioSinkFormats()
    {
        return _supportedFormats;
    }

    public void SetAudioSinkFormat(SIPSorceryMedia.Abstractions.AudioFormat audioFormat)
    {
        int playbackRate = GetActualSampleRate(audioFormat);
        Log($"🔊 NativeAudioSink SetFormat: {audioFormat.Codec} (ClockRate={audioFormat.ClockRate}, PlaybackRate={playbackRate}Hz)");
        // Every call builds a fresh device and buffer, so any audio still buffered is dropped.
        InitPlaybackDevice(playbackRate);
    }

    private void InitPlaybackDevice(int sampleRate)
    {
        lock (_initLock)
        {
            // Checked under the same lock CloseAudioSink takes, so a frame arriving after close
            // cannot recreate the device.
            if (_isClosed) return;

            NAudio.Wave.WaveOutEvent? device = null;
            try
            {
                // Tear down any existing device
                if (_waveOut != null)
                {
                    try { _waveOut.Stop(); } catch { }
                    try { _waveOut.Dispose(); } catch { }
                    _waveOut = null;
                }

                // 16-bit mono matches the short samples the decoder returns, once they are turned
                // into bytes in GotEncodedMediaFrame.
                var waveFormat = new NAudio.Wave.WaveFormat(sampleRate, 16, 1);
                // With DiscardOnBufferOverflow set, audio that arrives faster than it plays is
                // dropped rather than making AddSamples throw.
                _waveProvider = new NAudio.Wave.BufferedWaveProvider(waveFormat)
                {
                    DiscardOnBufferOverflow = true
                };

                device = new NAudio.Wave.WaveOutEvent { DeviceNumber = _deviceIndex };
                device.Init(_waveProvider);
                // If the sink is not started yet, or is paused, the device stays idle until
                // StartAudioSink or ResumeAudioSink plays it.
                if (_isStarted && !_isPaused)
                    device.Play();
                _waveOut = device;
                _playbackInitialized = true;
                Log($"🔊 Playback device inicializado: device={_deviceIndex}, rate={sampleRate}Hz");
            }
            catch (Exception ex)
            {
                Log($"⚠️ Error inicializando playback: {ex.Message}");
                // The old device is already torn down at this point, so after a failure _waveOut
                // stays null and subscribers get the message.
                try { device?.Dispose(); } catch { }
                OnAudioSinkError?.Invoke(ex.Message);
            }
        }
    }

    public event SIPSorceryMedia.Abstractions.SourceErrorDelegate OnAudioSinkError;

    public System.Threading.Tasks.Task StartAudioSink()
    {
        if (!_isStarted)
        {
            _isStarted = true;
            _isPaused = false;
            // When StartAudioSink runs before any format is known, playback begins later inside
            // InitPlaybackDevice through the _isStarted flag.
            try { if (_playbackInitialized && _waveOut != null) _waveOut.Play(); }
            catch (Exception ex) { Log($"⚠️ StartAudioSink Play error (no-fatal): {ex.Message}"); }
            Log("🔊 NativeAudioSink iniciado");
        }
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task PauseAudioSink()
    {
        // While paused, both frame handlers drop input instead of buffering it.
        _isPaused = true;
        _waveOut?.Pause();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task ResumeAudioSink()
    {
        _isPaused = false;
        _waveOut?.Play();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task CloseAudioSink()
    {
        lock (_initLock)
        {
            if (!_isClosed)
            {
                _isClosed = true;
                // Marking the sink paused as well makes both frame handlers drop anything that
                // arrives after close.
                _isPaused = true;
                _isStarted = false;
                if (_waveOut != null)
                {
                    try { _waveOut.Stop(); _waveOut.Dispose(); }
                    catch { }
                    _waveOut = null;
                }
                _waveProvider = null;
                _playbackInitialized = false;
                Log("🔊 NativeAudioSink cerrado");
            }
        }
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public void GotAudioSample(byte[] pcmSample)
    {
        // Bytes are appended as they come, with no decoding or resampling.
        if (_waveProvider != null && !_isPaused)
        {
            _waveProvider.AddSamples(pcmSample, 0, pcmSample.Length);
            _sampleCount++;
            if (_sampleCount == 1)
            {
                Log($"🔊 Primer sample PCM recibido: {pcmSample.Length} bytes");
            }
        }
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame)
    {
        if (_isPaused || _isClosed) return;

        SIPSorceryMedia.Abstractions.AudioFormat format = encodedMediaFrame.AudioFormat;
        if (format.IsEmpty()) return;

        try
        {
            // Auto-detect codec on first frame and init playback device at correct rate.
            if (!_playbackInitialized)
            {
                int actualRate = GetActualSampleRate(format);
                Log($"🔊 Auto-detectado codec del primer frame: {format.Codec} (ClockRate={format.ClockRate}, PlaybackRate={actualRate}Hz)");
                InitPlaybackDevice(actualRate);
            }

            // The frame is dropped if no buffer exists, for example after CloseAudioSink has
            // nulled it.
            if (_waveProvider == null) return;

            short[] decodedSample = _audioEncoder.DecodeAudio(encodedMediaFrame.EncodedAudio, format);
            // Two bytes per sample: 160 decoded samples give 320 bytes, copied raw from the short
            // array.
            byte[] pcmBytes = new byte[decodedSample.Length * 2];
            Buffer.BlockCopy(decodedSample, 0, pcmBytes, 0, pcmBytes.Length);
            _waveProvider.AddSamples(pcmBytes, 0, pcmBytes.Length);
            _sampleCount++;

            if (_sampleCount == 1)
            {
                Log($"🔊 Primer frame decodificado: {encodedMediaFrame.EncodedAudio.Length}B encoded → {pcmBytes.Length}B PCM ({format.Codec})");
            }
        }
        catch (Exception ex)
        {
            _sampleCount++;
            // Because the counter is shared with successful frames, the error log fires whenever
            // the combined count reaches a multiple of 500.
            if (_sampleCount % 500 == 0) // log errors every 500 frames instead of every frame
            {
                Log($"⚠️ Error decodificando audio: {ex.Message}");
            }
        }
    }

    [Obsolete("Use GotEncodedMediaFrame instead.")]
    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
    }

    public void RestrictFormats(Func<SIPSorceryMedia.Abstractions.AudioFormat, bool> filter)
    {
        // FindAll builds a separate list first, so removing items from _supportedFormats during
        // the loop is allowed.
        foreach (var item in _supportedFormats.FindAll(x => filter(x) == false))
        {
            _supportedFormats.Remove(item);
        }
    }

    public bool IsAudioSinkPaused() => _isPaused;

    public void Dispose()
    {
        // The task is already completed, and a second close does nothing because of _isClosed.
        CloseAudioSink().Wait();
    }
}

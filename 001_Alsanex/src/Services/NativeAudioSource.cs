using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using Alsanex.Costuras;

namespace Alsanex.Services
{
    /// Fuente de audio nativa usando NAudio WaveIn.
    /// Implementa noise gate con histéresis anti-fluttering; con la puerta cerrada envía silencio digital.
    public class NativeAudioSource : IFuenteAudioSoftphone
    {
        private WaveInEvent? _waveIn;
        private readonly int _deviceIndex;
        private bool _isPaused;
        private bool _isStarted;
        private readonly AudioEncoder _audioEncoder;
        private AudioFormat? _sendingFormat;
        private readonly List<AudioFormat> _supportedFormats;
        private volatile bool _noiseGateEnabled;

        // Noise gate con histéresis para evitar clicks/fluttering
        private volatile bool _gateOpen = true;
        private int _noiseGateThreshold = 200;       // Umbral RMS para mantener abierta (reapertura: 5x)
        private int _noiseGateHoldMs = 2000;         // ms de holdover antes de silenciar
        private DateTime _lastVoiceTimestamp = DateTime.MinValue;
        private Action<string>? _logAction;

        private int _rmsLogCounter;
        private int _packetCounter;

        public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        public event SourceErrorDelegate? OnAudioSourceError;
        public event RawAudioSampleDelegate? OnAudioSourceRawSample;
        public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;

        private void Log(string msg) => _logAction?.Invoke(msg);

        /// Habilita o deshabilita la puerta de ruido.
        public bool NoiseGateEnabled
        {
            get => _noiseGateEnabled;
            set => _noiseGateEnabled = value;
        }

        /// Estado actual de la puerta de ruido (true = abierta/enviando voz).
        public bool GateOpen
        {
            get => _gateOpen;
            set => _gateOpen = value;
        }

        /// Umbral RMS para detectar voz (default 200).
        public int NoiseGateThreshold
        {
            get => _noiseGateThreshold;
            set => _noiseGateThreshold = value;
        }

        /// Milisegundos de holdover tras detectar voz antes de cerrar la puerta (default 2000ms).
        public int NoiseGateHoldMs
        {
            get => _noiseGateHoldMs;
            set => _noiseGateHoldMs = value;
        }

        public NativeAudioSource(
            AudioEncoder encoder,
            int inputDeviceIndex,
            Action<string>? logAction = null)
        {
            _audioEncoder = encoder;
            _deviceIndex = inputDeviceIndex;
            _logAction = logAction;
            _supportedFormats = new List<AudioFormat>(_audioEncoder.SupportedFormats);
        }

        /// Reabre la puerta de ruido y reinicia el holdover.
        public void ResetGate()
        {
            _gateOpen = true;
            _lastVoiceTimestamp = DateTime.UtcNow;
        }

        public Task StartAudio()
        {
            // A second call while capture is running does nothing. If starting fails, the device is
            // released and _isStarted stays false, so a later call will try again.
            if (_isStarted) return Task.CompletedTask;

            try
            {
                // Determinar sample rate del codec para WaveIn
                int sampleRate = 8000; // PCMU default
                // The capture rate is fixed when capture starts. SetAudioSourceFormat must
                // therefore be called before StartAudio, or capture stays at 8000 Hz.
                if (_sendingFormat.HasValue && _sendingFormat.Value.ClockRate > 0)
                {
                    sampleRate = _sendingFormat.Value.ClockRate;
                    // El encoder G.722 necesita 16kHz de audio
                    if (_sendingFormat.Value.Codec == AudioCodecsEnum.G722)
                        sampleRate = 16000;
                }

                _waveIn = new WaveInEvent
                {
                    DeviceNumber = _deviceIndex,
                    WaveFormat = new WaveFormat(sampleRate, 16, 1),
                    BufferMilliseconds = 20
                };

                _waveIn.DataAvailable += WaveIn_DataAvailable;
                _waveIn.RecordingStopped += (s, e) =>
                {
                    if (e.Exception != null)
                        OnAudioSourceError?.Invoke(e.Exception.Message);
                };

                _waveIn.StartRecording();
                _isStarted = true;
                _isPaused = false;
                Log($"🎤 NativeAudioSource iniciado: device={_deviceIndex}, sampleRate={sampleRate}Hz, codec={_sendingFormat?.Codec}");
            }
            catch (Exception ex)
            {
                Log($"⚠️ Error iniciando NativeAudioSource: {ex.Message}");
                CloseAudio();
                OnAudioSourceError?.Invoke(ex.Message);
            }

            return Task.CompletedTask;
        }

        private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
        {
            // No procesar si está pausado o no hay codec negociado
            if (_isPaused || !_sendingFormat.HasValue || e.BytesRecorded == 0)
                return;

            try
            {
                // Convertir bytes a short[] (16-bit PCM)
                int sampleCount = e.BytesRecorded / 2;
                short[] pcmSamples = new short[sampleCount];
                // The buffer holds 16-bit mono PCM in machine byte order. An odd trailing byte is
                // copied but falls outside sampleCount.
                Buffer.BlockCopy(e.Buffer, 0, pcmSamples, 0, e.BytesRecorded);

                // Noise gate con histéresis anti-fluttering.
                // Abre con holdover para evitar diálogos cortados al inicio.
                // Cierra tras holdover, pero NO detiene el envío RTP: envía
                // silencio digital continuo para que el PBX 3CX no pierda su
                // cache de RTP source y no emita beeps en cada reapertura.
                if (_noiseGateEnabled && !_isPaused)
                {
                    double sumSq = 0;
                    for (int i = 0; i < sampleCount; i++)
                        sumSq += (double)pcmSamples[i] * pcmSamples[i];
                    // sampleCount is at least 1 here because BytesRecorded is not zero. If
                    // BytesRecorded were 1, sampleCount would be 0 and this would divide by zero.
                    var rms = Math.Sqrt(sumSq / sampleCount);
                    // The gate reopens only above five times the threshold, so with the default
                    // 200 it closes at RMS 200 or below but reopens only above 1000. This gap
                    // keeps the gate from flickering on noise that sits near the threshold.
                    int reopenThreshold = _noiseGateThreshold * 5; // histerésis: 5x el umbral

                    _rmsLogCounter++;
                    // Logs the RMS about every 100 blocks, which is roughly every two seconds with
                    // 20 ms buffers.
                    if (_rmsLogCounter >= 100)
                    {
                        _rmsLogCounter = 0;
                        Log($"🏠 RMS={rms:F0} threshold={_noiseGateThreshold} reopen={reopenThreshold} gate={(_gateOpen ? "OPEN" : "CLOSED")}");
                    }

                    if (_gateOpen)
                    {
                        if (rms > _noiseGateThreshold)
                        {
                            _lastVoiceTimestamp = DateTime.UtcNow;
                        }
                        else if ((DateTime.UtcNow - _lastVoiceTimestamp).TotalMilliseconds > _noiseGateHoldMs)
                        {
                            _gateOpen = false;
                            Log($"🔇 Gate CLOSED (RMS={rms:F0}) — enviando silencio digital (RTP no se corta)");
                        }
                    }
                    else if (rms > reopenThreshold)
                    {
                        _gateOpen = true;
                        _lastVoiceTimestamp = DateTime.UtcNow;
                        Log($"🔊 Gate OPEN (RMS={rms:F0}, requería >{reopenThreshold})");
                    }

                    // Gate cerrado: reemplazar audio con silencio digital (todo ceros).
                    // Esto mantiene el flujo RTP vivo y el PBX ve paquetes continuos.
                    if (!_gateOpen)
                    {
                        // Zeroed samples are still encoded and sent, so the packet stream never
                        // stops while the gate is closed.
                        Array.Clear(pcmSamples, 0, pcmSamples.Length);
                    }
                }

                // Codificar al formato negociado (silencio o audio)
                byte[] encoded = _audioEncoder.EncodeAudio(pcmSamples, _sendingFormat!.Value);

                if (encoded.Length > 0)
                {
                    // Calcular duración en timestamp RTP
                    uint duration = (uint)((double)pcmSamples.Length / (_sendingFormat.Value.ClockRate / 1000.0) * (_sendingFormat.Value.RtpClockRate / 1000.0));

                    _packetCounter++;
                    if (_packetCounter == 1)
                        Log($"📦 Primer paquete codificado: {encoded.Length}B, duration={duration}");

                    OnAudioSourceEncodedSample?.Invoke(duration, encoded);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only when the packet count is a multiple of 500. Because the
                // counter does not move while encoding fails, a repeating error before the first
                // packet is logged every time.
                if (_packetCounter % 500 == 0)
                    Log($"⚠️ Error procesando audio: {ex.Message}");
            }
        }

        public Task PauseAudio()
        {
            _isPaused = true;
            return Task.CompletedTask;
        }

        public Task ResumeAudio()
        {
            _isPaused = false;
            // Reabrir puerta inmediatamente para evitar clipping post-hold
            if (_noiseGateEnabled)
            {
                // Opening the gate and restarting the hold period means speech right after a
                // resume is not cut off by the gate closing while the call was paused.
                _gateOpen = true;
                _lastVoiceTimestamp = DateTime.UtcNow;
            }
            return Task.CompletedTask;
        }

        public Task CloseAudio()
        {
            // _isPaused is set before the handler is removed, so any block already being delivered
            // returns without sending.
            _isStarted = false;
            _isPaused = true;

            if (_waveIn != null)
            {
                try
                {
                    _waveIn.DataAvailable -= WaveIn_DataAvailable;
                    _waveIn.StopRecording();
                    _waveIn.Dispose();
                }
                catch { /* ignore cleanup errors */ }
                _waveIn = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the same list that RestrictFormats changes, not a copy.
        /// </summary>
        public List<AudioFormat> GetAudioSourceFormats() => _supportedFormats;

        public void SetAudioSourceFormat(AudioFormat audioFormat)
        {
            _sendingFormat = audioFormat;
            Log($"🎙️ NativeAudioSource codec: {audioFormat.Codec} ({audioFormat.ClockRate}Hz)");
        }

        public void RestrictFormats(Func<AudioFormat, bool> filter)
        {
            // The list is copied with ToList first so removing items does not change the
            // collection while it is being enumerated.
            foreach (var format in _supportedFormats.Where(x => !filter(x)).ToList())
            {
                _supportedFormats.Remove(format);
            }
        }

        public bool HasEncodedAudioSubscribers()
        {
            return OnAudioSourceEncodedSample != null;
        }

        public bool IsAudioSourcePaused() => _isPaused;

        public bool IsStarted => _isStarted;


        /// <summary>
        /// Método requerido por SIPSorcery para compatibilidad.
        /// No se usa cuando emitimos OnAudioSourceEncodedSample directamente.
        /// </summary>
        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
        {
            // No-op: emitimos encoded directamente
        }

        public void Dispose()
        {
            // CloseAudio finishes synchronously, so waiting on it does not block.
            CloseAudio().Wait();
        }
    }
}

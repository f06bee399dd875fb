using System;
using Alsanex.Controls;
using Alsanex.Costuras;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace Alsanex.Services;

/// <summary>
/// Costura de audio del softphone sobre NAudio: crea la fuente (<c>NativeAudioSource</c>) y el
/// sumidero (<c>NativeAudioSink</c>) en el dispositivo elegido y reproduce el ringback local.
/// </summary>
public sealed class AudioSoftphoneNAudio : IAudioSoftphone
{
    public IFuenteAudioSoftphone CrearFuente(AudioEncoder encoder, int dispositivo, Action<string>? log)
        => new NativeAudioSource(encoder, dispositivo, log);

    public ISumideroAudioSoftphone CrearSumidero(AudioEncoder encoder, int dispositivo, Action<string>? log)
        => new NativeAudioSink(encoder, dispositivo, log);

    private readonly object _ringbackLock = new();
    private WaveOutEvent? _ringbackPlayer;
    private LoopStream? _ringbackLoop;

    public void IniciarRingback(int dispositivoSalida, Action<string>? log)
    {
        lock (_ringbackLock)
        {
            // Only one ringback plays at a time; a second call while it is playing does nothing,
            // so PararRingback must run before another one can start.
            if (_ringbackPlayer != null) return;

            WaveOutEvent? player = null;
            try
            {
                var tone = new SineWaveProvider(425, 0.18f);
                // The sine tone is gated by LoopStream with the values 1500 and 3000, giving the
                // on/off ringback cadence; its output is what the player loops until stopped.
                _ringbackLoop = new LoopStream(tone, 1500, 3000);
                player = new WaveOutEvent { DeviceNumber = dispositivoSalida };
                player.Init(_ringbackLoop);
                player.Play();
                _ringbackPlayer = player;
                log?.Invoke("Ringback local iniciado (180 Ringing sin early media)");
            }
            catch (Exception ex)
            {
                // If the device fails to open, what was created is released, nothing is stored and
                // the failure is only logged, so a later call can try again.
                try { player?.Dispose(); _ringbackLoop?.Dispose(); } catch { }
                _ringbackLoop = null;
                log?.Invoke($"Error iniciando ringback: {ex.Message}");
            }
        }
    }

    public void PararRingback()
    {
        lock (_ringbackLock)
        {
            try
            {
                // Stop before Dispose so the playback thread ends before the device is released;
                // the loop stream is disposed only after the player stops reading it.
                _ringbackPlayer?.Stop();
                _ringbackPlayer?.Dispose();
                _ringbackPlayer = null;
                _ringbackLoop?.Dispose();
                _ringbackLoop = null;
            }
            catch { }
        }
    }
}

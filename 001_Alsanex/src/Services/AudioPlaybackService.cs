using System.IO;
using Alsanex.Costuras;
using NAudio.Wave;

namespace Alsanex.Services;

/// <summary>
/// Reproductor del lector y de la salida de voz del asistente: PCM float32 (little-endian, intercalado)
/// por NAudio <c>WaveOutEvent</c> en la salida predeterminada. Una reproducción nueva corta la anterior.
/// </summary>
public sealed class AudioPlaybackService : IReproductorAudio
{
    private readonly object _lock = new();
    private WaveOutEvent? _salida;

    public bool IsPlaying { get { lock (_lock) return _salida != null; } }

    /// <summary>Termina cuando acaba el audio, cuando se llama a <see cref="Stop"/> o cuando se cancela.</summary>
    public async Task PlayAsync(byte[] pcmFloat32, int sampleRate, int channels, CancellationToken ct)
    {
        Stop();
        if (ct.IsCancellationRequested || pcmFloat32.Length == 0) return;

        using var audio = new RawSourceWaveStream(new MemoryStream(pcmFloat32), WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
        using var salida = new WaveOutEvent();
        var fin = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        salida.PlaybackStopped += (_, e) =>
        {
            if (e.Exception != null) fin.TrySetException(e.Exception);
            else fin.TrySetResult();
        };
        salida.Init(audio);
        lock (_lock) _salida = salida;
        try
        {
            salida.Play();
            using (ct.Register(() => salida.Stop()))
                await fin.Task;
        }
        finally
        {
            lock (_lock) { if (_salida == salida) _salida = null; }
        }
    }

    public void Stop()
    {
        WaveOutEvent? salida;
        lock (_lock) salida = _salida;
        salida?.Stop();
    }

    public void Dispose() => Stop();
}

namespace Alsanex.Costuras;

/// <summary>
/// Reproduce el audio de voz (PCM float32 little-endian).
/// </summary>
public interface IReproductorAudio : IDisposable
{
    bool IsPlaying { get; }

    /// <summary>Termina cuando acaba el audio, o al cancelarse o pararse.</summary>
    Task PlayAsync(byte[] pcmFloat32, int sampleRate, int channels, CancellationToken ct);

    void Stop();
}

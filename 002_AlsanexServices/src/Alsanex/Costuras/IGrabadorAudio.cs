namespace Alsanex.Costuras;

/// <summary>
/// Grabación del micrófono para el dictado.
/// </summary>
public interface IGrabadorAudio
{
    bool IsRecording { get; }

    void Start();

    /// <summary>
    /// Para y devuelve un WAV de 16 kHz mono 16 bits con su cabecera de 44 bytes
    /// (32000 bytes por segundo de audio).
    /// </summary>
    byte[] Stop();

    /// <summary>Para y descarta lo grabado.</summary>
    void Cancel();

    /// <summary>Trozos de PCM mientras se graba (sólo si <see cref="EntregaTrozos"/>).</summary>
    event Action<byte[]> TrozoGrabado;

    /// <summary>Si la grabación entrega trozos por <see cref="TrozoGrabado"/>.</summary>
    bool EntregaTrozos { get; }

    /// <summary>Frecuencia de muestreo de los trozos, en Hz.</summary>
    int FrecuenciaTrozos { get; }
}

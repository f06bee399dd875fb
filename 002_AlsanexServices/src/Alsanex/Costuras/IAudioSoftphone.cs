using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace Alsanex.Costuras;

/// <summary>
/// Frontera del audio del teléfono (softphone): el motor SIP pasa por aquí para abrir
/// la fuente/sumidero de audio y el tono de llamada.
/// </summary>
public interface IAudioSoftphone
{
    /// <param name="encoder">Codificador SIPSorcery para el envío.</param>
    /// <param name="dispositivo">
    /// Dispositivo de entrada a usar. <c>-1</c> = el predeterminado del sistema.
    /// </param>
    /// <param name="log">Destino de los mensajes de registro.</param>
    IFuenteAudioSoftphone CrearFuente(AudioEncoder encoder, int dispositivo, System.Action<string> log);

    /// <param name="dispositivo">Dispositivo de salida a usar (<c>-1</c> = el predeterminado del sistema).</param>
    /// <param name="log">Destino de los mensajes de registro.</param>
    ISumideroAudioSoftphone CrearSumidero(AudioEncoder encoder, int dispositivo, System.Action<string> log);

    /// <param name="dispositivoSalida">
    /// Dónde se oye el tono. <c>-1</c> = el predeterminado.
    /// </param>
    /// <param name="log">Eventos sueltos del tono.</param>
    void IniciarRingback(int dispositivoSalida, System.Action<string> log);
    /// <summary>
    /// Stops the tone started by IniciarRingback.
    /// </summary>
    void PararRingback();
}

/// <summary>
/// Fuente de audio local del softphone, con puerta de ruido (noise gate).
/// </summary>
public interface IFuenteAudioSoftphone : IAudioSource
{
    /// <summary>
    /// Turns gating on or off as a whole; GateOpen is the gate's current state while it runs.
    /// </summary>
    bool NoiseGateEnabled { get; set; }
    /// <summary>
    /// Settable, so callers can force the gate open or closed directly, besides ResetGate.
    /// </summary>
    bool GateOpen { get; set; }
    /// <summary>Umbral del gate.</summary>
    int NoiseGateThreshold { get; set; }
    /// <summary>Aguante del gate, en ms.</summary>
    int NoiseGateHoldMs { get; set; }

    /// <summary>Reinicia el estado del gate.</summary>
    void ResetGate();
}

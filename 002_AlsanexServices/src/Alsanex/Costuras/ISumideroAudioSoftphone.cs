using SIPSorceryMedia.Abstractions;

namespace Alsanex.Costuras;

/// <summary>
/// Sumidero de audio del softphone: reproduce lo que llega por RTP. El motor SIP lo arranca
/// (<c>StartAudioSink</c>) al empezar la llamada y lo cierra (<c>CloseAudioSink</c>) al acabar.
/// </summary>
public interface ISumideroAudioSoftphone : IAudioSink
{
}

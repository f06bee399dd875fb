namespace Alsanex.Services;

/// <summary>
/// States of the single current call; Idle means no call is active.
/// </summary>
public enum SipCallState
{
    Idle,
    Connecting,   // INVITE enviado, sin respuesta todavía
    Ringing,      // 180 Ringing recibido
    IncomingCall, // recibiendo INVITE entrante
    /// <summary>
    /// Call answered and audio flowing both ways.
    /// </summary>
    InCall,
    OnHold,
}

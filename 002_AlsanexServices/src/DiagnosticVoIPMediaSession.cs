using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Alsanex.Services;

/// <summary>
///  Media session con logging adicional para diagnóstico de por qué Start() no se ejecuta o falla.
///  Se usa SOLO temporalmente para diagnosticar problemas de AutoStart en esta instalacion.
/// </summary>
public class DiagnosticVoIPMediaSession : VoIPMediaSession
{
    private readonly System.Action<string>? _log;

    /// <summary>
    /// The base receives no bind address, port 0 and no video source, so this session is audio-only
    /// on an OS-chosen port; the log action may be null and then nothing is logged.
    /// </summary>
    public DiagnosticVoIPMediaSession(MediaEndPoints mediaEndPoints, System.Action<string>? logAction = null)
        : base(mediaEndPoints, (IPAddress?)null, 0, (VideoTestPatternSource?)null)
    {
        _log = logAction;
    }

    public override async Task Start()
    {
        try
        {
            _log?.Invoke("🔬 DiagnosticVoIPMediaSession.Start() - ENTRANDO");
            await base.Start().ConfigureAwait(false);
            _log?.Invoke("🔬 DiagnosticVoIPMediaSession.Start() - COMPLETADO OK");
        }
        catch (Exception ex)
        {
            _log?.Invoke($"🔬❌ DiagnosticVoIPMediaSession.Start() EXCEPCIÓN: {ex.GetType().Name}: {ex.Message}");
            _log?.Invoke($"🔬❌ Stack: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                _log?.Invoke($"🔬❌ Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }
            // Rethrown after logging so callers see the same failure as with the plain base
            // session.
            throw;
        }
    }
}

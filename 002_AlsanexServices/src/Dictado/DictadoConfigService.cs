using System.Text.Json;

namespace Alsanex.Services.Dictado;

/// <summary>
/// La configuración de dictado del agente: se pide a <c>GET /api/dictado/config</c> tras el
/// DICTADO_BOOTSTRAP de la página y se avisa a los orquestadores de cada carga o de su falta.
/// </summary>
public class DictadoConfigService
{
    private readonly HttpClient _http;

    /// <summary>Sube con cada Bootstrap/Teardown: una respuesta de antes no pisa lo de después.</summary>
    private int _generacion;
    private DateTime? _ultimaCarga;

    public DictadoConfigService(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public event Action<DictadoConfig>? ConfigUpdated;

    public event Action<string>? ConfigUnavailable;

    public bool IsBootstrapped { get; private set; }
    public string ApiBaseUrl { get; private set; } = "";
    public int CuentaId { get; private set; }
    public string AgenteId { get; private set; } = "";
    public DictadoConfig? Current { get; private set; }

    public void Bootstrap(string apiBaseUrl, int cuentaId, string agenteId)
    {
        Interlocked.Increment(ref _generacion);
        ApiBaseUrl = apiBaseUrl ?? "";
        CuentaId = cuentaId;
        AgenteId = agenteId ?? "";
        IsBootstrapped = true;
        DictadoLogger.Log($"[Config] Bootstrap: api={ApiBaseUrl} cuenta={CuentaId} agente={AgenteId}");
    }

    /// <summary>
    /// Pide la configuración. Si llega, la guarda en <see cref="Current"/> y lanza
    /// <see cref="ConfigUpdated"/>; si falla por lo que sea, lo anota y lanza
    /// <see cref="ConfigUnavailable"/>.
    /// </summary>
    public async Task ReloadAsync()
    {
        if (!IsBootstrapped)
        {
            Fallo("sin bootstrap");
            return;
        }
        var generacion = Volatile.Read(ref _generacion);
        DictadoConfig? cfg;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl.TrimEnd('/') + "/api/dictado/config");
            req.Headers.Add("X-Cuenta-Id", CuentaId.ToString());
            req.Headers.Add("X-Agente-Id", AgenteId);
            SesionAgente.Aplicar(req);
            using var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Fallo($"HTTP {(int)resp.StatusCode}: {body}");
                return;
            }
            cfg = JsonSerializer.Deserialize<DictadoConfig>(body);
        }
        catch (Exception ex)
        {
            Fallo(ex.Message);
            return;
        }
        if (cfg == null)
        {
            Fallo("respuesta vacía");
            return;
        }
        // A Teardown or a new Bootstrap while waiting leaves this answer without effect.
        if (generacion != Volatile.Read(ref _generacion)) return;

        Current = cfg;
        _ultimaCarga = DateTime.UtcNow;
        DictadoLogger.Log($"[Config] Cargada: {cfg.AsistentesIA.Count} asistentes, whisper={cfg.Whisper.Model}, llm={cfg.Llm.Model}");
        ConfigUpdated?.Invoke(cfg);
    }

    /// <summary>Recarga sólo si la última carga buena es más vieja que <paramref name="edad"/> o no la hay.</summary>
    public Task RecargarSiViejaAsync(TimeSpan edad)
    {
        if (!IsBootstrapped) return Task.CompletedTask;
        var ultima = _ultimaCarga;
        if (ultima != null && DateTime.UtcNow - ultima.Value < edad) return Task.CompletedTask;
        return ReloadAsync();
    }

    /// <summary>Olvida el bootstrap y la configuración, y lanza <see cref="ConfigUnavailable"/>.</summary>
    public void Teardown()
    {
        Interlocked.Increment(ref _generacion);
        IsBootstrapped = false;
        ApiBaseUrl = "";
        CuentaId = 0;
        AgenteId = "";
        Current = null;
        _ultimaCarga = null;
        DictadoLogger.Log("[Config] Teardown");
        ConfigUnavailable?.Invoke("teardown");
    }

    private void Fallo(string motivo)
    {
        DictadoLogger.Log("[Config] Configuración no disponible: " + motivo);
        ConfigUnavailable?.Invoke(motivo);
    }
}

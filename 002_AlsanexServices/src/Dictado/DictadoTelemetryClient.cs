/*
 * Posts one dictation record as JSON to the API's /api/dictado/registro endpoint, tagged with
 * account and agent headers. SendAsync checks the bootstrap values, builds the request, passes it
 * to SesionAgente.Aplicar and sends it through a single shared HttpClient. Failures are written to
 * DictadoLogger instead of being returned to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Alsanex.Services.Dictado;

public class DictadoTelemetryClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// With no client supplied, one is created with an 8-second timeout; a timeout then surfaces as
    /// an exception that SendAsync catches and logs.
    /// </summary>
    public DictadoTelemetryClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    public async Task SendAsync(string apiBaseUrl, int cuentaId, string agenteId, RegistroDictadoDto dto)
    {
        // Only the URL and agent are checked; a cuentaId of 0 is still sent.
        if (string.IsNullOrEmpty(apiBaseUrl) || string.IsNullOrEmpty(agenteId))
        {
            DictadoLogger.Log("[Telemetry] Skipped: bootstrap incompleto");
            return;
        }
        try
        {
            var url = apiBaseUrl.TrimEnd('/') + "/api/dictado/registro";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(dto)
            };
            req.Headers.Add("X-Cuenta-Id", cuentaId.ToString());
            req.Headers.Add("X-Agente-Id", agenteId);
            SesionAgente.Aplicar(req);
            using var resp = await _http.SendAsync(req);
            // A non-success status does not throw, so the response body is read here to log the
            // server's reason.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                DictadoLogger.Log($"[Telemetry] HTTP {(int)resp.StatusCode}: {body}");
            }
        }
        catch (Exception ex)
        {
            DictadoLogger.Log("[Telemetry] Error enviando registro: " + ex.Message);
        }
    }
}

/// <summary>
/// JsonPropertyName fixes each camelCase wire name regardless of the serializer's naming policy.
/// </summary>
public class RegistroDictadoDto
{
    [JsonPropertyName("duracionAudioMs")] public int DuracionAudioMs { get; set; }
    [JsonPropertyName("latenciaWhisperMs")] public int LatenciaWhisperMs { get; set; }
    [JsonPropertyName("latenciaLlmMs")] public int LatenciaLlmMs { get; set; }
    [JsonPropertyName("latenciaLlmCompletoMs")] public int? LatenciaLlmCompletoMs { get; set; }
    [JsonPropertyName("latenciaTotalMs")] public int LatenciaTotalMs { get; set; }
    [JsonPropertyName("charsWhisper")] public int CharsWhisper { get; set; }
    [JsonPropertyName("charsLlm")] public int CharsLlm { get; set; }
    [JsonPropertyName("tokensInLlm")] public int? TokensInLlm { get; set; }
    [JsonPropertyName("tokensOutLlm")] public int? TokensOutLlm { get; set; }
    [JsonPropertyName("appDestino")] public string? AppDestino { get; set; }
    [JsonPropertyName("appTipo")] public string? AppTipo { get; set; }
    [JsonPropertyName("conContexto")] public bool ConContexto { get; set; }
    [JsonPropertyName("contextoEnviado")] public string? ContextoEnviado { get; set; }
    /// <summary>
    /// Modo and Resultado default to "dictar" and "ok", so a record that leaves them unset reports
    /// those values.
    /// </summary>
    [JsonPropertyName("modo")] public string Modo { get; set; } = "dictar";
    [JsonPropertyName("resultado")] public string Resultado { get; set; } = "ok";
    [JsonPropertyName("errorMensaje")] public string? ErrorMensaje { get; set; }
    [JsonPropertyName("textoCrudo")] public string? TextoCrudo { get; set; }
    [JsonPropertyName("textoLimpio")] public string? TextoLimpio { get; set; }
    [JsonPropertyName("agenteIaDictadoId")] public string? AgenteIaDictadoId { get; set; }
    [JsonPropertyName("modeloAudioId")] public int? ModeloAudioId { get; set; }
    [JsonPropertyName("modeloLlmId")] public int? ModeloLlmId { get; set; }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Alsanex.Services.Dictado;

/// <summary>
/// Dictado en directo con el modelo en la nube (Soniox). Se abre al empezar a hablar —
/// el permiso y la clave los da la API, y el WebSocket se abre en paralelo con la
/// grabación, que sigue capturando lo que ya se había dicho mientras tanto. Al soltar,
/// el micrófono se para y se le manda a Soniox un mensaje en vacío: «ya no viene más»,
/// y él devuelve el texto entero.
///
/// Robusto por construcción: si algo de esto falla —permiso, el WebSocket, una respuesta a
/// medias, la red, una configuración que Soniox no entiende—, el resultado es el mismo
/// hueco y el dictado cae al que se quedó grabando.
/// </summary>
public sealed class DictadoDirecto
{
    /// <summary>La clave temporal que devuelve <c>/api/dictado/directo</c>. Es una clave
    /// para Soniox: no se escribe en ningún sitio persistente ni aparece en el
    /// resumen.</summary>
    private sealed class Permiso
    {
        [JsonPropertyName("disponible")] public bool Disponible { get; set; }
        [JsonPropertyName("motivo")]     public string? Motivo { get; set; }
        [JsonPropertyName("url")]        public string? Url { get; set; }
        [JsonPropertyName("apiKey")]     public string? ApiKey { get; set; }
        [JsonPropertyName("modelo")]     public string? Modelo { get; set; }
        [JsonPropertyName("terminos")]   public List<string>? Terminos { get; set; }
    }

    /// <summary>Un HttpClient para toda la app: la cabecera del agente se pone en cada
    /// petición.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>El audio que llega de la grabación, también mientras el permiso o el
    /// socket tardan; al completarse el canal se da por terminado. El canal es sin tope
    /// porque quien escribe es la grabación y no debe bloquearse aunque la conexión se
    /// retrase.</summary>
    private readonly Channel<byte[]> _cola = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });

    private readonly CancellationTokenSource _cts = new();

    /// <summary>El texto que devuelve Soniox una vez el mensaje va dicho. Null si no
    /// llega por cualquier causa (y entonces el resultado es el hueco y el dictado cae
    /// al que se quedó grabando).</summary>
    private readonly TaskCompletionSource<string?> _texto =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>En qué fase se quedó lo que sea que no llegó a tiempo, para ver dónde se
    /// va el tiempo en los traspasos lentos o perdidos.</summary>
    private volatile string _estado = "pidiendo permiso a la API";

    private readonly Stopwatch _reloj = Stopwatch.StartNew();
    private long _msPrimerTrozo = -1, _msConectado = -1;
    private long _bytesEncolados;
    private long _bytesEnviados;
    private long _bytesEnColaAlConectar;
    private int _trozosEncolados;

    /// <summary>Lo que se sabe de la sesión hasta el momento, para el log: el audio dicho
    /// y el mandado deben ser el mismo en toda sesión que acaba, y en las caídas se ve
    /// dónde se pierde.</summary>
    public string Resumen =>
        $"micrófono {Interlocked.Read(ref _bytesEncolados)} bytes en {_trozosEncolados} trozos " +
        $"(el primero a los {_msPrimerTrozo} ms) · " +
        $"mandados a Soniox {Interlocked.Read(ref _bytesEnviados)} bytes · " +
        $"conexión lista a los {_msConectado} ms con {_bytesEnColaAlConectar} bytes esperando";

    /// <summary>La fase en la que está (o se quedó) la sesión.</summary>
    public string Estado => _estado;

    private DictadoDirecto() { }

    public static DictadoDirecto Empezar(string apiBaseUrl, string idioma, Func<int> frecuencia)
    {
        var sesion = new DictadoDirecto();
        // Fire and forget: the caller gets the session at once and can start calling Enviar while
        // the permission request and connection run in the background; every failure inside
        // EjecutarAsync ends up in Fallo, so nothing escapes the discarded task.
        _ = Task.Run(() => sesion.EjecutarAsync(apiBaseUrl.TrimEnd('/'), idioma, frecuencia));
        return sesion;
    }

    /// <summary>El audio que va llegando de la grabación. Llega mientras la sesión aún
    /// habla de permisos y de conexión: se va guardando en cola y, en cuanto está, se
    /// manda por delante, sin huecos.</summary>
    public void Enviar(byte[] pcm)
    {
        if (pcm.Length == 0) return;
        // Records only the first chunk's arrival time; later chunks leave it unchanged.
        if (_msPrimerTrozo < 0) _msPrimerTrozo = _reloj.ElapsedMilliseconds;
        // TryWrite fails only once the channel has been completed by TerminarAsync, Cancelar or
        // Fallo; audio arriving after that is dropped and not counted.
        if (!_cola.Writer.TryWrite(pcm)) return;
        Interlocked.Add(ref _bytesEncolados, pcm.Length);
        Interlocked.Increment(ref _trozosEncolados);
    }

    /// <summary>
    /// El texto de la conversación entera, o null si no llega a tiempo.
    /// Solo se le llama cuando no queda audio por dar.
    /// </summary>
    public async Task<string?> TerminarAsync(TimeSpan tope)
    {
        _cola.Writer.TryComplete();
        // Waits for whichever comes first; if the delay wins, the session is cancelled so the
        // background socket stops, and the caller gets null.
        if (await Task.WhenAny(_texto.Task, Task.Delay(tope)).ConfigureAwait(false) != _texto.Task)
        {
            // Keeps the phase it was stuck in inside the new message, so the log shows where the
            // time went.
            _estado = $"sin respuesta en {tope.TotalSeconds:0.#} s (estaba: {_estado})";
            Cancelar();
            return null; // el modelo no respondió a tiempo: que lo haga el que se quedó grabando
        }
        // Already completed here; the await only unwraps the result, which may still be null if
        // the session failed.
        return await _texto.Task.ConfigureAwait(false);
    }

    /// <summary>Abandona la sesión sin esperar el resultado: cierra la cola y corta la
    /// conexión.</summary>
    public void Cancelar()
    {
        _cola.Writer.TryComplete();
        // Cancel can throw if the source was already disposed; it is never disposed here, so
        // swallowing the exception only guards that case.
        try { _cts.Cancel(); } catch { }
        // TrySetResult, so a text that already arrived is never overwritten with null.
        _texto.TrySetResult(null);
    }

    /// <summary>Cualquier fallo deja la sesión muerta: desde este punto no hay nada que
    /// rescatar, y <see cref="TerminarAsync"/> devuelve null.</summary>
    private void Fallo(string motivo)
    {
        // Set before completing the result so that whoever reads Estado after TerminarAsync
        // returns sees the reason.
        _estado = motivo;
        // Completes the result before cancelling, so the cancellation catch in EjecutarAsync finds
        // it completed and does not overwrite this reason.
        _texto.TrySetResult(null);
        try { _cts.Cancel(); } catch { }
    }

    private async Task EjecutarAsync(string apiBaseUrl, string idioma, Func<int> frecuencia)
    {
        var ct = _cts.Token;
        ClientWebSocket? ws = null;
        try
        {
            Permiso? permiso;
            using (var req = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl + "/api/dictado/directo"))
            {
                SesionAgente.Aplicar(req);
                // The 5 s HttpClient timeout also bounds this call; a timeout surfaces as a
                // cancellation or HTTP exception and reaches one of the catches.
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                { Fallo($"la API respondió {(int)resp.StatusCode} a /api/dictado/directo"); return; }
                permiso = await resp.Content.ReadFromJsonAsync<Permiso>(ct).ConfigureAwait(false);
            }
            // Any missing piece ends the session: no URL or key means there is nothing to connect
            // to, whatever Disponible says.
            if (permiso is null || !permiso.Disponible
                || string.IsNullOrEmpty(permiso.Url) || string.IsNullOrEmpty(permiso.ApiKey))
            { Fallo(permiso?.Motivo == "modelo"
                ? "el modelo de la cuenta no es de tiempo real"
                : "la API no lo ofrece (" + (permiso?.Motivo ?? "sin motivo") + ")"); return; }

            _estado = "conectando con Soniox";
            ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + permiso.ApiKey);
            using (var abrir = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // A linked source, so an outside Cancelar still aborts the connect, and the 5 s
                // limit applies only to opening, not to the whole session.
                abrir.CancelAfter(TimeSpan.FromSeconds(5)); // la conexión no puede quedarse colgada
                await ws.ConnectAsync(new Uri(permiso.Url), abrir.Token).ConfigureAwait(false);
            }

            // Primero la configuración; el audio que ya va llegando se manda justo después.
            var cfg = new Dictionary<string, object?>
            {
                ["model"] = permiso.Modelo,
                ["audio_format"] = "pcm_s16le",
                ["sample_rate"] = frecuencia(),
                ["num_channels"] = 1,
            };
            // "auto" or blank sends no language hint and leaves the choice to the model.
            if (!string.IsNullOrWhiteSpace(idioma) && idioma != "auto")
                cfg["language_hints"] = new[] { idioma.Trim().ToLowerInvariant() };
            // Términos del vocabulario de la cuenta, como contexto.
            if (permiso.Terminos is { Count: > 0 })
                cfg["context"] = new { terms = permiso.Terminos };

            // The configuration must be the first message on the socket; audio queued meanwhile
            // stays in the channel until this send completes.
            await ws.SendAsync(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cfg)),
                WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);

            _estado = "mandando audio";
            _msConectado = _reloj.ElapsedMilliseconds;
            // How much audio built up while waiting for permission and connection, e.g. 64000
            // bytes here with 16 kHz mono 16-bit is two seconds of backlog.
            _bytesEnColaAlConectar = Interlocked.Read(ref _bytesEncolados);
            // Receiving starts before the backlog is sent, so responses are read while audio is
            // still going out.
            var recibir = RecibirAsync(ws, ct);

            // Ends only when the writer is completed; the channel keeps any backlog, so it is sent
            // first and in order.
            await foreach (var trozo in _cola.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                await ws.SendAsync(trozo, WebSocketMessageType.Binary, endOfMessage: true, ct)
                        .ConfigureAwait(false);
                Interlocked.Add(ref _bytesEnviados, trozo.Length);
            }
            // Mensaje en vacío = ya no viene más audio; el modelo cierra lo que le falta y acaba.
            await ws.SendAsync(ReadOnlyMemory<byte>.Empty, WebSocketMessageType.Text,
                               endOfMessage: true, ct).ConfigureAwait(false);

            _estado = "esperando el texto";
            // Waits for "finished"; if the receiver ended through Fallo the result is already
            // null.
            await recibir.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancellation after the result is set, such as Cancelar or a timeout that already
            // produced null, keeps its reason and is not overwritten.
            if (!_texto.Task.IsCompleted)
                Fallo(_estado.StartsWith("conectando")
                    ? "Soniox no abrió la conexión en 5 s"
                    : "cancelado (" + _estado + ")");
        }
        catch (Exception ex)
        {
            Fallo($"{ex.GetType().Name}: {ex.Message} (estaba: {_estado})");
        }
        finally
        {
            ws?.Dispose();
        }
    }

    /// <summary>
    /// Lo que Soniox manda de vuelta. Solo cuentan los tokens con is_final, y se dejan
    /// fuera las marcas que empiezan por «&lt;». Cuando llega «finished», el texto está
    /// completo.
    /// </summary>
    private async Task RecibirAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var texto = new StringBuilder();
        var buffer = new byte[16 * 1024];
        // Un mensaje puede llegar partido en trozos: se montan antes de leer el JSON.
        using var mensaje = new MemoryStream();
        while (true)
        {
            mensaje.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                // ReceiveAsync fills at most 16 KiB each time; longer messages are joined in the
                // MemoryStream until EndOfMessage.
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                // A close before "finished" leaves the session without text.
                if (r.MessageType == WebSocketMessageType.Close)
                { Fallo("Soniox cerró la conexión antes de terminar"); return; }
                mensaje.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);

            // GetBuffer can be longer than the data, so only the first Length bytes are parsed.
            using var doc = JsonDocument.Parse(mensaje.GetBuffer().AsMemory(0, (int)mensaje.Length));
            var raiz = doc.RootElement;
            // A present but null error_code is not treated as an error.
            if (raiz.TryGetProperty("error_code", out var codigo)
                && codigo.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                var msg = raiz.TryGetProperty("error_message", out var m) ? m.GetString() : null;
                Fallo($"Soniox {codigo}: {msg}");
                return;
            }
            if (raiz.TryGetProperty("tokens", out var tokens) && tokens.ValueKind == JsonValueKind.Array)
                foreach (var tok in tokens.EnumerateArray())
                    if (tok.TryGetProperty("is_final", out var fin) && fin.ValueKind == JsonValueKind.True)
                    {
                        var dato = tok.TryGetProperty("text", out var t) ? t.GetString() : null;
                        // Only final tokens count, and those whose text starts with '<' are
                        // treated as markers and skipped.
                        if (!string.IsNullOrEmpty(dato) && dato[0] != '<') texto.Append(dato);
                    }
            if (raiz.TryGetProperty("finished", out var fin2) && fin2.ValueKind == JsonValueKind.True)
            {
                _estado = "terminado";
                // Trimmed, so a session with no speech ends as an empty string, not null.
                _texto.TrySetResult(texto.ToString().Trim());
                return;
            }
        }
    }
}

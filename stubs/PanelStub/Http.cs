// Stand-in of the agent panel for this project: helpers shared by its endpoint groups.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PanelStub;

/// <summary>Lo que comparten los grupos de rutas del panel de pruebas.</summary>
static class Http
{
    /// <summary>El origen de la propia petición: la base de todo lo que se devuelve.</summary>
    public static string Origen(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    public static IResult Error(int estado, string texto) => Results.Json(new { error = texto }, statusCode: estado);

    /// <summary>El cuerpo JSON de la petición, o null si no es JSON.</summary>
    public static async Task<JsonElement?> Cuerpo(HttpRequest r)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(r.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    public static string? Texto(JsonElement e, string nombre) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public static int? Entero(JsonElement e, string nombre) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nombre, out var v) && v.TryGetInt32(out var n) ? n : null;

    /// <summary>JSON con los acentos tal cual, para los eventos y los WebSockets.</summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Escribe un evento SSE «data: …» y lo manda al momento.</summary>
    public static async Task Evento(HttpResponse r, object datos)
    {
        await r.WriteAsync("data: " + (datos as string ?? JsonSerializer.Serialize(datos, Json)) + "\n\n");
        await r.Body.FlushAsync();
    }

    /// <summary>Lo que se dijo puesto en limpio: sin espacios de sobra, mayúscula al principio y punto final.</summary>
    public static string Pulir(string texto)
    {
        var t = string.Join(' ', texto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (t.Length == 0) return t;
        t = char.ToUpper(t[0]) + t[1..];
        return ".!?…".Contains(t[^1]) ? t : t + ".";
    }
}

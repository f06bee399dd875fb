using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alsanex.Services.Dictado
{
    /// <summary>
    /// Una configuración de endpoint Whisper: la URL, el modelo y la clave.
    /// </summary>
    public class WhisperEndpointConfig
    {
        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = "";

        [JsonPropertyName("model")]
        public string Model { get; set; } = "";

        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; } = "";
    }

    public class LlmEndpointConfig
    {
        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = "";

        [JsonPropertyName("model")]
        public string Model { get; set; } = "";

        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; } = "";

        /// <summary>
        /// Defaults apply when the JSON omits the field: 0.2 and 500 tokens.
        /// </summary>
        [JsonPropertyName("temperature")]
        public double Temperature { get; set; } = 0.2;

        [JsonPropertyName("maxTokens")]
        public int MaxTokens { get; set; } = 500;

        [JsonPropertyName("instructions")]
        public string Instructions { get; set; } = "";

        /// <summary>
        /// Términos propios de la cuenta (nombres de producto, jerga…). Puede venir vacío.
        /// </summary>
        [JsonPropertyName("vocabulario")]
        public string? Vocabulario { get; set; }
    }

    public class IaDictadoAgent
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        /// <summary>El nombre del agente en la API.</summary>
        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = "";

        /// <summary>El modelo de IA del agente.</summary>
        [JsonPropertyName("modeloIAId")]
        public int? ModeloIAId { get; set; }

        /// <summary>El modelo de audio del agente.</summary>
        [JsonPropertyName("modeloAudioId")]
        public int? ModeloAudioId { get; set; }

        /// <summary>
        /// Defaults to true when the field is absent from the JSON.
        /// </summary>
        [JsonPropertyName("guardarTextoLog")]
        public bool GuardarTextoLog { get; set; } = true;
    }

    /// <summary>
    /// El lector resuelto: el modelo de voz y la voz dentro de ese modelo.
    /// </summary>
    public class LectorResuelto
    {
        [JsonPropertyName("modeloVozId")]
        public int? ModeloVozId { get; set; }

        [JsonPropertyName("voz")]
        public string? Voz { get; set; }
    }

    /// <summary>El nombre corto de cada modo de dictado.</summary>
    public static class DictadoModoExt
    {
        /// <summary>
        /// Any value not listed, including new enum members, maps to "dictar".
        /// </summary>
        public static string ToSlug(this DictadoModo m) => m switch
        {
            DictadoModo.Dictar => "dictar",
            DictadoModo.Preguntar => "pregunta",
            DictadoModo.Lector => "lector",
            DictadoModo.Traducir => "traducir",
            DictadoModo.MenuVeltano => "menu",
            _ => "dictar",
        };
    }

    /// <summary>
    /// Modifier flags plus a key code; an empty Code means no key has been set.
    /// </summary>
    public class HotkeyConfig
    {
        [JsonPropertyName("ctrl")] public bool Ctrl { get; set; }
        [JsonPropertyName("alt")] public bool Alt { get; set; }
        [JsonPropertyName("shift")] public bool Shift { get; set; }
        [JsonPropertyName("meta")] public bool Meta { get; set; }
        [JsonPropertyName("code")] public string Code { get; set; } = "";
    }

    /// <summary>Un agente del menú del modo Asistente IA.</summary>
    public class AsistenteIaAgent
    {
        /// <summary>Id del agente.</summary>
        [JsonPropertyName("agenteId")]    public string? AgenteId { get; set; }
        [JsonPropertyName("nombre")]      public string? Nombre { get; set; }
        [JsonPropertyName("modeloIAId")]  public int? ModeloIAId { get; set; }
        [JsonPropertyName("esPredeterminado")] public bool EsPredeterminado { get; set; }
        /// <summary>La tecla que abre este agente cuando el menú está abierto.</summary>
        [JsonPropertyName("teclaMenu")]   public string? TeclaMenu { get; set; }
        /// <summary>El hotkey propio del agente — null: cae al genérico del modo.</summary>
        [JsonPropertyName("hotkey")]      public string? Hotkey { get; set; }

        [JsonPropertyName("sinMarkdown")] public bool SinMarkdown { get; set; }

        /// <summary>Si responde además leyendo en voz alta.</summary>
        [JsonPropertyName("salidaVoz")] public bool SalidaVoz { get; set; }

        /// <summary>La voz del agente.</summary>
        [JsonPropertyName("voz")] public string? Voz { get; set; }

        /// <summary>El modelo-voz de esa voz, si lo hay.</summary>
        [JsonPropertyName("modeloVozId")] public int? ModeloVozId { get; set; }

        [JsonPropertyName("mostrarPopup")] public bool MostrarPopup { get; set; }
        /// <summary>
        /// True unless the JSON says otherwise, whereas MostrarPopup defaults to false.
        /// </summary>
        [JsonPropertyName("pegarTexto")] public bool PegarTexto { get; set; } = true;
    }

    public class HumanoPrefs
    {
        [JsonPropertyName("hotkey")] public string? Hotkey { get; set; }
        [JsonPropertyName("hotkeyLector")] public string? HotkeyLector { get; set; }
        [JsonPropertyName("hotkeyTraducir")] public string? HotkeyTraducir { get; set; }
        [JsonPropertyName("hotkeyMenuVeltano")] public string? HotkeyMenuVeltano { get; set; }
        [JsonPropertyName("idioma")] public string? Idioma { get; set; }
        [JsonPropertyName("vozLector")] public string? VozLector { get; set; }
        [JsonPropertyName("modeloVozLectorId")] public int? ModeloVozLectorId { get; set; }
        /// <summary>Si el resultado de dictar se pega solo dentro de la app que estaba delante.</summary>
        [JsonPropertyName("pegarTextoDictado")] public bool PegarTextoDictado { get; set; } = true;
        /// <summary>Si aparece el cuadro de estado mientras se habla.</summary>
        [JsonPropertyName("mostrarPopupDictado")] public bool MostrarPopupDictado { get; set; }
        /// <summary>Si el texto pasa por el redactor antes de pegarse.</summary>
        [JsonPropertyName("pulirTextoDictado")] public bool PulirTextoDictado { get; set; } = true;
    }

    /// <summary>
    /// Every section except Lector starts as an empty object, so missing sections deserialize to
    /// defaults rather than null; Lector can be null.
    /// </summary>
    public class DictadoConfig
    {
        [JsonPropertyName("whisper")]
        public WhisperEndpointConfig Whisper { get; set; } = new WhisperEndpointConfig();

        [JsonPropertyName("llm")]
        public LlmEndpointConfig Llm { get; set; } = new LlmEndpointConfig();

        [JsonPropertyName("agenteIaDictado")]
        public IaDictadoAgent AgenteIaDictado { get; set; } = new IaDictadoAgent();

        [JsonPropertyName("lector")]
        public LectorResuelto? Lector { get; set; }

        /// <summary>
        /// Los agentes del menú del modo Asistente IA.
        /// </summary>
        [JsonPropertyName("asistentesIA")]
        public List<AsistenteIaAgent> AsistentesIA { get; set; } = new List<AsistenteIaAgent>();

        [JsonPropertyName("humano")]
        public HumanoPrefs Humano { get; set; } = new HumanoPrefs();
    }
}

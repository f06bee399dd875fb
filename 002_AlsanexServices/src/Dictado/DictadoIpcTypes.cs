/*
 * Defines the JSON shapes of the dictation messages and the in-process context built from them.
 * Each message class defaults Type to its own tag, so a new instance already serializes with it.
 * DictadoContext has no JSON names and groups the app hint, the received conversation message and
 * the account vocabulary.
 */
using System.Text.Json.Serialization;

namespace Alsanex.Services.Dictado
{
    public class DictadoBootstrapMessage
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "DICTADO_BOOTSTRAP";

        [JsonPropertyName("apiBaseUrl")]
        public string ApiBaseUrl { get; set; } = "";

        [JsonPropertyName("agenteId")]
        public string AgenteId { get; set; } = "";

        /// <summary>
        /// La cuenta de la sesión principal.
        /// </summary>
        [JsonPropertyName("cuentaId")]
        public int CuentaId { get; set; }
    }

    public class DictadoContextMessage
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "DICTADO_CONTEXT";

        [JsonPropertyName("requestId")]
        public string? RequestId { get; set; } = "";

        [JsonPropertyName("customerName")]
        public string? CustomerName { get; set; }

        [JsonPropertyName("customerLanguage")]
        public string? CustomerLanguage { get; set; }

        [JsonPropertyName("customerEmail")]
        public string? CustomerEmail { get; set; }

        [JsonPropertyName("customerPhone")]
        public string? CustomerPhone { get; set; }

        [JsonPropertyName("conversationType")]
        public string? ConversationType { get; set; }

        [JsonPropertyName("lastMessages")]
        public ContextMessageItem[]? LastMessages { get; set; }

        [JsonPropertyName("agentRole")]
        public string? AgentRole { get; set; }

        [JsonPropertyName("companyName")]
        public string? CompanyName { get; set; }
    }

    public class ContextMessageItem
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "";

        [JsonPropertyName("text")]
        public string Text { get; set; } = "";
    }

    public class DictadoContext
    {
        public string? AppNombre { get; set; }
        public string? AppContextHint { get; set; }
        public DictadoContextMessage? Conversacion { get; set; }
        /// <summary>
        /// Lo que hay que decirle al redactor sobre la cuenta (nombres y palabras propias).
        /// Puede no llegar nunca.
        /// </summary>
        public string? Vocabulario { get; set; }

        /// <summary>
        /// AppNombre alone does not count, so an app name with no hint, conversation or vocabulary
        /// gives false. A vocabulary of only spaces also gives false, while a whitespace-only
        /// AppContextHint still counts because only empty is rejected there.
        /// </summary>
        public bool HasAnyContext => !string.IsNullOrEmpty(AppContextHint) || Conversacion != null
            || !string.IsNullOrWhiteSpace(Vocabulario);
    }
}

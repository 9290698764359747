using System.Text.Json.Serialization;

namespace Ixrovik.Ai
{
    /// <summary>
    /// A predefined chat prompt configured on an <see cref="AgentProfile"/>.
    /// </summary>
    public class AiPredefinedPrompt
    {
        /// <summary>
        /// These JSON names are camelCase, so serialized prompts don't depend on the serializer's
        /// naming policy.
        /// </summary>
        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("prompt")]
        public string Prompt { get; set; }
    }
}

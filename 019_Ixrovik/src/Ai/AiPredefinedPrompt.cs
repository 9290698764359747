/*
 * A titled prompt, serialized to JSON with the lower-case names "title" and "prompt".
 */
using System.Text.Json.Serialization;
using System.Web;

namespace Ixrovik.Ai
{
    public class AiPredefinedPrompt
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("prompt")]
        public string Prompt { get; set; }
    }
}

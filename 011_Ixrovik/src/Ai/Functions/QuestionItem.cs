using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// One question of a group request for more information, as the model sends it.
    /// </summary>
    public class QuestionItem
    {
        [JsonProperty("question")]
        public string Question { get; set; }

        [JsonProperty("identifier")]
        public string Identifier { get; set; }

        [JsonProperty("example_response")]
        public string ExampleResponse { get; set; }
    }
}

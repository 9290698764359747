/*
 * A lock-field outcome, serialized to JSON under the lowercase names success and error.
 */
using Newtonsoft.Json;

namespace Ixrovik.Operations
{
    public class LockFieldResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}

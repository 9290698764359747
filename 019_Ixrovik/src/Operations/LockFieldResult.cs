/*
 * Reports whether a field lock succeeded, using lowercase success and error JSON keys.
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

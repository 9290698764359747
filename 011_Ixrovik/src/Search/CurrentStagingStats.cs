/*
 * Holds a snapshot of pending staging work: a pending count, an estimated token total and two cost
 * estimates. Newtonsoft.Json serializes it under camelCase keys.
 */
using Newtonsoft.Json;

namespace Ixrovik.Search
{
    public class CurrentStagingStats
    {
        /// <summary>
        /// The attribute fixes the JSON key as written, independent of the C# property name.
        /// </summary>
        [JsonProperty("pendingCount")]
        public int PendingCount { get; set; }

        [JsonProperty("estimatedTokens")]
        public long EstimatedTokens { get; set; }

        [JsonProperty("estimatedBatchCost")]
        public double EstimatedBatchCost { get; set; }

        [JsonProperty("estimatedDirectCost")]
        public double EstimatedDirectCost { get; set; }
    }
}

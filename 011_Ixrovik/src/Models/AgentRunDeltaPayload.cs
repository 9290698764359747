namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    /// <summary>
    /// Only Newtonsoft.Json attributes are present here. System.Text.Json would write the
    /// PascalCase property names instead.
    /// </summary>
    [PreserveNames]
    public class AgentRunDeltaPayload
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("runId")]
        public Guid RunId { get; set; }

        [JsonProperty("seq")]
        public int Seq { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("cost")]
        public AgentCostInfo Cost { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }
    }
}

namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// The state of one streamed agent message, sent to a session that reconnects mid-run so it
    /// can rebuild the message; <see cref="Refetch"/> asks the client to reload the run instead.
    /// </summary>
    [PreserveNames]
    public class AgentRunResyncPayload
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("runId")]
        public Guid RunId { get; set; }

        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("totalContent")]
        public string TotalContent { get; set; }

        [JsonProperty("reasoning")]
        public string Reasoning { get; set; }

        [JsonProperty("seq")]
        public int Seq { get; set; }

        [JsonProperty("toolCalls")]
        public List<object> ToolCalls { get; set; }

        [JsonProperty("refetch")]
        public bool Refetch { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }
}

namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;
    using Ixrovik.Ai;

    /// <summary>
    /// AgentId is a Guid here but a string in the other run payloads. Both reach the client as JSON
    /// strings, but the string form is not checked to be a GUID.
    /// </summary>
    [PreserveNames]
    public class AgentExecutionStatusPayload
    {
        [JsonProperty("agentId")]
        public Guid AgentId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("startedAt")]
        public DateTime? StartedAt { get; set; }

        [JsonProperty("completedAt")]
        public DateTime? CompletedAt { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("activeModelName")]
        public string ActiveModelName { get; set; }

        [JsonProperty("activeModelItemId")]
        public string ActiveModelItemId { get; set; }

        [JsonProperty("activeReasoningModel")]
        public AiModelDto ActiveReasoningModel { get; set; }
    }
}

/*
 * Sends an agent's id, status and name under explicit lower-camel JSON names. Status is a free
 * string and is not checked against any set.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class AgentStartedWithStatusPayload
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}

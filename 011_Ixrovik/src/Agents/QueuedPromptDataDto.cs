/*
 * Carries the extra data queued alongside a prompt: trigger, origin, source agent, client message
 * id, attachments and agent context.
 */
using Ixrovik.Models;
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik;

namespace Ixrovik.Agents
{
    [PreserveNames]
    internal class QueuedPromptDataDto
    {
        /// <summary>
        /// Each explicit JsonProperty name ties the JSON key to this exact string, so stored queue
        /// data keeps the same keys.
        /// </summary>
        [JsonProperty("TriggerName")]
        public string? TriggerName { get; set; }

        [JsonProperty("MessageOrigin")]
        public string? MessageOrigin { get; set; }

        [JsonProperty("SourceAgentName")]
        public string? SourceAgentName { get; set; }

        [JsonProperty("ClientMessageId")]
        public string? ClientMessageId { get; set; }

        [JsonProperty("Attachments")]
        public List<AgentMessageAttachment>? Attachments { get; set; }

        [JsonProperty("Context")]
        public AgentContextData? Context { get; set; }
    }
}

/*
 * Carries one user message to the client under explicit camelCase JSON names: who sent it, its
 * text and time, its attachments, and where it came from.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class AgentUserMessagePayload
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        /// <summary>
        /// A second id beside MessageId. Both are plain strings, and nothing here checks or links
        /// them.
        /// </summary>
        [JsonProperty("clientMessageId")]
        public string ClientMessageId { get; set; }

        [JsonProperty("attachments")]
        public List<AgentMessageAttachment> Attachments { get; set; }

        /// <summary>
        /// A free string, not an enum, so any value passes through unchecked. SourceAgentName and
        /// TriggerName are separate optional strings.
        /// </summary>
        [JsonProperty("messageOrigin")]
        public string MessageOrigin { get; set; }

        [JsonProperty("sourceAgentName")]
        public string SourceAgentName { get; set; }

        [JsonProperty("triggerName")]
        public string TriggerName { get; set; }
    }
}

/*
 * Pairs an agent id with a whole queue entry, whose dates stay unparsed strings.
 */
namespace Ixrovik.Models
{
    using System;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    [PreserveNames]
    public class AgentPromptQueuedPayload
    {
        public string AgentId { get; set; }
        public AgentPromptQueueEntry QueueEntry { get; set; }
    }
}

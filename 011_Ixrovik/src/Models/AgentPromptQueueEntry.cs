namespace Ixrovik.Models
{
    using System;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// The dates are strings, not DateTime, so their format is whatever the producer wrote and
    /// nothing here parses them. Priority and Status are raw ints.
    /// </summary>
    [PreserveNames]
    public class AgentPromptQueueEntry
    {
        public string Id { get; set; }
        public string TargetAgentId { get; set; }
        public string SourceAgentId { get; set; }
        public string UserId { get; set; }
        public string Prompt { get; set; }
        public string Data { get; set; }
        public int Priority { get; set; }
        public int Status { get; set; }
        public string CreatedDate { get; set; }
        public string ScheduledFor { get; set; }
        public string ProcessedDate { get; set; }
    }
}

/*
 * Reports the end of a run: the agent id as a string, the run id as a Guid, the time, and a
 * free-text final status.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class AgentRunCompletePayload
    {
        public string AgentId { get; set; }
        public Guid RunId { get; set; }
        public DateTime Timestamp { get; set; }
        public string FinalStatus { get; set; }
    }
}

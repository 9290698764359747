/*
 * Describes the start of a run: the agent, the run id, who started it and when, and an optional
 * profile by id and name.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class AgentRunStartPayload
    {
        public string AgentId { get; set; }
        public Guid RunId { get; set; }
        public string AgentName { get; set; }
        public string StartedBy { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Nullable, so an unset value serializes as null rather than false.
        /// </summary>
        public bool? AutoSelect { get; set; }
        public string ProfileId { get; set; }
        public string ProfileName { get; set; }
    }
}

/*
 * Raw event handed to AgentPersistentLogService.LogAsync. LogAsync drops it unless AgentId,
 * ProjectId or TaskId holds a non-empty Guid, and otherwise converts it into an
 * AgentPersistentLogEntry.
 */
using System;

namespace Ixrovik.Agents
{
    public class AgentPersistentLogEvent
    {
        public Guid? AgentId { get; set; }

        public Guid? ProjectId { get; set; }

        public Guid? TaskId { get; set; }

        public Guid? RunId { get; set; }

        public Guid? SessionId { get; set; }

        public string UserId { get; set; }

        public Guid? ParentAgentId { get; set; }

        public Guid? MessageId { get; set; }

        public string ToolCallId { get; set; }
        
        public string EventType { get; set; }
        
        public string Stage { get; set; }
        
        public string Status { get; set; }
        
        public string Source { get; set; }
        
        public int? Seq { get; set; }
        
        public string Summary { get; set; }
        
        /// <summary>
        /// Any object: strings are kept as given, other values become camelCase JSON, and the text
        /// is then redacted and capped.
        /// </summary>
        public object Payload { get; set; }
        
        public object Result { get; set; }
        
        public object Metadata { get; set; }
        
        public int? DurationMs { get; set; }
        
        public bool? Success { get; set; }
        
        public string Error { get; set; }
        
        /// <summary>
        /// Null means the time of conversion in UTC.
        /// </summary>
        public DateTime? CreatedAt { get; set; }
    }
}

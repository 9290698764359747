/*
 * A persisted agent log row as stored and read back. AgentPersistentLogService.BuildEntry fills it
 * from an AgentPersistentLogEvent, normalizing ids, trimming and capping text and redacting
 * secrets. AgentPersistentLogSqlMapper turns it into SQL parameters and back.
 */
using System;

namespace Ixrovik.Agents
{
    public class AgentPersistentLogEntry
    {
        public Guid LogId { get; set; }
        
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
        /// Serialized payload capped at 2000 characters, with "..." appended when it is cut.
        /// </summary>
        public string PayloadPreview { get; set; }
        
        public string ResultPreview { get; set; }
        
        public string MetadataJson { get; set; }
        
        public int? DurationMs { get; set; }
        
        public bool? Success { get; set; }
        
        public string Error { get; set; }
        
        /// <summary>
        /// UTC time; BuildEntry uses DateTime.UtcNow when the event carries none.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}

using System;

namespace Ixrovik.Models
{
    /// <summary>
    /// Represents a prompt queued for an agent to execute.
    /// Used for agent-to-agent communication and work avoidance.
    /// </summary>
    [PreserveNames]
    public class AgentPromptQueue
    {
        /// <summary>Optional client request id owned by the source agent.</summary>
        public Guid? RequestId { get; set; }

        /// <summary>Unique identifier for this queued prompt</summary>
        public Guid Id { get; set; }

        /// <summary>The agent that will execute this prompt</summary>
        public Guid TargetAgentId { get; set; }

        /// <summary>The agent that queued this prompt (null if user-initiated)</summary>
        public Guid? SourceAgentId { get; set; }

        /// <summary>The user context for this execution</summary>
        public string UserId { get; set; }

        /// <summary>The prompt text to execute</summary>
        public string Prompt { get; set; }

        /// <summary>Optional additional context data (JSON)</summary>
        public string Data { get; set; }

        /// <summary>Execution priority (0=highest, 10=lowest, default 5)</summary>
        public int Priority { get; set; }

        /// <summary>Current status of this queued prompt</summary>
        public AgentPromptStatus Status { get; set; }

        /// <summary>When this prompt was created</summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>If set, prompt should not execute until this time</summary>
        public DateTime? ScheduledFor { get; set; }

        /// <summary>When this prompt was processed (completed or failed)</summary>
        public DateTime? ProcessedDate { get; set; }

        /// <summary>Navigation property to target agent</summary>
        public Agent TargetAgent { get; set; }

        /// <summary>Navigation property to source agent (if agent-initiated)</summary>
        public Agent SourceAgent { get; set; }
    }

}

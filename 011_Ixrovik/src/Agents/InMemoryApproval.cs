using System;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Represents an in-memory approval record for a paused agent execution.
    /// </summary>
    public class InMemoryApproval
    {
        /// <summary>
        /// The tool call ID that requires approval
        /// </summary>
        public string ToolCallId { get; set; } = string.Empty;

        /// <summary>
        /// Whether the tool call has been approved
        /// </summary>
        public bool IsApproved { get; set; }

        /// <summary>
        /// The user who approved (if approved)
        /// </summary>
        public string? ApprovedBy { get; set; }

        /// <summary>
        /// When it was approved (if approved)
        /// </summary>
        public DateTime ApprovedAt { get; set; }

        /// <summary>
        /// The reason for rejection (if rejected)
        /// </summary>
        public string? RejectedReason { get; set; }

        /// <summary>
        /// The user who rejected (if rejected)
        /// </summary>
        public string? RejectedBy { get; set; }

        /// <summary>
        /// When it was rejected (if rejected)
        /// </summary>
        public DateTime? RejectedAt { get; set; }
    }
}

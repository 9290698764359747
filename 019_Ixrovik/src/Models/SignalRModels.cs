using System;
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models
{
    /// <summary>
    /// SignalR payload for operation progress updates.
    /// </summary>
    [PreserveNames]
    public class OperationProgressPayload
    {
        public string OperationId { get; set; }
        public Guid SessionId { get; set; }
        /// <summary>
        /// Progress is a plain int, and no range is enforced or clamped here.
        /// </summary>
        public int Progress { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// This nullable pair lets a count be left out. For example, CurrentItem 3 with TotalItems
        /// 10 describes the third of ten items.
        /// </summary>
        public int? CurrentItem { get; set; }
        public int? TotalItems { get; set; }
        public DateTime? Timestamp { get; set; }
        /// <summary>
        /// Nullable flags keep "not sent" (null) distinct from false.
        /// </summary>
        public bool? CanUndo { get; set; }
        public bool? CanRedo { get; set; }
    }

    /// <summary>
    /// SignalR payload for operation started notifications.
    /// </summary>
    [PreserveNames]
    public class OperationStartedPayload
    {
        public string OperationId { get; set; }
        public Guid SessionId { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string ExecutionStatus { get; set; }
        public int Progress { get; set; }
        public string StatusMessage { get; set; }
        public DateTime? Timestamp { get; set; }
        public DateTime? ExecutionStarted { get; set; }
        public ItemDescriptor MainItem { get; set; }
        public bool? CanUndo { get; set; }
        public bool? CanRedo { get; set; }
    }

    /// <summary>
    /// SignalR payload for operation completed notifications.
    /// </summary>
    [PreserveNames]
    public class OperationCompletedPayload
    {
        public string OperationId { get; set; }
        public Guid SessionId { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ExecutionStatus { get; set; }
        public int Progress { get; set; }
        public string StatusMessage { get; set; }
        public DateTime? ExecutionCompleted { get; set; }
        public ItemDescriptor MainItem { get; set; }
        public bool? CanUndo { get; set; }
        public bool? CanRedo { get; set; }
        /// <summary>
        /// Undone appears only on the completed payload.
        /// </summary>
        public bool? Undone { get; set; }
    }

    /// <summary>
    /// SignalR payload for operation failed notifications.
    /// </summary>
    [PreserveNames]
    public class OperationFailedPayload
    {
        public string OperationId { get; set; }
        public Guid SessionId { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string ExecutionStatus { get; set; }
        public string ErrorMessage { get; set; }
        public string StatusMessage { get; set; }
        public DateTime? ExecutionCompleted { get; set; }
        public ItemDescriptor MainItem { get; set; }
        /// <summary>
        /// The failed payload carries CanUndo but no CanRedo.
        /// </summary>
        public bool? CanUndo { get; set; }
    }

    /// <summary>
    /// Typed payload for AgentContextChanged.
    /// </summary>
    [PreserveNames]
    public class AgentContextChangedData
    {
        public string State { get; set; }
        /// <summary>
        /// Values are object, so each entry is written by its runtime type with no fixed schema.
        /// </summary>
        public Dictionary<string, object> AdditionalData { get; set; }
        public List<ChildAgentInfo> ChildAgents { get; set; }
    }

    /// <summary>
    /// SignalR payload for agent profile switched notifications.
    /// </summary>
    [PreserveNames]
    public class AgentProfileSwitchedPayload
    {
        public string AgentId { get; set; }
        public Guid PreviousProfileId { get; set; }
        public string PreviousProfileName { get; set; }
        public Guid NewProfileId { get; set; }
        public string NewProfileName { get; set; }
        public bool IsOriginalProfile { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// SignalR payload for review result notifications.
    /// </summary>
    [PreserveNames]
    public class ReviewResultPayload
    {
        public string ReviewId { get; set; }
        public int AssignmentsCreated { get; set; }
        public int AssignmentsUpdated { get; set; }
    }

    /// <summary>
    /// SignalR payload for SuggestedEditAdded notifications.
    /// </summary>
    [PreserveNames]
    public class SuggestedEditPayload
    {
        /// <summary>
        /// Typed as object, so the shape on the wire is whatever runtime object is assigned. The
        /// same holds for Comment and Review below.
        /// </summary>
        public object SuggestedEdit { get; set; }
    }

    /// <summary>
    /// SignalR payload for SuggestedEditDeleted notifications.
    /// </summary>
    [PreserveNames]
    public class SuggestedEditDeletedPayload
    {
        public Guid Id { get; set; }
    }

    /// <summary>
    /// SignalR payload for ReviewCommentAdded notifications.
    /// </summary>
    [PreserveNames]
    public class CommentPayload
    {
        public object Comment { get; set; }
    }

    /// <summary>
    /// SignalR payload for ReviewCommentEdited / ReviewCommentDeleted notifications.
    /// </summary>
    [PreserveNames]
    public class CommentDeletedPayload
    {
        public Guid CommentId { get; set; }
    }

    /// <summary>
    /// SignalR payload for ReviewInvitationSent notifications.
    /// </summary>
    [PreserveNames]
    public class ReviewPayload
    {
        public object Review { get; set; }
    }

    /// <summary>
    /// SignalR payload for LicenseStatusUpdated notifications (no data).
    /// </summary>
    [PreserveNames]
    public class EmptyPayload
    {
    }

    /// <summary>
    /// SignalR payload for ItemVersionAdded notifications.
    /// </summary>
    [PreserveNames]
    public class ItemVersionAddedPayload
    {
        public ItemDescriptor Item { get; set; }
        /// <summary>
        /// SessionId is a string here, whereas the other payloads in this file use Guid.
        /// </summary>
        public string SessionId { get; set; }
    }
}

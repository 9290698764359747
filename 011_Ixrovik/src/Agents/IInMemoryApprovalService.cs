namespace Ixrovik.Agents;

/// <summary>
/// Holds approvals and rejections in process memory until they are persisted; an entry disappears
/// on restart unless it was already written.
/// </summary>
public interface IInMemoryApprovalService
{
    /// <summary>
    /// Registers a pending approval request that needs to be persisted.
    /// Called when a tool is waiting for approval.
    /// Creates a ToolCallApprovalRequest entity that will be
    /// persisted to database on next agent save.
    /// </summary>
    /// <param name="agentId">The objective ID</param>
    /// <param name="toolCallId">The tool call ID for this pending approval</param>
    void RegisterPendingApprovalRequest(Guid agentId, string toolCallId);

    /// <summary>
    /// Registers an in-memory approval for the given Agent and tool call.
    /// The approval will be used when checking tool execution.
    /// </summary>
    /// <param name="agentId">The objective/conversation ID that triggered the approval request</param>
    /// <param name="toolCallId">The tool call ID that was approved</param>
    /// <param name="approvedBy">Identifier of who approved (agent ID, user ID, or "system")</param>
    /// <returns>True if approval was registered, false if Agent not found</returns>
    bool ApproveInMemory(Guid agentId, string toolCallId, string approvedBy);

    /// <summary>
    /// Registers an in-memory rejection for the given Agent and tool call.
    /// The rejection will be used when checking tool execution.
    /// </summary>
    /// <param name="agentId">The objective/conversation ID that triggered the approval request</param>
    /// <param name="toolCallId">The tool call ID that was rejected</param>
    /// <param name="reason">Reason for rejection</param>
    /// <param name="rejectedBy">Identifier of who rejected (agent ID, user ID, or "system")</param>
    /// <returns>True if rejection was registered, false if Agent not found</returns>
    bool RejectInMemory(Guid agentId, string toolCallId, string reason, string rejectedBy);


    /// <summary>
    /// Attempts to get an in-memory approval for the given Agent and tool call.
    /// </summary>
    /// <param name="agentId">The objective/conversation ID</param>
    /// <param name="toolCallId">The tool call ID</param>
    /// <param name="approval">The approval object if found, null otherwise</param>
    /// <returns>True if an approval was found, false otherwise</returns>
    bool TryGetInMemoryApproval(Guid agentId, string toolCallId, out InMemoryApproval approval);

    /// <summary>
    /// Clears the given approval after persisting it to the database.
    /// </summary>
    void ClearInMemoryApproval(Guid agentId, string toolCallId);

    /// <summary>
    /// Drops every pending in-memory decision for the agent, for example when the agent stops or is
    /// deleted, so stale approvals cannot apply to a later run.
    /// </summary>
    void ClearAllInMemoryApprovalsForAgent(Guid agentId);

}

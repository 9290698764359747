/*
 * Declares in-memory approval tracking for tool calls keyed by agent and tool-call ID: register a
 * request, approve or reject it, read it back, and clear one entry or all of an agent's.
 */
namespace Ixrovik.Agents;

public interface IInMemoryApprovalService
{
    void RegisterPendingApprovalRequest(Guid agentId, string toolCallId);
    bool ApproveInMemory(Guid agentId, string toolCallId, string approvedBy);
    bool RejectInMemory(Guid agentId, string toolCallId, string reason, string rejectedBy);
    bool TryGetInMemoryApproval(Guid agentId, string toolCallId, out InMemoryApproval approval);
    void ClearInMemoryApproval(Guid agentId, string toolCallId);
    void ClearAllInMemoryApprovalsForAgent(Guid agentId);
}

namespace Ixrovik.Agents;

/// <summary>
/// Decides whether a document may be handled by the current agent.
/// </summary>
public static class AgentDocumentAccessPolicy
{
    // A null or empty current agent owns no document; otherwise the
    // document must belong to exactly the current agent.
    public static bool BelongsToAgent(Guid? currentAgentId, Guid documentAgentId) =>
        currentAgentId.HasValue &&
        currentAgentId.Value != Guid.Empty &&
        currentAgentId.Value == documentAgentId;
}

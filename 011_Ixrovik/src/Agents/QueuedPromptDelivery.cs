/*
 * Decides how many queued messages go into one turn, based on their source agents.
 */
namespace Ixrovik.Agents;

public static class QueuedPromptDelivery
{
    public const int MaxAgentMessagesPerTurn = 10;

    /// <summary>
    /// A first message not from another agent, including one with a null source, goes alone.
    /// Otherwise consecutive messages from other agents batch up to MaxAgentMessagesPerTurn.
    /// Example: agent X with sources [A, B, null] gives 2.
    /// </summary>
    public static int CountForTurn(IReadOnlyList<Guid?> sourceAgentIds, Guid agentId)
    {
        if (sourceAgentIds is null || sourceAgentIds.Count == 0)
            return 0;

        if (!IsFromOtherAgent(sourceAgentIds[0], agentId))
            return 1;

        var count = 1;
        while (count < sourceAgentIds.Count && count < MaxAgentMessagesPerTurn &&
            IsFromOtherAgent(sourceAgentIds[count], agentId))
        {
            count++;
        }

        return count;
    }

    private static bool IsFromOtherAgent(Guid? sourceAgentId, Guid agentId)
        => sourceAgentId is { } source && source != agentId;
}

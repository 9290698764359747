using System.Text.Json.Nodes;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Message types are compared without regard to case. Any type not listed here, including null,
    /// is kept.
    /// </summary>
    internal static class AgentTransportLogPolicy
    {
        /// <summary>
        /// Whether a transport message that was carried successfully to its
        /// destination is kept in the agent's transcript. Deltas, status changes
        /// and heartbeats are dropped: they would flood the transcript during a turn.
        /// </summary>
        internal static bool ShouldPersistSuccess(string messageType)
        {
            // Every successful message not in this list persists, so a new high-volume type has to
            // be added here or it will flood the transcript.
            return !string.Equals(messageType, "agent:run:delta", System.StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(messageType, "agent:run:status", System.StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(messageType, "agent:run:heartbeat", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}

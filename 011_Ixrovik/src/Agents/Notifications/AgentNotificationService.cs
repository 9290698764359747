/*
 * Pushes agent run events to one user's browser over WebSockets, and for context updates also to
 * an in-process stream callback. Status updates are first normalized and given the agent's latest
 * status message from the repository when one is configured. "running" and "completed" are also
 * recorded in the run diagnostics store before sending. A "closed" status goes out as its own
 * event. Every other status shares the "agent:run:status" event with a sequence number of 0.
 */
using System;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Agents.Notifications
{
    /// <summary>
    /// Service for sending agent notifications
    /// Handles WebSocket notifications for agent status, document changes, and context changes
    /// </summary>
    public class AgentNotificationService : IAgentNotificationService
    {
        /// <summary>
        /// Left null by the parameterless constructor, in which case status notifications are sent
        /// without a status message.
        /// </summary>
        private readonly IAgentRepository _agentRepository;

        public AgentNotificationService()
        {
        }

        public AgentNotificationService(IAgentRepository agentRepository) =>
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));

        /// <summary>
        /// Sends an agent status update notification
        /// </summary>
        /// <param name="agentId">The ID of the agent</param>
        /// <param name="status">The status</param>
        /// <param name="userId">The user ID to send the notification to</param>
        public async Task SendAgentStatusNotificationAsync(Guid agentId, string status, string userId)
        {
            // A null or empty user id means there is no recipient, so nothing is sent and no
            // diagnostics are recorded.
            if (string.IsNullOrEmpty(userId))
            {
                return;
            }

            // The comparisons below are case-insensitive and run against the normalized value, so
            // any casing the normalizer passes through selects the same branch.
            status = AgentStatusContract.NormalizeClientStatus(status);

            // Include the agent's latest status message
            string? statusMessage = null;
            if (_agentRepository != null)
            {
                // A failed lookup is swallowed and statusMessage stays null; the notification is
                // still sent, just without a message.
                try { statusMessage = await _agentRepository.GetAgentStatusMessageAsync(agentId); } catch { }
            }

            if (string.Equals(status, "running", StringComparison.InvariantCultureIgnoreCase))
            {
                AgentRunDiagnosticsStore.RecordProduced(
                    agentId,
                    messageType: "agent:run:status",
                    timestamp: DateTime.UtcNow,
                    detail: "AgentNotificationService running status");
                // Sends the literal "running" state rather than the incoming value, so the client
                // always sees lower case here.
                Websockets.SendMessageToUser("agent:run:status", new AgentRunStatusPayload
                {
                    AgentId = agentId.ToString(),
                    Seq = 0,
                    Data = new AgentStatusUpdateData { State = "running", Message = statusMessage }
                }, userId);
                return;
            }
            else if (string.Equals(status, "closed", StringComparison.InvariantCultureIgnoreCase))
            {
                // The closed event carries only the agent id: the fetched status message is not
                // included and no diagnostics entry is written.
                Websockets.SendMessageToUser("agent:run:closed", new AgentRunClosedPayload
                {
                    AgentId = agentId.ToString()
                }, userId);
                return;
            }
            else if (string.Equals(status, "completed", StringComparison.InvariantCultureIgnoreCase))
            {
                AgentRunDiagnosticsStore.RecordProduced(
                    agentId,
                    messageType: "agent:run:status",
                    timestamp: DateTime.UtcNow,
                    detail: "AgentNotificationService completed status");
                Websockets.SendMessageToUser("agent:run:status", new AgentRunStatusPayload
                {
                    AgentId = agentId.ToString(),
                    Seq = 0,
                    Data = new AgentStatusUpdateData { State = "completed", Message = statusMessage }
                }, userId);
                return;
            }
            else
            {
                // Any other status is forwarded unchanged as the state, after normalization.
                Websockets.SendMessageToUser("agent:run:status", new AgentRunStatusPayload
                {
                    AgentId = agentId.ToString(),
                    Seq = 0,
                    Data = new AgentStatusUpdateData { State = status, Message = statusMessage }
                }, userId);
                return;
            }
        }

        /// <summary>
        /// Synchronous underneath: the message is sent before the already-completed task is
        /// returned.
        /// </summary>
        public Task SendDocumentsChangedNotificationAsync(Guid agentId, string userId, string? reason = null)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return Task.CompletedTask;
            }

            Websockets.SendMessageToUser("agent:documents:changed", new AgentDocumentsChangedPayload
            {
                AgentId = agentId.ToString(),
                Reason = reason
            }, userId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends an agent context update notification
        /// </summary>
        /// <param name="agentId">The ID of the agent</param>
        /// <param name="contextData">The context data</param>
        /// <param name="userId">The user ID to send the notification to</param>
        public async Task SendContextUpdateNotificationAsync(Guid agentId, AgentContextData contextData, string userId, Func<Ai.EditorAiResponse, Task> callback = null)
        {
            // Returns without doing anything when there is no context, or when there is neither a
            // user to notify nor a callback.
            if (contextData == null || (string.IsNullOrEmpty(userId) && callback == null))
                return;

            if (callback != null)
            {
                // The callback is awaited before the WebSocket send, so an exception from it skips
                // the WebSocket notification.
                await callback(new Ai.EditorAiResponse
                {
                    StreamMessage = new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.ContextUpdate,
                        Data = new AgentContextUpdateData
                        {
                            AdditionalData = contextData?.AdditionalData,
                            ChildAgents = contextData?.ChildAgents
                        },
                        Timestamp = DateTime.UtcNow
                    }
                });
            }

            if (!string.IsNullOrEmpty(userId))
            {
                // Context changes reuse the run status event with state "contextChanged" and carry
                // the same AdditionalData and ChildAgents as the callback message.
                Websockets.SendMessageToUser("agent:run:status", new AgentRunStatusPayload
                {
                    AgentId = agentId.ToString(),
                    Seq = 0,
                    Data = new AgentContextChangedData
                    {
                        State = "contextChanged",
                        AdditionalData = contextData?.AdditionalData,
                        ChildAgents = contextData?.ChildAgents
                    }
                }, userId);
            }
        }
    }
}

/*
 * Turns an agent's status or context change into websocket messages for one user, and can also
 * stream a context update through a caller-supplied callback. A status string is normalized first.
 * Running and completed then record a diagnostics entry and send an "agent:run:status" payload,
 * closed sends its own "agent:run:closed" event, and any other value is sent unchanged as the
 * state. The class keeps no fields, so calls share no state.
 */
using System;
using Ixrovik.Ai;
using Ixrovik.Models;
using System.Threading.Tasks;
using Ixrovik.Services;

namespace Ixrovik.Agents.Notifications
{
	/// <summary>
	/// Service for sending agent-related notifications via websockets
	/// </summary>
	public class AgentNotificationService : IAgentNotificationService
	{
		public AgentNotificationService()
		{
			
		}

		/// <summary>
		/// Rejects a null repository, but the instance keeps no reference to it.
		/// </summary>
		public AgentNotificationService(IAgentRepository agentRepository)
		{
			if (agentRepository == null)
				throw new ArgumentNullException(nameof(agentRepository));
		}

		/// <summary>
		/// Sends agent status notification via websocket
		/// </summary>
		public async Task SendAgentStatusNotificationAsync(Guid agentId, string status, string userId)
		{
			// With no user there is no recipient, so nothing is sent and no diagnostics are
			// recorded.
			if (string.IsNullOrEmpty(userId))
				return;

			// The comparisons below use the normalized value, and the last branch sends that
			// normalized value as the state.
			status = AgentStatusContract.NormalizeClientStatus(status);
			if (string.Equals(status, "running", StringComparison.InvariantCultureIgnoreCase))
			{
				// The diagnostics entry is recorded only for running and completed, and before the
				// send; closed and other states skip it.
				AgentRunDiagnosticsStore.RecordProduced(
					agentId,
					"agent:run:status",
					default(int?),
					"AgentNotificationService running status",
					DateTime.UtcNow);
				Websockets.SendMessageToUser("agent:run:status", new AgentRunStatusPayload
				{
					AgentId = agentId.ToString(),
					Seq = 0,
					Data = new AgentStatusUpdateData { State = "running" }
				}, userId);
			}
			else if (string.Equals(status, "closed", StringComparison.InvariantCultureIgnoreCase))
			{
				// Closed carries only the agent id, with no state or sequence number.
				Websockets.SendMessageToUser("agent:run:closed", new AgentRunClosedPayload
				{
					AgentId = agentId.ToString()
				}, userId);
			}
			else if (string.Equals(status, "completed", StringComparison.InvariantCultureIgnoreCase))
			{
				AgentRunDiagnosticsStore.RecordProduced(
					agentId,
					"agent:run:status",
					default(int?),
					"AgentNotificationService completed status",
					DateTime.UtcNow);
				Websockets.SendMessageToUser("agent:run:status", new AgentRunStatusPayload
				{
					AgentId = agentId.ToString(),
					Seq = 0,
					Data = new AgentStatusUpdateData { State = "completed" }
				}, userId);
			}
			else
			{
				Websockets.SendMessageToUser("agent:run:status", new AgentRunStatusPayload
				{
					AgentId = agentId.ToString(),
					Seq = 0,
					Data = new AgentStatusUpdateData { State = status }
				}, userId);
			}
		}

		/// <summary>
		/// Sends a context update via the callback and, when a user is given, a context change notification via websocket
		/// </summary>
		public async Task SendContextUpdateNotificationAsync(
			Guid agentId,
			AgentContextData contextData,
			string userId,
			Func<EditorAiResponse, Task> callback = null)
		{
			// Either a user or a callback is enough to continue; without context data, nothing is
			// sent.
			if (contextData == null || (string.IsNullOrEmpty(userId) && callback == null))
				return;

			// Send context update via callback
			if (callback != null)
			{
				// The callback is awaited before the websocket send, so an exception from it stops
				// the websocket notification.
				await callback(new EditorAiResponse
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

			// Send context change notification via websocket (so frontend can refresh UI even after reconnection)
			if (!string.IsNullOrEmpty(userId))
			{
				// Reuses the status event with state "contextChanged", so clients that already
				// handle status messages also receive the context payload.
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

using System;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Agents.Notifications;

/// <summary>
/// Abstraction for agent-to-frontend notifications.
///
/// Status, context, document, and active terminal notifications are emitted through
/// the user's realtime connection group. Agent streams are command/completion
/// operations and use the resumable HTTP response contract.
/// </summary>
public interface IAgentNotificationService
{
    /// <summary>
    /// Sends an agent status change notification to the frontend.
    /// </summary>
    Task SendAgentStatusNotificationAsync(Guid agentId, string status, string userId);

    /// <summary>
    /// Sends a context update notification to the frontend and optionally polls
    /// the resulting state.
    /// </summary>
    Task SendContextUpdateNotificationAsync(Guid agentId, AgentContextData contextData, string userId, Func<EditorAiResponse, Task>? callback = null);

    /// <summary>
    /// Sends targeted document change notification to the frontend.
    /// </summary>
    Task SendDocumentsChangedNotificationAsync(Guid agentId, string userId, string? reason = null);
}

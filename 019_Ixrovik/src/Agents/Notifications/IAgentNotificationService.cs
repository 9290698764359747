using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Agents.Notifications;

/// <summary>
/// Status is a plain string rather than AgentChatStatus; the documented examples "Running" and
/// "New" match the enum's member names. The callback parameter is optional.
/// </summary>
public interface IAgentNotificationService
{
    /// <summary>
    /// Sends a status update notification to the specified user.
    /// </summary>
    /// <param name="agentId">The ID of the agent.</param>
    /// <param name="status">The status to notify (e.g. "Running", "New").</param>
    /// <param name="userId">The ID of the user to notify.</param>
    Task SendAgentStatusNotificationAsync(Guid agentId, string status, string userId);

    /// <summary>
    /// Sends a context update notification to the client to refresh the UI.
    /// </summary>
    /// <param name="agentId">The ID of the agent.</param>
    /// <param name="contextData">Optional partial context data to send.</param>
    /// <param name="userId">The ID of the user to notify.</param>
    /// <param name="callback">Optional callback to use instead of sending to user (for server-side execution)</param>
    Task SendContextUpdateNotificationAsync(Guid agentId, AgentContextData contextData, string userId, Func<EditorAiResponse, Task> callback = null);
}

namespace Ixrovik.Agents.Todo;

/// <summary>
/// Service interface for managing agent todo lists.
/// Enables cross-process access to todo data (e.g., from MCP tools).
/// </summary>
public interface ITodoListService
{
    /// <summary>
    /// Retrieves the current todo list for an agent.
    /// </summary>
    /// <param name="agent">Agent instance with Context populated</param>
    /// <returns>Todo list from context, or null if no todo list exists</returns>
    Models.AgentTodoList GetTodoListFromContext(Models.Agent agent);

    /// <summary>
    /// Updates an agent's todo list and fires context change notification.
    /// Thread-safe for concurrent MCP tool calls.
    /// </summary>
    /// <param name="agentId">Agent to update</param>
    /// <param name="todos">Todo items to write</param>
    /// <param name="merge">If true, merge with existing; if false, replace</param>
    /// <param name="userId">User ID for context change notification (optional for system updates)</param>
    /// <param name="callback">Optional SignalR callback for in-process notifications</param>
    /// <returns>The updated todo list</returns>
    Task<Models.AgentTodoList> UpdateTodoListAsync(
        Guid agentId,
        List<Models.AgentTodoItem> todos,
        bool merge,
        string? userId = null,
        Func<Ai.EditorAiResponse, Task>? callback = null);

    Task UpdateTodoItemStatusAsync(
        Guid agentId,
        string todoId,
        string status,
        string? userId = null,
        Func<Ai.EditorAiResponse, Task>? callback = null);
}

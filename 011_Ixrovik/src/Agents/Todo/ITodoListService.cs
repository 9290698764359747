using Ixrovik.Ai;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Todo;

public interface ITodoListService
{
    /// <summary>
    /// Extracts TodoList data from agent's stored context.
    /// Returns null if no todo list exists in context.
    /// </summary>
    AgentTodoList GetTodoListFromContext(Agent agent);

    /// <summary>
    /// Updates agent's todo list with new items and persists to database.
    /// </summary>
    Task<AgentTodoList> UpdateTodoListAsync(
        Guid agentId,
        List<AgentTodoItem> todos,
        bool merge,
        string userId = null,
        Func<EditorAiResponse, Task> callback = null);

    /// <summary>
    /// Updates the status of a single todo item by ID and persists to database.
    /// </summary>
    Task UpdateTodoItemStatusAsync(
        Guid agentId,
        string todoId,
        string status,
        string userId = null,
        Func<EditorAiResponse, Task> callback = null);
}

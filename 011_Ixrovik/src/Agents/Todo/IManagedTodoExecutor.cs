using Ixrovik.Ai;
using Ixrovik.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Todo;

/// <summary>
/// Runs the structural managed-loop guard for an agent that owns a TodoList,
/// or no ops for agents that run under a plain HTTP/MCP/TUI executor.
/// </summary>
public interface IManagedTodoExecutor
{
    /// <summary>
    /// Runs a todo-managed loop: builds system prompt + tool schema from the
    /// agent profile, sends an iteration per user message plus continuations
    /// while active todos remain, with CrashBoundaryService.Create/Clear
    /// around the LLM call and tool execution.
    ///
    /// Equivalent to what the legacy EditorAPI.Call did for any agent with
    /// a todo list, regardless of origin (MCP, on_demand, gatebot).
    /// </summary>
    Task ExecuteAsync(
        Agent agent,
        AgentProfile profile,
        AiModel aiModel,
        AgentExecutionContext context,
        Func<EditorAiResponse, Task> callback,
        CancellationToken cancellationToken = default);
}

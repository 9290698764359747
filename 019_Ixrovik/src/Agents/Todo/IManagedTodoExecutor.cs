namespace Ixrovik.Agents.Todo;

/// <summary>
/// Dual-loop executor for the managed-todo agent mode. Loop 1 tops up a pending todo queue, Loop 2
/// works through each item with a fresh context. Throws <see cref="InvalidOperationException"/> if
/// the agent ends up with no todo items after loop 1, which the caller is expected to surface as
/// an error and fall back to the normal interactive path.
/// </summary>
public interface IManagedTodoExecutor
{
    /// <summary>
    /// The callback has no default, so every caller must supply one; only the cancellation token is
    /// optional.
    /// </summary>
    Task ExecuteAsync(
        Models.Agent agent,
        Ai.AgentProfile profile,
        Ai.AiModel aiModel,
        Models.AgentExecutionContext context,
        Func<Ai.EditorAiResponse, Task> callback,
        CancellationToken cancellationToken = default);
}

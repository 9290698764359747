using System;
using System.Linq;
using Ixrovik.Models;

namespace Ixrovik.Agents.Todo;

public static class ManagedTodoMode
{
    public static bool IsProfileEnabled(string? instructions) => !string.IsNullOrWhiteSpace(instructions);

    public static bool IsListManaged(AgentTodoList? list) => list?.Managed ?? false;

    /// <summary>
    /// A null list or null Items gives false. A null status counts as pending, and status
    /// comparisons ignore case.
    /// </summary>
    public static bool HasPendingItems(AgentTodoList? list) =>
        list?.Items?.Any(item =>
            item != null &&
            !string.Equals(item.Status, "completed", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(item.Status, "cancelled", StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// At the start, only an enabled profile whose list is not yet managed enters; after a run,
    /// either condition suffices. For example, blank instructions with a managed list give false at
    /// start and true after the run.
    /// </summary>
    public static bool ShouldEnterAtStart(string? instructions, AgentTodoList? list) =>
        IsProfileEnabled(instructions) && !IsListManaged(list);

    public static bool ShouldEnterAfterRun(string? instructions, AgentTodoList? list) =>
        IsProfileEnabled(instructions) || IsListManaged(list);

    /// <summary>
    /// A wizard goal/task can declare its todo list managed only when its type supports it.
    /// </summary>
    public static bool ResolveTaskListManaged(bool templateManaged, string? taskType) =>
        templateManaged && !string.Equals(taskType, "DecisionPoint", StringComparison.OrdinalIgnoreCase);
}

using System.Collections.Generic;
using Ixrovik.Models;

namespace Ixrovik.Agents.Todo;

public static class PreconfiguredTodoSeedCore
{
    public const string TodoListKey = "todoList";
    public const string DefaultTitle = "Preconfigured Tasks";

    public static bool SeedTodoList(
        IDictionary<string, object>? additionalData,
        List<AgentTodoItem>? todos,
        bool managed = false)
    {
        // Nothing is written for null inputs, an empty item list or an existing key, so seeding
        // happens at most once per dictionary.
        if (additionalData == null || todos == null || todos.Count == 0 || additionalData.ContainsKey(TodoListKey))
            return false;

        additionalData[TodoListKey] = new AgentTodoList { Title = DefaultTitle, Managed = managed, Items = todos };
        return true;
    }

    public static bool PreserveTodoList(
        IDictionary<string, object>? source,
        IDictionary<string, object>? target)
    {
        // Only a target lacking the key receives the source's entry, and it gets the same object,
        // not a clone.
        if (source == null || target == null || target.ContainsKey(TodoListKey) || !source.TryGetValue(TodoListKey, out var todo))
            return false;

        target[TodoListKey] = todo!;
        return true;
    }
}

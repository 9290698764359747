using System.Collections.Generic;
using System.Linq;
using Ixrovik.Models;

namespace Ixrovik.Agents.Todo;

/// <summary>
/// Dependency-free core of the todo-list write used by the agent todo service.  Kept free of
/// agent/DI dependencies so the enrollment policy is unit-testable in isolation.
/// </summary>
public static class TodoListWriteCore
{
    /// <summary>
    /// Replace mode keeps the existing title and managed flag but swaps in all items. Merge mode
    /// changes the existing list object in place.
    /// </summary>
    public static AgentTodoList Apply(AgentTodoList? existing, List<AgentTodoItem> incoming, bool merge)
    {
        if (!merge)
        {
            // `managed` is carried through: it is what flips the agent into the
            // managed-todo orchestrator.
            return new AgentTodoList
            {
                Title = existing?.Title,
                Managed = existing?.Managed ?? false,
                Items = incoming ?? new List<AgentTodoItem>()
            };
        }

        // With merge and no existing list, the result has a null title and Managed false.
        var todoList = existing ?? new AgentTodoList();
        todoList.Items ??= new List<AgentTodoItem>();

        foreach (var incomingItem in incoming ?? new List<AgentTodoItem>())
        {
            if (incomingItem == null)
                continue;

            // Matching is by Id; if existing items share an Id, only the first one is updated.
            var existingItem = todoList.Items.FirstOrDefault(item => item != null && item.Id == incomingItem.Id);
            if (existingItem == null)
            {
                todoList.Items.Add(incomingItem);
                continue;
            }

            // Null fields in an update leave the stored value as it is, so a partial item changes
            // only what it sets. An AgentProfileId, once set, cannot be cleared by merging.
            if (incomingItem.Title != null) existingItem.Title = incomingItem.Title;
            if (incomingItem.Status != null) existingItem.Status = incomingItem.Status;
            if (incomingItem.Instructions != null) existingItem.Instructions = incomingItem.Instructions;
            if (incomingItem.AgentProfileId.HasValue) existingItem.AgentProfileId = incomingItem.AgentProfileId;
        }

        return todoList;
    }
}

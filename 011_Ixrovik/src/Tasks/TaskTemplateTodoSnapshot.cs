using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Tasks;

public static class TaskTemplateTodoSnapshot
{
    /// <summary>
    /// A null template, a missing or empty id, or no matching task gives null.
    /// </summary>
    public static TaskTemplateDefinition? ResolveLegacyTaskTemplate(ProjectTemplateDefinition? template, Guid? taskTemplateId)
    {
        if (template is null || taskTemplateId is null || taskTemplateId.Value == Guid.Empty)
        {
            return null;
        }

        return template.TaskTemplates?.FirstOrDefault(task => task.Id == taskTemplateId.Value);
    }

    public static List<TaskTemplateTodoDefinition> ResolveLegacyDefinitions(ProjectTemplateDefinition? template, Guid? taskTemplateId)
    {
        return ResolveLegacyTaskTemplate(template, taskTemplateId)?.Todos?.ToList()
            ?? new List<TaskTemplateTodoDefinition>();
    }

    public static string Serialize(IEnumerable<TaskTemplateTodoDefinition> definitions, bool managed = false)
    {
        List<AgentTodoItem> todos = ToAgentTodos(definitions);
        // An empty managed list is written as a bare array, so reading it back reports managed as
        // false.
        if (!managed || todos.Count == 0)
        {
            return JsonConvert.SerializeObject(todos);
        }

        return JsonConvert.SerializeObject(new AgentTodoList { Managed = true, Items = todos });
    }

    public static List<AgentTodoItem> ToAgentTodos(IEnumerable<TaskTemplateTodoDefinition> definitions)
    {
        // Sorted by SortOrder and then by title ignoring case; ids are written in D format.
        return (definitions ?? Enumerable.Empty<TaskTemplateTodoDefinition>())
            .Where(todo => todo is not null && !string.IsNullOrWhiteSpace(todo.Title))
            .OrderBy(todo => todo.SortOrder)
            .ThenBy(todo => todo.Title, StringComparer.InvariantCultureIgnoreCase)
            .Select(todo => new AgentTodoItem
            {
                Id = todo.Id.ToString("D"),
                Title = todo.Title.Trim(),
                Status = "pending",
                Instructions = string.IsNullOrWhiteSpace(todo.Instructions) ? null : todo.Instructions.Trim(),
                AgentProfileId = todo.AgentProfileId
            })
            .ToList();
    }

    public static bool TryDeserialize(string? value, out List<AgentTodoItem> todos)
    {
        return TryDeserialize(value, out todos, out _);
    }

    public static bool TryDeserialize(string? value, out List<AgentTodoItem> todos, out bool managed)
    {
        todos = new List<AgentTodoItem>();
        managed = false;
        // Only null fails here; other invalid text, including an empty string, fails when parsed.
        if (value is null)
        {
            return false;
        }

        try
        {
            JToken parsed = JToken.Parse(value);
            List<AgentTodoItem>? items;
            // A JSON array is read as a plain list and an object as the managed wrapper; any other
            // token, such as a string or number, fails.
            if (parsed.Type == JTokenType.Array)
            {
                items = parsed.ToObject<List<AgentTodoItem>>();
            }
            else if (parsed.Type == JTokenType.Object)
            {
                AgentTodoList? list = parsed.ToObject<AgentTodoList>();
                managed = list?.Managed ?? false;
                items = list?.Items;
            }
            else
            {
                return false;
            }

            // Unlike ToAgentTodos, this keeps input order and replaces a blank id with a fresh
            // Guid, so reading the same text twice can give different ids.
            todos = (items ?? new List<AgentTodoItem>())
                .Where(todo => todo is not null && !string.IsNullOrWhiteSpace(todo.Title))
                .Select(todo => new AgentTodoItem
                {
                    Id = string.IsNullOrWhiteSpace(todo.Id) ? Guid.NewGuid().ToString("D") : todo.Id,
                    Title = todo.Title.Trim(),
                    Status = "pending",
                    Instructions = string.IsNullOrWhiteSpace(todo.Instructions) ? null : todo.Instructions.Trim(),
                    AgentProfileId = todo.AgentProfileId
                })
                .ToList();
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON, or a shape that fails conversion, returns false with an empty list.
            managed = false;
            return false;
        }
    }
}

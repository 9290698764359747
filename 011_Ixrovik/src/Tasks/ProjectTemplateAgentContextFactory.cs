/*
 * Turns a project template definition into the data stored in, and shown to, a template assistant
 * agent's context. BuildPersistedContext makes the small form that is saved with the agent: the
 * settings workspace, an editor flag and the template id. BuildDynamicAdditionalData makes a
 * fuller snapshot with the same two keys plus names, goal DTOs, counts and a full template DTO.
 * RemoveDynamicAdditionalData strips the snapshot keys again and leaves the two persisted keys,
 * and TryReadProjectTemplateId reads the id back out of a stored context. The private mappers copy
 * definitions into DTOs and turn null child lists into empty ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Tasks;

internal static class ProjectTemplateAgentContextFactory
{
    /// <summary>
    /// Names of every key that BuildDynamicAdditionalData adds on top of the two persisted keys.
    /// projectTemplateEditor and projectTemplateId are not listed, so removal keeps them. A key
    /// added to the snapshot but not to this list is not stripped by RemoveDynamicAdditionalData.
    /// </summary>
    private static readonly string[] DynamicAdditionalDataKeys = new[]
    {
        "projectTemplateName",
        "projectTemplateDescription",
        "projectTemplateDisabled",
        "projectTemplateDefaultCostLimit",
        "projectTemplateGoalDefinitions",
        "projectTemplateGoalSummary",
        "projectTemplate",
        "projectTemplateSummary"
    };

    /// <summary>
    /// The parameter is declared nullable, but null still throws. The id is stored as a string from
    /// Guid.ToString(), which is the form TryReadProjectTemplateId parses back.
    /// </summary>
    public static Ixrovik.Models.AgentContextData BuildPersistedContext(Ixrovik.Ai.ProjectTemplateDefinition? template)
    {
        if (template == null)
        {
            throw new ArgumentNullException(nameof(template));
        }

        return new Ixrovik.Models.AgentContextData
        {
            ActiveWorkspace = "settings",
            AdditionalData = new Dictionary<string, object>
            {
                ["projectTemplateEditor"] = true,
                ["projectTemplateId"] = template.Id.ToString()
            }
        };
    }

    /// <summary>
    /// Null Name and Description become empty strings, and a null goal list becomes an empty list.
    /// The two summaries and the template DTO are built from the same template, so their goal
    /// counts agree with projectTemplateGoalDefinitions.
    /// </summary>
    public static Dictionary<string, object> BuildDynamicAdditionalData(Ixrovik.Ai.ProjectTemplateDefinition template)
    {
        if (template == null)
        {
            throw new ArgumentNullException(nameof(template));
        }

        return new Dictionary<string, object>
        {
            ["projectTemplateEditor"] = true,
            ["projectTemplateId"] = template.Id.ToString(),
            ["projectTemplateName"] = template.Name ?? string.Empty,
            ["projectTemplateDescription"] = template.Description ?? string.Empty,
            ["projectTemplateDisabled"] = template.Disabled,
            ["projectTemplateDefaultCostLimit"] = template.DefaultCostLimit,
            ["projectTemplateGoalDefinitions"] = (template.GoalTemplates ?? new List<Ixrovik.Ai.GoalTemplateDefinition>()).Select(ToGoalTemplateDto).ToList(),
            ["projectTemplateGoalSummary"] = BuildGoalSummary(template),
            ["projectTemplate"] = ToProjectTemplateDto(template),
            ["projectTemplateSummary"] = BuildTemplateSummary(template)
        };
    }

    /// <summary>
    /// A null dictionary is a no-op, and names that are absent are skipped.
    /// </summary>
    public static void RemoveDynamicAdditionalData(IDictionary<string, object>? additionalData)
    {
        if (additionalData == null)
        {
            return;
        }

        foreach (string key in DynamicAdditionalDataKeys)
        {
            // Keys are matched ignoring case, whatever comparer the dictionary uses. For each name
            // only the first match is removed, so a dictionary holding both "projectTemplateName"
            // and "ProjectTemplateName" keeps one of them.
            string? actualKey = additionalData.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            if (actualKey != null)
            {
                additionalData.Remove(actualKey);
            }
        }
    }

    /// <summary>
    /// Returns true only for a non-empty Guid. In every other case the out value is Guid.Empty.
    /// </summary>
    public static bool TryReadProjectTemplateId(Ixrovik.Models.AgentContextData? contextData, out Guid projectTemplateId)
    {
        projectTemplateId = Guid.Empty;
        Dictionary<string, object>? additionalData = contextData?.AdditionalData;
        if (additionalData == null)
        {
            return false;
        }

        // The first key matching "projectTemplateId" (ignoring case) whose value is not null
        // decides the result. A later key with the same name is never checked, even when the first
        // value cannot be parsed.
        foreach (KeyValuePair<string, object> kvp in additionalData)
        {
            if (!string.Equals(kvp.Key, "projectTemplateId", StringComparison.OrdinalIgnoreCase) || kvp.Value == null)
            {
                continue;
            }

            // A value already typed as Guid is used directly, so contexts that hold a real Guid
            // rather than a string also work.
            if (kvp.Value is Guid guidValue)
            {
                projectTemplateId = guidValue;
                return projectTemplateId != Guid.Empty;
            }

            // Other values go through ToString and Guid.TryParse. This covers the string written
            // by BuildPersistedContext and boxed values such as a deserialized string.
            if (Guid.TryParse(kvp.Value.ToString(), out projectTemplateId))
            {
                return projectTemplateId != Guid.Empty;
            }

            // An unparseable value ends the search with false. TryParse has already set the out
            // value to Guid.Empty.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Example: two tasks, one with 2 dependency ids and one with null dependencies and
    /// AssigneeType "agent". The result is taskCount 2, dependencyCount 2 and
    /// agentAssignedTaskCount 1. A task counts as agent-assigned if it has an AgentProfileId or its
    /// AssigneeType is "Agent" in any case. With 3 goals of which 1 is disabled, it gives
    /// enabledGoalCount 2 and disabledGoalCount 1.
    /// </summary>
    private static Dictionary<string, object?> BuildTemplateSummary(Ixrovik.Ai.ProjectTemplateDefinition template)
    {
        List<Ixrovik.Ai.TaskTemplateDefinition> tasks = template?.TaskTemplates ?? new List<Ixrovik.Ai.TaskTemplateDefinition>();
        List<Ixrovik.Ai.GoalTemplateDefinition> goals = template?.GoalTemplates ?? new List<Ixrovik.Ai.GoalTemplateDefinition>();
        int dependencyCount = tasks.Sum(task => (task.DependencyIds ?? new List<Guid>()).Count);
        int agentAssignedCount = tasks.Count(task =>
            task.AgentProfileId.HasValue ||
            string.Equals(task.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase));
        int enabledGoalCount = goals.Count(goal => !goal.Disabled);

        return new Dictionary<string, object?>
        {
            ["taskCount"] = tasks.Count,
            ["dependencyCount"] = dependencyCount,
            ["agentAssignedTaskCount"] = agentAssignedCount,
            ["goalCount"] = goals.Count,
            ["enabledGoalCount"] = enabledGoalCount,
            ["disabledGoalCount"] = goals.Count - enabledGoalCount,
            ["defaultCostLimit"] = template?.DefaultCostLimit,
            ["disabled"] = template?.Disabled ?? false
        };
    }

    /// <summary>
    /// Only the three goal counts, worked out the same way as in BuildTemplateSummary.
    /// </summary>
    private static Dictionary<string, object?> BuildGoalSummary(Ixrovik.Ai.ProjectTemplateDefinition template)
    {
        List<Ixrovik.Ai.GoalTemplateDefinition> goals = template?.GoalTemplates ?? new List<Ixrovik.Ai.GoalTemplateDefinition>();
        int enabledCount = goals.Count(goal => !goal.Disabled);
        return new Dictionary<string, object?>
        {
            ["goalCount"] = goals.Count,
            ["enabledGoalCount"] = enabledCount,
            ["disabledGoalCount"] = goals.Count - enabledCount
        };
    }

    /// <summary>
    /// Copies the top-level fields and maps graph layout, tasks and goals. HideFromCreateDialog is
    /// not assigned, so it keeps its default.
    /// </summary>
    private static ProjectTemplateDto? ToProjectTemplateDto(Ixrovik.Ai.ProjectTemplateDefinition template)
    {
        if (template == null)
        {
            return null;
        }

        return new ProjectTemplateDto
        {
            Id = template.Id,
            Name = template.Name,
            Description = template.Description,
            Disabled = template.Disabled,
            IsSystem = template.IsSystem,
            DefaultCostLimit = template.DefaultCostLimit,
            GraphLayout = ToProjectTemplateGraphLayoutDto(template.GraphLayout),
            TaskTemplates = (template.TaskTemplates ?? new List<Ixrovik.Ai.TaskTemplateDefinition>()).Select(ToTaskTemplateDto).ToList(),
            GoalTemplates = (template.GoalTemplates ?? new List<Ixrovik.Ai.GoalTemplateDefinition>()).Select(ToGoalTemplateDto).ToList()
        };
    }

    /// <summary>
    /// Issues, IssueActions and QaChecks on the DTO are not assigned here and stay null. A null
    /// goal entry maps to a null DTO entry.
    /// </summary>
    private static GoalTemplateDto? ToGoalTemplateDto(Ixrovik.Ai.GoalTemplateDefinition goal)
    {
        if (goal == null)
        {
            return null;
        }

        return new GoalTemplateDto
        {
            Id = goal.Id,
            Title = goal.Title,
            Description = goal.Description,
            Disabled = goal.Disabled,
            SortOrder = goal.SortOrder,
            DefaultScopeJson = goal.DefaultScopeJson,
            DataShape = goal.DataShape,
            DisplaySpec = goal.DisplaySpec
        };
    }

    /// <summary>
    /// The dependency list is copied into a new list. TaskType and DecisionMode are not assigned
    /// here and stay null.
    /// </summary>
    private static TaskTemplateDto? ToTaskTemplateDto(Ixrovik.Ai.TaskTemplateDefinition task)
    {
        if (task == null)
        {
            return null;
        }

        return new TaskTemplateDto
        {
            Id = task.Id,
            Title = task.Title,
            Description = task.Description,
            Disabled = task.Disabled,
            AgentProfileId = task.AgentProfileId,
            AssigneeType = task.AssigneeType,
            AssigneeId = task.AssigneeId,
            Priority = task.Priority,
            SortOrder = task.SortOrder,
            ParentTaskId = task.ParentTaskId,
            DependencyIds = (task.DependencyIds ?? new List<Guid>()).ToList(),
            Todos = (task.Todos ?? new List<Ixrovik.Ai.TaskTemplateTodoDefinition>()).Select(ToTaskTemplateTodoDto).ToList(),
            TodosManaged = task.TodosManaged
        };
    }

    private static TaskTemplateTodoDto? ToTaskTemplateTodoDto(Ixrovik.Ai.TaskTemplateTodoDefinition todo)
    {
        if (todo == null)
        {
            return null;
        }

        return new TaskTemplateTodoDto
        {
            Id = todo.Id,
            Title = todo.Title,
            Instructions = todo.Instructions,
            AgentProfileId = todo.AgentProfileId,
            SortOrder = todo.SortOrder
        };
    }

    /// <summary>
    /// A template without a layout gets a null GraphLayout. Orientation is not assigned here, and
    /// the node list is copied into a new list.
    /// </summary>
    private static ProjectTemplateGraphLayoutDto? ToProjectTemplateGraphLayoutDto(Ixrovik.Ai.ProjectTemplateGraphLayoutDefinition? layout)
    {
        if (layout == null)
        {
            return null;
        }

        return new ProjectTemplateGraphLayoutDto
        {
            ProjectTemplateId = layout.ProjectTemplateId,
            Nodes = (layout.Nodes ?? new List<Ixrovik.Models.TaskGraphLayoutNode>()).ToList(),
            Viewport = layout.Viewport,
            UpdatedAt = layout.UpdatedAt
        };
    }
}

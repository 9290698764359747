using System.Globalization;
using Newtonsoft.Json;
using Ixrovik.Models;

namespace Ixrovik.Ai;

/// <summary>
/// Shared validation, normalization, and JSON serialization rules for project templates.
/// </summary>
public static class ProjectTemplateRules
{
    /// <summary>
    /// Fallback used by NormalizeGraphOrientation for anything other than vertical.
    /// </summary>
    public const string DefaultGraphOrientation = "horizontal";

    /// <summary>
    /// Copies the input template and returns a normalized version ready for persistence.
    /// </summary>
    public static ProjectTemplateDefinition NormalizeAndValidate(ProjectTemplateSaveRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Project template name is required");
        }

        // Normalization runs before both validations, so generated IDs and cleaned dependency
        // lists are what get checked. It can itself throw on an unsupported assignee type, task
        // type or decision mode.
        var taskTemplates = NormalizeTaskTemplates(request.TaskTemplates);
        ValidateTaskTemplateDefinitions(taskTemplates);
        ValidateDependencies(taskTemplates);

        var goalTemplates = NormalizeGoalTemplates(request.GoalTemplates);
        // A missing request ID stays Guid.Empty and is stamped onto the layout as its project
        // template ID.
        var projectTemplateId = request.Id ?? Guid.Empty;
        // Layout nodes are kept only for these IDs, so nodes belonging to removed tasks are
        // dropped.
        var validTaskIds = new HashSet<Guid>(taskTemplates.Select(task => task.Id).Where(taskId => taskId != Guid.Empty));

        return new ProjectTemplateDefinition
        {
            Id = projectTemplateId,
            Name = request.Name.Trim(),
            Description = NormalizeMultiline(request.Description),
            Disabled = request.Disabled,
            HideFromCreateDialog = request.HideFromCreateDialog,
            DefaultCostLimit = request.DefaultCostLimit,
            GraphLayout = NormalizeGraphLayout(request.GraphLayout, projectTemplateId, validTaskIds),
            TaskTemplates = taskTemplates.ToList(),
            GoalTemplates = goalTemplates.ToList()
        };
    }

    /// <summary>
    /// Copies and normalizes task templates without mutating the caller's collection.
    /// </summary>
    public static IReadOnlyList<TaskTemplateDefinition> NormalizeTaskTemplates(IEnumerable<TaskTemplateDefinition> taskTemplates)
    {
        // Nulls are dropped first, so the index behind a default SortOrder counts only non-null
        // tasks: three tasks with SortOrder 0 get 0, 100 and 200, while explicit non-zero orders
        // are kept and mixed in. Empty IDs get a fresh GUID, blank strings become null, and empty
        // and repeated dependency IDs are removed. DecisionMode is derived only when the raw
        // TaskType equals DecisionPoint ignoring case. The result is sorted by SortOrder, with
        // ties broken by title ignoring case.
        return (taskTemplates ?? Enumerable.Empty<TaskTemplateDefinition>())
            .Where(task => task != null)
            .Select((task, index) => new TaskTemplateDefinition
            {
                Id = task.Id != Guid.Empty ? task.Id : Guid.NewGuid(),
                Title = string.IsNullOrWhiteSpace(task.Title) ? null : task.Title.Trim(),
                Description = NormalizeMultiline(task.Description),
                Disabled = task.Disabled,
                TaskType = NormalizeTemplateTaskType(task.TaskType),
                DecisionMode = NormalizeDecisionMode(
                    task.DecisionMode,
                    string.Equals(task.TaskType, "DecisionPoint", StringComparison.OrdinalIgnoreCase)),
                AgentProfileId = task.AgentProfileId.HasValue && task.AgentProfileId.Value != Guid.Empty
                    ? task.AgentProfileId.Value
                    : null,
                AssigneeType = NormalizeAssigneeType(task.AssigneeType),
                AssigneeId = NormalizeIdentifier(task.AssigneeId),
                Priority = string.IsNullOrWhiteSpace(task.Priority) ? null : task.Priority.Trim(),
                SortOrder = task.SortOrder != 0 ? task.SortOrder : index * 100,
                ParentTaskId = task.ParentTaskId.HasValue && task.ParentTaskId.Value != Guid.Empty
                    ? task.ParentTaskId.Value
                    : null,
                DependencyIds = (task.DependencyIds ?? new List<Guid>())
                    .Where(dependencyId => dependencyId != Guid.Empty)
                    .Distinct()
                    .ToList(),
                Todos = NormalizeTaskTemplateTodos(task.Todos),
                TodosManaged = task.TodosManaged
            })
            .OrderBy(task => task.SortOrder)
            .ThenBy(task => task.Title, StringComparer.InvariantCultureIgnoreCase)
            .ToList();
    }

    public static List<TaskTemplateTodoDefinition> NormalizeTaskTemplateTodos(IEnumerable<TaskTemplateTodoDefinition> todos)
    {
        return (todos ?? Enumerable.Empty<TaskTemplateTodoDefinition>())
            .Where(todo => todo != null)
            .Select((todo, index) => new TaskTemplateTodoDefinition
            {
                Id = todo.Id != Guid.Empty ? todo.Id : Guid.NewGuid(),
                Title = string.IsNullOrWhiteSpace(todo.Title) ? null : todo.Title.Trim(),
                Instructions = NormalizeMultiline(todo.Instructions),
                AgentProfileId = todo.AgentProfileId.HasValue && todo.AgentProfileId.Value != Guid.Empty
                    ? todo.AgentProfileId.Value
                    : null,
                SortOrder = todo.SortOrder != 0 ? todo.SortOrder : index * 100
            })
            .OrderBy(todo => todo.SortOrder)
            .ThenBy(todo => todo.Title, StringComparer.InvariantCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Copies and normalizes goal templates without mutating the caller's collection.
    /// </summary>
    public static IReadOnlyList<GoalTemplateDefinition> NormalizeGoalTemplates(IEnumerable<GoalTemplateDefinition> goalTemplates)
    {
        // Goals follow the same ID, trimming and ordering rules; Issues, IssueActions and QaChecks
        // are passed through without normalization.
        return (goalTemplates ?? Enumerable.Empty<GoalTemplateDefinition>())
            .Where(goal => goal != null)
            .Select((goal, index) => new GoalTemplateDefinition
            {
                Id = goal.Id != Guid.Empty ? goal.Id : Guid.NewGuid(),
                Title = string.IsNullOrWhiteSpace(goal.Title) ? null : goal.Title.Trim(),
                Description = NormalizeMultiline(goal.Description),
                Disabled = goal.Disabled,
                SortOrder = goal.SortOrder != 0 ? goal.SortOrder : index * 100,
                DefaultScopeJson = string.IsNullOrWhiteSpace(goal.DefaultScopeJson) ? null : goal.DefaultScopeJson.Trim(),
                DataShape = string.IsNullOrWhiteSpace(goal.DataShape) ? null : goal.DataShape.Trim(),
                DisplaySpec = string.IsNullOrWhiteSpace(goal.DisplaySpec) ? null : goal.DisplaySpec.Trim(),
                Issues = goal.Issues,
                IssueActions = goal.IssueActions,
                QaChecks = goal.QaChecks
            })
            .OrderBy(goal => goal.SortOrder)
            .ThenBy(goal => goal.Title, StringComparer.InvariantCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Validates template hierarchy, including parent references and cycles.
    /// </summary>
    public static void ValidateTaskTemplateDefinitions(IReadOnlyList<TaskTemplateDefinition> taskTemplates)
    {
        // ToDictionary throws ArgumentException if two tasks share an ID. Tasks with an empty ID
        // are left out of these checks.
        var taskMap = (taskTemplates ?? Array.Empty<TaskTemplateDefinition>())
            .Where(task => task != null && task.Id != Guid.Empty)
            .ToDictionary(task => task.Id, task => task);

        var todoIds = new HashSet<Guid>();
        foreach (var task in taskMap.Values)
        {
            foreach (var todo in task.Todos ?? new List<TaskTemplateTodoDefinition>())
            {
                if (string.IsNullOrWhiteSpace(todo.Title))
                {
                    throw new ArgumentException($"Task template '{task.Title}' contains a todo without a title");
                }

                // After NormalizeTaskTemplateTodos no ID is empty, so this check mainly catches
                // duplicates.
                if (todo.Id == Guid.Empty || !todoIds.Add(todo.Id))
                {
                    throw new ArgumentException($"Task template '{task.Title}' contains a duplicate todo ID");
                }
            }

            // Root tasks need no walk up the hierarchy.
            if (!task.ParentTaskId.HasValue || task.ParentTaskId.Value == Guid.Empty)
            {
                continue;
            }

            if (task.ParentTaskId.Value == task.Id)
            {
                throw new ArgumentException($"Task template '{task.Title}' cannot be its own parent");
            }

            // Walks up the parent chain from this task, failing on a missing parent or on
            // revisiting any ID. For example, with A's parent B and B's parent A: visited starts
            // as {A}, B is added, then A comes up again and fails as a cycle.
            var visited = new HashSet<Guid> { task.Id };
            Guid? currentParentId = task.ParentTaskId;
            while (currentParentId.HasValue && currentParentId.Value != Guid.Empty)
            {
                if (!taskMap.TryGetValue(currentParentId.Value, out var parent))
                {
                    throw new ArgumentException($"Task template '{task.Title}' has a parent task that does not exist");
                }

                if (!visited.Add(currentParentId.Value))
                {
                    throw new ArgumentException($"Task template hierarchy contains a cycle for task '{task.Title}'");
                }

                currentParentId = parent.ParentTaskId;
            }
        }
    }

    /// <summary>
    /// Validates dependency references and blocks cycles before persistence.
    /// </summary>
    public static void ValidateDependencies(IReadOnlyList<TaskTemplateDefinition> taskTemplates)
    {
        // As with the hierarchy check, duplicate task IDs make ToDictionary throw.
        var taskMap = taskTemplates
            .Where(task => task.Id != Guid.Empty)
            .ToDictionary(task => task.Id, task => task);

        // Edges accepted so far. Each new edge is checked against them before being added, so the
        // stored graph stays acyclic.
        var edges = new List<(Guid TaskId, Guid DependsOnTaskId)>();
        foreach (var task in taskTemplates)
        {
            if (task.Id == Guid.Empty)
            {
                continue;
            }

            // Distinct means a repeated dependency is checked once; empty, self and unknown IDs
            // each fail with their own message.
            foreach (var dependencyId in (task.DependencyIds ?? new List<Guid>()).Distinct())
            {
                if (dependencyId == Guid.Empty)
                {
                    throw new ArgumentException($"Task template '{task.Title}' contains an empty dependency");
                }

                if (dependencyId == task.Id)
                {
                    throw new ArgumentException($"Task template '{task.Title}' cannot depend on itself");
                }

                if (!taskMap.ContainsKey(dependencyId))
                {
                    throw new ArgumentException($"Task template '{task.Title}' depends on a task that does not exist");
                }

                // For example, with "A depends on B" already stored, adding "B depends on A"
                // closes the loop B to A to B and throws.
                if (WouldCreateCycle(edges, task.Id, dependencyId))
                {
                    throw new ArgumentException($"Task template dependencies contain a cycle for task '{task.Title}'");
                }

                edges.Add((task.Id, dependencyId));
            }
        }
    }

    /// <summary>
    /// Keeps graph node positions only for tasks that still exist in the template.
    /// </summary>
    public static ProjectTemplateGraphLayoutDefinition NormalizeGraphLayout(
        ProjectTemplateGraphLayoutDefinition layout,
        Guid projectTemplateId,
        ISet<Guid> validTaskIds)
    {
        if (layout == null)
        {
            return null;
        }

        // Builds a copy rather than reusing the caller's object. UpdatedAt is stamped with the
        // current UTC time, null nodes and nodes outside validTaskIds are dropped, and for a task
        // ID listed twice only the first node is kept. The viewport is copied into a new instance.
        return new ProjectTemplateGraphLayoutDefinition
        {
            ProjectTemplateId = projectTemplateId,
            UpdatedAt = DateTime.UtcNow,
            Orientation = NormalizeGraphOrientation(layout.Orientation),
            Nodes = (layout.Nodes ?? new List<TaskGraphLayoutNode>())
                .Where(node => node != null && validTaskIds.Contains(node.TaskId))
                .GroupBy(node => node.TaskId)
                .Select(group => group.First())
                .ToList(),
            Viewport = layout.Viewport == null
                ? null
                : new TaskGraphLayoutViewport
                {
                    X = layout.Viewport.X,
                    Y = layout.Viewport.Y,
                    Zoom = layout.Viewport.Zoom
                }
        };
    }

    public static ProjectTemplateGraphLayoutDefinition ParseGraphLayout(string rawValue, Guid projectTemplateId)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        try
        {
            // Any deserialization exception is caught below, so malformed JSON reads as no layout
            // rather than as an error.
            var layout = JsonConvert.DeserializeObject<ProjectTemplateGraphLayoutDefinition>(rawValue);
            if (layout == null)
            {
                return null;
            }

            // The stored ID is replaced with the caller's, and a missing node list becomes empty
            // so callers can enumerate it.
            layout.ProjectTemplateId = projectTemplateId;
            layout.Nodes = layout.Nodes ?? new List<TaskGraphLayoutNode>();
            layout.Orientation = NormalizeGraphOrientation(layout.Orientation);
            return layout;
        }
        catch
        {
            return null;
        }
    }

    public static string SerializeGraphLayout(ProjectTemplateGraphLayoutDefinition layout)
    {
        if (layout == null)
        {
            return string.Empty;
        }

        // A layout with no nodes is stored as an empty string, which ParseGraphLayout reads back
        // as null; orientation and viewport alone are not kept.
        if (layout.Nodes == null || layout.Nodes.Count == 0)
        {
            return string.Empty;
        }

        return JsonConvert.SerializeObject(layout);
    }

    /// <summary>
    /// Normalizes stored graph orientation values so unknown input falls back to the default orientation.
    /// </summary>
    public static string NormalizeGraphOrientation(string orientation)
    {
        // Only "vertical", ignoring case, is kept; null, blank or any other value becomes
        // horizontal.
        return string.Equals(orientation, "vertical", StringComparison.OrdinalIgnoreCase)
            ? "vertical"
            : DefaultGraphOrientation;
    }

    public static string NormalizeAssigneeType(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        var value = rawValue.Trim();
        if (string.Equals(value, "Agent", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent";
        }

        // Human is accepted as a synonym, and both are stored as lowercase user, while Agent and
        // Role keep their capitalized forms. Any other value throws.
        if (string.Equals(value, "user", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Human", StringComparison.OrdinalIgnoreCase))
        {
            return "user";
        }

        if (string.Equals(value, "Role", StringComparison.OrdinalIgnoreCase))
        {
            return "Role";
        }

        throw new ArgumentException($"Unsupported assignee type '{rawValue}'");
    }

    public static string NormalizeIdentifier(string rawValue)
    {
        return string.IsNullOrWhiteSpace(rawValue) ? null : rawValue.Trim();
    }

    public static string NormalizeMultiline(string rawValue)
    {
        // Only CRLF pairs become LF before trimming; whitespace-only text becomes null.
        return string.IsNullOrWhiteSpace(rawValue) ? null : rawValue.Replace("\r\n", "\n").Trim();
    }

    public static string NormalizeTemplateTaskType(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            // Blank input defaults to Task; only Task and DecisionPoint are accepted.
            return "Task";
        }

        var value = rawValue.Trim();
        if (string.Equals(value, "Task", StringComparison.OrdinalIgnoreCase))
        {
            return "Task";
        }

        if (string.Equals(value, "DecisionPoint", StringComparison.OrdinalIgnoreCase))
        {
            return "DecisionPoint";
        }

        throw new ArgumentException($"Unsupported task template type '{rawValue}'");
    }

    public static string NormalizeDecisionMode(string rawValue, bool isDecisionPoint)
    {
        // Non-decision tasks never keep a decision mode, whatever was sent. Decision points
        // default to MultiSelect when the value is blank.
        if (!isDecisionPoint)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return "MultiSelect";
        }

        var value = rawValue.Trim();
        if (string.Equals(value, "MultiSelect", StringComparison.OrdinalIgnoreCase))
        {
            return "MultiSelect";
        }

        if (string.Equals(value, "SingleSelect", StringComparison.OrdinalIgnoreCase))
        {
            return "SingleSelect";
        }

        throw new ArgumentException($"Unsupported decision mode '{rawValue}'");
    }

    /// <summary>
    /// Resolves an agent profile ID from an explicit value or an agent-typed assignee ID.
    /// </summary>
    public static Guid? ResolveTaskTemplateAgentProfileId(TaskTemplateDefinition definition)
    {
        if (definition == null)
        {
            return null;
        }

        // An explicit non-empty profile ID wins over the assignee. For example, AssigneeType
        // "agent" with AssigneeId "{guid}" and no profile ID returns that parsed GUID.
        if (definition.AgentProfileId.HasValue && definition.AgentProfileId.Value != Guid.Empty)
        {
            return definition.AgentProfileId.Value;
        }

        // NormalizeAssigneeType throws on unsupported types, so this line can raise
        // ArgumentException rather than return null.
        if (string.Equals(NormalizeAssigneeType(definition.AssigneeType), "Agent", StringComparison.OrdinalIgnoreCase) &&
            TryParseGuid(definition.AssigneeId, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    public static bool TryParseGuid(string value, out Guid guid)
    {
        guid = Guid.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Surrounding whitespace and braces are removed before parsing; on failure, Guid.TryParse
        // leaves guid as Guid.Empty.
        return Guid.TryParse(value.Trim().TrimStart('{').TrimEnd('}'), out guid);
    }

    public static decimal? ParseDecimal(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        // The invariant culture is tried first, so "12.50" parses the same on every machine. The
        // current culture is only a fallback, and null means the input was blank or unparseable.
        if (decimal.TryParse(rawValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant;
        }

        return decimal.TryParse(rawValue.Trim(), out var value) ? value : null;
    }

    public static int ParseInt(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return 0;
        }

        // Uses the same invariant-then-current-culture order as ParseDecimal. Blank and
        // unparseable input both give 0, so a 0 result cannot tell them apart.
        if (int.TryParse(rawValue.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant;
        }

        return int.TryParse(rawValue.Trim(), out var value) ? value : 0;
    }

    /// <summary>
    /// Rebuilds an adjacency map from the accepted edges plus the candidate edge and runs a
    /// depth-first search from taskId. Because the accepted edges are already acyclic, any new
    /// cycle must pass through the candidate edge and so is reachable from taskId.
    /// </summary>
    private static bool WouldCreateCycle(IEnumerable<(Guid TaskId, Guid DependsOnTaskId)> dependencies, Guid taskId, Guid dependsOnTaskId)
    {
        var adjacency = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var (sourceTaskId, dependencyId) in dependencies)
        {
            if (!adjacency.TryGetValue(sourceTaskId, out var targets))
            {
                targets = new HashSet<Guid>();
                adjacency[sourceTaskId] = targets;
            }

            targets.Add(dependencyId);
        }

        // The candidate edge is added only to this map, not to the caller's edge list.
        if (!adjacency.TryGetValue(taskId, out var pending))
        {
            pending = new HashSet<Guid>();
            adjacency[taskId] = pending;
        }

        pending.Add(dependsOnTaskId);

        var visited = new HashSet<Guid>();
        var stack = new HashSet<Guid>();

        // visited marks nodes already explored, and stack holds the current path. Meeting a node
        // still on the path means a back edge, which is a cycle. Finished nodes leave the stack,
        // so shared descendants are not misread as cycles.
        bool HasCycle(Guid current)
        {
            if (!visited.Add(current))
            {
                return stack.Contains(current);
            }

            stack.Add(current);
            if (adjacency.TryGetValue(current, out var neighbors))
            {
                foreach (var neighbor in neighbors)
                {
                    if (HasCycle(neighbor))
                    {
                        return true;
                    }
                }
            }

            stack.Remove(current);
            return false;
        }

        return HasCycle(taskId);
    }
}

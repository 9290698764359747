using Ixrovik.Models;

namespace Ixrovik.Ai;

[PreserveNames]
public class ProjectTemplateGraphLayoutDefinition
{
    public Guid ProjectTemplateId { get; set; }
    public List<TaskGraphLayoutNode> Nodes { get; set; } = new();
    public TaskGraphLayoutViewport? Viewport { get; set; }
    public string? Orientation { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Builds new nodes and a new viewport, copying TaskId, X and Y for each node and X, Y and Zoom
    /// for the viewport. A null viewport stays null, and moving a node in the copy leaves this
    /// layout unchanged.
    /// </summary>
    public ProjectTemplateGraphLayoutDefinition Clone()
    {
        return new ProjectTemplateGraphLayoutDefinition
        {
            ProjectTemplateId = ProjectTemplateId,
            Nodes = Nodes.Select(node => new TaskGraphLayoutNode
            {
                TaskId = node.TaskId,
                X = node.X,
                Y = node.Y
            }).ToList(),
            Viewport = Viewport == null
                ? null
                : new TaskGraphLayoutViewport
                {
                    X = Viewport.X,
                    Y = Viewport.Y,
                    Zoom = Viewport.Zoom
                },
            Orientation = Orientation,
            UpdatedAt = UpdatedAt
        };
    }
}

[PreserveNames]
public class ProjectTemplateDefinition
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public bool Disabled { get; set; }
    public bool HideFromCreateDialog { get; set; }
    public bool IsSystem { get; set; }
    public decimal? DefaultCostLimit { get; set; }
    public ProjectTemplateGraphLayoutDefinition? GraphLayout { get; set; }
    public List<TaskTemplateDefinition> TaskTemplates { get; set; } = new();
    public List<GoalTemplateDefinition> GoalTemplates { get; set; } = new();

    public ProjectTemplateDefinition Clone()
    {
        // MemberwiseClone copies the scalar fields. The next lines swap in a cloned layout and
        // cloned task and goal lists, so none of these is shared with the original. A null
        // GraphLayout stays null.
        var clone = (ProjectTemplateDefinition)MemberwiseClone();
        clone.GraphLayout = GraphLayout?.Clone();
        clone.TaskTemplates = TaskTemplates.Select(task => task.Clone()).ToList();
        clone.GoalTemplates = GoalTemplates.Select(goal => goal.Clone()).ToList();
        return clone;
    }
}

[PreserveNames]
public class GoalTemplateDefinition
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    public bool Disabled { get; set; }
    public int SortOrder { get; set; }
    public string? DefaultScopeJson { get; set; }
    public string? DataShape { get; set; }
    public string? DisplaySpec { get; set; }
    public IssuesConfiguration? Issues { get; set; }
    public IssueActionsConfiguration? IssueActions { get; set; }
    public List<QaCheckDefinition>? QaChecks { get; set; }
    public string? IssueConfigurationError { get; set; }

    /// <summary>
    /// This is a member-by-member copy: Issues, IssueActions and the QaChecks list are the same
    /// instances as in the original, so changes made through them show in both.
    /// </summary>
    public GoalTemplateDefinition Clone() => (GoalTemplateDefinition)MemberwiseClone();
}

[PreserveNames]
public class TaskTemplateTodoDefinition
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string? Instructions { get; set; }
    public Guid? AgentProfileId { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// Every field is a Guid, nullable Guid, int or string, so a member-by-member copy keeps edits
    /// to the copy apart from the original.
    /// </summary>
    public TaskTemplateTodoDefinition Clone() => (TaskTemplateTodoDefinition)MemberwiseClone();
}

[PreserveNames]
public class TaskTemplateDefinition
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    public bool Disabled { get; set; }
    public string? TaskType { get; set; }
    public string? DecisionMode { get; set; }
    public Guid? AgentProfileId { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeId { get; set; }
    public string? Priority { get; set; }
    public int SortOrder { get; set; }
    public Guid? ParentTaskId { get; set; }
    public bool TodosManaged { get; set; }
    public List<Guid> DependencyIds { get; set; } = new();
    public List<TaskTemplateTodoDefinition> Todos { get; set; } = new();

    public TaskTemplateDefinition Clone()
    {
        var clone = (TaskTemplateDefinition)MemberwiseClone();
        // A new list, so adding or removing dependency ids on the clone leaves the original's list
        // unchanged.
        clone.DependencyIds = new List<Guid>(DependencyIds);
        clone.Todos = (Todos ?? new List<TaskTemplateTodoDefinition>())
            .Select(todo => todo.Clone())
            .ToList();
        return clone;
    }
}

[PreserveNames]
public class ProjectTemplateSaveRequest
{
    public Guid? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool Disabled { get; set; }
    public bool HideFromCreateDialog { get; set; }
    public decimal? DefaultCostLimit { get; set; }
    public ProjectTemplateGraphLayoutDefinition? GraphLayout { get; set; }
    public List<TaskTemplateDefinition> TaskTemplates { get; set; } = new();
    public List<GoalTemplateDefinition> GoalTemplates { get; set; } = new();
}

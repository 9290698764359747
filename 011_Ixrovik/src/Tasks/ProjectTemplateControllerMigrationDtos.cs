using System;
using System.Collections.Generic;

namespace Ixrovik.Tasks;

[PreserveNames]
public class ProjectTemplateGraphLayoutDto
{
    public Guid ProjectTemplateId { get; set; }
    public List<Ixrovik.Models.TaskGraphLayoutNode> Nodes { get; set; } = new();
    public Ixrovik.Models.TaskGraphLayoutViewport? Viewport { get; set; }
    /// <summary>
    /// Not set by ProjectTemplateAgentContextFactory, so it is null in the snapshots that factory
    /// builds.
    /// </summary>
    public string Orientation { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

[PreserveNames]
public class TaskTemplateTodoDto
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string Instructions { get; set; }
    public Guid? AgentProfileId { get; set; }
    public int SortOrder { get; set; }
}

[PreserveNames]
public class TaskTemplateDto
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public bool Disabled { get; set; }
    /// <summary>
    /// TaskType and DecisionMode are not filled by ProjectTemplateAgentContextFactory.
    /// </summary>
    public string TaskType { get; set; }
    public string DecisionMode { get; set; }
    public Guid? AgentProfileId { get; set; }
    public string AssigneeType { get; set; }
    public string AssigneeId { get; set; }
    public string Priority { get; set; }
    public int SortOrder { get; set; }
    public Guid? ParentTaskId { get; set; }
    public List<Guid> DependencyIds { get; set; } = new();
    public List<TaskTemplateTodoDto> Todos { get; set; } = new();
    public bool TodosManaged { get; set; }
}

[PreserveNames]
public class GoalTemplateDto
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public bool Disabled { get; set; }
    public int SortOrder { get; set; }
    public string DefaultScopeJson { get; set; }
    public string DataShape { get; set; }
    public string DisplaySpec { get; set; }
    /// <summary>
    /// Issues, IssueActions and QaChecks have no initializer and are not filled by the context
    /// factory, so they stay null there.
    /// </summary>
    public Ixrovik.Models.IssuesConfiguration Issues { get; set; }
    public Ixrovik.Models.IssueActionsConfiguration IssueActions { get; set; }
    public List<Ixrovik.Models.QaCheckDefinition> QaChecks { get; set; }
}

[PreserveNames]
public class ProjectTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool Disabled { get; set; }
    /// <summary>
    /// Not assigned by ToProjectTemplateDto, so it is false in the agent snapshot.
    /// </summary>
    public bool HideFromCreateDialog { get; set; }
    public bool IsSystem { get; set; }
    public decimal? DefaultCostLimit { get; set; }
    public List<TaskTemplateDto> TaskTemplates { get; set; } = new();
    public List<GoalTemplateDto> GoalTemplates { get; set; } = new();
    public ProjectTemplateGraphLayoutDto GraphLayout { get; set; }
}

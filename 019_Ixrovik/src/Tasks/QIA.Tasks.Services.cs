/*
 * Plain data shapes for project templates: the template with its task templates and graph layout,
 * requests to upsert or delete a template or reset its assistant, and the response describing a
 * template assistant agent. ProjectTemplateAgentContextFactory fills ProjectTemplateDto,
 * TaskTemplateDto and ProjectTemplateGraphLayoutDto for agent context snapshots.
 * ProjectTemplateAgentManager returns ProjectTemplateAgentResponse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    #region DTOs

    [PreserveNames]
    public class ProjectTemplateGraphLayoutDto
    {
        public Guid ProjectTemplateId { get; set; }

        /// <summary>
        /// Collection properties start as empty lists, so a DTO built without setting them holds no
        /// null list.
        /// </summary>
        public List<TaskGraphLayoutNode> Nodes { get; set; } = new List<TaskGraphLayoutNode>();

        public TaskGraphLayoutViewport Viewport { get; set; }

        public string Orientation { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }

    [PreserveNames]
    public class TaskTemplateDto
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public bool Disabled { get; set; }

        public Guid? AgentProfileId { get; set; }

        public string AssigneeType { get; set; }

        public string AssigneeId { get; set; }

        public string Priority { get; set; }

        public int SortOrder { get; set; }

        public Guid? ParentTaskId { get; set; }

        /// <summary>
        /// BuildTemplateSummary adds the lengths of these lists on the definitions to get
        /// dependencyCount. ToTaskTemplateDto copies them into a new list.
        /// </summary>
        public List<Guid> DependencyIds { get; set; } = new List<Guid>();
    }

    [PreserveNames]
    public class ProjectTemplateDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool Disabled { get; set; }

        /// <summary>
        /// ToProjectTemplateDto does not copy HideFromCreateDialog or OpenInWizardMode, so both
        /// stay false in the agent context snapshot.
        /// </summary>
        public bool HideFromCreateDialog { get; set; }

        public bool OpenInWizardMode { get; set; }

        public bool IsSystem { get; set; }

        public decimal? DefaultCostLimit { get; set; }

        public ProjectTemplateGraphLayoutDto GraphLayout { get; set; }

        public List<TaskTemplateDto> TaskTemplates { get; set; } = new List<TaskTemplateDto>();
    }

    [PreserveNames]
    public class UpsertProjectTemplateRequest
    {
        public Guid? ProjectTemplateId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool Disabled { get; set; }

        public bool HideFromCreateDialog { get; set; }

        public bool OpenInWizardMode { get; set; }

        public decimal? DefaultCostLimit { get; set; }

        public ProjectTemplateGraphLayoutDto GraphLayout { get; set; }

        public List<TaskTemplateDto> TaskTemplates { get; set; } = new List<TaskTemplateDto>();
    }

    [PreserveNames]
    public class DeleteProjectTemplateRequest
    {
        public Guid ProjectTemplateId { get; set; }
    }

    [PreserveNames]
    public class ResetProjectTemplateAgentRequest
    {
        public Guid ProjectTemplateId { get; set; }
    }

    /// <summary>
    /// Created is true when the manager made a new agent and false when it reused one. ProfileId is
    /// nullable here, though the manager always sets it.
    /// </summary>
    [PreserveNames]
    public class ProjectTemplateAgentResponse
    {
        public Guid ProjectTemplateId { get; set; }

        public Guid AgentId { get; set; }

        public Guid? ProfileId { get; set; }

        public string ProfileName { get; set; }

        public bool Created { get; set; }
    }
    #endregion
}

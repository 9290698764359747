/*
 * Plain property classes describe a project template: its flags and optional cost limit, an
 * optional graph layout of viewport, orientation and nodes, and its task templates. Each task
 * template carries assignment, priority, ordering, an optional parent and dependency GUIDs. The
 * classes hold data only and do no validation or linking between themselves.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Models;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Template-attributed model for project templates.
    ///
    /// Deserialization notes:
    ///   - [PreserveNames] keeps property names intact so JSON deserialization
    ///     continues to work.
    /// </summary>
    [PreserveNames]
    public class ProjectTemplateDefinition
    {
        public Guid   Id                  { get; set; }
        public string Name                { get; set; }
        public string Description         { get; set; }
        public bool   Disabled            { get; set; }
        public bool   HideFromCreateDialog { get; set; }
        public bool   OpenInWizardMode    { get; set; }
        public bool   IsSystem            { get; set; }
        /// <summary>
        /// Nullable, so an absent limit stays distinct from a limit of zero.
        /// </summary>
        public decimal? DefaultCostLimit  { get; set; }

        public ProjectTemplateGraphLayoutDefinition GraphLayout { get; set; }

        /// <summary>
        /// Starts as an empty list, so a newly constructed template can be iterated without a null
        /// check.
        /// </summary>
        public List<TaskTemplateDefinition> TaskTemplates { get; set; }
            = new List<TaskTemplateDefinition>();
    }

    [PreserveNames]
    public class ProjectTemplateGraphLayoutDefinition
    {
        public Guid ProjectTemplateId { get; set; }
        public TaskGraphLayoutViewport Viewport { get; set; }
        /// <summary>
        /// Orientation is a free-form string, and no set of allowed values is enforced here.
        /// </summary>
        public string Orientation { get; set; }
        public DateTime? UpdatedAt { get; set; }

        public List<TaskGraphLayoutNode> Nodes { get; set; }
            = new List<TaskGraphLayoutNode>();
    }

    [PreserveNames]
    public class TaskTemplateDefinition
    {
        public Guid   Id           { get; set; }
        public string Title        { get; set; }
        public string Description  { get; set; }
        public bool   Disabled     { get; set; }
        public Guid?  AgentProfileId { get; set; }
        public string AssigneeType { get; set; }
        public string AssigneeId   { get; set; }

        /// <summary>
        /// Task priority for tasks spawned from this template.
        /// </summary>
        public string Priority     { get; set; }

        /// <summary>
        /// SortOrder is only stored; the TaskTemplates list is not reordered by it.
        /// </summary>
        public int    SortOrder    { get; set; }
        public Guid?  ParentTaskId { get; set; }

        /// <summary>
        /// ParentTaskId and these IDs are raw GUIDs that these classes never resolve against
        /// TaskTemplates.
        /// </summary>
        public List<Guid> DependencyIds { get; set; } = new List<Guid>();
    }
}

    /*
     * Request and response shapes for managing project templates: creating or updating one with
     * its task and goal templates, deleting one, resetting its agent, and reporting which agent
     * and profile the template is tied to.
     */
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Ixrovik.Ai;
    using Ixrovik.Serialization;

namespace Ixrovik.Tasks
{
    [PreserveNamesAttribute()]
    public class UpsertProjectTemplateRequest
    {
        /// <summary>
        /// Nullable, so a request can leave the template identifier unset, unlike the delete and
        /// reset requests, which always carry one.
        /// </summary>
        public Guid? ProjectTemplateId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Disabled { get; set; }
        public bool HideFromCreateDialog { get; set; }
        /// <summary>
        /// Null means no default limit was given, which stays distinct from an explicit limit of
        /// zero.
        /// </summary>
        public decimal? DefaultCostLimit { get; set; }
        public ProjectTemplateGraphLayoutDto GraphLayout { get; set; }
        /// <summary>
        /// Both lists start empty, so a request built in code that never fills them has no child
        /// templates rather than a null list.
        /// </summary>
        public System.Collections.Generic.List<global::Ixrovik.Tasks.TaskTemplateDto> TaskTemplates { get; set; } = new System.Collections.Generic.List<global::Ixrovik.Tasks.TaskTemplateDto>();
        public System.Collections.Generic.List<global::Ixrovik.Tasks.GoalTemplateDto> GoalTemplates { get; set; } = new System.Collections.Generic.List<global::Ixrovik.Tasks.GoalTemplateDto>();
    }

    [PreserveNamesAttribute()]
    public class DeleteProjectTemplateRequest
    {
        public Guid ProjectTemplateId { get; set; }
    }

    [PreserveNamesAttribute()]
    public class ResetProjectTemplateAgentRequest
    {
        public Guid ProjectTemplateId { get; set; }
    }

    [PreserveNamesAttribute()]
    public class ProjectTemplateAgentResponse
    {
        public Guid ProjectTemplateId { get; set; }
        public Guid AgentId { get; set; }
        public Guid? ProfileId { get; set; }
        public string ProfileName { get; set; }
        public bool Created { get; set; }
    }
}

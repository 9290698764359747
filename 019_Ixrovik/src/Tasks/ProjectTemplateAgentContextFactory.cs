/*
 * Builds the AdditionalData entries that tie an agent's context to a project template. There are
 * two sets: a small persisted pair (editor flag and template id as a string) stored with the
 * agent, and a larger run-time set holding name, description, flags, cost limit, a full DTO
 * snapshot and summary counts. The run-time set is stripped and rebuilt on each refresh.
 * TryReadProjectTemplateId reads the id back from either set. The private mappers copy definitions
 * into DTOs and replace null lists with empty ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    internal static class ProjectTemplateAgentContextFactory
    {
        /// <summary>
        /// Keys that BuildDynamicAdditionalData adds beyond the persisted pair.
        /// RemoveDynamicAdditionalData strips exactly these, so projectTemplateEditor and
        /// projectTemplateId survive a refresh. A key added to BuildDynamicAdditionalData but not
        /// listed here is not cleared when the template can no longer be loaded.
        /// </summary>
        private static readonly string[] DynamicAdditionalDataKeys =
        {
            "projectTemplateName",
            "projectTemplateDescription",
            "projectTemplateDisabled",
            "projectTemplateDefaultCostLimit",
            "projectTemplate",
            "projectTemplateSummary"
        };

        /// <summary>
        /// Stores the id as its D-format string. TryReadProjectTemplateId parses that string back
        /// and also accepts a boxed Guid.
        /// </summary>
        public static AgentContextData BuildPersistedContext(ProjectTemplateDefinition template)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));

            return new AgentContextData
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
        /// Repeats the two persisted keys, so merging this dictionary overwrites them with current
        /// values. A null name or description becomes an empty string.
        /// </summary>
        public static Dictionary<string, object> BuildDynamicAdditionalData(ProjectTemplateDefinition template)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));

            return new Dictionary<string, object>
            {
                ["projectTemplateEditor"] = true,
                ["projectTemplateId"] = template.Id.ToString(),
                ["projectTemplateName"] = template.Name ?? string.Empty,
                ["projectTemplateDescription"] = template.Description ?? string.Empty,
                ["projectTemplateDisabled"] = template.Disabled,
                ["projectTemplateDefaultCostLimit"] = template.DefaultCostLimit,
                ["projectTemplate"] = ToProjectTemplateDto(template),
                ["projectTemplateSummary"] = BuildTemplateSummary(template)
            };
        }

        public static void RemoveDynamicAdditionalData(IDictionary<string, object> additionalData)
        {
            // A null dictionary is a no-op.
            if (additionalData == null) return;

            foreach (var key in DynamicAdditionalDataKeys)
            {
                // Matching ignores case, so a key stored as 'ProjectTemplateName' is removed too.
                // FirstOrDefault finishes enumerating Keys before Remove runs, so the collection
                // is not changed mid-enumeration. Only the first match per name is removed.
                var propertyKey = additionalData.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (propertyKey != null)
                {
                    additionalData.Remove(propertyKey);
                }
            }
        }

        /// <summary>
        /// Returns true only for a non-empty id. The first key equal to projectTemplateId (ignoring
        /// case) with a non-null value decides the result. If that value is neither a Guid nor a
        /// parseable string, the method returns false without looking at later keys.
        /// </summary>
        public static bool TryReadProjectTemplateId(AgentContextData contextData, out Guid projectTemplateId)
        {
            projectTemplateId = Guid.Empty;
            var additionalData = contextData?.AdditionalData;
            if (additionalData == null) return false;

            foreach (var property in additionalData)
            {
                if (!string.Equals(property.Key, "projectTemplateId", StringComparison.OrdinalIgnoreCase) || property.Value == null)
                {
                    continue;
                }

                if (property.Value is Guid guidValue)
                {
                    projectTemplateId = guidValue;
                    return projectTemplateId != Guid.Empty;
                }

                if (Guid.TryParse(property.Value.ToString(), out projectTemplateId))
                {
                    return projectTemplateId != Guid.Empty;
                }

                return false;
            }

            return false;
        }

        private static Dictionary<string, object> BuildTemplateSummary(ProjectTemplateDefinition template)
        {
            // For example, three tasks whose DependencyIds hold 2 ids, null and 1 id give
            // dependencyCount 3. A task counts as agent-assigned if it has an AgentProfileId or an
            // AssigneeType of 'agent' in any case; a task with both counts once.
            var taskTemplates = template?.TaskTemplates ?? new List<TaskTemplateDefinition>();
            var dependencyCount = taskTemplates.Sum(task => (task.DependencyIds ?? new List<Guid>()).Count);
            var agentAssignedTaskCount = taskTemplates.Count(task =>
                task.AgentProfileId.HasValue ||
                string.Equals(task.AssigneeType, "Agent", StringComparison.OrdinalIgnoreCase));

            return new Dictionary<string, object>
            {
                ["taskCount"] = taskTemplates.Count,
                ["dependencyCount"] = dependencyCount,
                ["agentAssignedTaskCount"] = agentAssignedTaskCount,
                ["defaultCostLimit"] = template?.DefaultCostLimit,
                ["disabled"] = template?.Disabled ?? false
            };
        }

        private static ProjectTemplateDto ToProjectTemplateDto(ProjectTemplateDefinition template)
        {
            // Null in gives null out. A null TaskTemplates list maps to an empty list, and a null
            // entry inside it maps to a null DTO.
            if (template == null) return null;

            return new ProjectTemplateDto
            {
                Id = template.Id,
                Name = template.Name,
                Description = template.Description,
                Disabled = template.Disabled,
                IsSystem = template.IsSystem,
                DefaultCostLimit = template.DefaultCostLimit,
                GraphLayout = ToProjectTemplateGraphLayoutDto(template.GraphLayout),
                TaskTemplates = (template.TaskTemplates ?? new List<TaskTemplateDefinition>()).Select(ToTaskTemplateDto).ToList()
            };
        }

        private static TaskTemplateDto ToTaskTemplateDto(TaskTemplateDefinition task)
        {
            if (task == null) return null;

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
                DependencyIds = (task.DependencyIds ?? new List<Guid>()).ToList()
            };
        }

        private static ProjectTemplateGraphLayoutDto ToProjectTemplateGraphLayoutDto(ProjectTemplateGraphLayoutDefinition layout)
        {
            if (layout == null) return null;

            return new ProjectTemplateGraphLayoutDto
            {
                ProjectTemplateId = layout.ProjectTemplateId,
                Nodes = (layout.Nodes ?? new List<TaskGraphLayoutNode>()).ToList(),
                Viewport = layout.Viewport,
                UpdatedAt = layout.UpdatedAt
            };
        }
    }
}

    /*
     * Adds fresh project-template data to an agent's context before it runs, but only for the
     * template assistant profile or a context that already names a template. It works on a copy of
     * the context, strips earlier dynamic entries, reloads the template and writes new entries. A
     * failed reload is only logged, and the copy is returned without fresh data.
     */
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Ixrovik.Agents.Execution;
    using Ixrovik.Ai;
    using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    public class ProjectTemplateDynamicContextBuilder : IAgentDynamicContextBuilder
    {
        private const string TemplateAssistantProfileName = "Project Template Assistant";

        private readonly ITraceLog _traceLog;

        public ProjectTemplateDynamicContextBuilder(ITraceLog traceLog)
        {
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        public Task<AgentContextData> EnrichContextAsync(
            Agent agent,
            AgentExecutionContext executionContext,
            AgentProfile profile,
            AgentContextData contextData)
        {
            // The template assistant is found either by its profile name, matched without regard
            // to case, or by a template identifier already in the context data.
            var isTemplateAssistant = string.Equals(profile?.Name, TemplateAssistantProfileName, StringComparison.OrdinalIgnoreCase)
                                      || ProjectTemplateAgentContextFactory.TryReadProjectTemplateId(contextData, out _);

            if (!isTemplateAssistant)
            {
                return Task.FromResult(contextData);
            }

            // A matching profile with no readable template identifier has nothing to reload, so
            // the caller's context comes back unchanged.
            if (!ProjectTemplateAgentContextFactory.TryReadProjectTemplateId(contextData, out var projectTemplateId))
            {
                return Task.FromResult(contextData);
            }

            var clone = CloneContext(contextData);
            clone.AdditionalData = clone.AdditionalData ?? new Dictionary<string, object>();
            // Stale dynamic entries go first, so a missing template or a failed reload leaves none
            // of the old values.
            ProjectTemplateAgentContextFactory.RemoveDynamicAdditionalData(clone.AdditionalData);

            try
            {
                // Disabled templates are included, so an assistant working on a disabled template
                // still gets its data.
                var projectTemplate = ProjectTemplateHelper.GetProjectTemplateById(projectTemplateId, includeDisabled: true);
                if (projectTemplate == null)
                {
                    return Task.FromResult(clone);
                }

                foreach (var pair in ProjectTemplateAgentContextFactory.BuildDynamicAdditionalData(projectTemplate))
                {
                    // Indexer assignment overwrites any key already present, where Add would throw
                    // on a duplicate.
                    clone.AdditionalData[pair.Key] = pair.Value;
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ProjectTemplateDynamicContextBuilder>($"Failed to refresh project template context for template {projectTemplateId}: {ex.Message}");
            }

            return Task.FromResult(clone);
        }

        /// <summary>
        /// Only the additional-data dictionary is copied; Items, Components, ChildAgents and the
        /// other reference values are shared with the source.
        /// </summary>
        private static AgentContextData CloneContext(AgentContextData contextData)
        {
            if (contextData == null)
            {
                return new AgentContextData();
            }

            return new AgentContextData
            {
                SelectedText = contextData.SelectedText,
                Items = contextData.Items,
                CurrentItemId = contextData.CurrentItemId,
                CurrentItemRef = contextData.CurrentItemRef,
                Components = contextData.Components,
                Field = contextData.Field,
                Comment = contextData.Comment,
                ActiveWorkspace = contextData.ActiveWorkspace,
                HasPageLoaded = contextData.HasPageLoaded,
                ChildAgents = contextData.ChildAgents,
                AdditionalData = contextData.AdditionalData != null
                    ? new Dictionary<string, object>(contextData.AdditionalData)
                    : null
            };
        }
    }
}

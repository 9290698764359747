/*
 * Refreshes a template assistant's context before a run. The agent qualifies when its profile is
 * the Project Template Assistant or its context carries a project template id. The builder copies
 * the context, strips earlier dynamic template keys and merges in data freshly loaded from the
 * master database through ProjectTemplateAgentContextFactory. The caller's AdditionalData
 * dictionary is left unmodified, and any other agent gets its context back as passed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;
using Sitecore.Data;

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
            // Either test qualifies the agent, but the next check still requires a readable,
            // non-empty id. A matching profile with no id returns the context untouched.
            var isTemplateAssistant = string.Equals(profile?.Name, TemplateAssistantProfileName, StringComparison.OrdinalIgnoreCase)
                || ProjectTemplateAgentContextFactory.TryReadProjectTemplateId(contextData, out _);

            if (!isTemplateAssistant) return Task.FromResult(contextData);
            if (!ProjectTemplateAgentContextFactory.TryReadProjectTemplateId(contextData, out var projectTemplateId)) return Task.FromResult(contextData);

            // Cloning first means the removal and merge below write into a new dictionary, not the
            // one the caller passed.
            var enrichedContext = CloneContext(contextData);
            enrichedContext.AdditionalData = enrichedContext.AdditionalData ?? new Dictionary<string, object>();
            // Removing before merging means a failed or empty load leaves no template fields from
            // an earlier run.
            ProjectTemplateAgentContextFactory.RemoveDynamicAdditionalData(enrichedContext.AdditionalData);

            try
            {
                var database = Database.GetDatabase("master");
                var template = ProjectTemplateHelper.GetProjectTemplateById(database, projectTemplateId, true);
                // A template that no longer exists yields the context with only the persisted
                // editor flag and id.
                if (template == null) return Task.FromResult(enrichedContext);

                foreach (var item in ProjectTemplateAgentContextFactory.BuildDynamicAdditionalData(template))
                {
                    enrichedContext.AdditionalData[item.Key] = item.Value;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and the stripped context is still returned rather than
                // thrown, so the run continues.
                _traceLog.Warn<ProjectTemplateDynamicContextBuilder>($"Failed to refresh project template context for template {projectTemplateId}: {ex.Message}");
            }

            return Task.FromResult(enrichedContext);
        }

        /// <summary>
        /// Makes a shallow copy: only AdditionalData gets a new dictionary, while Items,
        /// Components, ChildAgents and the other values are shared with the original. Null input
        /// gives an empty context.
        /// </summary>
        private static AgentContextData CloneContext(AgentContextData contextData)
        {
            if (contextData == null) return new AgentContextData();

            return new AgentContextData
            {
                SelectedText = contextData.SelectedText,
                Items = contextData.Items,
                CurrentItemId = contextData.CurrentItemId,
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

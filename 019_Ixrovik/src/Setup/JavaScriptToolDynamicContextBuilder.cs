/*
 * Refreshes the context of a JavaScript tool assistant agent with live data from its tool item
 * before the agent runs. Other agents' context passes through unchanged. The tool ID is read from
 * the incoming context. A copy of that context is then pointed at the settings workspace, cleared
 * of stale dynamic entries and filled with the current item, its descriptor and dynamic data from
 * the master database. Lookup failures are logged, and the partly enriched copy is returned
 * instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Setup
{
    public class JavaScriptToolDynamicContextBuilder : IAgentDynamicContextBuilder
    {
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ITraceLog _traceLog;

        public JavaScriptToolDynamicContextBuilder(IxrovikSettings ixrovikSettings, ITraceLog traceLog)
        {
            _ixrovikSettings = ixrovikSettings ?? throw new ArgumentNullException(nameof(ixrovikSettings));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        public Task<AgentContextData> EnrichContextAsync(
            Agent agent,
            AgentExecutionContext executionContext,
            AgentProfile profile,
            AgentContextData contextData)
        {
            // An agent counts as a tool assistant if its profile has the assistant name or its
            // context already carries a tool ID.
            var isJavaScriptToolAgent = string.Equals(
                    profile?.Name,
                    JavaScriptToolSettingsHelper.JavaScriptToolAssistantProfileName,
                    StringComparison.OrdinalIgnoreCase) ||
                JavaScriptToolAgentContextFactory.TryReadJavaScriptToolId(contextData, out _);
            if (!isJavaScriptToolAgent)
            {
                return Task.FromResult(contextData);
            }

            // A matching profile without a readable tool ID leaves the context untouched, because
            // there is no item to load.
            if (!JavaScriptToolAgentContextFactory.TryReadJavaScriptToolId(contextData, out var javaScriptToolId))
            {
                return Task.FromResult(contextData);
            }

            // Works on a copy, so the caller's context and its AdditionalData dictionary are not
            // changed.
            var enrichedContext = CloneContext(contextData);
            enrichedContext.ActiveWorkspace = JavaScriptToolSettingsHelper.SettingsWorkspaceName;
            enrichedContext.AdditionalData = enrichedContext.AdditionalData ?? new Dictionary<string, object>();
            // Old dynamic entries are removed before reloading. If the item is gone or the lookup
            // throws, stale tool data is not handed on.
            JavaScriptToolAgentContextFactory.RemoveDynamicAdditionalData(enrichedContext.AdditionalData);

            try
            {
                var database = Sitecore.Data.Database.GetDatabase("master");
                var item = JavaScriptToolSettingsHelper.GetJavaScriptToolItem(_ixrovikSettings, javaScriptToolId, database);
                if (item == null)
                {
                    // A deleted or moved tool still gets the settings workspace and the cleared
                    // data, but no item.
                    return Task.FromResult(enrichedContext);
                }

                var scriptsFolder = JavaScriptToolSettingsHelper.GetScriptsFolder(_ixrovikSettings, database);
                enrichedContext.CurrentItemId = item.ID.Guid.ToString();
                enrichedContext.Items = new List<AgentItemDescriptor>
                {
                    new AgentItemDescriptor(item)
                };
                foreach (var entry in JavaScriptToolAgentContextFactory.BuildDynamicAdditionalData(item, scriptsFolder))
                {
                    // Assigning by key overwrites any entry with the same key already in
                    // AdditionalData.
                    enrichedContext.AdditionalData[entry.Key] = entry.Value;
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<JavaScriptToolDynamicContextBuilder>($"Failed to refresh JavaScript tool context for tool {javaScriptToolId}: {ex.Message}");
            }

            return Task.FromResult(enrichedContext);
        }

        /// <summary>
        /// A null input gives an empty context. Otherwise the copy is shallow: Items, Components
        /// and ChildAgents share the caller's references, and only AdditionalData is copied into a
        /// new dictionary.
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

/*
 * Refreshes an agent's context with current data from its bound JavaScript tool each time the
 * context is enriched. Contexts without a readable tool id pass through untouched. Others are
 * shallow-copied, pointed at the settings workspace and stripped of earlier dynamic keys before
 * fresh tool data is written. The optional tool items service gets the first chance to fill the
 * copy, and the factory's flat data is the fallback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Setup
{
    public class JavaScriptToolDynamicContextBuilder : IAgentDynamicContextBuilder
    {
        private readonly IJavaScriptToolItems _toolItems;
        private readonly Settings.IAgentToolStore _agentToolStore;
        private readonly ITraceLog _traceLog;

        public JavaScriptToolDynamicContextBuilder(
            IxrovikSettings ixrovikSettings,
            Settings.IAgentToolStore agentToolStore,
            ITraceLog traceLog,
            IJavaScriptToolItems toolItems = null)
        {
            if (ixrovikSettings == null) throw new ArgumentNullException(nameof(ixrovikSettings));
            _toolItems = toolItems;
            _agentToolStore = agentToolStore ?? throw new ArgumentNullException(nameof(agentToolStore));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        public Task<AgentContextData> EnrichContextAsync(
            Agent agent,
            AgentExecutionContext executionContext,
            AgentProfile profile,
            AgentContextData contextData)
        {
            // A matching profile name alone never triggers enrichment; the tool id must also be
            // readable, so both this test and the next pass through contexts without an id.
            if (!string.Equals(profile?.Name, JavaScriptToolSettingsHelper.JavaScriptToolAssistantProfileName, StringComparison.OrdinalIgnoreCase)
                && !JavaScriptToolAgentContextFactory.TryReadJavaScriptToolId(contextData, out _))
            {
                return Task.FromResult(contextData);
            }

            if (!JavaScriptToolAgentContextFactory.TryReadJavaScriptToolId(contextData, out var javaScriptToolId))
            {
                return Task.FromResult(contextData);
            }

            // Work happens on a copy, so the caller's AdditionalData dictionary is not changed;
            // Items, Components and the other reference members are still shared.
            var enriched = CloneContext(contextData);
            enriched.ActiveWorkspace = JavaScriptToolSettingsHelper.SettingsWorkspaceName;
            enriched.AdditionalData ??= new Dictionary<string, object>();
            // Stale keys are removed before the store lookup, so an unknown tool, a wrong template
            // or an exception still returns a context with no old tool values.
            JavaScriptToolAgentContextFactory.RemoveDynamicAdditionalData(enriched.AdditionalData);

            try
            {
                var tool = _agentToolStore.Get(new Settings.SettingsId(javaScriptToolId));
                if (tool == null || tool.TemplateId != JavaScriptToolSettingsHelper.JavaScriptToolTemplateId)
                {
                    return Task.FromResult(enriched);
                }

                if (_toolItems == null)
                {
                    var data = JavaScriptToolAgentContextFactory.BuildDynamicAdditionalData(tool, tool.Key);
                    foreach (var item in data)
                    {
                        enriched.AdditionalData[item.Key] = item.Value;
                    }
                }
                else if (!_toolItems.TryEnrich(javaScriptToolId, enriched, out var data))
                {
                    // When TryEnrich reports failure, the copy is reset to the tool itself as
                    // current item, with no item reference or item list, before the factory data
                    // is applied.
                    enriched.CurrentItemId = tool.Id.Value.ToString();
                    enriched.CurrentItemRef = null;
                    enriched.Items = null;
                    data = JavaScriptToolAgentContextFactory.BuildDynamicAdditionalData(tool, tool.Key);

                    foreach (var item in data)
                    {
                        enriched.AdditionalData[item.Key] = item.Value;
                    }
                }
                else
                {
                    foreach (var item in data)
                    {
                        enriched.AdditionalData[item.Key] = item.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; the partly refreshed copy is still returned.
                _traceLog.Warn<JavaScriptToolDynamicContextBuilder>($"Failed to refresh JavaScript tool context for tool {javaScriptToolId}: {ex.Message}");
            }

            return Task.FromResult(enriched);
        }

        private static AgentContextData CloneContext(AgentContextData contextData)
        {
            if (contextData == null)
            {
                return new AgentContextData();
            }

            // The copied dictionary uses the default case-sensitive comparer, whatever comparer
            // the source had; RemoveDynamicAdditionalData still matches keys ignoring case.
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
                EditorContext = contextData.EditorContext,
                ChildAgents = contextData.ChildAgents,
                AdditionalData = contextData.AdditionalData != null
                    ? new Dictionary<string, object>(contextData.AdditionalData)
                    : null
            };
        }
    }
}

/*
 * Adds rendering-host source information to an agent's context, and only for agents whose profile
 * is the rendering profile. EnrichContextAsync copies the incoming context and resolves the source
 * context from a target built out of that copy. It stores the result under "renderingHost" and
 * then updates the agent's read allowance for the source root. If the allowance update fails, a
 * warning is logged and the enriched context is still returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Agents.Allowances;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution;

public class RenderingHostDynamicContextBuilder : IAgentDynamicContextBuilder
{
    /// <summary>
    /// Profile names are compared to this case-insensitively, so "rendering agent" also matches.
    /// </summary>
    private const string RenderingAgentProfileName = "Rendering Agent";
    /// <summary>
    /// This source tag marks the allowances this class owns, so it can revoke them as a group.
    /// </summary>
    private const string RenderingHostSourcePrefix = "dynamic:rendering-host-source";
    private readonly IRenderingHostSourceContextService _renderingHostSourceContextService;
    private readonly IFilesystemAllowanceStore _filesystemAllowanceStore;
    private readonly ITraceLog _traceLog;

    public RenderingHostDynamicContextBuilder(
        IRenderingHostSourceContextService renderingHostSourceContextService,
        IFilesystemAllowanceStore filesystemAllowanceStore,
        ITraceLog traceLog)
    {
        _renderingHostSourceContextService = renderingHostSourceContextService ?? throw new ArgumentNullException(nameof(renderingHostSourceContextService));
        _filesystemAllowanceStore = filesystemAllowanceStore ?? throw new ArgumentNullException(nameof(filesystemAllowanceStore));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
    }

    public async Task<AgentContextData> EnrichContextAsync(
        Agent agent,
        AgentExecutionContext executionContext,
        AgentProfile profile,
        AgentContextData contextData)
    {
        // For any other profile the caller gets back its own object, not a copy.
        if (!IsRenderingAgent(profile))
        {
            return contextData;
        }

        var enriched = CloneContext(contextData);
        // A null input reaches here as a new context with null AdditionalData, so this gives it an
        // empty dictionary.
        enriched.AdditionalData = enriched.AdditionalData ?? new Dictionary<string, object>();

        var targetContext = RenderingHostAgentContextHelper.BuildTargetContext(enriched);
        var sourceContext = _renderingHostSourceContextService.Resolve(targetContext);
        enriched.AdditionalData["renderingHost"] = sourceContext;

        // A missing agent or an empty id skips the allowance step but still returns the enriched
        // context.
        if (agent != null && agent.Id != Guid.Empty)
        {
            try
            {
                // Allowances from an earlier enrichment are revoked first, so an old source root
                // does not stay readable after the root changes or resolves to nothing.
                await _filesystemAllowanceStore.RevokeAllowancesBySourcePrefixAsync(agent.Id, RenderingHostSourcePrefix);
                if (!string.IsNullOrWhiteSpace(sourceContext?.SourceRootPath))
                {
                    await _filesystemAllowanceStore.RegisterPathAllowanceAsync(
                        agent.Id,
                        sourceContext.SourceRootPath,
                        agent.ProjectId,
                        "read",
                        agent.UserId,
                        RenderingHostSourcePrefix);

                    // This flag is set only after registration succeeds.
                    sourceContext.ReadAllowanceGranted = true;
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<RenderingHostDynamicContextBuilder>($"Failed to synchronize rendering host read allowance for agent {agent.Id}: {ex.Message}");
                sourceContext?.Warnings?.Add("Could not register the dynamic read allowance for the rendering host source root.");
            }
        }

        return enriched;
    }

    private static bool IsRenderingAgent(AgentProfile profile)
    {
        return string.Equals(profile?.Name, RenderingAgentProfileName, StringComparison.OrdinalIgnoreCase);
    }

    private static AgentContextData CloneContext(AgentContextData contextData)
    {
        if (contextData == null)
        {
            return new AgentContextData();
        }

        // Only AdditionalData gets a new dictionary, so adding "renderingHost" leaves the caller's
        // dictionary unchanged. Reference-typed members are assigned as they are, so they are
        // still shared with the input.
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

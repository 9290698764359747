/*
 * Rebuilds an agent's preconfigured allowances from its profile and the skills assigned to it. A
 * pass first revokes the agent's operation and filesystem allowances whose source starts with
 * "preconfigured:", then loads the agent and its profile. It then registers the profile's own
 * allowances, followed by those of each assigned skill, each set under its own source value.
 * Content allowances resolve a store and item and register one subtree allowance per operation
 * type, while filesystem allowances normalize the path and check confinement per operation type
 * before registering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Services;

namespace Ixrovik.Ai;

/// <summary>
/// Synchronizes preconfigured agent allowances declared by agent profiles and built-in
/// skill definitions. Every synchronization pass clears stale preconfigured allowances
/// first, then re-registers them so removed declarations disappear immediately.
/// </summary>
public class AgentAllowanceSynchronizationService : IAgentAllowanceSynchronizationService
{
    private readonly IAgentRepository _agentRepository;
    private readonly IOperationAllowanceStore _operationAllowanceStore;
    private readonly IFilesystemAllowanceStore _filesystemAllowanceStore;
    private readonly ITraceLog _traceLog;

    /// <summary>
    /// Initializes the synchronization service.
    /// </summary>
    /// <param name="agentRepository">Agent repository.</param>
    /// <param name="operationAllowanceStore">Operation-allowance store.</param>
    /// <param name="filesystemAllowanceStore">Filesystem-allowance store.</param>
    /// <param name="traceLog">Trace log.</param>
    public AgentAllowanceSynchronizationService(
        IAgentRepository agentRepository,
        IOperationAllowanceStore operationAllowanceStore,
        IFilesystemAllowanceStore filesystemAllowanceStore,
        ITraceLog traceLog)
    {
        // Every dependency is required, so a null argument fails at construction rather than
        // partway through a synchronization pass.
        _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
        _operationAllowanceStore = operationAllowanceStore ?? throw new ArgumentNullException(nameof(operationAllowanceStore));
        _filesystemAllowanceStore = filesystemAllowanceStore ?? throw new ArgumentNullException(nameof(filesystemAllowanceStore));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
    }

    /// <summary>
    /// Synchronizes the full preconfigured allowance set for an agent.
    /// </summary>
    public async Task SyncForAgentAsync(Guid agentId, string grantedBy = null)
    {
        // Passing no profile means the profile is always loaded from the agent's ProfileId.
        await SyncForAgentAsync(agentId, profile: null, grantedBy);
    }

    /// <summary>
    /// Synchronizes the full preconfigured allowance set for an agent using an optional
    /// profile instance that is already in memory.
    /// </summary>
    public async Task SyncForAgentAsync(Guid agentId, AgentProfile profile, string grantedBy = null)
    {
        // An empty id returns before any revocation, so no stored allowances are touched.
        if (agentId == Guid.Empty)
        {
            return;
        }

        // Revoking before re-registering is what removes allowances whose declarations were
        // deleted, since they are simply not registered again. Both revocations run before the
        // early returns below, so a missing agent or profile leaves the agent with no
        // preconfigured allowances.
        await _operationAllowanceStore.RevokeAllowancesBySourcePrefixAsync(
            agentId,
            "preconfigured:");
        await _filesystemAllowanceStore.RevokeAllowancesBySourcePrefixAsync(
            agentId,
            "preconfigured:");

        var agent = await _agentRepository.GetAgentAsync(agentId, false, false);
        if (agent == null || !agent.ProfileId.HasValue)
        {
            return;
        }

        var effectiveProfile = profile;
        // The in-memory profile is used only when its Id matches the agent's ProfileId. For
        // example, if the caller passes profile A but the agent points to B, B is loaded instead.
        if (effectiveProfile == null || effectiveProfile.Id != agent.ProfileId.Value)
        {
            effectiveProfile = AgentProfile.Load(agent.ProfileId.Value);
        }

        // A profile that cannot be loaded still leaves the earlier revocation in effect; the pass
        // only logs a warning.
        if (effectiveProfile == null)
        {
            _traceLog.Warn<AgentAllowanceSynchronizationService>($"Unable to load profile {agent.ProfileId} while syncing allowances for agent {agentId}.");
            return;
        }

        // Profile allowances are registered before skill allowances, each under a distinct source
        // value.
        await ApplyProfileAllowancesAsync(agent, effectiveProfile, grantedBy);
        await ApplySkillAllowancesAsync(agent, effectiveProfile, grantedBy);
    }

    private async Task ApplyProfileAllowancesAsync(Agent agent, AgentProfile profile, string grantedBy)
    {
        // A single source value covers both the content and the filesystem allowances declared by
        // the profile.
        var source = PreconfiguredAllowanceSources.ForProfile(profile.Id);

        await RegisterContentAllowancesAsync(
            agent,
            profile.GetContentAllowances(),
            source,
            grantedBy);

        await RegisterFilesystemAllowancesAsync(
            agent,
            profile.GetFilesystemAllowances(),
            source,
            grantedBy);
    }

    private async Task ApplySkillAllowancesAsync(Agent agent, AgentProfile profile, string grantedBy)
    {
        // A null result from the repository is treated as no assigned skills, which ends the
        // method early.
        var assignedSkillIds = await _agentRepository.GetAssignedSkillIdsAsync(agent.Id) ?? new List<Guid>();
        if (!assignedSkillIds.Any())
        {
            return;
        }

        var skills = AgentSkillHelper.GetSkillsByIds(profile, assignedSkillIds, false);
        foreach (var skill in skills)
        {
            // Each skill registers under its own source, separate from the profile's.
            var source = PreconfiguredAllowanceSources.ForSkill(skill.Id);

            await RegisterContentAllowancesAsync(
                agent,
                skill.ContentAllowances,
                source,
                grantedBy);

            await RegisterFilesystemAllowancesAsync(
                agent,
                skill.FilesystemAllowances,
                source,
                grantedBy);
        }
    }

    private async Task RegisterContentAllowancesAsync(
        Agent agent,
        IEnumerable<ContentAllowanceDefinition> allowances,
        string source,
        string grantedBy)
    {
        // A null definition list is treated as empty.
        foreach (var allowance in allowances ?? Enumerable.Empty<ContentAllowanceDefinition>())
        {
            // A definition without a Store falls back to the host setting; if both are blank, the
            // allowance is skipped without a warning, unlike an unresolved item.
            var store = allowance.Store ?? HostSettings.Current.GetSetting("Ixrovik:History:LegacyStore");
            if (string.IsNullOrWhiteSpace(store))
            {
                continue;
            }

            // If validation throws, the pass stops here, leaving the revocation and any allowances
            // already registered in place.
            FieldLockLegacyStoreMigration.Validate(store);

            // An unresolved identifier is logged and skipped, so one bad entry does not block the
            // rest.
            var item = ResolveItemByIdOrPath(store, allowance.ItemIdentifier);
            if (item == null)
            {
                _traceLog.Warn<AgentAllowanceSynchronizationService>($"Skipping content allowance '{allowance.ItemIdentifier}' for agent {agent.Id}: item could not be resolved.");
                continue;
            }

            // One subtree allowance is registered per operation type, rooted at the resolved
            // item's store and id and scoped to the agent's project. A null list of types
            // registers nothing.
            foreach (var operationType in allowance.OperationTypes ?? Enumerable.Empty<string>())
            {
                await _operationAllowanceStore.RegisterSubtreeAllowanceAsync(
                    agent.Id,
                    item.StoreId,
                    item.Id,
                    agent.ProjectId,
                    operationType,
                    grantedBy,
                    source);
            }
        }
    }

    private async Task RegisterFilesystemAllowancesAsync(
        Agent agent,
        IEnumerable<FilesystemAllowanceDefinition> allowances,
        string source,
        string grantedBy)
    {
        foreach (var allowance in allowances ?? Enumerable.Empty<FilesystemAllowanceDefinition>())
        {
            // The path is normalized once per definition; a blank result skips every operation
            // type for that definition.
            var normalizedPath = FilesystemPathHelper.NormalizePath(allowance.Path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                _traceLog.Warn<AgentAllowanceSynchronizationService>($"Skipping filesystem allowance '{allowance.Path}' for agent {agent.Id}: path could not be normalized.");
                continue;
            }

            foreach (var operationType in allowance.OperationTypes ?? Enumerable.Empty<string>())
            {
                // Confinement is checked per operation type, so one path can be registered for
                // some operations and skipped for others.
                var confinementError = FilesystemPathHelper.GetConfinementError(normalizedPath, operationType);
                if (confinementError != null)
                {
                    _traceLog.Warn<AgentAllowanceSynchronizationService>(
                        $"Skipping filesystem allowance '{allowance.Path}' " +
                        $"({operationType}) for agent {agent.Id}: {confinementError}");
                    continue;
                }

                await _filesystemAllowanceStore.RegisterPathAllowanceAsync(
                    agent.Id,
                    normalizedPath,
                    agent.ProjectId,
                    operationType,
                    grantedBy,
                    source);
            }
        }
    }

    private static AgentItemRow ResolveItemByIdOrPath(string store, string itemIdentifier)
    {
        return ContractAgentReads.ItemByIdOrPath(store, itemIdentifier);
    }
}

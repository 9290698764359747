/*
 * Assigns and revokes agent skills through the repository, then rebuilds the tools each agent has
 * loaded. Every assignment path checks a skill source first: preload and trusted assignment need
 * an enabled skill from the skill store, and user assignment needs the skill in the profile's
 * merged allowed list. A successful assign or revoke triggers allowance synchronization. Tool
 * synchronization then reloads the agent and its profile, builds per-skill tool grants filtered by
 * the agent's tool eligibility, and saves them through the repository, which returns the loaded
 * tool names.
 */
namespace Ixrovik.Ai;

using Ixrovik.Agents;
using Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik;

public class AgentSkillAssignmentService : IAgentSkillAssignmentService
{
    private readonly IAgentRepository _agentRepository;
    private readonly IAgentAllowanceSynchronizationService _agentAllowanceSynchronizationService;
    private readonly IAgentSkillStore _agentSkillStore;
    private readonly ITraceLog _traceLog;

    public AgentSkillAssignmentService(
        IAgentRepository agentRepository,
        IAgentAllowanceSynchronizationService agentAllowanceSynchronizationService,
        IAgentSkillStore agentSkillStore,
        ITraceLog traceLog)
    {
        // All four dependencies are required; a null one fails at construction rather than at
        // first use.
        _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
        _agentAllowanceSynchronizationService = agentAllowanceSynchronizationService ?? throw new ArgumentNullException(nameof(agentAllowanceSynchronizationService));
        _agentSkillStore = agentSkillStore ?? throw new ArgumentNullException(nameof(agentSkillStore));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
    }

    /// <summary>
    /// A null agent or profile makes this a no-op. An optional selection must name a skill that
    /// survives eligibility filtering, and it receives that skill's tool grant through Select
    /// before the repository call.
    /// </summary>
    public async Task SynchronizeToolsAsync(Agent agent, AgentProfile profile, SkillToolSelection? selection = null)
    {
        if (agent == null || profile == null)
        {
            return;
        }

        // Assigned ids are reloaded from the repository first, so effective skill ids come from
        // stored state and not from whatever the caller's object held.
        agent.AssignedSkillIds = await _agentRepository.GetAssignedSkillIdsAsync(agent.Id);

        var eligibility = AgentToolEligibility.For(agent);
        var desiredSkillIds = AgentSkillHelper.GetEffectiveSkillIds(agent).ToList();
        var desiredSkills = AgentSkillHelper.GetSkillsByIds(profile, desiredSkillIds);
        var executableSkills = eligibility.FilterSkills(desiredSkills);
        // Profile skills that fail eligibility are collected so their ids are also stripped from
        // the desired list; desired ids that matched no profile skill never reach desiredSkills
        // and so stay in the list.
        var outOfScopeSkillIds = desiredSkills
            .Where(skill => !executableSkills.Contains(skill))
            .Select(skill => skill.Id)
            .ToHashSet();
        desiredSkillIds = desiredSkillIds
            .Where(id => !outOfScopeSkillIds.Contains(id))
            .ToList();
        // Each executable skill maps to a new list of its extra tool names, or an empty list when
        // it has none; ToDictionary throws if two executable skills share an Id.
        var grants = executableSkills.ToDictionary(
            s => s.Id,
            s => s.AdditionalAllowedTools?.ToList() ?? new List<string>());
        if (selection != null)
        {
            // A selection naming any skill outside grants fails with ArgumentException before the
            // repository is called. This covers skills that are unknown, not desired or out of
            // scope.
            if (!grants.TryGetValue(selection.SkillId, out var requestedGrant))
            {
                throw new ArgumentException("Skill is not active or readable.");
            }
            selection.Select(requestedGrant);
        }

        // The loaded tool names returned by the repository are written back onto the agent object.
        agent.LoadedToolNames = await _agentRepository.SynchronizeSkillToolsAsync(
            agent.Id,
            grants,
            desiredSkillIds,
            selection);
    }

    /// <summary>
    /// Reloads the agent by id; an unknown agent or one without a profile id skips tool
    /// synchronization without error.
    /// </summary>
    private async Task SynchronizeToolsAsync(Guid agentId)
    {
        var agent = await _agentRepository.GetAgentAsync(agentId);
        if (agent?.ProfileId != null)
        {
            await SynchronizeToolsAsync(agent, AgentProfile.Load(agent.ProfileId.Value));
        }
    }

    public async Task<List<Guid>> GetActiveSkillIdsAsync(Guid agentId)
    {
        // Guid.Empty returns an empty list without a repository call.
        if (agentId == Guid.Empty)
        {
            return new List<Guid>();
        }

        return await _agentRepository.GetAssignedSkillIdsAsync(agentId);
    }

    public async Task ApplyPreloadSkillsAsync(Guid agentId, AgentProfile profile)
    {
        if (agentId == Guid.Empty || profile == null)
        {
            return;
        }

        // Only preload ids that are also enabled store skills are assigned; others are skipped.
        // Each assignment's result is ignored, so the allowance and tool sync below run even when
        // nothing new was assigned.
        var trustedSkillIds = GetTrustedSkillIds();
        var preloadSkillIds = AgentSkillHelper.GetMergedPreloadSkillIds(profile);
        foreach (var skillId in preloadSkillIds.Where(trustedSkillIds.Contains))
        {
            await _agentRepository.AssignSkillToAgentAsync(agentId, skillId, reason: "Agent profile preload");
        }

        // Unlike the single-skill paths, this allowance sync is given the profile directly.
        await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId, profile, (string?)null);
        await SynchronizeToolsAsync(agentId);
    }

    public async Task<bool> AssignTrustedSkillAsync(Guid agentId, Guid skillId, string? assignedBy = null, string? reason = null)
    {
        // A skill that is disabled or absent from the store returns false with no repository
        // write.
        if (!GetTrustedSkillIds().Contains(skillId))
        {
            return false;
        }

        var assigned = await _agentRepository.AssignSkillToAgentAsync(agentId, skillId, assignedBy, reason);
        if (assigned)
        {
            await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId, assignedBy);
        }

        // Tools are resynchronized even when the repository reports that nothing was assigned.
        await SynchronizeToolsAsync(agentId);
        return assigned;
    }

    public async Task<bool> AssignUserSkillAsync(Guid agentId, AgentProfile profile, Guid skillId, string? assignedBy = null, string? reason = null)
    {
        if (agentId == Guid.Empty || skillId == Guid.Empty || profile == null)
        {
            return false;
        }

        // A profile with no configured allowed skills rejects every user assignment rather than
        // allowing all of them.
        if (!profile.HasConfiguredAllowedSkills())
        {
            return false;
        }

        var allowedSkillIds = AgentSkillHelper.GetMergedAllowedSkillIds(profile);
        if (!allowedSkillIds.Contains(skillId))
        {
            return false;
        }

        var assigned = await _agentRepository.AssignSkillToAgentAsync(agentId, skillId, assignedBy, reason);
        if (assigned)
        {
            await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId, assignedBy);
        }

        await SynchronizeToolsAsync(agentId);
        return assigned;
    }

    public async Task<bool> RevokeSkillAsync(Guid agentId, Guid skillId)
    {
        // Tool synchronization runs both before and after the revoke; the second run follows the
        // stored state whether or not the revoke succeeded.
        await SynchronizeToolsAsync(agentId);
        var revoked = await _agentRepository.RevokeSkillFromAgentAsync(agentId, skillId);
        if (revoked)
        {
            await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId, (string?)null);
        }

        await SynchronizeToolsAsync(agentId);
        return revoked;
    }

    /// <summary>
    /// Draws ids from enabled store skills only, reading each nullable Id through Value and then
    /// dropping empty ids.
    /// </summary>
    private HashSet<Guid> GetTrustedSkillIds()
        => _agentSkillStore.GetAll(includeDisabled: false)
            .Select(skill => skill.Id.Value)
            .Where(skillId => skillId != Guid.Empty)
            .ToHashSet();
}

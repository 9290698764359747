using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Sitecore.Data;
using Sitecore.SecurityModel;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Service for managing agent skill assignments and profile preload logic.
    /// Ensures security by only allowing Sitecore-authorized skills to be assigned as active.
    /// </summary>
    public class AgentSkillAssignmentService : IAgentSkillAssignmentService
    {
        private readonly Ixrovik.Agents.IAgentRepository _agentRepository;
        private readonly IAgentAllowanceSynchronizationService _agentAllowanceSynchronizationService;
        private readonly ITraceLog _traceLog;

        public AgentSkillAssignmentService(
            Ixrovik.Agents.IAgentRepository agentRepository,
            IAgentAllowanceSynchronizationService agentAllowanceSynchronizationService,
            ITraceLog traceLog)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _agentAllowanceSynchronizationService = agentAllowanceSynchronizationService ?? throw new ArgumentNullException(nameof(agentAllowanceSynchronizationService));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Gets all currently assigned skill IDs for an agent from the repository.
        /// </summary>
        public async Task<List<Guid>> GetActiveSkillIdsAsync(Guid agentId)
        {
            if (agentId == Guid.Empty)
                return new List<Guid>();

            return await _agentRepository.GetAssignedSkillIdsAsync(agentId);
        }

        /// <summary>
        /// Preloads predefined skills from the agent profile into the supplied agent's active skill list.
        /// Only preloads skills that are still valid in Sitecore.
        /// </summary>
        /// <param name="agentId">The runtime agent identifier.</param>
        /// <param name="profile">The agent profile containing preload skill configuration.</param>
        public async Task ApplyPreloadSkillsAsync(Guid agentId, AgentProfile profile)
        {
            // An empty agent ID or a null profile is a silent no-op, and no allowance sync runs.
            if (agentId == Guid.Empty || profile == null)
                return;

            var preloadSkills = AgentSkillHelper.GetPreloadSkillsForProfile(profile);
            
            foreach (var skill in preloadSkills)
            {
                // Verify skill still exists in Sitecore
                if (!TrustedSkillItemExists(skill.Id))
                    continue;

                // Preload assignments record no assigning user and a fixed reason.
                await _agentRepository.AssignSkillToAgentAsync(agentId, skill.Id, assignedBy: null, reason: "Agent profile preload");
            }

            // Runs once after the loop, even if nothing was assigned. Unlike the other sync calls,
            // it passes the profile.
            await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId, profile);
        }

        /// <summary>
        /// Assigns a skill to an agent.
        /// This bypasses 'Allowed Skills' check and should ONLY be used by trusted system components or administrators.
        /// </summary>
        public async Task<bool> AssignTrustedSkillAsync(Guid agentId, Guid skillId, string assignedBy = null, string reason = null)
        {
            // Existence is checked in master with security disabled, whatever database the profile
            // came from.
            if (!TrustedSkillItemExists(skillId))
                return false;

            var assigned = await _agentRepository.AssignSkillToAgentAsync(agentId, skillId, assignedBy, reason);
            // The allowance sync runs only when the repository reports a new assignment.
            if (assigned) await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId, assignedBy);

            return assigned;
        }

        /// <summary>
        /// Assigns a skill to an agent, but ONLY if the skill is present in the agent profile's 'Allowed Skills' list.
        /// </summary>
        public async Task<bool> AssignUserSkillAsync(Guid agentId, AgentProfile profile, Guid skillId, string assignedBy = null, string reason = null)
        {
            if (agentId == Guid.Empty || skillId == Guid.Empty || profile == null)
                return false;

            // Only permit assignment if 'Allowed Skills' is explicitly configured in Sitecore and contains this skill
            if (!profile.HasConfiguredAllowedSkills())
                return false;

            // Unlike AgentProfile.IsSkillAllowed, an empty "Allowed Skills" field denies here
            // instead of allowing everything.
            var allowedIds = AgentSkillHelper.GetMergedAllowedSkillIds(profile);
            if (!allowedIds.Contains(skillId))
                return false;

            var assigned = await _agentRepository.AssignSkillToAgentAsync(agentId, skillId, assignedBy, reason);
            if (assigned) await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId, assignedBy);

            return assigned;
        }

        /// <summary>
        /// Revokes a skill assignment from an agent.
        /// </summary>
        public async Task<bool> RevokeSkillAsync(Guid agentId, Guid skillId)
        {
            var revoked = await _agentRepository.RevokeSkillFromAgentAsync(agentId, skillId);
            // The sync runs only when the repository reports a revocation, and it passes no
            // assigning user.
            if (revoked) await _agentAllowanceSynchronizationService.SyncForAgentAsync(agentId);

            return revoked;
        }

        /// <summary>
        /// Validates that the Sitecore agent skill item exists in the database.
        /// </summary>
        private static bool TrustedSkillItemExists(Guid skillId)
        {
            if (skillId == Guid.Empty)
                return false;

            // Disabling security makes the result independent of the current user's read rights on
            // the skill item.
            using (new SecurityDisabler())
            {
                var database = Sitecore.Data.Database.GetDatabase("master");
                var item = database?.GetItem(new ID(skillId));
                
                if (item is null)
                    return false;

                // Template name compared case-insensitively; missing items and other templates
                // both return false.
                if (!item.TemplateName.Equals("Agent Skill", StringComparison.InvariantCultureIgnoreCase))
                    return false;

                // Skip disabled skills
                if (item["Disabled"] == "1")
                    return false;

                return true;
            }
        }
    }
}

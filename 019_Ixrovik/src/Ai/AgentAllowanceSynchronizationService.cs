/*
 * Rebuilds an agent's preconfigured allowances from its profile and from the skills assigned to
 * it. Every earlier preconfigured grant is revoked by source prefix first, then each profile and
 * skill allowance is registered again with a source tag naming where it came from, so definitions
 * deleted from a profile or skill stop applying at the next sync. Sitecore allowances become
 * subtree allowances on items resolved in the master database. Filesystem allowances become path
 * allowances on normalized paths. Entries that cannot be resolved are logged as warnings and
 * skipped, and the other entries are still registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;

namespace Ixrovik.Ai
{
    public class AgentAllowanceSynchronizationService : IAgentAllowanceSynchronizationService
    {
        private readonly IAgentRepository _agentRepository;
        private readonly IOperationAllowanceStore _operationAllowanceStore;
        private readonly IFilesystemAllowanceStore _filesystemAllowanceStore;
        private readonly ITraceLog _traceLog;

        public AgentAllowanceSynchronizationService(IAgentRepository agentRepository, IOperationAllowanceStore operationAllowanceStore, IFilesystemAllowanceStore filesystemAllowanceStore, ITraceLog traceLog)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _operationAllowanceStore = operationAllowanceStore ?? throw new ArgumentNullException(nameof(operationAllowanceStore));
            _filesystemAllowanceStore = filesystemAllowanceStore ?? throw new ArgumentNullException(nameof(filesystemAllowanceStore));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Convenience overload that always loads the profile itself.
        /// </summary>
        public async Task SyncForAgentAsync(Guid agentId, string grantedBy = null)
        {
            await SyncForAgentAsync(agentId, null, grantedBy);
        }

        /// <summary>
        /// A supplied profile is only a shortcut: it is used only when its Id equals the agent's
        /// ProfileId, otherwise the profile is loaded again.
        /// </summary>
        public async Task SyncForAgentAsync(Guid agentId, AgentProfile profile, string grantedBy = null)
        {
            if (agentId == Guid.Empty)
                return;

            // Revocation runs before the agent lookup, so an agent that is missing or has no
            // profile ends up with no preconfigured allowances at all.
            await _operationAllowanceStore.RevokeAllowancesBySourcePrefixAsync(agentId, PreconfiguredAllowanceSources.Prefix);
            await _filesystemAllowanceStore.RevokeAllowancesBySourcePrefixAsync(agentId, PreconfiguredAllowanceSources.Prefix);

            var agent = await _agentRepository.GetAgentAsync(agentId, false, false);
            if (agent == null || !agent.ProfileId.HasValue)
                return;

            var effectiveProfile = profile;
            if (effectiveProfile == null || effectiveProfile.Id != agent.ProfileId.Value)
                effectiveProfile = AgentProfile.Load(agent.ProfileId.Value);

            if (effectiveProfile == null)
            {
                _traceLog.Warn<AgentAllowanceSynchronizationService>($"Unable to load profile {agent.ProfileId} while syncing allowances for agent {agentId}.");
                return;
            }

            // Profile grants are registered before skill grants. Each uses its own source tag, so
            // grants for the same target from both can coexist.
            await ApplyProfileAllowancesAsync(agent, effectiveProfile, grantedBy);
            await ApplySkillAllowancesAsync(agent, effectiveProfile, grantedBy);
        }

        private async Task ApplyProfileAllowancesAsync(Models.Agent agent, AgentProfile profile, string grantedBy)
        {
            var source = PreconfiguredAllowanceSources.ForProfile(profile.Id);
            await RegisterSitecoreAllowancesAsync(agent, profile.GetSitecoreAllowances(), source, grantedBy);
            await RegisterFilesystemAllowancesAsync(agent, profile.GetFilesystemAllowances(), source, grantedBy);
        }

        private async Task ApplySkillAllowancesAsync(Models.Agent agent, AgentProfile profile, string grantedBy)
        {
            // A null result from the repository is treated as "no skills". With no skills, only
            // the profile grants remain.
            var activeSkillIds = await _agentRepository.GetAssignedSkillIdsAsync(agent.Id) ?? new List<Guid>();
            if (!activeSkillIds.Any())
                return;

            // Skills are looked up through the effective profile, so assigned skill IDs the helper
            // does not return for that profile add nothing.
            var activeSkills = AgentSkillHelper.GetSkillsByIds(profile, activeSkillIds, false);
            foreach (var skill in activeSkills)
            {
                var source = PreconfiguredAllowanceSources.ForSkill(skill.Id);
                await RegisterSitecoreAllowancesAsync(agent, skill.SitecoreAllowances, source, grantedBy);
                await RegisterFilesystemAllowancesAsync(agent, skill.FilesystemAllowances, source, grantedBy);
            }
        }

        private async Task RegisterSitecoreAllowancesAsync(Models.Agent agent, IEnumerable<SitecoreAllowanceDefinition> allowances, string source, string grantedBy)
        {
            // Items are always resolved against the master database, whatever database the caller
            // works in.
            var database = Sitecore.Data.Database.GetDatabase("master");

            foreach (var allowance in allowances ?? Enumerable.Empty<SitecoreAllowanceDefinition>())
            {
                var item = ResolveItemByIdOrPath(database, allowance.ItemIdentifier);
                if (item == null)
                {
                    _traceLog.Warn<AgentAllowanceSynchronizationService>($"Skipping Sitecore allowance '{allowance.ItemIdentifier}' for agent {agent.Id}: item could not be resolved.");
                    continue;
                }

                // One store call per operation type, so an allowance with ["create", "edit"] on
                // one item makes two subtree registrations with the same source.
                foreach (var operationType in allowance.OperationTypes ?? Enumerable.Empty<string>())
                {
                    await _operationAllowanceStore.RegisterSubtreeAllowanceAsync(
                        agent.Id,
                        item.ID.Guid,
                        agent.ProjectId,
                        operationType,
                        grantedBy,
                        source);
                }
            }
        }

        private async Task RegisterFilesystemAllowancesAsync(Models.Agent agent, IEnumerable<FilesystemAllowanceDefinition> allowances, string source, string grantedBy)
        {
            foreach (var allowance in allowances ?? Enumerable.Empty<FilesystemAllowanceDefinition>())
            {
                // The stored path is the normalized form, not the raw text from the definition; a
                // blank normalization result skips the whole allowance.
                var normalizedPath = FilesystemPathHelper.NormalizePath(allowance.Path);
                if (string.IsNullOrWhiteSpace(normalizedPath))
                {
                    _traceLog.Warn<AgentAllowanceSynchronizationService>($"Skipping filesystem allowance '{allowance.Path}' for agent {agent.Id}: path could not be normalized.");
                    continue;
                }

                foreach (var operationType in allowance.OperationTypes ?? Enumerable.Empty<string>())
                {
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

        /// <summary>
        /// Returns null for a missing database or a blank identifier.
        /// </summary>
        private static Sitecore.Data.Items.Item ResolveItemByIdOrPath(Sitecore.Data.Database database, string itemIdentifier)
        {
            if (database == null || string.IsNullOrWhiteSpace(itemIdentifier))
                return null;

            // Text that parses as an ID is looked up only by ID. Any other text is treated as an
            // item path.
            if (Sitecore.Data.ID.TryParse(itemIdentifier, out var itemId))
                return database.GetItem(itemId);

            return database.GetItem(itemIdentifier);
        }
    }
}

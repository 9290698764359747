/*
 * Works out which agent profiles an agent may switch to or spawn, and carries out a profile
 * switch. GetAvailableTargets reads every profile from the provider and asks
 * AgentProfileTargetPolicy which ids the current profile's switch list allows. It then turns the
 * matching profiles into target records. GetSwitchTargets adds the original profile to that list,
 * and SwitchAsync accepts only a target found in it. A switch runs in a fixed order: validate,
 * persist the new profile id, apply the new profile's preload skills, log, then notify the named
 * user over the websocket. Every failure before the database write returns Success false without
 * writing anything.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Service that encapsulates the business logic of switching an agent's
    /// profile mid-loop.
    ///
    /// Resolves a target snapshot from the current profile's switch allowlist,
    /// updates the DB, applies the new profile's PreloadSkills, and emits the
    /// agent:profile:switched websocket so the UI can update its badge.
    /// </summary>
    public class AgentProfileSwitchService
    {
        /// <summary>
        /// Used only by SwitchAsync, to persist the new profile id and name for the agent.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
        /// <summary>
        /// Supplies the full profile list for GetSpawnToolTargets and GetAvailableTargets; a null
        /// list is treated as empty.
        /// </summary>
        private readonly IAgentProfileProvider _agentProfileProvider;
        private readonly ITraceLog _traceLog;

        public const string SpawnToolAllowedProfilesFieldName = "Allowed Agent Profiles";

        public AgentProfileSwitchService(
            IAgentRepository agentRepository,
            IAgentSkillAssignmentService agentSkillAssignmentService,
            IAgentProfileProvider agentProfileProvider,
            ITraceLog traceLog)
        {
            _agentRepository = agentRepository;
            _agentSkillAssignmentService = agentSkillAssignmentService;
            _agentProfileProvider = agentProfileProvider;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Get the list of profiles currently reachable as switch targets by
        /// the agent identified by <paramref name="currentProfileId"/>. Resolved
        /// from that profile's allowlist and live profile availability, including
        /// reset hops back to OriginalProfileId when it is currently available.
        /// </summary>
        public List<AgentProfileSwitchTarget> GetSwitchTargets(
            Guid currentProfileId,
            Guid? originalProfileId)
        {
            // The current profile is excluded, so an agent is never offered a switch to the
            // profile it is already on.
            var targets = GetAvailableTargets(currentProfileId, includeCurrentProfile: false);

            // If we are not already on the original profile and it is not
            // otherwise allowed, inject it explicitly.
            if (originalProfileId.HasValue &&
                originalProfileId.Value != Guid.Empty &&
                originalProfileId.Value != currentProfileId &&
                targets.All(t => t.Id != originalProfileId.Value))
            {
                // The original is loaded directly by id rather than taken from the allowlist, so
                // it is offered even when the current profile does not list it. If it cannot be
                // loaded, it is quietly left out.
                var original = AgentProfile.Load(originalProfileId.Value);
                if (original != null)
                {
                    // Inserted at index 0 so the reset hop comes first: allowed targets [B, C]
                    // with original A give [A, B, C]. If A was already allowed, the Any check
                    // skips this and A stays where it was with IsOriginal false.
                    targets.Insert(0, new AgentProfileSwitchTarget
                    {
                        Id = original.Id,
                        Name = original.Name,
                        Description = original.Description,
                        IsOriginal = true
                    });
                }
            }

            return targets;
        }

        public List<AgentProfileSwitchTarget> GetSpawnTargets(Guid currentProfileId)
        {
            // Unlike switch targets, the current profile is kept here, so an agent may spawn onto
            // its own profile, and the original profile is not added.
            return GetAvailableTargets(currentProfileId, includeCurrentProfile: true);
        }

        /// <summary>
        /// Returns null rather than an empty list when the tool is null or names no non-empty id.
        /// Otherwise a profile matches when its own id or its config's FolderId is selected, so
        /// selecting folder F returns every profile whose FolderId is F. The current profile's
        /// allowlist is not consulted here.
        /// </summary>
        public List<AgentProfileSwitchTarget> GetSpawnToolTargets(AgentToolConfig spawnTool)
        {
            // The set drops duplicate ids, and Guid.Empty is removed so that a blank entry does
            // not count as a selection.
            var selectedIds = new HashSet<Guid>(spawnTool?.AllowedAgentProfileIds ?? new List<Guid>());
            selectedIds.Remove(Guid.Empty);

            if (selectedIds.Count == 0)
                return null;

            return (_agentProfileProvider.GetProfiles() ?? Enumerable.Empty<AgentProfile>())
                .Where(profile => profile != null &&
                                  profile.Id != Guid.Empty &&
                                  (selectedIds.Contains(profile.Id) ||
                                   (profile.Config?.FolderId is SettingsId folderId &&
                                    selectedIds.Contains(folderId.Value))))
                .Select(profile => new AgentProfileSwitchTarget
                {
                    Id = profile.Id,
                    Name = profile.Name,
                    Description = profile.Description,
                    IsOriginal = false
                })
                .ToList();
        }

        private List<AgentProfileSwitchTarget> GetAvailableTargets(
            Guid currentProfileId,
            bool includeCurrentProfile)
        {
            // Null entries and empty ids are dropped before the policy or the final filter sees
            // them.
            var profiles = (_agentProfileProvider.GetProfiles() ?? Enumerable.Empty<AgentProfile>())
                .Where(profile => profile != null && profile.Id != Guid.Empty)
                .ToList();

            // If the current profile cannot be loaded, the policy receives an empty allowlist, and
            // ResolveAllowedIds decides what that yields.
            var currentProfile = AgentProfile.Load(currentProfileId);
            // Only Item1 of each GetAllowedSwitchProfiles entry is passed on as an allowed id.
            // Each candidate's HiddenFromOverview flag goes with it, so the policy can treat
            // hidden profiles differently.
            var allowedIds = AgentProfileTargetPolicy.ResolveAllowedIds(
                profiles.Select(profile => new AgentProfileTargetCandidate
                {
                    Id = profile.Id,
                    HiddenFromOverview = profile.HiddenFromOverview
                }),
                currentProfile?.GetAllowedSwitchProfiles().Select(profile => profile.Item1) ?? Enumerable.Empty<Guid>());

            // The result keeps the provider's order, and an allowlisted id with no profile in the
            // provider list never appears.
            return profiles
                .Where(profile => allowedIds.Contains(profile.Id) &&
                                  (includeCurrentProfile || profile.Id != currentProfileId))
                .Select(profile => new AgentProfileSwitchTarget
                {
                    Id = profile.Id,
                    Name = profile.Name,
                    Description = profile.Description,
                    IsOriginal = false
                })
                .ToList();
        }

        /// <summary>
        /// Switch the calling agent's active profile. The target is chosen from
        /// the current profile's switch allowlist.
        /// </summary>
        public async Task<AgentProfileSwitchResult> SwitchAsync(
            Guid agentId,
            Guid currentProfileId,
            Guid? originalProfileId,
            Guid targetProfileId,
            string reason,
            string userName)
        {
            // The current profile has to load first because its id and name fill the no-change
            // result and the previous-profile fields later.
            var currentProfile = AgentProfile.Load(currentProfileId);
            if (currentProfile == null)
            {
                return new AgentProfileSwitchResult
                {
                    Success = false,
                    Error = $"Failed to load current profile (ID: {currentProfileId})"
                };
            }

            if (targetProfileId == Guid.Empty)
            {
                return new AgentProfileSwitchResult
                {
                    Success = false,
                    Error = "A target profile id is required."
                };
            }

            // Asking for the current profile counts as success with NoChange set. Nothing is
            // written, no skills are applied and no message is sent.
            if (targetProfileId == currentProfileId)
            {
                return new AgentProfileSwitchResult
                {
                    Success = true,
                    NoChange = true,
                    PreviousProfileId = currentProfile.Id,
                    PreviousProfileName = currentProfile.Name,
                    NewProfileId = currentProfile.Id,
                    NewProfileName = currentProfile.Name
                };
            }

            // The target is checked against the same list the agent is offered, original included.
            // A request for any other profile fails here with an error.
            var availableTargets = GetSwitchTargets(currentProfileId, originalProfileId);
            var target = availableTargets.FirstOrDefault(t => t.Id == targetProfileId);
            if (target == null)
            {
                return new AgentProfileSwitchResult
                {
                    Success = false,
                    Error = "The requested profile is not an available switch target."
                };
            }

            // Loaded again in full because the target record holds only id, name, description and
            // the original flag, while ApplyPreloadSkillsAsync takes the whole profile.
            var newProfile = AgentProfile.Load(target.Id);
            if (newProfile == null)
            {
                return new AgentProfileSwitchResult
                {
                    Success = false,
                    Error = $"Failed to load target profile '{target.Name}' (ID: {targetProfileId})"
                };
            }

            // 1) Persist the profile swap.
            var dbSuccess = await _agentRepository.UpdateAgentProfileAsync(agentId, target.Id, target.Name);
            // A failed database write stops the switch before any skills are applied, anything is
            // logged or any message is sent.
            if (!dbSuccess)
            {
                return new AgentProfileSwitchResult
                {
                    Success = false,
                    Error = $"Failed to update agent profile to '{target.Name}'"
                };
            }

            // 2) Apply the new profile's PreloadSkills.
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, newProfile);

            // The suffix marks reset hops in the trace log, and a null reason is logged as
            // "(none)".
            var originalSuffix = target.IsOriginal ? " (back to original)" : "";
            _traceLog.Info<AgentProfileSwitchService>($"Agent {agentId} switched profile from '{currentProfile.Name}' to '{target.Name}'{originalSuffix}. Reason: {reason ?? "(none)"}");

            // 3) Notify the UI so the composer badge updates without polling.
            try
            {
                // With a blank user name no websocket message is sent, but the switch still
                // returns success.
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    // A send failure is caught and only logged as a warning, because by this point
                    // the switch is already persisted and must still be reported as successful.
                    Ixrovik.Websockets.SendMessageToUser(
                        "agent:profile:switched",
                        new AgentProfileSwitchedPayload
                        {
                            AgentId = agentId.ToString(),
                            PreviousProfileId = currentProfile.Id,
                            PreviousProfileName = currentProfile.Name,
                            NewProfileId = target.Id,
                            NewProfileName = target.Name,
                            IsOriginalProfile = target.IsOriginal,
                            Reason = reason
                        },
                        userName);
                }
            }
            catch (Exception wsEx)
            {
                _traceLog.Warn<AgentProfileSwitchService>("Failed to send agent:profile:switched websocket message: " + wsEx.Message);
            }

            // Unlike the no-change result, this sets IsOriginalProfile, so the caller can tell a
            // reset hop from an ordinary switch.
            return new AgentProfileSwitchResult
            {
                Success = true,
                PreviousProfileId = currentProfile.Id,
                PreviousProfileName = currentProfile.Name,
                NewProfileId = target.Id,
                NewProfileName = target.Name,
                IsOriginalProfile = target.IsOriginal
            };
        }
    }
}

/*
 * Exposes a "load-skills" tool that lets an agent attach skills to itself. GetParametersAsync
 * builds the JSON schema the model sees, listing the loadable skill IDs. GetApprovalInfo decides
 * whether a call needs human approval. ExecuteAsync validates the call and assigns each skill
 * through the injected assignment service. Skills are checked against two lists: the profile's
 * whitelisted (allowed) skills, which load without approval, and the agent's already-active
 * skills. Both entry points parse the same arguments and resolve skills against a freshly loaded
 * AgentProfile, so approval and execution judge a request the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Configuration;
using Ixrovik.Logging;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tool function for loading skills. Each call reloads the agent's profile instead of caching
    /// it, so profile changes take effect on the next call.
    /// </summary>
    public class LoadSkillFunction : BaseAgentFunction
    {
        /// <summary>
        /// Persists skill assignments and reports which skills are already active for an agent.
        /// </summary>
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;

        /// <summary>
        /// Both dependencies are required. The trace log goes to the base class and is used for
        /// warnings, errors and the load audit line.
        /// </summary>
        public LoadSkillFunction(IAgentSkillAssignmentService agentSkillAssignmentService, ITraceLog traceLog)
            : base(traceLog)
        {
            _agentSkillAssignmentService = agentSkillAssignmentService;
        }

        /// <summary>
        /// Tool name as exposed to the model.
        /// </summary>
        public override string FunctionName => "load-skills";

        /// <summary>
        /// Model-facing text. The supervised-mode and whitelist rules it states are enforced in
        /// ExecuteAsync and GetApprovalInfo, not here.
        /// </summary>
        public override string Description =>
            "Loads skills for the current agent. Whitelisted skills load immediately, while other readable skills require high-risk approval in supervised mode. Loaded skills add instructions and can grant additional tools.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Builds the schema from the union of visible and whitelisted skills. The model can
        /// therefore be offered skills that are not whitelisted; loading those still goes through
        /// the approval and mode checks.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var availableSkills = GetAvailableSkills(context);
            var visibleSkills = GetVisibleSkills(context);
            var readableSkills = GetReadableSkills(context);
            // This list drives both the enum values and the name-to-ID mapping text, so the two
            // stay in step.
            var parameterSkills = GetSkillsForLoadSkillParameterEnum(context);
            var parameterMappings = FormatSkillMappings(parameterSkills);
            var availableMappings = FormatSkillMappings(availableSkills);
            var visibleMappings = FormatSkillMappings(visibleSkills);
            // IDs are rendered in "D" form (hyphenated), deduplicated and sorted
            // case-insensitively, so the enum is stable from call to call.
            var availableSkillIds = parameterSkills
                .Select(skill => skill.Id.ToString("D"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(id => id, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
            // If mappings exist, the description tells the model which name belongs to which ID.
            // If no IDs exist, the text tells the model not to call the tool at all. The "
            // Skills:" clause is dropped when every skill lacked a usable name.
            var descriptionText = availableSkillIds.Any()
                ? $"The skill IDs to load. Pass only IDs from these mappings." +
                  (string.IsNullOrWhiteSpace(parameterMappings) ? "" : $" Skills: {parameterMappings}.")
                : "No skills are available for the current profile. Do not call this tool unless available or allowed skills are configured first.";
            // The result is built synchronously and wrapped in a completed task.
            return Task.FromResult(
                new GptFunctionParameters
                {
                    type = "object",
                    properties = new Dictionary<string, GptFunctionParameter>
                    {
                        {
                            "skillIds", new GptFunctionParameter
                            {
                                type = "array",
                                description = descriptionText,
                                items = new ArrayItems
                                {
                                    type = "string",
                                    Enum = availableSkillIds.Any() ? availableSkillIds : null
                                }
                            }
                        },
                        {
                            "reason", new GptFunctionParameter
                            {
                                type = "string",
                                description = "Optional reason for loading the skill."
                            }
                        }
                    },
                    required = new List<string> { "skillIds" }
                });
        }

        /// <summary>
        /// Returns null while arguments are still streaming in. On a complete call it either
        /// returns an error or loads the skills, reporting which were new and which were already
        /// active.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Partial arguments are not acted on; the caller is expected to call again once
            // isComplete is true.
            if (!isComplete)
            {
                return null;
            }

            if (context?.Agent?.Id == null)
            {
                return new ToolCallResult
                {
                    Error = "No agent context available."
                };
            }

            // Skill whitelists hang off the profile, so an agent without one cannot load anything.
            if (!context.Agent.ProfileId.HasValue)
            {
                return new ToolCallResult
                {
                    Error = "The current agent has no profile configured."
                };
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "Arguments are required. Provide skillIds."
                };
            }

            // A null parse result is handled by GetRequestedSkillIds. It yields no IDs and returns
            // below, so loadArgs is non-null wherever Reason is read later.
            var loadArgs = ParseFunctionArgs<LoadSkillArgs>(args);
            var requestedSkillIds = GetRequestedSkillIds(loadArgs, out var skillIdError);
            if (!requestedSkillIds.Any())
            {
                return new ToolCallResult
                {
                    Error = skillIdError ?? "skillIds must be provided."
                };
            }

            try
            {
                // Loaded again here, not reused from the helper methods; each of those helpers
                // loads its own copy.
                var profile = AgentProfile.Load(context.Agent.ProfileId.Value, null);
                if (profile == null)
                {
                    return new ToolCallResult
                    {
                        Error = "Failed to load the current agent profile."
                    };
                }

                var availableSkills = GetAvailableSkills(context);
                // Readable skills are every enabled skill in the profile's database. If there are
                // none, no request can succeed, so the call stops before resolving IDs.
                var readableSkills = GetReadableSkills(context);
                if (!readableSkills.Any())
                {
                    return new ToolCallResult
                    {
                        Error = $"No readable skills are available for profile '{profile.Name}'."
                    };
                }

                // Resolution is all-or-nothing. If any requested ID is unknown or disabled, the
                // result is null and the error names the missing IDs.
                var targetSkills = ResolveTargetSkills(profile, requestedSkillIds, out var skillResolveError);
                if (targetSkills == null || !targetSkills.Any())
                {
                    return new ToolCallResult
                    {
                        Error = skillResolveError ?? "No skills could be resolved."
                    };
                }

                var availableSkillIds = availableSkills.Select(skill => skill.Id).ToHashSet();
                // Becomes a mutable set and is extended inside the loop below as skills get
                // assigned.
                var activeSkillIds = (await _agentSkillAssignmentService.GetActiveSkillIdsAsync(context.Agent.Id))
                    .ToHashSet();
                // These are the skills that need approval: neither whitelisted nor already active.
                // For example, with targets A (whitelisted) and B (not whitelisted, not active)
                // outside supervised mode, the call fails naming 'B' and nothing is assigned. If B
                // were already active, the call would go ahead.
                var skillsToLoad = targetSkills
                    .Where(skill => !availableSkillIds.Contains(skill.Id) && !activeSkillIds.Contains(skill.Id))
                    .ToList();
                // This check runs before any assignment, so an unsupervised request containing one
                // unapproved skill loads none of the skills.
                if (skillsToLoad.Any() && !context.IsSupervisedMode)
                {
                    return new ToolCallResult
                    {
                        Error = skillsToLoad.Count == 1
                            ? $"Skill '{skillsToLoad[0].Name}' is not whitelisted for the current profile and cannot be loaded without approval."
                            : $"Skills {FormatSkillList(skillsToLoad.Select(skill => skill.Name))} are not whitelisted for the current profile and cannot be loaded without approval."
                    };
                }

                var newlyLoadedSkills = new List<AgentSkillDefinition>();
                var alreadyLoadedSkills = new List<AgentSkillDefinition>();

                // Skills are processed in the order ResolveTargetSkills returned them. A failure
                // returns at once, and skills assigned earlier in this loop are not merged into
                // AssignedSkillIds below.
                foreach (var targetSkill in targetSkills)
                {
                    if (activeSkillIds.Contains(targetSkill.Id))
                    {
                        alreadyLoadedSkills.Add(targetSkill);
                        continue;
                    }

                    // Whitelisted skills go through the profile-aware user assignment. Any other
                    // skill goes through the trusted assignment, except in autonomous mode: there
                    // the && short-circuits, the service is never called, and the skill counts as
                    // failed.
                    var assigned = availableSkillIds.Contains(targetSkill.Id)
                        ? await _agentSkillAssignmentService.AssignUserSkillAsync(
                            context.Agent.Id,
                            profile,
                            targetSkill.Id,
                            user?.Name,
                            loadArgs.Reason)
                        : !context.IsAutonomousMode
                            && await _agentSkillAssignmentService.AssignTrustedSkillAsync(
                                context.Agent.Id,
                                targetSkill.Id,
                                user?.Name,
                                loadArgs.Reason);
                    if (!assigned)
                    {
                        return new ToolCallResult
                        {
                            Error = $"Failed to load skill '{targetSkill.Name}'."
                        };
                    }

                    // Marking the skill active means a repeated entry for the same skill later in
                    // targetSkills is reported as already loaded.
                    activeSkillIds.Add(targetSkill.Id);
                    newlyLoadedSkills.Add(targetSkill);
                }

                // Keeps the in-memory agent in line with the stored assignments. New IDs are
                // appended, empty GUIDs dropped and duplicates removed, and a null list is treated
                // as empty.
                context.Agent.AssignedSkillIds = (context.Agent.AssignedSkillIds ?? new List<Guid>())
                    .Concat(newlyLoadedSkills.Select(skill => skill.Id))
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();

                // Only actual changes are logged; calls where every skill was already loaded leave
                // no info entry.
                if (newlyLoadedSkills.Any())
                {
                    TraceLog.Info<LoadSkillFunction>(
                        $"Agent {context.Agent.Id} loaded skills {FormatSkillList(newlyLoadedSkills.Select(skill => skill.Name))}. Reason: {loadArgs.Reason ?? "(none)"}");
                }

                return new ToolCallResult
                {
                    Message = BuildLoadResultMessage(newlyLoadedSkills, alreadyLoadedSkills)
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<LoadSkillFunction>("Error loading skill", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to load skill: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Approval depends on whether every requested skill is whitelisted. Anything unknown,
        /// unparsable or outside the whitelist is flagged as high risk.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Autonomous mode never asks for approval. ExecuteAsync refuses non-whitelisted skills
            // in that mode instead, either at the unsupervised check or by skipping the trusted
            // assignment.
            if (context?.IsAutonomousMode == true)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.NotRequired
                };
            }

            // Pending, not Required, because the skill IDs cannot be judged until the arguments
            // are complete.
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate skill loading."
                };
            }

            var loadArgs = ParseFunctionArgs<LoadSkillArgs>(args);
            var requestedSkillIds = GetRequestedSkillIds(loadArgs, out var skillIdError);
            // Unparsable or empty input is treated as high risk, not rejected; ExecuteAsync
            // reports the actual error later.
            if (!requestedSkillIds.Any())
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = skillIdError ?? "This will attempt to load unknown skills for the current agent.",
                    RiskLevel = "high"
                };
            }

            var availableSkills = GetAvailableSkills(context);

            // A missing profile leaves targetSkills null, which falls through to the Required
            // branch below.
            var profile = context?.Agent?.ProfileId != null
                ? AgentProfile.Load(context.Agent.ProfileId.Value, null)
                : null;
            var targetSkills = profile != null ? ResolveTargetSkills(profile, requestedSkillIds, out _) : null;
            // Approval is skipped only when at least one skill resolved and every resolved skill
            // is in the whitelist. Skills that are already active but not whitelisted still
            // require approval here, even though ExecuteAsync would report them as already loaded.
            if (targetSkills != null && targetSkills.Any() && targetSkills.All(skill => availableSkills.Any(allowed => allowed.Id == skill.Id)))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.NotRequired
                };
            }

            var requestedSkillsText = FormatSkillIds(requestedSkillIds);
            // When resolution succeeded, this lists the resolved skills outside the whitelist by
            // name. When it failed, the list is empty and the summary falls back to the raw
            // requested IDs.
            var non_whitelisted_skills = new List<string>(
                (targetSkills ?? new List<AgentSkillDefinition>())
                .Where(skill => availableSkills.All(allowed => allowed.Id != skill.Id))
                .Select(skill => skill.Name));
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = non_whitelisted_skills.Any()
                    ? $"This will load non-whitelisted skills {FormatSkillList(non_whitelisted_skills)} for the current agent, which may change instructions and available tools outside the profile whitelist."
                    : $"This will attempt to load non-whitelisted or unknown skills {requestedSkillsText} for the current agent, which may change instructions and available tools outside the profile whitelist.",
                RiskLevel = "high"
            };
        }

        /// <summary>
        /// Turns the raw strings into distinct GUIDs in first-seen order. Blank entries are
        /// skipped. Any unparsable or empty GUID discards the whole request and sets an error
        /// naming that raw value. For example, [" id1 ", "", "id1"] yields [id1], while ["id1",
        /// "x"] yields an empty list with an error about 'x'.
        /// </summary>
        private static List<Guid> GetRequestedSkillIds(LoadSkillArgs loadArgs, out string error)
        {
            error = null;
            var requestedSkillIds = new List<Guid>();
            var seenIds = new HashSet<Guid>();
            foreach (var rawSkillId in loadArgs?.SkillIds ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(rawSkillId))
                {
                    continue;
                }

                // Trim lets padded IDs through. Guid.TryParse also accepts the other standard GUID
                // formats, not only "D".
                if (!Guid.TryParse(rawSkillId.Trim(), out var skillId) || skillId == Guid.Empty)
                {
                    error = $"Invalid skillId '{rawSkillId}'.";
                    return new List<Guid>();
                }

                if (seenIds.Add(skillId))
                {
                    requestedSkillIds.Add(skillId);
                }
            }

            // Covers both a null or empty list and a list made up only of blank entries.
            if (!requestedSkillIds.Any())
            {
                error = "skillIds must be provided.";
            }

            return requestedSkillIds;
        }

        /// <summary>
        /// Returns the matching enabled skills only if every requested ID resolved; otherwise it
        /// returns null with an error. For example, requesting [X, Y] where only X exists returns
        /// null with an error naming 'Y'.
        /// </summary>
        private static List<AgentSkillDefinition> ResolveTargetSkills(
            AgentProfile profile,
            IEnumerable<Guid> requestedSkillIds,
            out string error)
        {
            error = null;
            var skills = AgentSkillHelper.GetSkillsByIds(profile, requestedSkillIds, includeDisabled: false);
            // This message can be replaced by the missing-ID message below. It survives only when
            // nothing was requested, in which case an empty list is returned rather than null.
            if (!skills.Any())
            {
                error = requestedSkillIds.Any()
                    ? $"Skill IDs {FormatSkillIds(requestedSkillIds)} were not found or are not readable in the current context."
                    : "skillIds must be provided.";
            }
            var resolvedIds = skills.Select(skill => skill.Id).ToHashSet();
            var missingIds = requestedSkillIds.Where(id => !resolvedIds.Contains(id)).ToList();
            if (missingIds.Any())
            {
                error = $"Skill IDs {FormatSkillIds(missingIds)} were not found or are not readable in the current context.";
                return null;
            }
            return skills;
        }

        /// <summary>
        /// Produces "Name (Description)" entries, or just "Name" when there is no description.
        /// Entries are sorted and deduplicated case-insensitively, and the result is null when
        /// nothing usable remains.
        /// </summary>
        private static string FormatAvailableSkills(IEnumerable<AgentSkillDefinition> availableSkills)
        {
            if (availableSkills == null)
            {
                return null;
            }

            var names = availableSkills
                .Where(skill => !string.IsNullOrWhiteSpace(skill?.Name))
                .OrderBy(skill => skill.Name, StringComparer.InvariantCultureIgnoreCase)
                .Select(skill => string.IsNullOrWhiteSpace(skill.Description)
                    ? skill.Name.Trim()
                    : $"{skill.Name.Trim()} ({skill.Description.Trim()})")
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            return names.Any() ? string.Join(", ", names) : null;
        }

        /// <summary>
        /// Produces entries such as "Writer" = followed by the skill's ID in "D" form, sorted by
        /// name and joined with commas. Skills with an empty ID or a blank name are left out, and
        /// the result is null if none remain.
        /// </summary>
        private static string FormatSkillMappings(IEnumerable<AgentSkillDefinition> skills)
        {
            if (skills == null)
            {
                return null;
            }

            var mappings = skills
                .Where(skill => skill?.Id != Guid.Empty && !string.IsNullOrWhiteSpace(skill.Name))
                .OrderBy(skill => skill.Name, StringComparer.InvariantCultureIgnoreCase)
                .Select(skill => $"\"{skill.Name.Trim()}\" = {skill.Id:D}")
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();
            return mappings.Any() ? string.Join(", ", mappings) : null;
        }

        /// <summary>
        /// Quotes each trimmed, non-blank name. It returns "(none)" instead of an empty string so
        /// messages always read as complete sentences.
        /// </summary>
        private static string FormatSkillList(IEnumerable<string> skillNames)
        {
            var names = (skillNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => $"'{name.Trim()}'")
                .ToList();
            return names.Any() ? string.Join(", ", names) : "(none)";
        }

        /// <summary>
        /// Same convention as FormatSkillList: empty GUIDs are skipped and "(none)" stands in for
        /// an empty result.
        /// </summary>
        private static string FormatSkillIds(IEnumerable<Guid> skillIds)
        {
            var ids = (skillIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Select(id => $"'{id:D}'")
                .ToList();
            return ids.Any() ? string.Join(", ", ids) : "(none)";
        }

        /// <summary>
        /// Combines up to two paragraphs, one for new skills and one for skills that were already
        /// loaded, each worded singular or plural by count. The paragraphs are separated by a blank
        /// line.
        /// </summary>
        private static string BuildLoadResultMessage(
            IReadOnlyCollection<AgentSkillDefinition> newlyLoadedSkills,
            IReadOnlyCollection<AgentSkillDefinition> alreadyLoadedSkills)
        {
            var messageParts = new List<string>();
            if (newlyLoadedSkills.Any())
            {
                // The note about the next turn tells the model that granted tools cannot be called
                // within the current response.
                messageParts.Add($"Loaded {(newlyLoadedSkills.Count == 1 ? "skill" : "skills")} {FormatSkillList(newlyLoadedSkills.Select(skill => skill.Name))}.\n\nAny newly enabled tools are available in the next model turn.");
            }

            if (alreadyLoadedSkills.Any())
            {
                messageParts.Add($"Already loaded {(alreadyLoadedSkills.Count == 1 ? "skill" : "skills")} {FormatSkillList(alreadyLoadedSkills.Select(skill => skill.Name))}.");
            }

            return messageParts.Any() ? string.Join("\n\n", messageParts) : "No skills were loaded.";
        }

        /// <summary>
        /// Returns the profile's whitelisted skills, which load without approval. Any failure,
        /// including a missing profile, yields an empty list and a warning instead of throwing, so
        /// callers treat that case as "nothing whitelisted".
        /// </summary>
        private List<AgentSkillDefinition> GetAvailableSkills(AgentFunctionCallContext context)
        {
            if (context?.Agent?.ProfileId == null)
            {
                return new List<AgentSkillDefinition>();
            }

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId, null);
                if (profile == null)
                {
                    TraceLog.Warn<LoadSkillFunction>($"Agent {context.Agent.Id} references missing or invalid profile {profileId}. Returning no loadable skills.");
                    return new List<AgentSkillDefinition>();
                }
                return AgentSkillHelper.GetAllowedSkillsForProfile(profile, sitecoreOnlyTools: false);
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve available skills for agent {context.Agent.Id} and profile {context.Agent.ProfileId.Value}. Returning no loadable skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }

        /// <summary>
        /// Returns skills the profile is allowed to see, which may include ones outside the
        /// whitelist. It uses the same empty-list-on-failure convention as GetAvailableSkills.
        /// </summary>
        private List<AgentSkillDefinition> GetVisibleSkills(AgentFunctionCallContext context)
        {
            if (context?.Agent?.ProfileId == null)
            {
                return new List<AgentSkillDefinition>();
            }

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId, null);
                if (profile == null)
                {
                    TraceLog.Warn<LoadSkillFunction>($"Agent {context.Agent.Id} references missing or invalid profile {profileId}. Returning no visible skills.");
                    return new List<AgentSkillDefinition>();
                }
                return AgentSkillHelper.GetAvailableSkillsForProfileVisibility(profile, sitecoreOnlyTools: false);
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve visible skills for agent {context.Agent.Id} and profile {context.Agent.ProfileId.Value}. Returning no visible skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }

        /// <summary>
        /// Not filtered by profile: returns every enabled skill in the profile's database.
        /// </summary>
        private List<AgentSkillDefinition> GetReadableSkills(AgentFunctionCallContext context)
        {
            if (context?.Agent?.ProfileId == null)
            {
                return new List<AgentSkillDefinition>();
            }

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId, null);
                if (profile == null)
                {
                    TraceLog.Warn<LoadSkillFunction>($"Agent {context.Agent.Id} references missing or invalid profile {profileId}. Returning no readable skills.");
                    return new List<AgentSkillDefinition>();
                }
                return AgentSkillHelper.GetSkills(profile.Database, includeDisabled: false);
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve readable skills for agent {context.Agent.Id} and profile {context.Agent.ProfileId.Value}. Returning no readable skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }

        /// <summary>
        /// Merges visible and whitelisted skills by ID into the set offered in the schema enum,
        /// sorted by name. Unlike the other helpers, a missing profile returns an empty list
        /// without a warning.
        /// </summary>
        private List<AgentSkillDefinition> GetSkillsForLoadSkillParameterEnum(AgentFunctionCallContext context)
        {
            if (context?.Agent?.ProfileId == null)
            {
                return new List<AgentSkillDefinition>();
            }

            try
            {
                var profile = AgentProfile.Load(context.Agent.ProfileId.Value, null);
                if (profile == null)
                {
                    return new List<AgentSkillDefinition>();
                }

                var skillsById = new Dictionary<Guid, AgentSkillDefinition>();
                foreach (var skill in AgentSkillHelper.GetAvailableSkillsForProfileVisibility(
                             profile,
                             sitecoreOnlyTools: false))
                {
                    // Skills with an empty ID are skipped so they never appear as enum values.
                    if (skill?.Id == Guid.Empty)
                    {
                        continue;
                    }

                    skillsById[skill.Id] = skill;
                }

                // Runs second so that whitelisted entries overwrite visible ones with the same ID.
                foreach (var skill in AgentSkillHelper.GetAllowedSkillsForProfile(profile, sitecoreOnlyTools: false))
                {
                    if (skill?.Id == Guid.Empty)
                    {
                        continue;
                    }

                    // Prefer the explicitly allowed entry when ids overlap.
                    skillsById[skill.Id] = skill;
                }

                return skillsById.Values
                    .OrderBy(skill => skill.Name, StringComparer.InvariantCultureIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve Available/Allowed Skills for load-skills enum (agent {context.Agent.Id}). Returning no available skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }

        /// <summary>
        /// JSON shape of the tool arguments; the property names match the schema in
        /// GetParametersAsync.
        /// </summary>
        public class LoadSkillArgs
        {
            /// <summary>
            /// Kept as strings so that GetRequestedSkillIds can validate each entry and report the
            /// exact bad value.
            /// </summary>
            [JsonProperty("skillIds")]
            public List<string> SkillIds { get; set; }

            /// <summary>
            /// Optional; it is passed to the assignment service and written into the load log, with
            /// "(none)" when absent.
            /// </summary>
            [JsonProperty("reason")]
            public string Reason { get; set; }
        }
    }
}

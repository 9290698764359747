/*
 * Exposes a "load-skills" agent tool that attaches skills to the current agent based on its
 * profile. GetParametersAsync builds the JSON schema and offers the skill IDs the model may pass
 * as an enum drawn from the profile's visible and allowed skills. GetApprovalInfo classifies a
 * call and marks requests containing skills outside the profile's allowed list as high risk,
 * unless the call mode skips evaluation. ExecuteAsync parses the same arguments again, resolves
 * them through the profile, and checks eligibility and whitelist rules. It then assigns each new
 * skill through IAgentSkillAssignmentService, synchronizes tools and records the new IDs on the
 * agent. Both paths share GetRequestedSkillIds, ResolveTargetSkills and the formatting helpers,
 * while each Get*Skills helper loads the profile again on its own.
 */
using Newtonsoft.Json;
using Ixrovik.Agents.Execution;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Holds no per-call state: each call reads profiles and skills again through static helpers,
    /// and all writes go through the injected assignment service.
    /// </summary>
    public class LoadSkillFunction : BaseAgentFunction
    {
        /// <summary>
        /// Supplies the agent's active skill IDs. It is also the only path used here to assign
        /// skills and to synchronize tools.
        /// </summary>
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;

        public LoadSkillFunction(IAgentSkillAssignmentService agentSkillAssignmentService, ITraceLog traceLog)
            : base(traceLog)
        {
            this._agentSkillAssignmentService = agentSkillAssignmentService;
        }

        public override string FunctionName => "load-skills";

        public override string Description =>
            "Loads skills for the current agent. Whitelisted skills load immediately, while other readable skills require high-risk approval in supervised mode. Loaded skills add instructions and can grant additional tools.";

        public override string? DefaultFolderName => "Agents";

        /// <summary>
        /// The schema is rebuilt for each context, so the enum follows the agent's current profile.
        /// With no context or profile, every helper returns an empty list and the schema carries no
        /// enum.
        /// </summary>
        public override Task<Clients.GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext? context)
        {
            var availableSkillInfo = GetAvailableSkills(context);
            var visibleSkillInfo = GetVisibleSkills(context);
            var readableSkillInfo = GetReadableSkills(context);
            var skillsForParameter = GetSkillsForLoadSkillParameterEnum(context);
            var visibleSkillNames = FormatSkillMappings(skillsForParameter);
            var availableNamesForTrace = FormatSkillMappings(availableSkillInfo);
            var visibleNamesForTrace = FormatSkillMappings(visibleSkillInfo);
            // Builds the enum values as GUIDs in "D" form (hyphenated), deduplicated and sorted
            // case-insensitively, so the list comes out in the same order on every call.
            var visibleSkillIds = skillsForParameter
                .Select(s => s.Id.ToString("D"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(id => id, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // With no IDs, the description tells the model not to call the tool, and the enum
            // below is set to null instead of an empty array.
            var skillIdDescription = visibleSkillIds.Any()
                ? "The skill IDs to load. Pass only IDs from these mappings."
                  + (!string.IsNullOrWhiteSpace(visibleSkillNames) ? $" Skills: {visibleSkillNames}." : "")
                : "No skills are available for the current profile. Do not call this tool unless available or allowed skills are configured first.";

            return Task.FromResult(new Clients.GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, Clients.GptFunctionParameter>
                {
                    ["toolSelections"] = new Clients.GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional per-skill selections. Every skillId must occur in skillIds; no duplicate entries. Missing selection or omitted/empty toolNames loads all contributed tools. Only instructionsOnly:true loads no tools; never combine it with non-empty toolNames.",
                        items = new Clients.ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, Clients.GptFunctionParameter>
                            {
                                ["skillId"] = new Clients.GptFunctionParameter { type = "string" },
                                ["toolNames"] = new Clients.GptFunctionParameter
                                {
                                    type = "array",
                                    items = new Clients.ArrayItems { type = "string" }
                                },
                                ["instructionsOnly"] = new Clients.GptFunctionParameter { type = "boolean" }
                            }
                        }
                    },
                    ["skillIds"] = new Clients.GptFunctionParameter
                    {
                        type = "array",
                        description = skillIdDescription,
                        items = new Clients.ArrayItems
                        {
                            type = "string",
                            Enum = visibleSkillIds.Any()
                                ? visibleSkillIds
                                : null
                        }
                    },
                    ["reason"] = new Clients.GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional reason for loading the skill."
                    }
                },
                required = new List<string> { "skillIds" }
            });
        }

        /// <summary>
        /// Filled by ParseFunctionArgs from the raw JSON argument string. SkillIds stay strings
        /// here and are converted to GUIDs by GetRequestedSkillIds.
        /// </summary>
        public class LoadSkillArgs
        {
            [JsonProperty("toolSelections")]
            public List<SkillToolSelection> ToolSelections { get; set; }

            [JsonProperty("skillIds")]
            public List<string>? SkillIds { get; set; }

            [JsonProperty("reason")]
            public string? Reason { get; set; }
        }

        /// <summary>
        /// Returns null while arguments are still incomplete, so nothing runs on partial input.
        /// After that, failures come back as a ToolCallResult with Error set; exceptions inside the
        /// try are caught and turned into one too.
        /// </summary>
        public override async Task<ToolCallResult?> ExecuteAsync(
            string args,
            string? callId,
            bool isComplete,
            AgentFunctionCallContext? context,
            User? user = null)
        {
            if (!isComplete)
                return null;

            // Agent and profile checks come before argument parsing, because every skill lookup
            // below needs the profile ID.
            if (context?.Agent?.Id == null)
                return new ToolCallResult { Error = "No agent context available." };

            if (!context.Agent.ProfileId.HasValue)
                return new ToolCallResult { Error = "The current agent has no profile configured." };

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "Arguments are required. Provide skillIds." };

            var loadArgs = ParseFunctionArgs<LoadSkillArgs>(args);
            // One invalid ID empties the whole list, so a single bad entry rejects the call with
            // its specific error message.
            var requestedSkillIds = GetRequestedSkillIds(loadArgs, out var requestedSkillIdsError);
            if (!requestedSkillIds.Any())
            {
                return new ToolCallResult
                {
                    Error = requestedSkillIdsError ?? "skillIds must be provided."
                };
            }

            try
            {
                // From here on everything sits inside the try, so a throw from profile loading,
                // skill lookup or the assignment service becomes a logged Error result.
                var profile = AgentProfile.Load(context.Agent.ProfileId.Value);
                if (profile == null)
                    return new ToolCallResult { Error = "Failed to load the current agent profile." };

                var availableSkills = GetAvailableSkills(context);
                var readableSkills = GetReadableSkills(context);
                // A profile with no readable skills is rejected before resolution, giving an error
                // that names the profile instead of a list of IDs that were not found.
                if (!readableSkills.Any())
                    return new ToolCallResult { Error = $"No readable skills are available for profile '{profile.Name}'." };

                // ResolveTargetSkills returns null when any requested ID fails to resolve, so the
                // call is all-or-nothing. Empty covers the case where nothing was requested.
                var targetSkills = ResolveTargetSkills(profile, requestedSkillIds, out var targetSkillsError);
                if (targetSkills == null || !targetSkills.Any())
                    return new ToolCallResult { Error = targetSkillsError ?? "No skills could be resolved." };
                var agentToolEligibility = AgentToolEligibility.For(context.Agent);
                // Takes the first non-null refusal in target order. One refused skill stops the
                // call before anything is assigned.
                var skillRefusal = targetSkills.Select(agentToolEligibility.RefusalForSkill)
                    .FirstOrDefault(refusal => refusal != null);
                if (skillRefusal != null) return new ToolCallResult { Error = skillRefusal };

                var availableSkillIds = new HashSet<Guid>(availableSkills.Select(skill => skill.Id));
                var activeSkillIds = new HashSet<Guid>(
                    await _agentSkillAssignmentService.GetActiveSkillIdsAsync(context.Agent.Id));

                // A skill counts as non-whitelisted only if it is neither in the profile's allowed
                // set nor already active, so asking again for an active skill never depends on the
                // mode. Example: targets A (allowed), B (active, not allowed) and C (neither) give
                // [C].
                var nonWhitelistedSkills = targetSkills
                    .Where(skill => !availableSkillIds.Contains(skill.Id) && !activeSkillIds.Contains(skill.Id))
                    .ToList();
                if (nonWhitelistedSkills.Any() && !LoadSkillApprovalPolicy.AllowsNonWhitelistedSkills(context.Mode))
                {
                    return new ToolCallResult
                    {
                        Error = nonWhitelistedSkills.Count == 1
                            ? $"Skill '{nonWhitelistedSkills[0].Name}' is not whitelisted for the current profile and cannot be loaded without approval."
                            : $"Skills {FormatSkillList(nonWhitelistedSkills.Select(skill => skill.Name))} are not whitelisted for the current profile and cannot be loaded without approval."
                    };
                }

                var providedToolSelections = loadArgs.ToolSelections ?? new List<SkillToolSelection>();
                var requestedSkillIdSet = new HashSet<Guid>(requestedSkillIds);
                // Checked before any assignment, so malformed selections leave the agent
                // unchanged. Example: skillIds [A, B] with two selections for A fails on the
                // duplicate, and a selection for C fails as unrequested.
                if (providedToolSelections.Any(s => !requestedSkillIdSet.Contains(s.SkillId))
                    || providedToolSelections.GroupBy(s => s.SkillId).Any(g => g.Count() > 1))
                {
                    return new ToolCallResult { Error = "toolSelections must reference requested skills exactly once." };
                }

                // Every requested ID resolved, so each selection's SkillId has a target here. Each
                // selection receives that skill's AdditionalAllowedTools, or an empty list when
                // the skill has none.
                foreach (var selection in providedToolSelections)
                {
                    var skill = targetSkills.Single(s => s.Id == selection.SkillId);
                    selection.Select(skill.AdditionalAllowedTools ?? new List<string>());
                }

                var loadedSkills = new List<AgentSkillDefinition>();
                var alreadyLoadedSkills = new List<AgentSkillDefinition>();

                // Active skills are reported as already loaded and are not assigned again. Allowed
                // skills go through the profile-aware user assignment, and all others need the
                // mode to permit non-whitelisted skills.
                foreach (var skill in targetSkills)
                {
                    if (activeSkillIds.Contains(skill.Id))
                    {
                        alreadyLoadedSkills.Add(skill);
                        continue;
                    }

                    bool assigned;
                    if (availableSkillIds.Contains(skill.Id))
                    {
                        assigned = await _agentSkillAssignmentService.AssignUserSkillAsync(
                            context.Agent.Id,
                            profile,
                            skill.Id,
                            user?.Name,
                            loadArgs.Reason);
                    }
                    else if (LoadSkillApprovalPolicy.AllowsNonWhitelistedSkills(context.Mode))
                    {
                        assigned = await _agentSkillAssignmentService.AssignTrustedSkillAsync(
                            context.Agent.Id,
                            skill.Id,
                            user?.Name,
                            loadArgs.Reason);
                    }
                    else
                    {
                        return new ToolCallResult { Error = $"Failed to load skill '{skill.Name}'." };
                    }

                    // A failure returns at once. Skills assigned earlier in this loop stay
                    // assigned, and the tool synchronization and AssignedSkillIds update below do
                    // not run.
                    if (!assigned)
                        return new ToolCallResult { Error = $"Failed to load skill '{skill.Name}'." };

                    activeSkillIds.Add(skill.Id);
                    loadedSkills.Add(skill);
                }

                // Selections are synchronized one at a time, then a final call with a null
                // selection covers the agent as a whole. Selections can also target requested
                // skills that were already loaded.
                foreach (var selection in providedToolSelections)
                {
                    await _agentSkillAssignmentService.SynchronizeToolsAsync(
                        context.Agent,
                        profile,
                        selection);
                }

                await _agentSkillAssignmentService.SynchronizeToolsAsync(context.Agent, profile, null);

                // Merges newly loaded IDs into the agent's in-memory list and drops Guid.Empty and
                // duplicates. Example: existing [A] with loaded [B, A] gives [A, B].
                context.Agent.AssignedSkillIds = (context.Agent.AssignedSkillIds ?? new List<Guid>())
                    .Concat(loadedSkills.Select(skill => skill.Id))
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();

                // Logs only when something new was assigned; a call that finds every skill already
                // loaded writes no info entry.
                if (loadedSkills.Any())
                {
                    TraceLog.Info<LoadSkillFunction>($"Agent {context.Agent.Id} loaded skills {FormatSkillList(loadedSkills.Select(skill => skill.Name))}. Reason: {loadArgs.Reason ?? "(none)"}");
                }

                return new ToolCallResult
                {
                    Message = BuildLoadResultMessage(loadedSkills, alreadyLoadedSkills)
                };
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace log, while only its message is returned to
                // the model in the error text.
                TraceLog.Error<LoadSkillFunction>("Error loading skill", ex);
                return new ToolCallResult { Error = $"Failed to load skill: {ex.Message}" };
            }
        }

        /// <summary>
        /// Decides approval from the same arguments that ExecuteAsync parses. Modes for which the
        /// policy skips evaluation get NotRequired before the arguments are read.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext? context, bool isComplete)
        {
            if (context != null && LoadSkillApprovalPolicy.SkipsApprovalEvaluation(context.Mode))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.NotRequired
                };
            }

            // Partial streamed arguments yield Pending, so no decision is made on an incomplete ID
            // list.
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate skill loading."
                };
            }

            var loadArgs = ParseFunctionArgs<LoadSkillArgs>(args);
            var requestedSkillIds = GetRequestedSkillIds(loadArgs, out var requestedSkillIdsError);
            // With no valid IDs, the status comes from Classify with all three flags false, and
            // the summary carries the parse error.
            if (!requestedSkillIds.Any())
            {
                return new ApprovalInfo
                {
                    Status = LoadSkillApprovalPolicy.Classify(false, false, false),
                    Summary = requestedSkillIdsError ?? "No valid skill IDs were provided."
                };
            }

            var availableSkills = GetAvailableSkills(context);
            // Unlike ExecuteAsync, a missing context or profile does not fail here. It leaves
            // targetSkills null, which makes canResolveSkills and isWhitelisted both false.
            var profile = context?.Agent?.ProfileId.HasValue == true
                ? AgentProfile.Load(context.Agent.ProfileId.Value)
                : null;
            var targetSkills = profile != null
                ? ResolveTargetSkills(profile, requestedSkillIds, out _)
                : null;
            var canResolveSkills = targetSkills != null && targetSkills.Any();
            // Whitelisted means every resolved skill appears in the profile's allowed list.
            // Already-active skills are not exempted here, unlike the check in ExecuteAsync.
            var isWhitelisted = canResolveSkills && targetSkills!.All(skill => availableSkills.Any(allowed => allowed.Id == skill.Id));
            // Classify receives (has IDs, all IDs resolved, all whitelisted). Any status other
            // than NotRequired gets a summary and the "high" risk level.
            var approvalStatus = LoadSkillApprovalPolicy.Classify(true, canResolveSkills, isWhitelisted);
            if (approvalStatus == ApprovalStatus.NotRequired)
            {
                return new ApprovalInfo
                {
                    Status = approvalStatus
                };
            }

            var skillIdsDisplay = FormatSkillIds(requestedSkillIds);
            // Names the specific non-allowed skills when resolution succeeded. Otherwise the
            // summary falls back to the raw requested IDs, since IDs that did not resolve have no
            // names.
            var nonWhitelistedSkillNames = (targetSkills ?? new List<AgentSkillDefinition>())
                .Where(skill => availableSkills.All(allowed => allowed.Id != skill.Id))
                .Select(skill => skill.Name)
                .ToList();
            return new ApprovalInfo
            {
                Status = approvalStatus,
                Summary = nonWhitelistedSkillNames.Any()
                    ? $"This will load non-whitelisted skills {FormatSkillList(nonWhitelistedSkillNames)} for the current agent, which may change instructions and available tools outside the profile whitelist."
                    : $"This will attempt to load non-whitelisted or unknown skills {skillIdsDisplay} for the current agent, which may change instructions and available tools outside the profile whitelist.",
                RiskLevel = "high"
            };
        }

        /// <summary>
        /// Applies the agent's tool eligibility filter to a skill list. Every list offered or
        /// checked in this class passes through it, so skills the agent may not use never appear as
        /// available, visible or readable.
        /// </summary>
        private static List<AgentSkillDefinition> InScope(
            AgentFunctionCallContext? context,
            List<AgentSkillDefinition> skills)
            => AgentToolEligibility.For(context?.Agent).FilterSkills(skills);

        /// <summary>
        /// Skips blank entries, trims surrounding whitespace and keeps each GUID only at its first
        /// position. Example: [" X ", "", "X"] yields [X]. Any entry that is unparsable or
        /// Guid.Empty discards all IDs and sets that entry's error.
        /// </summary>
        private static List<Guid> GetRequestedSkillIds(LoadSkillArgs loadArgs, out string? error)
        {
            error = null;
            var requestedSkillIds = new List<Guid>();
            var seenSkillIds = new HashSet<Guid>();
            foreach (var rawSkillId in loadArgs?.SkillIds ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(rawSkillId))
                    continue;

                if (!Guid.TryParse(rawSkillId.Trim(), out var skillId) || skillId == Guid.Empty)
                {
                    error = $"Invalid skillId '{rawSkillId}'.";
                    return new List<Guid>();
                }

                if (!seenSkillIds.Add(skillId))
                    continue;

                requestedSkillIds.Add(skillId);
            }

            // A missing or all-blank list leaves the result empty and sets the generic error.
            if (!requestedSkillIds.Any())
                error = "skillIds must be provided.";

            return requestedSkillIds;
        }

        /// <summary>
        /// Looks up the requested IDs through the profile, excluding disabled skills. It returns
        /// null unless every ID resolved, with an error naming the missing ones. Example: requested
        /// [A, B] with only A found returns null and names B.
        /// </summary>
        private static List<AgentSkillDefinition> ResolveTargetSkills(
            AgentProfile profile,
            IEnumerable<Guid> requestedSkillIds,
            out string? error)
        {
            error = null;
            var resolvedSkills = AgentSkillHelper.GetSkillsByIds(profile, requestedSkillIds, includeDisabled: false);
            // When nothing was requested, the empty resolved list is returned with this error, and
            // callers treat the empty list as failure. Whenever IDs are missing, the check below
            // replaces this message.
            if (!resolvedSkills.Any())
            {
                error = requestedSkillIds.Any()
                    ? $"Skill IDs {FormatSkillIds(requestedSkillIds)} were not found or are not readable in the current context."
                    : "skillIds must be provided.";
            }

            var resolvedIds = new HashSet<Guid>(resolvedSkills.Select(skill => skill.Id));
            var missingSkillIds = requestedSkillIds
                .Where(id => !resolvedIds.Contains(id))
                .ToList();
            if (missingSkillIds.Any())
            {
                error = $"Skill IDs {FormatSkillIds(missingSkillIds)} were not found or are not readable in the current context.";
                return null;
            }

            return resolvedSkills;
        }

        /// <summary>
        /// Produces the comma-separated mapping text for the skillIds description. Skills without
        /// an ID or name are dropped, the rest are sorted by name and identical lines removed, and
        /// null is returned when nothing remains.
        /// </summary>
        private static string FormatSkillMappings(IEnumerable<AgentSkillDefinition> skills)
        {
            if (skills == null)
                return null;

            var mappings = skills
                .Where(skill => skill?.Id != null && skill.Id != Guid.Empty && !string.IsNullOrWhiteSpace(skill.Name))
                .OrderBy(skill => skill.Name, StringComparer.InvariantCultureIgnoreCase)
                .Select(FormatSkillMapping)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            return mappings.Any()
                ? string.Join(", ", mappings)
                : null;
        }

        /// <summary>
        /// Formats one skill as "name" = id: description, with the name shortened to 80 and the
        /// description to 120 by ToolCatalogTextHelper.Summarize. The description part is left off
        /// when it is blank.
        /// </summary>
        private static string FormatSkillMapping(AgentSkillDefinition skill)
        {
            var summary = ToolCatalogTextHelper.Summarize(skill.Name, 80);
            var description = ToolCatalogTextHelper.Summarize(skill.Description, 120);
            var mapping = $"\"{summary}\" = {skill.Id:D}";
            return !string.IsNullOrWhiteSpace(description)
                ? $"{mapping}: {description}"
                : mapping;
        }

        /// <summary>
        /// Quotes and trims each non-blank name and joins them with commas, and an empty result
        /// prints "(none)". Example: [" Search ", ""] gives 'Search'.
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
        /// Quotes each non-empty GUID in "D" form and joins them with commas. It falls back to
        /// "(none)" when no ID is left.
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
        /// Example: one new skill "Search" and two already loaded, "A" and "B", give "Loaded skill
        /// 'Search'." plus the next-turn note, a blank line, then "Already loaded skills 'A',
        /// 'B'.".
        /// </summary>
        private static string BuildLoadResultMessage(
            IReadOnlyCollection<AgentSkillDefinition> newlyLoadedSkills,
            IReadOnlyCollection<AgentSkillDefinition> alreadyLoadedSkills)
        {
            var sections = new List<string>();

            if (newlyLoadedSkills.Any())
            {
                sections.Add($"Loaded {(newlyLoadedSkills.Count == 1 ? "skill" : "skills")} {FormatSkillList(newlyLoadedSkills.Select(skill => skill.Name))}.\n\nAny newly enabled tools are available in the next model turn.");
            }

            if (alreadyLoadedSkills.Any())
            {
                sections.Add($"Already loaded {(alreadyLoadedSkills.Count == 1 ? "skill" : "skills")} {FormatSkillList(alreadyLoadedSkills.Select(skill => skill.Name))}.");
            }

            if (!sections.Any())
            {
                return "No skills were loaded.";
            }

            return string.Join("\n\n", sections);
        }

        /// <summary>
        /// Returns the profile's allowed skills after the eligibility filter; this is the whitelist
        /// that both ExecuteAsync and GetApprovalInfo check against. A missing profile or any
        /// exception yields an empty list and a warning, so callers see nothing allowed instead of
        /// a throw.
        /// </summary>
        private List<AgentSkillDefinition> GetAvailableSkills(AgentFunctionCallContext? context)
        {
            if (context?.Agent?.ProfileId == null)
                return new List<AgentSkillDefinition>();

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId);
                if (profile == null)
                {
                    TraceLog.Warn<LoadSkillFunction>($"Agent {context.Agent.Id} references missing or invalid profile {profileId}. Returning no loadable skills.");
                    return new List<AgentSkillDefinition>();
                }

                return InScope(context, AgentSkillHelper.GetAllowedSkillsForProfile(profile));
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve available skills for agent {context.Agent.Id} and profile {context.Agent.ProfileId.Value}. Returning no loadable skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }

        /// <summary>
        /// Returns the profile's visibility list without disabled skills, after the eligibility
        /// filter. It uses the same empty-list-and-warning fallback as GetAvailableSkills.
        /// </summary>
        private List<AgentSkillDefinition> GetVisibleSkills(AgentFunctionCallContext? context)
        {
            if (context?.Agent?.ProfileId == null)
                return new List<AgentSkillDefinition>();

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId);
                if (profile == null)
                {
                    TraceLog.Warn<LoadSkillFunction>($"Agent {context.Agent.Id} references missing or invalid profile {profileId}. Returning no visible skills.");
                    return new List<AgentSkillDefinition>();
                }

                return InScope(context, AgentSkillHelper.GetAvailableSkillsForProfileVisibility(profile, includeDisabled: false));
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve visible skills for agent {context.Agent.Id} and profile {context.Agent.ProfileId.Value}. Returning no visible skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }

        /// <summary>
        /// Reads all non-disabled skills from the profile's database, filtered by eligibility.
        /// ExecuteAsync uses it only to refuse when the list is empty.
        /// </summary>
        private List<AgentSkillDefinition> GetReadableSkills(AgentFunctionCallContext? context)
        {
            if (context?.Agent?.ProfileId == null)
                return new List<AgentSkillDefinition>();

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId);
                if (profile == null)
                {
                    TraceLog.Warn<LoadSkillFunction>($"Agent {context.Agent.Id} references missing or invalid profile {profileId}. Returning no readable skills.");
                    return new List<AgentSkillDefinition>();
                }

                return InScope(context, AgentSkillHelper.GetSkills(profile.DatabaseName, includeDisabled: false));
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve readable skills for agent {context.Agent.Id} and profile {context.Agent.ProfileId.Value}. Returning no readable skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }

        /// <summary>
        /// Feeds the skillIds enum. Unlike the other getters, a missing profile returns an empty
        /// list without logging a warning.
        /// </summary>
        private List<AgentSkillDefinition> GetSkillsForLoadSkillParameterEnum(AgentFunctionCallContext? context)
        {
            if (context?.Agent?.ProfileId == null)
                return new List<AgentSkillDefinition>();

            try
            {
                var profileId = context.Agent.ProfileId.Value;
                var profile = AgentProfile.Load(profileId);
                if (profile == null)
                    return new List<AgentSkillDefinition>();

                // Union of visible and allowed skills for the parameter enum.
                var skillsById = new Dictionary<Guid, AgentSkillDefinition>();
                // Skips null entries and Guid.Empty IDs, so the dictionary keys are always real
                // skill IDs.
                foreach (var skill in AgentSkillHelper.GetAvailableSkillsForProfileVisibility(profile, includeDisabled: false))
                {
                    if (skill?.Id != null && skill.Id != Guid.Empty)
                        skillsById[skill.Id] = skill;
                }

                // Allowed skills are added second, so where an ID is shared the allowed entry
                // replaces the visible one.
                foreach (var skill in AgentSkillHelper.GetAllowedSkillsForProfile(profile))
                {
                    if (skill?.Id != null && skill.Id != Guid.Empty)
                        skillsById[skill.Id] = skill;
                }

                // Sorts by name first, then applies the eligibility filter, which decides the
                // final membership of the enum.
                return InScope(context, skillsById.Values.OrderBy(skill => skill.Name, StringComparer.InvariantCultureIgnoreCase).ToList());
            }
            catch (Exception ex)
            {
                TraceLog.Warn<LoadSkillFunction>($"Failed to resolve Available/Allowed Skills for load-skills enum (agent {context.Agent.Id}). Returning no available skills. Error: {ex.Message}");
                return new List<AgentSkillDefinition>();
            }
        }
    }
}

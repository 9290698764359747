using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Operations;
using Newtonsoft.Json;
using Ixrovik.Agents.Skills;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent function for loading skills on demand.
    /// Allows the agent to discover and load specialized skills based on task requirements.
    /// </summary>
    public class LoadSkillFunction : BaseAgentFunction
    {
        private readonly ISkillService _skillService;

        public LoadSkillFunction(ISkillService skillService, ITraceLog traceLog) : base(traceLog)
        {
            _skillService = skillService;
        }

        public override string FunctionName => "load-skills";

        public override string Description =>
            "Loads one or more specialized skills listed in your SKILL CATALOG block, chosen by their ids. " +
            "A skill tells you exactly how to carry out one particular task (e.g. how to search email, transcribe audio, read a PDF), " +
            "while tools are the things you actually do. Never guess how a skill works from its name — load it first. " +
            "Pass up to 3 ids per call. Skills you load here are available immediately and stay available in later turns; " +
            "you do not need to load them again unless the conversation has been reset.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Provides call parameters in a single, strict <c>requestedSkillIds</c> form. The model
        /// passes the <c>Id</c> values from the system prompt's SKILL MAPPINGS — one or up to three
        /// at a time — so there are no filler arguments and no name matching here. Because the
        /// schema's strict tool calling only guarantees strings, the ids are validated as GUIDs in
        /// <see cref="ExecuteAsync"/>; the enum on the array just steers the model toward valid ones.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Ids here use Guid.ToString() with no format, which gives the same "D" form as the
            // acknowledgment text.
            List<string> allowedSkillIds = AgentManager.Instance
                .GetAgentEnabledSkills(context)
                .Select(skill => skill.Id.ToString())
                .ToList();

            string idDescription = allowedSkillIds.Count == 0
                ? $"The ids of the skills to load. No skills are available to you at the moment; do not call this with any value, you have to use search-skills."
                : $"The ids of the skills to load. Each value must be exactly a skill's Id from these mappings (NOT its name). Pass between 1 and {SkillCatalogTextHelper.MaxSkillsPerLoadCall} ids per call - check the TASK INTENTS below to pick the right ones. Skills: {SkillCatalogTextHelper.FormatSkillMappings(context)}.";

            GptFunctionParameters functionParameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["requestedSkillIds"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = idDescription,
                        items = new ArrayItems
                        {
                            type = "string",
                            Enum = allowedSkillIds.Any() ? allowedSkillIds : null
                        }
                    },
                    ["reason"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional reason for loading these skills, indicating why they're needed for the current task."
                    }
                },
                required = new List<string> { "requestedSkillIds" }
            };

            return Task.FromResult(functionParameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
                return null;

            Agent agent = context?.Agent;
            if (agent == null)
            {
                return new ToolCallResult
                {
                    Error = "No agent context available."
                };
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "No arguments provided."
                };
            }

            try
            {
                LoadSkillArgs fnArgs = ParseFunctionArgs<LoadSkillArgs>(args);

                if (fnArgs == null || fnArgs.RequestedSkillIds == null || fnArgs.RequestedSkillIds.Count == 0)
                {
                    return new ToolCallResult
                    {
                        Error = "No skill ids provided. Pass one or more Id values from the SKILL CATALOG block."
                    };
                }

                // Some models deliver a JSON array as a serialized string
                // ("[\"55555...\"]") rather than a real array, which would otherwise vanish
                // in deserialization and surface as "No skill ids provided" even though the
                // model produced valid ids. Re-parse any such element before validating.
                List<string> requestedSkillIds = NormalizeRequestedSkillIds(fnArgs.RequestedSkillIds);

                // Skills are selected by stable GUID identifier only: each requested value must
                // parse as a Guid and match an enabled skill's Id. Malformed values are rejected
                // outright - there is no name/slug matching.
                List<SkillExtended> allEnabledSkills = AgentManager.Instance.GetAgentEnabledSkills(context);
                // ToDictionary throws on a repeated skill Id; the outer catch would turn that into
                // a load error.
                Dictionary<Guid, SkillExtended> skillsById = allEnabledSkills.ToDictionary(skill => skill.Id);

                List<Guid> requestedIds = new List<Guid>();
                List<string> unparsableValues = new List<string>();

                // Trim and strip surrounding braces before parsing. Brace-wrapped GUIDs are a common
                // LLM artifact (echoing IDs out of HTML/JSON markup), and Guid.TryParse would
                // otherwise reject them outright as invalid.
                foreach (string requestedId in requestedSkillIds)
                {
                    string raw = (requestedId ?? string.Empty).Trim().Trim('{', '}');
                    if (Guid.TryParse(raw, out Guid parsedId))
                    {
                        requestedIds.Add(parsedId);
                    }
                    else
                    {
                        unparsableValues.Add(requestedId);
                    }
                }

                // Reject malformed values up front and fail the whole call. Do not silently drop
                // unresolvable values and load a partial set.
                if (unparsableValues.Count > 0)
                {
                    // Only the count of bad values is reported, not the values themselves.
                    return new ToolCallResult
                    {
                        Error = $"Failed to load skills: {unparsableValues.Count} of the requested ids are not valid (each one must be a GUID). Use only the Id values shown in the skill mappings."
                    };
                }

                // Then resolve which of those IDs match enabled skills
                List<SkillExtended> requestedSkills = new List<SkillExtended>();
                // Ids that parse but match no enabled skill are dropped silently, unlike
                // unparsable ones; the call only fails if none match.
                foreach (Guid requestedId in requestedIds)
                {
                    SkillExtended skill = skillsById.GetValueOrDefault(requestedId);
                    // De-duplicates repeated ids so a skill is loaded and acknowledged once.
                    if (skill != null && requestedSkills.All(existing => existing.Id != skill.Id))
                    {
                        requestedSkills.Add(skill);
                    }
                }

                // Looking up enabled skills before reporting lets the message tell "no skills at
                // all" apart from "wrong ids".
                if (requestedSkills.Count == 0)
                {
                    string available = SkillCatalogTextHelper.FormatSkillMappings(context);
                    string message = allEnabledSkills.Count == 0
                        ? "Failed to load skills: No skills are available for this agent."
                        : $"Failed to load skills: None of the requested ids match an available skill. Use only the Id value shown in the mappings. Available skills: {available}.";

                    return new ToolCallResult
                    {
                        Error = message
                    };
                }

                // Skills load one at a time; an exception partway leaves the earlier ones loaded
                // and reports a failure anyway.
                foreach (SkillExtended skill in requestedSkills)
                    await AgentManager.Instance.AddLoadedSkillAsync(agent, skill.Id.ToString(), context.ExecutionFlags?.ExecutionId).ConfigureAwait(false);

                TraceLog.Info($"Agent {agent.Id} requested {requestedSkills.Count} skills: {string.Join(", ", requestedSkills.Select(skill => skill.Name))}");
                return new ToolCallResult
                {
                    Message = SkillCatalogTextHelper.BuildMultiLoadAcknowledgment(requestedSkills)
                };
            }
            catch (Exception ex)
            {
                return new ToolCallResult
                {
                    Error = $"Failed to load skills: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// If the model serialized this element into a JSON string (e.g. <c>"[\"a\",\"b\"]"</c>)
        /// rather than an actual JSON array in place, recover the individual values so
        /// deserialization doesn't silently drop them.
        /// </summary>
        private static List<string> NormalizeRequestedSkillIds(List<string> requestedSkillIds)
        {
            List<string> normalized = new List<string>();

            foreach (string value in requestedSkillIds)
            {
                // Only elements trimmed to the form "[...]" are re-parsed; everything else passes
                // through unchanged for the GUID check.
                if (!string.IsNullOrWhiteSpace(value) &&
                    value.Trim().StartsWith("[", StringComparison.Ordinal) &&
                    value.Trim().EndsWith("]", StringComparison.Ordinal))
                {
                    try
                    {
                        // The untrimmed value is handed to the deserializer; surrounding
                        // whitespace does not affect JSON parsing.
                        List<string> parsed = JsonConvert.DeserializeObject<List<string>>(value);
                        // A JSON "null" gives a null list and falls through, so the literal string
                        // is kept and later fails as an unparsable id.
                        if (parsed != null)
                        {
                            normalized.AddRange(parsed);
                            continue;
                        }
                    }
                    catch (JsonException)
                    {
                        // Not actually JSON; fall through and treat as a literal value.
                    }
                }

                normalized.Add(value);
            }

            return normalized;
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Missing arguments require approval, so no call with unknown content skips review.
            if (string.IsNullOrWhiteSpace(args))
            {
                return new ApprovalInfo { Status = ApprovalStatus.Required };
            }

            // In autonomous mode no check is done at all, not even the argument parse.
            if (LoadSkillApprovalPolicy.SkipsApprovalEvaluation(context?.Agent?.Mode))
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            try
            {
                LoadSkillArgs fnArgs = ParseFunctionArgs<LoadSkillArgs>(args);
                if (fnArgs == null)
                {
                    return new ApprovalInfo { Status = ApprovalStatus.Required };
                }

                // Same GUID-only resolution as ExecuteAsync: the value must parse as a Guid and match
                // an enabled skill.
                List<Guid> requestedIds = new List<Guid>();
                // Same LLM-echo artifact as ExecuteAsync: an ID wrapped in `{...}` would otherwise
                // fail Guid.TryParse.
                foreach (string requestedId in fnArgs.RequestedSkillIds ?? new List<string>())
                {
                    string raw = (requestedId ?? string.Empty).Trim().Trim('{', '}');
                    if (Guid.TryParse(raw, out Guid parsedId))
                        requestedIds.Add(parsedId);
                }

                // Both flags start false; with no resolved target, Classify returns NotRequired
                // because nothing enabled would load.
                bool targetsResolved = false;
                bool allTargetsWhitelisted = false;

                // Enabled skills are fetched through an extension on the agent here, while
                // ExecuteAsync goes through AgentManager.Instance.
                List<SkillExtended> skills = (context?.Agent).GetAgentEnabledSkills(context);
                Dictionary<Guid, SkillExtended> skillsById = skills.ToDictionary(skill => skill.Id);

                // Only valid GUIDs that resolve to an enabled skill count as targets here, just as in
                // ExecuteAsync.
                foreach (Guid requestedId in requestedIds)
                {
                    SkillExtended skill = skillsById.GetValueOrDefault(requestedId);
                    if (skill == null)
                        continue;

                    targetsResolved = true;

                    // AutoLoad counts the same as whitelisted; one non-whitelisted resolved skill
                    // ends the loop and clears the flag, making the outcome Required.
                    if (skill.AutoLoad || AgentManager.Instance.IsSkillWhitelisted(skill.Name))
                        allTargetsWhitelisted = true;
                    else
                    {
                        allTargetsWhitelisted = false;
                        break;
                    }
                }

                ApprovalStatus status = LoadSkillApprovalPolicy.Classify(
                    Helpers.Common.HasValue(requestedIds),
                    targetsResolved,
                    allTargetsWhitelisted);

                return new ApprovalInfo { Status = status };
            }
            catch
            {
                // Any parse or lookup error falls back to requiring approval.
                return new ApprovalInfo { Status = ApprovalStatus.Required };
            }
        }

        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            extendedToolCall.DisplayName = isComplete ? "Loading skills" : "Loading skills...";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Arguments for the load-skills function.
        /// </summary>
        public class LoadSkillArgs
        {
            /// <summary>
            /// The skill ids to load, as listed in the system prompt's SKILL MAPPINGS (the Id of
            /// each skill). Pass between 1 and 3 per call, depending on the TASK INTENTS.
            /// </summary>
            [JsonProperty("requestedSkillIds")]
            public List<string> RequestedSkillIds { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }
        }
    }
}

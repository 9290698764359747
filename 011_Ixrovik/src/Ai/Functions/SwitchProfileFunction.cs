/*
 * Lets an agent either list the profiles it may switch to or move itself onto one of them.
 * ExecuteAsync parses the arguments and asks AgentProfileSwitchService for the targets reachable
 * from the agent's current and original profiles. With no target fields it returns a paged catalog
 * as JSON; otherwise it resolves one target by GUID or name and hands the switch to the service.
 * On success it loads the new profile and returns its description and instructions so the model
 * can adapt. GetApprovalInfo uses the same split between discovery and switch to decide whether
 * supervised mode must ask first.
 */
using Ixrovik.Ai.Clients;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Discovers available profile switches or switches the current agent's profile.
    /// </summary>
    public class SwitchProfileFunction : BaseAgentFunction
    {
        /// <summary>
        /// Source of both the allowed targets and the switch itself; ExecuteAsync only validates
        /// input, resolves a target and formats results around it.
        /// </summary>
        private readonly AgentProfileSwitchService _switchService;
        public SwitchProfileFunction(AgentProfileSwitchService switchService, ITraceLog traceLog) : base(traceLog)
        {
            _switchService = switchService;
        }

        public override string FunctionName => "switch-profile";

        public override string Description => "Discovers available profile switches or switches the current agent to a selected profile while preserving conversation history. Omit targetProfileId and targetProfileName to search the paged profile catalog; then call again with an exact id or name to switch. The original profile is always an available return target.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// No property is required, because a call with neither target field is the discovery mode.
        /// ExecuteAsync decides between discovery and switch from which target fields are filled.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "targetProfileId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Exact profile GUID from discovery. Omit both target fields to discover profiles."
                        }
                    },
                    {
                        "targetProfileName", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Exact profile name from discovery. Omit both target fields to discover profiles."
                        }
                    },
                    {
                        "query", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional discovery search across id, name, and description."
                        }
                    },
                    {
                        "offset", new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Zero-based discovery offset. Defaults to 0."
                        }
                    },
                    {
                        "limit", new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Discovery page size. Defaults to 25; maximum 100."
                        }
                    },
                    {
                        "reason", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Optional reason for switching profiles. This will be logged for audit purposes."
                        }
                    }
                },
                required = new List<string>()
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(
            string? args,
            string? callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Operations.User? user = null)
        {
            // Returns null, meaning no result yet, while the arguments are incomplete; nothing is
            // parsed or switched until isComplete is true.
            if (!isComplete)
            {
                return null;
            }

            // An empty argument string is rejected rather than treated as discovery. Discovery
            // still needs a parseable argument object with both target fields left out.
            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult
                {
                    Error = "Arguments are required. Provide either targetProfileId or targetProfileName."
                };
            }

            SwitchProfileArgs? parsedArgs;
            try
            {
                parsedArgs = ParseFunctionArgs<SwitchProfileArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = "Failed to parse arguments: " + ex.Message };
            }

            if (parsedArgs == null)
            {
                return new ToolCallResult { Error = "Invalid arguments" };
            }

            // The agent id, used below as the conversation id, and its current profile id must
            // both exist before any profile work is done.
            if (context?.Agent?.Id == null)
            {
                return new ToolCallResult { Error = "No agent context available" };
            }

            if (!context.Agent.ProfileId.HasValue)
            {
                return new ToolCallResult { Error = "Agent does not have a profile configured" };
            }

            try
            {
                var conversationId = context.Agent.Id;
                var currentProfileId = context.Agent.ProfileId.Value;
                // The original profile id is passed to both GetSwitchTargets and SwitchAsync, so
                // the service can offer and recognise a return to it.
                var escapeProfileId = context.Agent.OriginalProfileId;

                // Load current profile to get its name
                var currentProfile = AgentProfile.Load(currentProfileId);
                // The current profile's name is used in the no-targets and already-using messages,
                // so a profile that fails to load stops the call here.
                if (currentProfile == null)
                {
                    return new ToolCallResult { Error = $"Failed to load current profile (ID: {currentProfileId})" };
                }

                // Identify the requested target - either by ID or name
                // PRIORITY: Check TargetProfileName first (user-friendly names from edit page)
                // then fall back to TargetProfileId (for exact GUID matching)
                string targetIdentifier = !string.IsNullOrWhiteSpace(parsedArgs.TargetProfileName)
                    ? parsedArgs.TargetProfileName.Trim()
                    : parsedArgs.TargetProfileId;

                // Targets are fetched before the discovery branch. A profile with no targets
                // therefore returns the error below even for a call that only asked to discover.
                var switchTargets = _switchService.GetSwitchTargets(currentProfileId, escapeProfileId);
                if (!switchTargets.Any())
                {
                    return new ToolCallResult
                    {
                        Error = $"Profile '{targetIdentifier}' is not an available switch target because profile '{currentProfile.Name}' has no configured switch targets."
                    };
                }

                // Discovery mode: query, offset and limit go unchanged to
                // AgentProfileCatalog.Build, which does the filtering and paging. The page is
                // returned as JSON rather than as a message.
                if (string.IsNullOrWhiteSpace(parsedArgs.TargetProfileId) && string.IsNullOrWhiteSpace(parsedArgs.TargetProfileName))
                {
                    return new ToolCallResult
                    {
                        Json = JsonConvert.SerializeObject(AgentProfileCatalog.Build(switchTargets, parsedArgs.Query, parsedArgs.Offset, parsedArgs.Limit))
                    };
                }

                AgentProfileSwitchTarget? targetProfile = null;

                // Try exact GUID lookup from catalog first
                if (!string.IsNullOrWhiteSpace(parsedArgs.TargetProfileId))
                {
                    // When an id is given it decides the lookup even if a name is also given,
                    // while targetIdentifier above prefers the name for messages. An id that is
                    // not a GUID is an error; the code does not fall back to the name.
                    if (!Guid.TryParse(parsedArgs.TargetProfileId, out var targetGuid))
                    {
                        return new ToolCallResult { Error = $"Invalid targetProfileId format: {parsedArgs.TargetProfileId}" };
                    }

                    targetProfile = switchTargets.FirstOrDefault(t => t.Id == targetGuid);
                }
                else // TargetProfileName is provided (not null)
                {
                    // Name matching ignores case, so 'Writer' selects a target named 'writer'.
                    string targetName = parsedArgs.TargetProfileName.Trim();

                    // Exact match from selectable catalog targets.
                    targetProfile = switchTargets.FirstOrDefault(t =>
                        t.Name.Equals(targetName, StringComparison.InvariantCultureIgnoreCase));

                    // Also support escape if we have one.
                    if (targetProfile == null && targetName.Equals("original", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The word 'original' selects the IsOriginal target only when no target is
                        // literally named 'original', since the name match above runs first.
                        targetProfile = switchTargets.FirstOrDefault(t => t.IsOriginal);
                    }
                }

                if (targetProfile == null)
                {
                    // Lists every target and tags the original one, so the model can retry with a
                    // valid name, for example 'Support, Default (original)'.
                    var availableNames = string.Join(", ", switchTargets.Select(t => t.IsOriginal ? $"{t.Name} (original)" : t.Name));
                    return new ToolCallResult
                    {
                        Error = $"Profile '{targetIdentifier}' is not an available switch target. Available profiles: {availableNames}."
                    };
                }

                // Choosing the current profile is answered here without calling the service. The
                // NoChange flag below covers the same outcome when the service reports it.
                if (targetProfile.Id == currentProfileId)
                {
                    return new ToolCallResult
                    {
                        Message = $"Already using profile '{currentProfile.Name}'. No switch needed."
                    };
                }

                // Perform the switch
                string? username = context.Session?.User?.Name ?? context.Agent?.UserId;
                // The acting username comes from the session user, falling back to the agent's
                // UserId. It is passed to the service together with the optional reason.
                var result = await _switchService.SwitchAsync(
                    conversationId,
                    currentProfileId,
                    escapeProfileId,
                    targetProfile.Id,
                    parsedArgs.Reason,
                    username);

                // A failed switch returns the service's own error text unchanged.
                if (!result.Success)
                {
                    return new ToolCallResult
                    {
                        Error = result.Error
                    };
                }

                if (result.NoChange)
                {
                    return new ToolCallResult
                    {
                        Message = $"Already using profile '{currentProfile.Name}'. No switch needed."
                    };
                }

                // Load the new profile to get instructions
                var newProfile = AgentProfile.Load(result.NewProfileId);

                // Instructions longer than 500 characters are cut to their first 500 plus '...',
                // so a 1,200-character text becomes 503 characters. A profile that fails to load,
                // or has blank instructions, shows a placeholder instead.
                string instructionsSummary = newProfile != null && !string.IsNullOrWhiteSpace(newProfile.Instructions)
                    ? newProfile.Instructions.Length > 500
                        ? newProfile.Instructions.Substring(0, 500) + "..."
                        : newProfile.Instructions
                    : "(No instructions configured)";

                // IsOriginalProfile selects the wording for a return to the starting profile. Both
                // names come from the service result, not from the loaded profile.
                string transitionMessage = result.IsOriginalProfile
                    ? $"Successfully switched back to your original profile '{result.NewProfileName}' from '{result.PreviousProfileName}'."
                    : $"Successfully switched from profile '{result.PreviousProfileName}' to '{result.NewProfileName}'.";

                // The closing notice tells the model that its tools and instructions changed,
                // since it continues in the same conversation after the switch.
                string message = $"{transitionMessage}\n\n" +
                                 $"New profile description: {newProfile?.Description ?? "(none)"}\n\n" +
                                 $"New instructions:\n{instructionsSummary}\n\n" +
                                 "IMPORTANT: Your capabilities, tools, and instructions have changed. Please review the new instructions above and adjust your behavior accordingly.";

                return new ToolCallResult
                {
                    Message = message
                };
            }
            catch (Exception ex)
            {
                // Any exception after the context checks, including profile loads and the service
                // call, is logged and returned as an error result instead of being rethrown.
                TraceLog.Error<SwitchProfileFunction>("Error switching profile", ex);
                return new ToolCallResult { Error = "Failed to switch profile: " + ex.Message };
            }
        }

        /// <summary>
        /// Outside supervised mode, including a null context, nothing needs approval, and
        /// incomplete arguments stay Pending. A discovery call needs no approval because it changes
        /// nothing. Any actual switch request needs approval at medium risk.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string? args, AgentFunctionCallContext context, bool isComplete)
        {
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate approval."
                };
            }

            try
            {
                var parsedArgs = ParseFunctionArgs<SwitchProfileArgs>(args);
                // Arguments that cannot be read still require approval, so a call that cannot be
                // checked does not run without asking.
                if (parsedArgs == null)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will switch the agent to a different profile (arguments could not be validated).",
                        RiskLevel = "medium"
                    };
                }

                if (string.IsNullOrWhiteSpace(parsedArgs.TargetProfileId) && string.IsNullOrWhiteSpace(parsedArgs.TargetProfileName))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.NotRequired
                    };
                }

                // Labels the target by name when one is given, otherwise by id, which matches the
                // identifier ExecuteAsync uses in its messages.
                var target = string.IsNullOrWhiteSpace(parsedArgs.TargetProfileName)
                    ? (parsedArgs.TargetProfileId ?? "unknown")
                    : parsedArgs.TargetProfileName;

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will switch the agent to profile '{target}'. This changes the agent's instructions, tools, and capabilities. The conversation history will be preserved." +
                             (string.IsNullOrWhiteSpace(parsedArgs.Reason) ? "" : $" Reason: {parsedArgs.Reason}"),
                    RiskLevel = "medium"
                };
            }
            catch
            {
                // A parse exception is handled like unreadable arguments: approval is required,
                // with a generic summary.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will switch the agent to a different profile, changing its instructions and capabilities.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Every field is optional and nullable. A missing offset or limit stays null, and its
        /// handling is left to AgentProfileCatalog.Build.
        /// </summary>
        public class SwitchProfileArgs
        {
            [JsonProperty("targetProfileId")]
            public string? TargetProfileId { get; set; }
            [JsonProperty("targetProfileName")]
            public string? TargetProfileName { get; set; }
            [JsonProperty("reason")]
            public string? Reason { get; set; }
            [JsonProperty("query")]
            public string? Query { get; set; }
            [JsonProperty("offset")]
            public int? Offset { get; set; }
            [JsonProperty("limit")]
            public int? Limit { get; set; }
        }
    }
}

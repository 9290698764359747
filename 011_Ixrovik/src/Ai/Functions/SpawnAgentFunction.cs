/*
 * Lists the profiles a child agent may use, or creates and starts a child agent under one of them,
 * depending on whether the call names a profileId. ExecuteAsync parses the JSON arguments and
 * resolves the allowed profile list, which comes from the spawn tool item or else from the calling
 * agent's profile. For a spawn, it builds an Agent record whose cost limit is derived from the
 * parent's budget chain, saves it through the repository and applies preload skills. It then asks
 * the execution service to run the agent and records the child in the parent's context.
 * GetApprovalInfo parses the same argument shape separately to decide whether a supervised session
 * must confirm the call.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function for spawning new child AI agents with specified profiles.
/// </summary>
public class SpawnAgentFunction : BaseAgentFunction
{
    /// <summary>
    /// Used for three things: the budget chain lookup, creating the child agent record, and,
    /// through UpdateAgentContextAsync, updating the parent agent's context with the new child.
    /// </summary>
    private readonly IAgentRepository _agentRepository;
    private readonly IAgentExecutionService _agentExecutionService;
    private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;
    /// <summary>
    /// Supplies the allowed spawn targets on every call: first from the tool item, then from the
    /// calling agent's profile, as resolved in GetAllowedProfilesFromAgentProfile.
    /// </summary>
    private readonly AgentProfileSwitchService _profileSwitchService;

    public SpawnAgentFunction(
        IAgentRepository agentRepository,
        IAgentExecutionService agentExecutionService,
        IAgentSkillAssignmentService agentSkillAssignmentService,
        AgentProfileSwitchService profileSwitchService,
        Ixrovik.ITraceLog traceLog)
        : base(traceLog)
    {
        _agentRepository = agentRepository;
        _agentExecutionService = agentExecutionService;
        _agentSkillAssignmentService = agentSkillAssignmentService;
        _profileSwitchService = profileSwitchService;
    }

    public override string FunctionName => "spawn-agent";

    public override string Description =>
        "Discovers profiles available to child agents or spawns a child with a specific profile and initial task. Omit " +
        "profileId to search the paged profile catalog; then call again with profileId, agentName, and initialPrompt to spawn. " +
        "The child runs independently and can be monitored or contacted through other agent tools. By default, every profile " +
        "visible in the agent overview is available; a configured 'Allowed Switch Profiles' list replaces the choices with " +
        "exactly the listed profiles, including profiles hidden from the overview.";

    public override string DefaultFolderName => "Agents";

    /// <summary>
    /// No property is listed as required because the discovery path needs none of them.
    /// ExecuteAsync itself enforces agentName and initialPrompt once profileId is present.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["profileId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Profile GUID from this tool's discovery result. Required when spawning; omit to discover profiles."
                },
                ["query"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional profile discovery search across id, name, and description. Used only when profileId is omitted."
                },
                ["offset"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = "Zero-based discovery offset. Defaults to 0."
                },
                ["limit"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = "Discovery page size. Defaults to 25; maximum 100."
                },
                ["agentName"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "A descriptive name for the spawned agent (e.g., 'Image Optimizer', 'Content Researcher')"
                },
                ["initialPrompt"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "The initial task or prompt to give to the spawned agent"
                },
                ["initialContext"] = new GptFunctionParameter
                {
                    type = "object",
                    description = "Optional context data to pass to the spawned agent. Use these fields for proper context formatting:\n" +
                                 "- field: { fieldId, fieldName, fieldType, item: { id, name, path } } - for field-specific tasks\n" +
                                 "- items: [{ id, name, path, language, version }] - array of items to work with\n" +
                                 "- currentItemId: string - ID of the primary item (must exist in items array)\n" +
                                 "- components: [{ componentId, componentName, componentType, renderingItemId, pageItem: { id, name, path } }]\n" +
                                 "- selectedText: string - any selected text content\n" +
                                 "- comment: { id, text, author, fieldName, itemName, selectedText }\n" +
                                 "Any additional properties will be passed as key-value pairs in the context."
                },
                ["switch"] = new GptFunctionParameter
                {
                    type = "boolean",
                    description = "Optional. If true, the user will be automatically switched to this agent in their current session. Defaults to false."
                }
            },
            required = new List<string>()
        });
    }

    public override async Task<ToolCallResult?> ExecuteAsync(
        string? args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        Operations.User? user = null)
    {
        // A null result while the arguments are still incomplete produces no tool output yet.
        // Nothing is parsed or created until the whole argument string has arrived.
        if (!isComplete)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(args))
        {
            return new ToolCallResult { Error = "Arguments are required" };
        }

        SpawnAgentArgs? spawnArgs;
        try
        {
            // Parse exceptions become an error result carrying the exception message instead of
            // propagating out of the tool call.
            spawnArgs = ParseFunctionArgs<SpawnAgentArgs>(args);
        }
        catch (Exception ex)
        {
            return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
        }

        if (spawnArgs == null)
        {
            return new ToolCallResult { Error = "Invalid arguments" };
        }

        // Resolved before the branch on profileId, so discovery and spawning see the same list. A
        // null or empty list blocks discovery as well as spawning.
        var allowedProfiles = GetAllowedProfilesFromAgentProfile(context);
        if (allowedProfiles == null || !allowedProfiles.Any())
        {
            return new ToolCallResult
            {
                Error = "No profiles are available for spawning. Check the spawn tool's 'Allowed Agent Profiles' and the current profile's 'Allowed Switch Profiles' configuration."
            };
        }

        if (string.IsNullOrWhiteSpace(spawnArgs.ProfileId))
        {
            // Query, Offset and Limit are passed through even when null; defaults and the page
            // size cap are left to AgentProfileCatalog.Build.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(AgentProfileCatalog.Build(
                    allowedProfiles,
                    spawnArgs.Query,
                    spawnArgs.Offset,
                    spawnArgs.Limit))
            };
        }

        // These two checks only apply on the spawn path; a discovery call without them has already
        // returned above.
        if (string.IsNullOrWhiteSpace(spawnArgs.AgentName))
        {
            return new ToolCallResult { Error = "agentName is required" };
        }

        if (string.IsNullOrWhiteSpace(spawnArgs.InitialPrompt))
        {
            return new ToolCallResult { Error = "initialPrompt is required" };
        }

        // Validate the requested profile exists
        if (!Guid.TryParse(spawnArgs.ProfileId, out var profileGuid))
        {
            return new ToolCallResult { Error = "Invalid profileId format" };
        }

        // Membership is decided by Id against the resolved list, so a GUID that parses correctly
        // but is not listed is rejected before any agent is created.
        var isAllowedProfile = allowedProfiles.Any(p => p.Id == profileGuid);
        if (!isAllowedProfile)
        {
            // The error message prefers the profile's display name. If loading fails or finds
            // nothing, it falls back to the raw profileId text.
            var profileName = spawnArgs.ProfileId;
            try
            {
                var profileById = AgentProfile.Load(profileGuid);
                if (profileById != null)
                {
                    profileName = profileById.Name;
                }
            }
            catch
            {
                // Ignore errors loading profile name
            }

            var allowedProfilesList = string.Join(", ", allowedProfiles.Select(p => p.Name));
            return new ToolCallResult
            {
                Error = $"Profile '{profileName}' is not in the allowed profiles list. Allowed profiles: {allowedProfilesList}"
            };
        }

        try
        {
            // Load the profile to get model settings and configuration
            var profile = AgentProfile.Load(profileGuid);
            if (profile == null)
            {
                return new ToolCallResult { Error = $"Agent profile not found: {spawnArgs.ProfileId}" };
            }

            // Without a calling agent there is no budget chain, so the child simply takes the
            // profile's own cost limit.
            SpawnCostLimit spawnCost = new SpawnCostLimit { CostLimit = profile.CostLimit };
            if (context.Agent is not null)
            {
                decimal? requestedCostLimit = profile.CostLimit;
                // The parent's budget chain is fetched by the calling agent's Id. ForSpawn
                // combines it with the profile's limit and may cap that limit or refuse outright.
                // A refusal returns here, before any record exists.
                IReadOnlyList<AgentCostBudgetLink> budgetChain = await _agentRepository.GetCostBudgetChainAsync(context.Agent.Id);
                spawnCost = AgentCostBudget.ForSpawn(requestedCostLimit, budgetChain);
                if (spawnCost.Refused)
                {
                    return new ToolCallResult { Error = spawnCost.Error };
                }
            }

            // The same mode string is stored on the agent and sent in the run request: "auto" when
            // the caller is in auto mode, otherwise "autonomous".
            var spawnMode = context.IsAutoMode ? "auto" : "autonomous";

            // SessionId falls back to Guid.Empty when the context has no session. ParentAgentId,
            // UserId, ProjectId and TaskId are null when there is no calling agent, and the child
            // is always created Private.
            var createdAgent = new Ixrovik.Models.Agent
            {
                Id = Guid.NewGuid(),
                Name = spawnArgs.AgentName,
                SessionId = context.Session?.SessionId ?? Guid.Empty,
                UserId = context.Agent?.UserId,
                UserDisplayName = context.Agent?.UserDisplayName,
                ProfileId = profileGuid,
                ProfileName = profile.Name,
                Status = AgentChatStatus.New,
                Mode = spawnMode,
                CreatedDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow,
                ParentAgentId = context.Agent?.Id,
                // Inherit project/task context from spawning agent
                ProjectId = context.Agent?.ProjectId,
                TaskId = context.Agent?.TaskId,
                // Spend a child may accumulate: its own limit, capped to what the
                // chain above it has left. Nothing below it can punch through.
                CostLimit = spawnCost.CostLimit,
                VisibilityModeValue = AgentVisibilityMode.Private
            };

            // The caller's initialContext object is reused rather than copied. The parent
            // annotations below are written into it, and that same instance is attached to the
            // agent record and to the run request.
            var childContext = spawnArgs.InitialContext ?? new AgentContextData();
            if (context.Agent?.Id is not null)
            {
                // The annotations are added only when a calling agent with an Id exists.
                // AdditionalData is created if missing, so that existing entries supplied by the
                // caller are kept.
                childContext.AdditionalData ??= new Dictionary<string, object>();
                childContext.AdditionalData["parentAgentId"] = context.Agent.Id.ToString();
                childContext.AdditionalData["spawnedForTask"] = spawnArgs.InitialPrompt;
            }

            // Seeding happens before the context is attached and saved, so whatever the seeder
            // adds to childContext is part of the stored agent and of the run request.
            PreconfiguredTodoSeeder.EnsurePreconfiguredTodosElevated(childContext, profile);
            createdAgent.Context = childContext;

            // A null return from the repository is treated as a failed creation; nothing has been
            // started at that point.
            var agent = await _agentRepository.CreateAgentAsync(createdAgent);
            if (agent == null)
            {
                return new ToolCallResult { Error = "Failed to create agent" };
            }

            // Apply any skills preloaded by the profile.
            await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agent.Id, profile);

            TraceLog.Info<SpawnAgentFunction>($"Agent spawned: {agent.Id} ('{spawnArgs.AgentName}') by parent {context.Agent?.Id}");

            // ParentRequestId ties the child run to the caller's request. SourceAgentName uses the
            // parent's name, then "Agent {Id}" when that name is blank, and null when there is no
            // parent. AutoSelect is true only when switch was requested, otherwise null rather
            // than false.
            var runRequest = new RunAgentRequest
            {
                AgentId = agent.Id,
                ParentRequestId = context.RequestId,
                ProfileId = profileGuid,
                SessionId = createdAgent.SessionId,
                UserId = createdAgent.UserId,
                UserDisplayName = createdAgent.UserDisplayName,
                Message = spawnArgs.InitialPrompt,
                Mode = spawnMode,
                TriggerSource = nameof(SpawnAgentFunction),
                SourceAgentName = !string.IsNullOrWhiteSpace(context.Agent?.Name)
                    ? context.Agent.Name
                    : context.Agent != null
                        ? $"Agent {context.Agent.Id}"
                        : null,
                MessageOrigin = "agent",
                Context = childContext,
                AutoSelect = spawnArgs.Switch ? true : null,
                StartProfileId = profileGuid.ToString(),
                StartProfileName = profile.Name
            };

            var runResponse = await _agentExecutionService.RunAgentAsync(runRequest);

            // By this point the agent record has already been saved. The error says the agent was
            // created and appends the run response message when one exists.
            if (runResponse == null || runResponse.Status == AgentExecutionStatus.Error)
            {
                return new ToolCallResult { Error = $"Agent created but failed to start: {runResponse?.Message}" };
            }

            // The parent's ChildAgents list is created if absent before the new entry is appended.
            // The status stored is the one reported by the run response at start.
            await UpdateAgentContextAsync(context, _agentRepository, agentContext =>
            {
                agentContext.ChildAgents ??= new List<ChildAgentInfo>();
                agentContext.ChildAgents.Add(new ChildAgentInfo
                {
                    AgentId = agent.Id,
                    Name = spawnArgs.AgentName,
                    ProfileName = profile.Name,
                    Status = runResponse.Status.ToString(),
                    SpawnedAt = DateTime.UtcNow,
                    Task = spawnArgs.InitialPrompt
                });
                return true;
            });

            TraceLog.Info<SpawnAgentFunction>($"Updated parent agent context with spawned child: {agent.Id}");

            // CostLimitNote is set only when ForSpawn reported the limit as capped. Status is
            // lowercased, and any message from the run response is appended after the success
            // sentence.
            var result = new SpawnAgentResult
            {
                AgentId = agent.Id,
                AgentName = spawnArgs.AgentName,
                ProfileName = profile.Name,
                CostLimit = spawnCost.CostLimit,
                CostLimitNote = spawnCost.Capped
                    ? "Capped at what is left of your budget: what sub-agents spend counts against your cost limit."
                    : null,
                Status = runResponse.Status.ToString().ToLower(),
                Message = string.IsNullOrWhiteSpace(runResponse.Message)
                    ? $"Agent '{spawnArgs.AgentName}' spawned successfully."
                    : $"Agent '{spawnArgs.AgentName}' spawned successfully. {runResponse.Message}"
            };

            return new ToolCallResult { Json = JsonConvert.SerializeObject(result) };
        }
        catch (Exception ex)
        {
            TraceLog.Error<SpawnAgentFunction>("Error spawning agent", ex);
            return new ToolCallResult { Error = $"Failed to spawn agent: {ex.Message}" };
        }
    }

    /// <summary>
    /// Checks run in order: supervised mode, complete arguments, parseable arguments, discovery
    /// versus spawn, then the tool item's auto-approve flag. Only a parseable spawn without
    /// auto-approve gets a detailed Required summary.
    /// </summary>
    public override ApprovalInfo GetApprovalInfo(string? args, AgentFunctionCallContext context, bool isComplete)
    {
        // If no context or not supervised mode, no approval needed
        if (context?.IsSupervisedMode != true)
        {
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        // If arguments aren't complete yet, approval is pending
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
            // Exceptions from parsing, or from loading the profile further down, fall through to
            // the generic Required result in the catch block.
            var spawnArgs = ParseFunctionArgs<SpawnAgentArgs>(args);
            if (spawnArgs == null)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will spawn a new AI agent (arguments could not be validated).",
                    RiskLevel = "medium"
                };
            }

            // Discovery is read-only. Only actual spawns follow the caller's
            // configured approval policy.
            if (string.IsNullOrWhiteSpace(spawnArgs.ProfileId))
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            // If user has toggled AutoApprove for this tool item, no approval needed
            if (IsAutoApproveEnabled(context))
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            // Load profile name for the approval summary
            string profileName = "Unknown Profile";
            // An unparseable profileId keeps the "Unknown Profile" label. The approval is still
            // Required, because ExecuteAsync will reject the format later anyway.
            if (Guid.TryParse(spawnArgs.ProfileId, out var profileGuid))
            {
                var profile = AgentProfile.Load(profileGuid);
                profileName = profile?.Name ?? profileName;
            }

            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = $"This will spawn a new AI agent '{spawnArgs.AgentName}' using the '{profileName}' profile. Initial task: {spawnArgs.InitialPrompt}. The spawned agent will run independently and may perform actions based on its profile configuration.",
                RiskLevel = "medium"
            };
        }
        catch
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = "This will spawn a new AI agent to perform tasks independently.",
                RiskLevel = "medium"
            };
        }
    }

    /// <summary>
    /// Gets the allowed switch profiles from the current agent's profile or the spawn tool item
    /// </summary>
    private List<AgentProfileSwitchTarget>? GetAllowedProfilesFromAgentProfile(AgentFunctionCallContext context)
    {
        // The tool item's targets win whenever they are non-null, even if the list is empty. In
        // that case there is no fallback to the agent's profile, and ExecuteAsync reports that no
        // profiles are available.
        try
        {
            var spawnProfiles = _profileSwitchService.GetSpawnToolTargets(context?.ToolItem);
            if (spawnProfiles != null)
            {
                return spawnProfiles;
            }

            // The fallback needs both a calling agent with a ProfileId and a profile that still
            // loads. Otherwise it returns null, which ExecuteAsync treats the same as an empty
            // list.
            if (context?.Agent?.ProfileId == null)
            {
                TraceLog.Warn<SpawnAgentFunction>("Cannot get allowed profiles: no agent profile in context");
                return null;
            }

            var profile = AgentProfile.Load(context.Agent.ProfileId.Value);
            if (profile == null)
            {
                TraceLog.Warn<SpawnAgentFunction>($"Cannot get allowed profiles: profile {context.Agent.ProfileId} not found");
                return null;
            }

            return _profileSwitchService.GetSpawnTargets(profile.Id);
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings and turned into null, so a failure here surfaces as
            // the "no profiles available" error instead of an exception.
            TraceLog.Warn<SpawnAgentFunction>("Error reading allowed profiles from agent profile: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Checks if AutoApprove is enabled for this tool item
    /// </summary>
    private bool IsAutoApproveEnabled(AgentFunctionCallContext context)
    {
        // Returns false when there is no tool item or reading the flag throws, which leaves
        // approval Required in supervised mode.
        try
        {
            if (context?.ToolItem == null)
                return false;

            return context.ToolItem.AutoApproveSpawn;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Arguments for the spawn agent function call
    /// </summary>
    public class SpawnAgentArgs
    {
        /// <summary>
        /// Offset and Limit are nullable so that an omitted value reaches the catalog as null, and
        /// Switch defaults to false when the argument is absent.
        /// </summary>
        [JsonProperty("profileId")]
        public string? ProfileId { get; set; }
        [JsonProperty("query")]
        public string? Query { get; set; }
        [JsonProperty("offset")]
        public int? Offset { get; set; }
        [JsonProperty("limit")]
        public int? Limit { get; set; }
        [JsonProperty("agentName")]
        public string? AgentName { get; set; }
        [JsonProperty("initialPrompt")]
        public string? InitialPrompt { get; set; }
        [JsonProperty("initialContext")]
        public AgentContextData? InitialContext { get; set; }
        [JsonProperty("switch")]
        public bool Switch { get; set; } = false;
    }
}

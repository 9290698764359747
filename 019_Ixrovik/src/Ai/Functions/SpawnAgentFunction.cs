/*
 * Lets a calling agent create, save and start a child agent whose profile must be on its own
 * profile's allowed list, then records that child in the parent's context. GetParametersAsync
 * builds the argument schema the model sees, and ExecuteAsync validates and acts on the arguments
 * the model sends back. Both read the allowed list through GetAllowedProfilesFromAgentProfile, so
 * the profiles offered and the profiles accepted come from the same field. ExecuteAsync runs its
 * steps in order: validate, check the allow list, create the agent, apply preload skills, start
 * the run, then update the parent. Failures come back as ToolCallResult.Error instead of
 * exceptions, and GetApprovalInfo separately decides whether a supervised session must confirm the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Sitecore.Logging;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function that allows an agent to spawn a child agent with a specific profile.
    /// The spawned agent is created in the same session as the parent agent.
    /// </summary>
    public class SpawnAgentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used twice per spawn: once to create the child agent, and again through
        /// UpdateAgentContextAsync to save the parent's updated context.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Starts the child's first autonomous run once the child has been saved and given its
        /// skills.
        /// </summary>
        private readonly IAgentExecutionService _agentExecutionService;
        /// <summary>
        /// Applies the target profile's preload skills after the child exists, before its run is
        /// requested.
        /// </summary>
        private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;

        public SpawnAgentFunction(
            IAgentRepository agentRepository,
            IAgentExecutionService agentExecutionService,
            IAgentSkillAssignmentService agentSkillAssignmentService,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _agentRepository = agentRepository;
            _agentExecutionService = agentExecutionService;
            _agentSkillAssignmentService = agentSkillAssignmentService;
        }

        public override string FunctionName => "spawn-agent";

        public override string Description => 
            "Spawns a new AI agent with a specific profile and initial task. The spawned agent runs independently and can be monitored " +
            "or communicated with through other functions. Allowed profiles are configured in the agent profile's 'Allowed Switch Profiles' field.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Builds the schema on each call from the calling agent's current profile, so changes to
        /// its allowed list show up in later calls; nothing here is awaited.
        /// </summary>
        public override async Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Get allowed profiles from the current agent's profile configuration
            var allowedProfiles = GetAllowedProfilesFromAgentProfile(context);
            
            // Build the profileId parameter with optional enum constraint
            var profileIdParameter = new GptFunctionParameter
            {
                type = "string",
                description = "The ID (GUID) of the agent profile to use for the spawned agent."
            };

            // A null or empty list leaves profileId as a free string with no enum, but
            // ExecuteAsync still rejects every spawn in that case.
            if (allowedProfiles != null && allowedProfiles.Any())
            {
                // Build description with profile names and IDs
                var profileDescriptions = new List<string>();
                var enumValues = new List<string>();

                // Only the Guid of each pair is used here; the text shown to the model comes from
                // the loaded profile, not from the pair's name.
                foreach (var (profileId, _) in allowedProfiles)
                {
                    // Profiles that fail to load are left out of the enum, so the model is only
                    // offered ids that resolve at this moment.
                    var profile = AgentProfile.Load(profileId);
                    if (profile != null)
                    {
                        enumValues.Add(profileId.ToString());
                        // For a profile named Researcher with description "Finds sources", this
                        // gives "Researcher: Finds sources (id)"; with a blank description it is
                        // just "Researcher (id)".
                        var profileDescription = !string.IsNullOrWhiteSpace(profile.Description)
                            ? $"{profile.Name}: {profile.Description}"
                            : profile.Name;
                        profileDescriptions.Add($"{profileDescription} ({profileId})");
                    }
                }

                // The enum is set only if at least one profile loaded, because an empty enum would
                // leave the model no valid value.
                if (enumValues.Any())
                {
                    profileIdParameter.Enum = enumValues;
                    profileIdParameter.description += $" Available profiles: {string.Join(", ", profileDescriptions)}";
                }
            }

            // Only profileId, agentName and initialPrompt are required; initialContext may be left
            // out, and a missing switch deserializes to false.
            return new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "profileId", profileIdParameter
                    },
                    {
                        "agentName", new GptFunctionParameter
                        {
                            type = "string",
                            description = "A descriptive name for the spawned agent (e.g., 'Image Optimizer', 'Content Researcher')"
                        }
                    },
                    {
                        "initialPrompt", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The initial task or prompt to give to the spawned agent"
                        }
                    },
                    {
                        "initialContext", new GptFunctionParameter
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
                        }
                    },
                    {
                        "switch", new GptFunctionParameter
                        {
                            type = "boolean",
                            description = "Optional. If true, the user will be automatically switched to this agent in their current session. Defaults to false."
                        }
                    }
                },
                required = new List<string> { "profileId", "agentName", "initialPrompt" }
            };
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Partial arguments are not acted on; null is returned until the call is complete.
            if (!isComplete)
            {
                return null;
            }

            // Parse arguments
            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Arguments are required" };
            }

            SpawnAgentArgs spawnArgs;
            try
            {
                // Malformed JSON throws inside the parser, and the exception is turned into an
                // error result instead of reaching the caller.
                spawnArgs = ParseFunctionArgs<SpawnAgentArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            // A body that is the JSON literal null parses without error but yields no object,
            // which this check catches.
            if (spawnArgs == null)
            {
                return new ToolCallResult { Error = "Invalid arguments" };
            }

            // Validate required parameters
            if (string.IsNullOrWhiteSpace(spawnArgs.ProfileId))
            {
                return new ToolCallResult { Error = "profileId is required" };
            }

            if (string.IsNullOrWhiteSpace(spawnArgs.AgentName))
            {
                return new ToolCallResult { Error = "agentName is required" };
            }

            if (string.IsNullOrWhiteSpace(spawnArgs.InitialPrompt))
            {
                return new ToolCallResult { Error = "initialPrompt is required" };
            }

            // Parse profile ID
            if (!Guid.TryParse(spawnArgs.ProfileId, out var profileGuid))
            {
                return new ToolCallResult { Error = "Invalid profileId format" };
            }

            // Validate against allowed profiles from the agent profile's AllowedSwitchProfiles field
            var allowedProfiles = GetAllowedProfilesFromAgentProfile(context);
            // Spawning is denied by default: a null list (no profile, an unloaded profile or a
            // read error) and an empty list both fall to the else branch.
            if (allowedProfiles != null && allowedProfiles.Any())
            {
                // Check if the requested profile is in the allowed list
                var isAllowed = allowedProfiles.Any(p => p.Item1 == profileGuid);

                if (!isAllowed)
                {
                    // Used only to make the error message readable; it falls back to the raw id
                    // string, and any load exception is ignored so the error itself still comes
                    // back.
                    string profileName = spawnArgs.ProfileId;
                    try
                    {
                        var profile = AgentProfile.Load(profileGuid);
                        if (profile != null)
                        {
                            profileName = profile.Name;
                        }
                    }
                    catch { }

                    // Names come from the second item of each pair, so they appear as the allow
                    // list stores them, even for profiles that no longer load.
                    var allowedNames = string.Join(", ", allowedProfiles.Select(p => p.Item2));
                    return new ToolCallResult 
                    { 
                        Error = $"Profile '{profileName}' is not in the allowed profiles list. Allowed profiles: {allowedNames}" 
                    };
                }
            }
            else
            {
                // No allowed profiles configured - deny by default
                return new ToolCallResult 
                { 
                    Error = "No profiles are configured in the 'Allowed Switch Profiles' field. Configure allowed profiles on the agent profile to enable spawning." 
                };
            }

            // Any exception from here on becomes an error result, but steps already done stay
            // done; for example, an exception after CreateAgentAsync leaves the new agent saved.
            try
            {
                // Load the profile to verify it exists
                var profile = AgentProfile.Load(profileGuid);
                // Being on the allowed list does not prove the profile item still loads, so it is
                // checked again here. The child built next takes session, user, project and task
                // from the parent (Guid.Empty as session when there is none), has the parent as
                // ParentAgentId, starts as New in autonomous mode with Private visibility, and
                // takes the profile's cost limit.
                if (profile == null)
                {
                    return new ToolCallResult { Error = $"Agent profile not found: {spawnArgs.ProfileId}" };
                }

                // Create the spawned agent
                var spawnedAgent = new Agent
                {
                    Id = Guid.NewGuid(),
                    Name = spawnArgs.AgentName,
                    SessionId = context.Session?.SessionId ?? Guid.Empty,
                    UserId = context.Agent?.UserId,
                    UserDisplayName = context.Agent?.UserDisplayName,
                    ProfileId = profileGuid,
                    ProfileName = profile.Name,
                    Status = AgentChatStatus.New,
                    Mode = "autonomous",
                    CreatedDate = DateTime.UtcNow,
                    UpdatedDate = DateTime.UtcNow,
                    ParentAgentId = context.Agent?.Id,
                    ProjectId = context.Agent?.ProjectId,
                    TaskId = context.Agent?.TaskId,
                    CostLimit = profile.CostLimit,
                    VisibilityModeValue = AgentVisibilityMode.Private
                };

                // Set initial context if provided, and add spawned agent info
                var initialContext = spawnArgs.InitialContext ?? new AgentContextData();
                
                // Track parent-child relationship in context
                if (context.Agent?.Id != null)
                {
                    // These keys are added only when the parent has an Id, and they overwrite any
                    // parentAgentId or spawnedForTask values the model put in initialContext.
                    initialContext.AdditionalData = initialContext.AdditionalData ?? new Dictionary<string, object>();
                    initialContext.AdditionalData["parentAgentId"] = context.Agent.Id.ToString();
                    initialContext.AdditionalData["spawnedForTask"] = spawnArgs.InitialPrompt;
                }
                
                // The same context object is stored on the agent and later handed to the run
                // request, so both carry the parent link.
                spawnedAgent.Context = initialContext;

                // Save the spawned agent
                var createdAgent = await _agentRepository.CreateAgentAsync(spawnedAgent);

                // A null from the repository ends the call here, before skills are applied or any
                // run is started.
                if (createdAgent == null)
                {
                    return new ToolCallResult { Error = "Failed to create agent" };
                }

                // Apply preload skills from the profile (if any)
                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(createdAgent.Id, profile);

                TraceLog.Info<SpawnAgentFunction>($"Agent spawned: {createdAgent.Id} ('{spawnArgs.AgentName}') by parent {context.Agent?.Id}");

                // Start the agent execution with the initial prompt
                // Include the parent-child relationship in the context so the spawned agent can communicate with its parent
                var runRequest = new RunAgentRequest
                {
                    AgentId = createdAgent.Id,
                    ProfileId = profileGuid,
                    SessionId = spawnedAgent.SessionId,
                    UserId = spawnedAgent.UserId,
                    UserDisplayName = spawnedAgent.UserDisplayName,
                    Message = spawnArgs.InitialPrompt,
                    Mode = "autonomous",
                    TriggerSource = nameof(SpawnAgentFunction),
                    Context = initialContext, // Pass the context with parent-child relationship
                    AutoSelect = spawnArgs.Switch ? true : (bool?)null,
                    StartProfileId = profileGuid.ToString(),
                    StartProfileName = profile.Name
                };

                // The request reuses the child's session and user and carries the context set
                // above. AutoSelect is true only when switch was set and is null otherwise, never
                // false.
                var runResponse = await _agentExecutionService.RunAgentAsync(runRequest);

                // A null response or an Error status ends the call with the child still saved, and
                // the parent's ChildAgents list is not updated for it. Any other status counts as
                // started.
                if (runResponse == null || runResponse.Status == AgentExecutionStatus.Error)
                {
                    return new ToolCallResult 
                    { 
                        Error = $"Agent created but failed to start: {runResponse?.Message}" 
                    };
                }

                // Update the parent agent's context to track the spawned child
                await UpdateAgentContextAsync(context, _agentRepository, agentContext =>
                {
                    // Initialize child agents list if needed
                    agentContext.ChildAgents = agentContext.ChildAgents ?? new List<ChildAgentInfo>();
                    
                    // Add the spawned child agent
                    agentContext.ChildAgents.Add(new ChildAgentInfo
                    {
                        AgentId = createdAgent.Id,
                        Name = spawnArgs.AgentName,
                        ProfileName = profile.Name,
                        Status = runResponse.Status.ToString(),
                        SpawnedAt = DateTime.UtcNow,
                        Task = spawnArgs.InitialPrompt
                    });
                    
                    // Each spawn appends a new entry with a fresh AgentId, so repeated spawns with
                    // the same name are listed separately. The stored status and time are those at
                    // spawn; nothing in this class refreshes them later.
                    return true;
                });
                
                // Logged only after the parent update has been awaited without throwing.
                TraceLog.Info<SpawnAgentFunction>($"Updated parent agent context with spawned child: {createdAgent.Id}");

                // Status is lowercased from the enum name; a status named Running, for example,
                // would read "running".
                var result = new SpawnAgentResult
                {
                    AgentId = createdAgent.Id,
                    AgentName = spawnArgs.AgentName,
                    ProfileName = profile.Name,
                    Status = runResponse.Status.ToString().ToLower(),
                    Message = $"Agent '{spawnArgs.AgentName}' spawned successfully and started with task: {spawnArgs.InitialPrompt}"
                };

                // A successful result is sent back as Json; failures in this method use Error
                // instead.
                return new ToolCallResult { Json = JsonConvert.SerializeObject(result) };
            }
            catch (Exception ex)
            {
                // Logs the full exception but returns only its message to the model.
                TraceLog.Error<SpawnAgentFunction>("Error spawning agent", ex);
                return new ToolCallResult { Error = $"Failed to spawn agent: {ex.Message}" };
            }
        }

        /// <summary>
        /// Gives NotRequired outside supervised mode, Pending for partial arguments, and Required
        /// otherwise unless the tool item turns on auto approval.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Only relevant in supervised mode
            if (context?.IsSupervisedMode != true)
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

            // Approval cannot be judged on streamed partial arguments, so the call stays Pending
            // until they are complete.
            if (!isComplete)
                return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };

            try
            {
                // Parse exceptions go to the catch below, which still requires approval, just with
                // a generic summary.
                var spawnArgs = ParseFunctionArgs<SpawnAgentArgs>(args);
                // This check runs before the auto-approve check, so arguments that parse to null
                // always need approval, even with auto-approve on.
                if (spawnArgs == null)
                    return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will spawn a new AI agent (arguments could not be validated).", RiskLevel = "medium" };

                // Check for auto-approve based on tool item configuration
                if (IsAutoApproveEnabled(context))
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

                // An unparseable id or a profile that does not load leaves the summary reading
                // "Unknown Profile" rather than failing.
                var profileName = "Unknown Profile";
                if (Guid.TryParse(spawnArgs.ProfileId, out var profileGuid))
                {
                    var profile = AgentProfile.Load(profileGuid);
                    profileName = profile?.Name ?? profileName;
                }

                // The summary includes the full initial prompt so the person approving sees the
                // exact task the child will get.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will spawn a new AI agent '{spawnArgs.AgentName}' using the '{profileName}' profile. Initial task: {spawnArgs.InitialPrompt}. The spawned agent will run independently and may perform actions based on its profile configuration.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                // Any exception while parsing or loading still asks for approval, so a failure
                // never skips the check.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will spawn a new AI agent to perform tasks independently.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Gets the allowed profiles from the current agent's profile configuration.
        /// </summary>
        private List<(Guid, string)> GetAllowedProfilesFromAgentProfile(AgentFunctionCallContext context)
        {
            // A missing profile id, a profile that does not load and any exception all return
            // null; both callers treat null the same way as an empty list.
            try
            {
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

                // Returns the pairs as given; each pair is read as (Guid, name) by the callers.
                var allowedProfiles = profile.GetAllowedSwitchProfiles();
                return allowedProfiles;
            }
            catch (Exception ex)
            {
                TraceLog.Warn<SpawnAgentFunction>($"Error reading allowed profiles from agent profile: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Checks if auto-approve is enabled for spawning agents.
        /// </summary>
        private bool IsAutoApproveEnabled(AgentFunctionCallContext context)
        {
            // Reads the "Auto Approve Spawn" field from the tool item in the call context.
            try
            {
                if (context?.ToolItem == null)
                    return false;

                var autoApproveValue = context.ToolItem["Auto Approve Spawn"];
                // Only the exact string "1" turns on auto-approve; any other value, a missing tool
                // item or an exception gives false.
                return autoApproveValue == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parameters for the spawn-agent function.
        /// </summary>
        public class SpawnAgentArgs
        {
            /// <summary>
            /// The JSON names match the schema keys in GetParametersAsync, so the model's arguments
            /// map onto these properties.
            /// </summary>
            [JsonProperty("profileId")]
            public string ProfileId { get; set; }

            [JsonProperty("agentName")]
            public string AgentName { get; set; }

            [JsonProperty("initialPrompt")]
            public string InitialPrompt { get; set; }

            /// <summary>
            /// Deserialized straight into AgentContextData; ExecuteAsync then adds parent-link keys
            /// to its AdditionalData.
            /// </summary>
            [JsonProperty("initialContext")]
            public AgentContextData InitialContext { get; set; }

            /// <summary>
            /// A plain bool, so an omitted switch reads as false and leaves AutoSelect null in the
            /// run request.
            /// </summary>
            [JsonProperty("switch")]
            public bool Switch { get; set; }
        }
    }
}

/*
 * Exposes a tool the model can call to move an agent from its current profile to another one.
 * GetParametersAsync advertises the allowed target names, built from the current profile's allowed
 * switch list plus the agent's original profile. ExecuteAsync repeats that permission check
 * against freshly loaded profiles before it stores anything. A successful call updates the agent's
 * stored profile through the repository, applies the target profile's preload skills, logs the
 * switch, sends a websocket notice to the user and returns the new description and instructions to
 * the model. GetApprovalInfo asks for approval only in supervised mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Sitecore.Configuration;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Tool function that switches the agent to a different profile.
	/// This allows an agent to change its instructions, tools, and capabilities.
	/// </summary>
	public class SwitchProfileFunction : BaseAgentFunction
	{
		/// <summary>
		/// Stores the agent's new profile ID and name; ExecuteAsync calls it only after the target
		/// passes the allow-list check.
		/// </summary>
		private readonly IAgentRepository _agentRepository;
		/// <summary>
		/// Applies the target profile's preload skills, called only after the repository update
		/// reports success.
		/// </summary>
		private readonly IAgentSkillAssignmentService _agentSkillAssignmentService;

		// Inject dependencies
		public SwitchProfileFunction(IAgentRepository agentRepository, IAgentSkillAssignmentService agentSkillAssignmentService, ITraceLog traceLog) : base(traceLog)
		{
			_agentRepository = agentRepository;
			_agentSkillAssignmentService = agentSkillAssignmentService;
		}

		// --- Abstract Members from BaseAgentFunction ---

		public override string FunctionName => "switch-profile";

		public override string Description
		{
			get
			{
				return "Switches the current agent to a different profile. This changes the agent's instructions, tools, and capabilities. The target profile must be in the allowed switch profiles list, or you can always switch back to your original profile. The conversation history is preserved.";
			}
		}

		public override string DefaultFolderName => "Agents";

		/// <summary>
		/// Rebuilds the allowed list on each call from the agent's current profile, so the text
		/// shown to the model follows the latest switch. The list only appears in the
		/// targetProfileName description. No property is marked required because either identifier
		/// may be sent, and ExecuteAsync checks that one is present.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			// Build action values based on allowed switch profiles
			var allowedProfilesEnum = new List<string>();

			// Load current profile to get its allowed switch profiles
			if (context?.Agent?.ProfileId != null)
			{
				// If the current profile cannot be loaded, the list stays empty, but the original
				// profile can still be added below.
				var currentProfile = AgentProfile.Load(context.Agent.ProfileId.Value);
				if (currentProfile != null)
				{
					var allowedProfiles = currentProfile.GetAllowedSwitchProfiles();
					allowedProfilesEnum = allowedProfiles.Select(p => p.ProfileName).ToList();
				}

				// Always include the original profile if it's different from current
				if (context.Agent.OriginalProfileId.HasValue && context.Agent.OriginalProfileId.Value != context.Agent.ProfileId.Value)
				{
					var originalProfile = AgentProfile.Load(context.Agent.OriginalProfileId.Value);
					if (originalProfile != null && !allowedProfilesEnum.Contains(originalProfile.Name))
					{
						// Placed first and given a suffix so the model sees the way back; for
						// example, allowed names [Writer] and original profile Editor give the
						// text "Editor (original), Writer".
						allowedProfilesEnum.Insert(0, originalProfile.Name + " (original)");
					}
				}
			}

			var parameters = new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>()
				{
					{ "targetProfileId", new GptFunctionParameter()
						{
							type = "string",
							description = "The ID (GUID) of the profile to switch to. Either targetProfileId or targetProfileName must be provided."
						}
					},
					{ "targetProfileName", new GptFunctionParameter()
						{
							type = "string",
							description = "The name of the profile to switch to. Either targetProfileId or targetProfileName must be provided." +
								(allowedProfilesEnum.Any() ? $" Allowed profiles: {string.Join(", ", allowedProfilesEnum)}" : "")
						}
					},
					{ "reason", new GptFunctionParameter()
						{
							type = "string",
							description = "Optional reason for switching profiles. This will be logged for audit purposes."
						}
					}
				},
				required = new List<string>()
			};

			return Task.FromResult(parameters);
		}

		/// <summary>
		/// Validates in stages and returns an Error result for each failure: arguments, agent
		/// context, current profile, permission, then target lookup. When both targetProfileId and
		/// targetProfileName are given, the ID takes precedence.
		/// </summary>
		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			// Partial arguments produce no result and no side effects.
			if (!isComplete)
				return null;

			// Parse and validate arguments
			if (string.IsNullOrWhiteSpace(args))
			{
				return new ToolCallResult { Error = "Arguments are required. Provide either targetProfileId or targetProfileName." };
			}

			SwitchProfileArgs switchArgs;
			try
			{
				switchArgs = ParseFunctionArgs<SwitchProfileArgs>(args);
			}
			catch (Exception ex)
			{
				return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
			}

			// A body such as {"reason":"x"} parses but names no target, so it stops here.
			if (switchArgs == null || (string.IsNullOrWhiteSpace(switchArgs.TargetProfileId) && string.IsNullOrWhiteSpace(switchArgs.TargetProfileName)))
			{
				return new ToolCallResult { Error = "Either targetProfileId or targetProfileName must be provided" };
			}

			// Get agent ID from context
			if (context?.Agent?.Id == null)
			{
				return new ToolCallResult { Error = "No agent context available" };
			}

			if (context.Agent.ProfileId == null)
			{
				return new ToolCallResult { Error = "Agent does not have a profile configured" };
			}

			var agentId = context.Agent.Id;

			// Any exception from loading profiles, the repository or the skill service is caught
			// at the bottom, logged and turned into an Error result.
			try
			{
				// Load current profile to check allowed switch profiles
				var currentProfile = AgentProfile.Load(context.Agent.ProfileId.Value);
				if (currentProfile == null)
				{
					return new ToolCallResult { Error = $"Failed to load current profile (ID: {context.Agent.ProfileId})" };
				}

				var allowedProfiles = currentProfile.GetAllowedSwitchProfiles();
				var originalProfileId = context.Agent.OriginalProfileId;
				AgentProfile originalProfile = null;

				// Check if we can switch back to original
				if (originalProfileId.HasValue && originalProfileId.Value != currentProfile.Id)
				{
					originalProfile = AgentProfile.Load(originalProfileId.Value);
				}

				// Check if switching is allowed
				var hasAllowedProfiles = allowedProfiles.Any();
				var canSwitchBack = originalProfile != null;

				// With neither an allow list nor a way back there is nothing to match, so the call
				// stops before looking at the requested target.
				if (!hasAllowedProfiles && !canSwitchBack)
				{
					return new ToolCallResult { Error = $"Profile '{currentProfile.Name}' does not allow switching to other profiles. The 'Allowed Switch Profiles' field is empty and there is no original profile to switch back to." };
				}

				// Find the target profile
				var targetProfileInfo = default((Guid ProfileId, string ProfileName));
				var isSwitchingBack = false;

				if (!string.IsNullOrWhiteSpace(switchArgs.TargetProfileId))
				{
					// Check by ID
					if (!Guid.TryParse(switchArgs.TargetProfileId, out var targetGuid))
					{
						return new ToolCallResult { Error = $"Invalid targetProfileId format: {switchArgs.TargetProfileId}" };
					}

					// Check if it's the original profile (switching back)
					if (originalProfile != null && targetGuid == originalProfile.Id)
					{
						// The original profile is accepted even when it is absent from the current
						// profile's allow list.
						targetProfileInfo = (originalProfile.Id, originalProfile.Name);
						isSwitchingBack = true;
					}
					else
					{
						targetProfileInfo = allowedProfiles.FirstOrDefault(p => p.ProfileId == targetGuid);
					}

					if (targetProfileInfo.ProfileId == Guid.Empty)
					{
						var allowedIds = string.Join(", ", allowedProfiles.Select(p => p.ProfileName));
						var switchBackMsg = originalProfile != null ? $" You can also switch back to the original profile: {originalProfile.Name}" : "";
						return new ToolCallResult { Error = $"Profile with ID '{switchArgs.TargetProfileId}' is not in the allowed switch profiles list. Allowed profiles: {allowedIds}.{switchBackMsg}" };
					}
				}
				else
				{
					// Check by name (case-insensitive)
					// Check if it's the original profile (switching back)
					if (originalProfile != null && (switchArgs.TargetProfileName.Equals(originalProfile.Name, StringComparison.InvariantCultureIgnoreCase) ||
						switchArgs.TargetProfileName.Equals("original", StringComparison.InvariantCultureIgnoreCase)))
					{
						targetProfileInfo = (originalProfile.Id, originalProfile.Name);
						isSwitchingBack = true;
					}
					else
					{
						// Name match ignores case; if two allowed entries share a name, the first
						// one wins.
						targetProfileInfo = allowedProfiles.FirstOrDefault(p => p.ProfileName.Equals(switchArgs.TargetProfileName, StringComparison.InvariantCultureIgnoreCase));
					}

					if (targetProfileInfo.ProfileId == Guid.Empty)
					{
						var allowedNames = string.Join(", ", allowedProfiles.Select(p => p.ProfileName));
						var switchBackMsg = originalProfile != null ? $" You can also switch back to the original profile: {originalProfile.Name}" : "";
						return new ToolCallResult { Error = $"Profile '{switchArgs.TargetProfileName}' is not in the allowed switch profiles list. Allowed profiles: {allowedNames}.{switchBackMsg}" };
					}
				}

				// Validate that target profile is different from current
				if (targetProfileInfo.ProfileId == currentProfile.Id)
				{
					return new ToolCallResult { Message = $"Already using profile '{currentProfile.Name}'. No switch needed." };
				}

				// Load target profile to get its new configuration
				var targetProfile = AgentProfile.Load(targetProfileInfo.ProfileId);
				if (targetProfile == null)
				{
					return new ToolCallResult { Error = $"Failed to load target profile '{targetProfileInfo.ProfileName}' (ID: {targetProfileInfo.ProfileId})" };
				}

				// Perform the profile switch
				var success = await _agentRepository.UpdateAgentProfileAsync(agentId, targetProfileInfo.ProfileId, targetProfileInfo.ProfileName);
				if (!success)
				{
					return new ToolCallResult { Error = $"Failed to update agent profile to '{targetProfileInfo.ProfileName}'" };
				}

				// Runs after the new profile is saved; an exception here goes to the outer catch,
				// which returns an Error even though the repository update has already been made.
				await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agentId, targetProfile);

				// Log the profile switch
				var switchBackInfo = isSwitchingBack ? " (back to original)" : "";
				TraceLog.Info<SwitchProfileFunction>($"Agent {agentId} switched profile from '{currentProfile.Name}' to '{targetProfileInfo.ProfileName}'{switchBackInfo}. Reason: {switchArgs.Reason ?? "(none)"}");

				// Notify the browser UI of the profile switch
				try
				{
					// Prefers the session user's name and falls back to the agent's UserId; with
					// neither, no message is sent.
					var profileSwitchedSessionUser = context.Session?.User?.Name ?? context.Agent?.UserId;
					if (!string.IsNullOrWhiteSpace(profileSwitchedSessionUser))
					{
						Websockets.SendMessageToUser("agent:profile:switched", new Models.AgentProfileSwitchedPayload
						{
							AgentId = agentId.ToString(),
							PreviousProfileId = currentProfile.Id,
							PreviousProfileName = currentProfile.Name,
							NewProfileId = targetProfileInfo.ProfileId,
							NewProfileName = targetProfileInfo.ProfileName,
							IsOriginalProfile = isSwitchingBack,
							Reason = switchArgs.Reason
						}, profileSwitchedSessionUser);
					}
				}
				catch (Exception ex)
				{
					TraceLog.Warn<SwitchProfileFunction>($"Failed to send agent:profile:switched websocket message: {ex.Message}");
				}

				// Caps the echoed instructions at 500 characters; 1,200 characters of instructions
				// return the first 500 followed by "...".
				var profileInstructions = !string.IsNullOrWhiteSpace(targetProfile.Instructions)
					? (targetProfile.Instructions.Length > 500
						? $"{targetProfile.Instructions.Substring(0, 500)}..."
						: targetProfile.Instructions)
					: "(No instructions configured)";

				var switchSummary = isSwitchingBack
					? $"Successfully switched back to your original profile '{targetProfileInfo.ProfileName}' from '{currentProfile.Name}'."
					: $"Successfully switched from profile '{currentProfile.Name}' to '{targetProfileInfo.ProfileName}'.";
				// Returns the target's description and instructions so the model can continue
				// under the new profile without another lookup.
				return new ToolCallResult
				{
					Message = $"{switchSummary}\n\nNew profile description: {targetProfile.Description ?? "(none)"}\n\nNew instructions:\n{profileInstructions}\n\nIMPORTANT: Your capabilities, tools, and instructions have changed. Please review the new instructions above and adjust your behavior accordingly."
				};
			}
			catch (Exception ex)
			{
				TraceLog.Error<SwitchProfileFunction>("Error switching profile", ex);
				return new ToolCallResult { Error = $"Failed to switch profile: {ex.Message}" };
			}
		}

		/// <summary>
		/// Outside supervised mode, including a null context, no approval is needed. In supervised
		/// mode every complete call requires approval at medium risk, and only the summary wording
		/// depends on whether the arguments parse.
		/// </summary>
		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
		{
			if (context?.IsSupervisedMode != true)
				return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
			if (!isComplete)
				return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };

			try
			{
				var switchArgs = ParseFunctionArgs<SwitchProfileArgs>(args);
				if (switchArgs == null)
					return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will switch the agent to a different profile (arguments could not be validated).", RiskLevel = "medium" };

				// Prefers the name, then the ID, then "unknown"; for example,
				// {"targetProfileId":"abc"} gives "abc".
				var targetIdentifier = string.IsNullOrWhiteSpace(switchArgs.TargetProfileName) ? switchArgs.TargetProfileId ?? "unknown" : switchArgs.TargetProfileName;
				return new ApprovalInfo
				{
					Status = ApprovalStatus.Required,
					Summary = $"This will switch the agent to profile '{targetIdentifier}'. This changes the agent's instructions, tools, and capabilities. The conversation history will be preserved." + (string.IsNullOrWhiteSpace(switchArgs.Reason) ? "" : $" Reason: {switchArgs.Reason}"),
					RiskLevel = "medium"
				};
			}
			catch
			{
				return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will switch the agent to a different profile, changing its instructions and capabilities.", RiskLevel = "medium" };
			}
		}

		/// <summary>
		/// JSON shape of the tool arguments; all three properties may be absent when parsed, and
		/// ExecuteAsync enforces that a target is given.
		/// </summary>
		public class SwitchProfileArgs
		{
			[JsonProperty("targetProfileId")]
			public string TargetProfileId { get; set; }

			[JsonProperty("targetProfileName")]
			public string TargetProfileName { get; set; }

			[JsonProperty("reason")]
			public string Reason { get; set; }
		}
	}
}

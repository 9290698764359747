/*
 * Exposes an "assign-task" tool that hands a task to exactly one assignee, either a user name or
 * an agent profile ID. ExecuteAsync validates the arguments, loads the task with the caller's name
 * and roles, and applies the planner skill policy to agent assignees. It then updates the task.
 * For agent assignees it starts the orchestrator on the task's project, and when a reason is given
 * it records it as a comment. Both of those follow-up steps are best-effort: their exceptions are
 * swallowed, so the saved assignment is still reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Assign a task to either a user or an agent.
	/// </summary>
	public class AssignTaskFunction : BaseAgentFunction
	{
		private readonly ITaskService _taskService;
		private readonly TaskOrchestratorService _taskOrchestrator;

		public AssignTaskFunction(ITraceLog traceLog, ITaskService taskService, TaskOrchestratorService taskOrchestrator)
			: base(traceLog)
		{
			_taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
			_taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
		}

		public override string FunctionName => "assign-task";

		/// <summary>
		/// The ordering advice matters because assigning to an agent immediately triggers an
		/// orchestrator run on the task's project.
		/// </summary>
		public override string Description => "Assigns a task to a human user or an agent. Important: if the task should wait on other work, create any task or project dependencies first, then assign the task only after those dependencies are in place so execution does not start prematurely.";

		public override string DefaultFolderName => "Collaboration";

		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					["taskId"] = new GptFunctionParameter { type = "string", description = "Task ID (GUID) to assign" },
					["assigneeUserName"] = new GptFunctionParameter { type = "string", description = "User assignee username (e.g. sitecore\\john). Provide this OR assigneeAgentProfileId." },
					["assigneeAgentProfileId"] = new GptFunctionParameter { type = "string", description = "Agent profile ID as a GUID. Provide this OR assigneeUserName. Only agent profile ids are allowed - no skill ids!" },
					["reason"] = new GptFunctionParameter { type = "string", description = "Optional reason for why this assignee was chosen" }
				},
				required = new List<string> { "taskId" }
			});
		}

		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
			AgentFunctionCallContext context, User user = null)
		{
			if (!isComplete) return null;

			var parsed = ParseFunctionArgs<Args>(args);
			// ParseFunctionArgs returning null covers arguments that are unusable as a whole;
			// field-level problems get their own messages below.
			if (parsed == null) return ErrorResult("Invalid arguments", isComplete);

			// Validate task id
			if (!Guid.TryParse(parsed.TaskId, out var taskId)) return ErrorResult("taskId must be a GUID", isComplete);

			var assigneeUserName = parsed.AssigneeUserName?.Trim();
			var assigneeAgentProfileIdRaw = parsed.AssigneeAgentProfileId?.Trim();
			var hasAssigneeUserName = !string.IsNullOrWhiteSpace(assigneeUserName);
			var hasAssigneeAgentProfileId = !string.IsNullOrWhiteSpace(assigneeAgentProfileIdRaw);

			// Supplying both assignees or neither gives the same error. For example, a user name
			// together with a profile ID is rejected before any lookup.
			if (hasAssigneeUserName == hasAssigneeAgentProfileId)
			{
				return ErrorResult("Provide exactly one of assigneeUserName or assigneeAgentProfileId", isComplete);
			}

			// These exact strings, "Agent" and "user", are sent in UpdateTaskRequest and compared
			// by value further down.
			var assigneeType = hasAssigneeAgentProfileId ? "Agent" : "user";
			// Holds the trimmed user name by default; for agents it is replaced below with the
			// profile GUID in "D" format.
			var assigneeId = assigneeUserName;
			Guid? assigneeAgentProfileId = null;

			if (hasAssigneeAgentProfileId)
			{
				if (!Guid.TryParse(assigneeAgentProfileIdRaw, out var parsedAssigneeAgentProfileId))
				{
					return ErrorResult("assigneeAgentProfileId must be a GUID", isComplete);
				}

				// The profile's existence is checked before the task is read, so a bad profile ID
				// fails without touching the task service.
				var profile = AgentProfile.Load(parsedAssigneeAgentProfileId);
				if (profile == null)
				{
					return ErrorResult($"Agent profile '{parsedAssigneeAgentProfileId:D}' not found.", isComplete);
				}

				assigneeAgentProfileId = parsedAssigneeAgentProfileId;
				assigneeId = parsedAssigneeAgentProfileId.ToString("D");
			}

			// The resolved name and roles are passed to every task-service call that follows.
			var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
			var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

			try
			{
				var existingTask = await _taskService.GetTaskAsync(taskId, username, roleNames);
				if (existingTask == null) return ErrorResult($"Task {taskId} not found", isComplete);

				// The planner policy applies only to agent assignees; assigning to a user is never
				// checked against skills.
				if (assigneeType == "Agent")
				{
					var enforcementError = ValidatePlannerAssignmentPolicy(context, assigneeAgentProfileId.Value);
					if (!string.IsNullOrWhiteSpace(enforcementError))
					{
						return ErrorResult(enforcementError, isComplete);
					}
				}

				var updateRequest = new UpdateTaskRequest
				{
					TaskId = taskId,
					AssigneeType = assigneeType,
					AssigneeId = assigneeId
				};

				// The task is updated before the orchestrator runs, so the run sees the new
				// assignee.
				await _taskService.UpdateTaskAsync(updateRequest, username, roleNames);

				if (assigneeType == "Agent")
				{
					try
					{
						// The project ID comes from the task as it was loaded, and username is
						// passed for both arguments. A failure here does not undo the update.
						await _taskOrchestrator.RunAsync(existingTask.ProjectId, username, username);
					}
					catch
					{
						// Non-fatal
					}
				}

				// Optionally add a comment describing the reason
				if (!string.IsNullOrWhiteSpace(parsed.Reason))
				{
					// The comment uses "Agent profile" with a capital A, while the returned
					// message uses a lowercase "agent profile".
					var assigneeDescriptor = assigneeType == "Agent"
						? $"Agent profile '{assigneeAgentProfileId:D}'"
						: $"user '{assigneeId}'";

					try
					{
						var comment = new AddTaskCommentRequest
						{
							TaskId = taskId,
							Text = $"Task assigned to {assigneeDescriptor}. Reason: {parsed.Reason}"
						};

						await _taskService.AddCommentAsync(comment, username, username, roleNames);
					}
					catch
					{
						// Ignore comment failures
					}
				}

				// Exactly one assignee field is filled, matching assigneeType; the other stays
				// null.
				var response = new AssignTaskResponseDto
				{
					TaskId = taskId,
					AssigneeUserName = assigneeType == "user" ? assigneeId : null,
					AssigneeAgentProfileId = assigneeType == "Agent" ? assigneeAgentProfileId.Value.ToString("D") : null
				};

				var responseAssigneeDescriptor = assigneeType == "Agent"
					? $"agent profile '{assigneeAgentProfileId:D}'"
					: $"user '{assigneeId}'";

				return new ToolCallResult
				{
					Json = JsonConvert.SerializeObject(response),
					Message = $"Assigned task {taskId} to {responseAssigneeDescriptor}"
				};
			}
			catch (Exception ex)
			{
				// Exceptions from the task service become error text directly rather than going
				// through ErrorResult.
				return new ToolCallResult { Error = $"Error assigning task: {ex.Message}" };
			}
		}

		/// <summary>
		/// Returns null, meaning allowed, unless the calling agent is a planner whose effective
		/// skills resolve to skill records. In that case the assignee must be in the union of those
		/// skills' AllowedAgentProfileIds. For example, skill A allows {P1} and skill B allows {P1,
		/// P2}, so the allowed set is {P1, P2} and P3 is rejected. If the union is empty, every
		/// agent assignment is blocked.
		/// </summary>
		private static string ValidatePlannerAssignmentPolicy(AgentFunctionCallContext context, Guid assigneeAgentProfileId)
		{
			if (!IsPlannerAgent(context?.Agent))
			{
				return null;
			}

			var profile = context?.Agent?.ProfileId != null
				? AgentProfile.Load(context.Agent.ProfileId.Value)
				: null;

			var effectiveSkillIds = AgentSkillHelper.GetEffectiveSkillIds(context?.Agent);
			if (effectiveSkillIds == null || effectiveSkillIds.Count == 0)
			{
				return null;
			}

			var selectedSkills = AgentSkillHelper.GetSkillsByIds(profile, effectiveSkillIds, false);
			if (!selectedSkills.Any())
			{
				return null;
			}

			// Null lists count as empty, Guid.Empty entries are dropped and duplicates are
			// removed.
			var allowedAgentProfileIds = selectedSkills
				.SelectMany(s => s.AllowedAgentProfileIds ?? new List<Guid>())
				.Where(id => id != Guid.Empty)
				.Distinct()
				.ToList();

			if (!allowedAgentProfileIds.Any())
			{
				var selectedSkillNames = string.Join(", ", selectedSkills.Select(s => s.Name).OrderBy(x => x));
				return $"Agent assignment is blocked. Selected planner skills have no configured allowed agent profiles: {selectedSkillNames}.";
			}

			var assigneeProfile = AgentProfile.Load(assigneeAgentProfileId);
			if (assigneeProfile == null)
			{
				return $"Agent profile '{assigneeAgentProfileId:D}' not found.";
			}

			if (!allowedAgentProfileIds.Contains(assigneeProfile.Id))
			{
				// Allowed profile names are sorted for the message, and "(none)" is shown when the
				// lookup returns no names.
				var allowedProfileNames = AgentSkillHelper.GetAllowedProfileNameLookup(allowedAgentProfileIds)
					.Values
					.OrderBy(x => x)
					.ToList();

				var allowedProfilesLabel = allowedProfileNames.Any() ? string.Join(", ", allowedProfileNames) : "(none)";
				return $"Profile '{assigneeProfile.Name}' is not allowed by selected planner skills. Allowed profiles: {allowedProfilesLabel}.";
			}

			return null;
		}

		/// <summary>
		/// An agent counts as a planner if its profile name equals "Project Planner" or its name
		/// starts with "Project Planner - ", ignoring case either way.
		/// </summary>
		private static bool IsPlannerAgent(Agent agent)
		{
			if (agent == null)
			{
				return false;
			}

			if (!string.IsNullOrWhiteSpace(agent.ProfileName) &&
				agent.ProfileName.Equals("Project Planner", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return !string.IsNullOrWhiteSpace(agent.Name) &&
				agent.Name.StartsWith("Project Planner - ", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Every field is a string, so GUID parsing happens in ExecuteAsync, where each failure
		/// gets its own message.
		/// </summary>
		private class Args
		{
			[JsonProperty("taskId")]
			public string TaskId { get; set; }

			[JsonProperty("assigneeUserName")]
			public string AssigneeUserName { get; set; }

			[JsonProperty("assigneeAgentProfileId")]
			public string AssigneeAgentProfileId { get; set; }

			[JsonProperty("reason")]
			public string Reason { get; set; }
		}

		/// <summary>
		/// Serialized with default settings; the JsonProperty attributes fix the camel-case names.
		/// </summary>
		private class AssignTaskResponseDto
		{
			[JsonProperty("taskId")]
			public Guid TaskId { get; set; }

			[JsonProperty("assigneeUserName")]
			public string AssigneeUserName { get; set; }

			[JsonProperty("assigneeAgentProfileId")]
			public string AssigneeAgentProfileId { get; set; }

			[JsonProperty("executionState")]
			public string ExecutionState { get; set; }
		}
	}
}

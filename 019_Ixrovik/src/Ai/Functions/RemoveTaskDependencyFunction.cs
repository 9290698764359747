/*
 * Exposes a "remove-task-dependency" tool to the agent. ExecuteAsync checks that each supplied ID
 * is a GUID and builds a RemoveTaskDependencyRequest. It needs either dependencyId or both taskId
 * and dependsOnTaskId. It then resolves the caller's username and roles, calls
 * ITaskService.RemoveDependencyAsync, and returns the removed count as JSON plus a message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Removes one or more task dependency relationships.
	/// </summary>
	public class RemoveTaskDependencyFunction : BaseAgentFunction
	{
		private readonly ITaskService _taskService;

		public RemoveTaskDependencyFunction(ITraceLog traceLog, ITaskService taskService)
			: base(traceLog)
		{
			// A null task service fails at construction instead of at the first call.
			_taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
		}

		public override string FunctionName => "remove-task-dependency";

		public override string Description => "Removes task dependency relationships by dependencyId, or by taskId + dependsOnTaskId.";

		public override string DefaultFolderName => "Collaboration";

		/// <summary>
		/// No field is required in the schema because the allowed combinations are checked in
		/// ExecuteAsync.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					["dependencyId"] = new GptFunctionParameter
					{
						type = "string",
						description = "Dependency ID (GUID) to remove. Preferred when known."
					},
					["taskId"] = new GptFunctionParameter
					{
						type = "string",
						description = "Task ID (GUID). Use with dependsOnTaskId when dependencyId is unknown."
					},
					["dependsOnTaskId"] = new GptFunctionParameter
					{
						type = "string",
						description = "Task ID (GUID) that taskId depends on."
					},
					["dependencyType"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional filter when using taskId + dependsOnTaskId: BlockedBy or RelatedTo."
					}
				},
				required = new List<string>()
			});
		}

		public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			// Partial streaming arguments return null, so no dependency is removed before the call
			// is complete.
			if (!isComplete) return null;

			var parsed = ParseFunctionArgs<Args>(args);
			if (parsed == null)
				return ErrorResult("Invalid arguments", isComplete);

			// DependencyType is passed through as given, without validation here.
			var request = new RemoveTaskDependencyRequest
			{
				DependencyType = parsed.DependencyType
			};

			// A blank ID is ignored, but a non-blank value that is not a GUID ends the call with
			// an error naming that field.
			if (!string.IsNullOrWhiteSpace(parsed.DependencyId))
			{
				if (!Guid.TryParse(parsed.DependencyId, out var dependencyId))
					return ErrorResult("dependencyId must be a GUID", isComplete);
				request.DependencyId = dependencyId;
			}

			// Unlike project dependencies, taskId has no fallback from the agent context.
			if (!string.IsNullOrWhiteSpace(parsed.TaskId))
			{
				if (!Guid.TryParse(parsed.TaskId, out var taskId))
					return ErrorResult("taskId must be a GUID", isComplete);
				request.TaskId = taskId;
			}

			if (!string.IsNullOrWhiteSpace(parsed.DependsOnTaskId))
			{
				if (!Guid.TryParse(parsed.DependsOnTaskId, out var dependsOnTaskId))
					return ErrorResult("dependsOnTaskId must be a GUID", isComplete);
				request.DependsOnTaskId = dependsOnTaskId;
			}

			// For example, dependencyId alone passes, while taskId without dependsOnTaskId is
			// rejected. When every ID is given, all of them are set on the request.
			if (!request.DependencyId.HasValue && (!request.TaskId.HasValue || !request.DependsOnTaskId.HasValue))
				return ErrorResult("Provide dependencyId, or taskId + dependsOnTaskId", isComplete);

			// Roles are looked up from the resolved username, which comes from the user or the
			// context.
			var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
			var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

			try
			{
				var removedCount = await _taskService.RemoveDependencyAsync(request, username, roleNames);

				// One removal gives "Removed 1 task dependency" and two give "Removed 2 task
				// dependencies". Zero is reported as no match, not as an error.
				return new ToolCallResult
				{
					Json = JsonConvert.SerializeObject(new RemoveTaskDependencyResponseDto { RemovedCount = removedCount }),
					Message = removedCount > 0
						? $"Removed {removedCount} task dependenc{(removedCount == 1 ? "y" : "ies")}"
						: "No matching dependency found"
				};
			}
			catch (Exception ex)
			{
				// Service exceptions are returned as an error result instead of propagating.
				return new ToolCallResult
				{
					Error = $"Error removing task dependency: {ex.Message}"
				};
			}
		}

		/// <summary>
		/// IDs stay as strings so each field's GUID format can be checked and reported by name.
		/// </summary>
		private class Args
		{
			[JsonProperty("dependencyId")]
			public string? DependencyId { get; set; }

			[JsonProperty("taskId")]
			public string? TaskId { get; set; }

			[JsonProperty("dependsOnTaskId")]
			public string? DependsOnTaskId { get; set; }

			[JsonProperty("dependencyType")]
			public string? DependencyType { get; set; }
		}

		/// <summary>
		/// Serialized as {"removedCount":n} into the result's Json.
		/// </summary>
		private class RemoveTaskDependencyResponseDto
		{
			[JsonProperty("removedCount")]
			public int RemovedCount { get; set; }
		}
	}
}

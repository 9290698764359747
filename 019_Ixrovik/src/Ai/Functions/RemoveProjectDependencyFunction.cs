/*
 * Exposes a "remove-project-dependency" tool to the agent. ExecuteAsync checks that each supplied
 * ID is a GUID and builds a RemoveProjectDependencyRequest. It accepts either a dependency ID or a
 * projectId plus dependsOnProjectId pair, and projectId may come from the agent context's
 * additional data. It then resolves the caller's username and roles, hands the request to
 * ITaskService, and returns the removed count both as JSON and as a message.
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
	/// Removes subproject dependency relationships.
	/// </summary>
	public class RemoveProjectDependencyFunction : BaseAgentFunction
	{
		private readonly ITaskService _taskService;

		public RemoveProjectDependencyFunction(ITraceLog traceLog, ITaskService taskService)
			: base(traceLog)
		{
			// A null task service fails at construction instead of at the first call.
			_taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
		}

		public override string FunctionName => "remove-project-dependency";

		public override string Description => "Removes subproject dependency relationships by projectDependencyId, or by projectId + dependsOnProjectId.";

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
					["projectDependencyId"] = new GptFunctionParameter
					{
						type = "string",
						description = "Project dependency ID (GUID) to remove. Preferred when known."
					},
					["projectId"] = new GptFunctionParameter
					{
						type = "string",
						description = "Dependent project ID (GUID). Optional if available in context additionalData.projectId."
					},
					["dependsOnProjectId"] = new GptFunctionParameter
					{
						type = "string",
						description = "Upstream project ID (GUID) that projectId depends on."
					},
					["dependencyType"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional filter when using projectId + dependsOnProjectId. Currently BlockedBy."
					}
				},
				required = new List<string>()
			});
		}

		public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			// Partial streaming arguments return null, so nothing is removed before the call is
			// complete.
			if (!isComplete) return null;

			var parsed = ParseFunctionArgs<Args>(args);
			if (parsed == null)
				return ErrorResult("Invalid arguments", isComplete);

			// DependencyType is passed through as given, without validation here.
			var request = new RemoveProjectDependencyRequest
			{
				DependencyType = parsed.DependencyType
			};

			// A blank ID is ignored, but a non-blank value that is not a GUID stops the call with
			// an error.
			if (!string.IsNullOrWhiteSpace(parsed.ProjectDependencyId))
			{
				if (!Guid.TryParse(parsed.ProjectDependencyId, out var projectDependencyId))
					return ErrorResult("projectDependencyId must be a GUID", isComplete);
				request.ProjectDependencyId = projectDependencyId;
			}

			// An explicit projectId argument wins. The context's "projectId" entry is used only
			// when the argument is blank, and its text must still parse as a GUID.
			var projectIdString = parsed.ProjectId;
			if (string.IsNullOrWhiteSpace(projectIdString) &&
				context?.Agent?.Context?.AdditionalData != null &&
				context.Agent.Context.AdditionalData.TryGetValue("projectId", out var pidObj) &&
				pidObj != null)
			{
				projectIdString = pidObj.ToString();
			}

			if (!string.IsNullOrWhiteSpace(projectIdString))
			{
				if (!Guid.TryParse(projectIdString, out var projectId))
					return ErrorResult("projectId must be a GUID", isComplete);
				request.ProjectId = projectId;
			}

			if (!string.IsNullOrWhiteSpace(parsed.DependsOnProjectId))
			{
				if (!Guid.TryParse(parsed.DependsOnProjectId, out var dependsOnProjectId))
					return ErrorResult("dependsOnProjectId must be a GUID", isComplete);
				request.DependsOnProjectId = dependsOnProjectId;
			}

			// For example, projectDependencyId alone is enough, while projectId without
			// dependsOnProjectId is rejected. When every ID is given, all of them are set on the
			// request.
			if (!request.ProjectDependencyId.HasValue && (!request.ProjectId.HasValue || !request.DependsOnProjectId.HasValue))
				return ErrorResult("Provide projectDependencyId, or projectId + dependsOnProjectId", isComplete);

			// Roles are looked up from the resolved username, which comes from the user or the
			// context.
			var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
			var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

			try
			{
				var removedCount = await _taskService.RemoveProjectDependencyAsync(request, username, roleNames);

				// One removal gives "Removed 1 project dependency" and three give "Removed 3
				// project dependencies". Zero is reported as no match, not as an error.
				return new ToolCallResult
				{
					Json = JsonConvert.SerializeObject(new RemoveProjectDependencyResponseDto { RemovedCount = removedCount }),
					Message = removedCount > 0
						? $"Removed {removedCount} project dependenc{(removedCount == 1 ? "y" : "ies")}"
						: "No matching project dependency found"
				};
			}
			catch (Exception ex)
			{
				// Service exceptions are returned as an error result instead of propagating.
				return new ToolCallResult
				{
					Error = $"Error removing project dependency: {ex.Message}"
				};
			}
		}

		/// <summary>
		/// IDs stay as strings so each field's GUID format can be checked and reported by name.
		/// </summary>
		private class Args
		{
			[JsonProperty("projectDependencyId")]
			public string? ProjectDependencyId { get; set; }

			[JsonProperty("projectId")]
			public string? ProjectId { get; set; }

			[JsonProperty("dependsOnProjectId")]
			public string? DependsOnProjectId { get; set; }

			[JsonProperty("dependencyType")]
			public string? DependencyType { get; set; }
		}

		/// <summary>
		/// Serialized as {"removedCount":n} into the result's Json.
		/// </summary>
		private class RemoveProjectDependencyResponseDto
		{
			[JsonProperty("removedCount")]
			public int RemovedCount { get; set; }
		}
	}
}

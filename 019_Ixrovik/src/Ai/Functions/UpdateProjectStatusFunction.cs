/*
 * Exposes a tool the agent can call to change the lifecycle status of a task-board project.
 * ExecuteAsync checks the project id and checks the status against a fixed set that ignores case.
 * It then resolves the caller's username, display name and roles, and passes a status-only update
 * request to the task service. The reply is the project id and resulting status as JSON.
 */
namespace Ixrovik.Ai.Functions;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

public class UpdateProjectStatusFunction : BaseAgentFunction {
    /// <summary>
    /// Lookups ignore case, so "active" or "ARCHIVED" are accepted; the set is static and shared by
    /// every instance.
    /// </summary>
    private static readonly HashSet<string> ValidStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "Planning",
        "Active",
        "Finished",
        "Archived"
    };
    private readonly ITaskService _taskService;

    public UpdateProjectStatusFunction(ITraceLog traceLog, ITaskService taskService) : base(traceLog) {
        // The task service is mandatory; a null one fails at construction time, not at the first
        // call.
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
    }

    public override string FunctionName => "update-project-status";
    public override string Description => "Updates the lifecycle status of an existing task-board project.";
    public override string DefaultFolderName => "Collaboration";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) {
        var parameters = new GptFunctionParameters {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>() {
                { "projectId", new GptFunctionParameter {
                    type = "string",
                    description = "Project ID (GUID)"
                }},
                { "status", new GptFunctionParameter {
                    type = "string",
                    description = "New project status: Planning, Active, Finished, Archived"
                }}
            },
            required = new List<string> { "projectId", "status" }
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string? args, string? callId, bool isComplete, AgentFunctionCallContext context, User? user = null) {
        if (!isComplete) return null;

        var parsed = ParseFunctionArgs<Args>(args);
        if (parsed == null) return ErrorResult("Invalid arguments", isComplete);

        // Guid.Empty parses successfully, so it needs its own check after TryParse.
        if (!Guid.TryParse(parsed.ProjectId, out var projectId)) return ErrorResult("projectId must be a GUID", isComplete);
        if (projectId == Guid.Empty) return ErrorResult("projectId must not be empty", isComplete);
        if (string.IsNullOrWhiteSpace(parsed.Status)) return ErrorResult("status is required", isComplete);

        // The status is trimmed before the lookup, so " Active " passes. Its casing is kept as
        // received, so "active" is sent to the service as "active".
        parsed.Status = parsed.Status.Trim();
        if (!ValidStatuses.Contains(parsed.Status)) {
            return ErrorResult("status must be one of: Planning, Active, Finished, Archived. Received '" + parsed.Status + "'", isComplete);
        }

        // The identity for the update comes from the helper, which is given both the explicit user
        // and the call context; role names are resolved from the username alone.
        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var userDisplayName = TaskFunctionUserContextHelper.ResolveDisplayName(user, username);
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);
        try {
            // The request sets only ProjectId and Status, so no other project field is supplied.
            var updated = await _taskService.UpdateProjectAsync(new UpdateProjectRequest {
                ProjectId = projectId,
                Status = parsed.Status
            }, username, userDisplayName, roleNames);

            // The reply reads the id and status back from the project the service returned instead
            // of echoing the request, so it shows the value the service holds after the update.
            var payload = new UpdateProjectStatusResponseDto {
                ProjectId = updated.Project.ProjectId,
                Status = updated.Project.Status
            };

            return new ToolCallResult {
                Json = JsonConvert.SerializeObject(payload),
                Message = $"Updated project {updated.Project.ProjectId} status to {updated.Project.Status}"
            };
        } catch (Exception ex) {
            // Any exception from the service, or from reading its result, is returned as an error
            // prefixed with context.
            return new ToolCallResult {
                Error = "Error updating project status: " + ex.Message
            };
        }
    }

    private class Args {
        [JsonProperty("projectId")]
        public string? ProjectId { get; set; }
        [JsonProperty("status")]
        public string? Status { get; set; }
    }

    private class UpdateProjectStatusResponseDto {
        [JsonProperty("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("status")]
        public string? Status { get; set; }
    }
}

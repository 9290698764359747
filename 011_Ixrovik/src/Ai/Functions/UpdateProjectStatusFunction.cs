/*
 * Lets an agent change the lifecycle status of a task-board project. ExecuteAsync checks that
 * projectId is a non-empty GUID and that status is one of four names, ignoring case. It resolves
 * the caller's user name, display name and roles from the user and context. It then asks the task
 * orchestrator to update the project. It returns the project ID and status as the orchestrator
 * reports them, as both JSON and a message.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

public class UpdateProjectStatusFunction : BaseAgentFunction
{
    /// <summary>
    /// The comparison ignores case, so "active" and "ACTIVE" pass the check.
    /// </summary>
    private static readonly HashSet<string> ValidStatuses = new(StringComparer.OrdinalIgnoreCase)
        { "Planning", "Active", "Finished", "Archived" };
    private readonly TaskOrchestratorService _taskOrchestrator;

    public UpdateProjectStatusFunction(ITraceLog traceLog, TaskOrchestratorService taskOrchestrator)
        : base(traceLog)
    {
        // Without an orchestrator the function cannot work, so construction fails at once.
        _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
    }

    public override string FunctionName => "update-project-status";
    public override string Description => "Updates the lifecycle status of an existing task-board project.";
    public override string DefaultFolderName => "Collaboration";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["projectId"] = new() { type = "string", description = "Project ID (GUID)" },
                ["status"] = new() { type = "string", description = "New project status: Planning, Active, Finished, Archived" }
            },
            required = new List<string> { "projectId", "status" }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
        AgentFunctionCallContext context, User user = null)
    {
        // No result is produced until isComplete is true.
        if (!isComplete)
            return null;

        var parsed = ParseFunctionArgs<Args>(args);
        if (parsed == null)
            return ErrorResult("Invalid arguments", isComplete);
        if (!Guid.TryParse(parsed.ProjectId, out var projectId))
            return ErrorResult("projectId must be a GUID", isComplete);
        if (projectId == Guid.Empty)
            return ErrorResult("projectId must not be empty", isComplete);
        // The status is trimmed before both checks, so " Finished " is accepted as "Finished". It
        // is sent with its case as given.
        parsed.Status = parsed.Status?.Trim();
        if (string.IsNullOrWhiteSpace(parsed.Status))
            return ErrorResult("status is required", isComplete);
        if (!ValidStatuses.Contains(parsed.Status))
            return ErrorResult($"status must be one of: Planning, Active, Finished, Archived. Received '{parsed.Status}'", isComplete);

        // The user name, display name and roles are worked out before the orchestrator call and
        // passed along with the request.
        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var displayName = TaskFunctionUserContextHelper.ResolveDisplayName(user, username);
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

        try
        {
            var project = await _taskOrchestrator.UpdateProjectAsync(new UpdateProjectRequest
            {
                ProjectId = projectId,
                Status = parsed.Status
            }, username, displayName, roleNames);

            // The response takes the ID and status from the project the orchestrator returns, not
            // from the request, so it shows what was stored.
            var response = new UpdateProjectStatusResponseDto
            {
                ProjectId = project.Project.ProjectId,
                Status = project.Project.Status
            };

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(response),
                Message = $"Updated project {project.Project.ProjectId} status to {project.Project.Status}"
            };
        }
        catch (Exception ex)
        {
            // Orchestrator failures are returned as text without being logged.
            return new ToolCallResult { Error = $"Error updating project status: {ex.Message}" };
        }
    }

    private class Args
    {
        [JsonProperty("projectId")] public string ProjectId { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    private class UpdateProjectStatusResponseDto
    {
        [JsonProperty("projectId")] public Guid ProjectId { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }
}

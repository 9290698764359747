/*
 * Serves the agent tool that lists task dependency rows for one project. The project id comes from
 * the arguments or, failing that, from the agent context's additional data. Optional task and type
 * filters and a row limit are then applied to whatever the task service returns for the caller's
 * username and roles. The answer is a small response object holding the project id, the returned
 * row count and the rows, plus a readable message, and service failures are caught and turned into
 * an error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

public class GetTaskDependenciesFunction : BaseAgentFunction
{
    private readonly ITaskService _taskService;

    public GetTaskDependenciesFunction(ITraceLog traceLog, ITaskService taskService) : base(traceLog)
    {
        // A missing task service fails at construction with ArgumentNullException rather than on
        // the first call.
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
    }

    public override string FunctionName => "get-task-dependencies";

    public override string Description =>
        "Returns dependency relationships for a project, with optional filtering by task and type.";

    public override string DefaultFolderName => "Collaboration";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["projectId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Project ID (GUID). Optional if available in context additionalData.projectId."
                },
                ["taskId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional source task ID (GUID) to filter dependencies where TaskId matches."
                },
                ["dependencyType"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional dependency type filter: BlockedBy or RelatedTo."
                },
                ["limit"] = new GptFunctionParameter
                {
                    type = "number",
                    description = "Optional maximum number of rows to return (default: 200)."
                }
            },
            required = new List<string>()
        });
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete,
        AgentFunctionCallContext context, User? user = null)
    {
        if (!isComplete)
        {
            return null;
        }

        // Blank arguments are treated as an empty argument set, so a call with no arguments can
        // still succeed when the project id is available from context. Only non-blank text that
        // fails to parse yields "Invalid arguments".
        var parsed = string.IsNullOrWhiteSpace(args)
            ? new Args()
            : ParseFunctionArgs<Args>(args);
        if (parsed == null)
        {
            return ErrorResult("Invalid arguments", isComplete);
        }

        var projectIdStr = parsed.ProjectId;
        // The context value is used only when the projectId argument is blank. For example,
        // arguments {} with additionalData projectId holding a GUID use that GUID, whereas an
        // explicit but malformed projectId argument is kept and fails the parse below.
        if (string.IsNullOrWhiteSpace(projectIdStr) &&
            context?.Agent?.Context?.AdditionalData != null &&
            context.Agent.Context.AdditionalData.TryGetValue("projectId", out var projectIdObj) &&
            projectIdObj != null)
        {
            projectIdStr = projectIdObj.ToString();
        }

        if (string.IsNullOrWhiteSpace(projectIdStr) || !Guid.TryParse(projectIdStr, out var projectId))
        {
            return ErrorResult("projectId must be provided (GUID) or available in agent context additionalData.projectId", isComplete);
        }

        // The task filter stays null when taskId is blank. A non-blank value that is not a GUID
        // stops the call rather than being ignored.
        Guid? filterTaskId = null;
        if (!string.IsNullOrWhiteSpace(parsed.TaskId))
        {
            if (!Guid.TryParse(parsed.TaskId, out var parsedTaskId))
            {
                return ErrorResult("taskId must be a GUID", isComplete);
            }

            filterTaskId = parsedTaskId;
        }

        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var roles = TaskFunctionUserContextHelper.ResolveRoleNames(username);

        try
        {
            // A null result from the service is replaced by an empty list, so the filters below
            // never see null.
            IEnumerable<TaskDependency> dependencies = await _taskService.GetDependenciesAsync(projectId, username, roles)
                               ?? new List<TaskDependency>();

            // Filters are composed lazily and run only when the rows are materialized. The type
            // match ignores case, so "blockedby" matches "BlockedBy".
            if (filterTaskId.HasValue)
            {
                dependencies = dependencies.Where(d => d.TaskId == filterTaskId.Value);
            }

            if (!string.IsNullOrWhiteSpace(parsed.DependencyType))
            {
                dependencies = dependencies.Where(d => string.Equals(
                    d.DependencyType,
                    parsed.DependencyType,
                    StringComparison.OrdinalIgnoreCase));
            }

            // A null Limit does not compare as greater than zero, so a missing limit, 0 or -5 all
            // give 200, while 10 gives 10. The limit is applied after filtering, so Count reports
            // the rows returned, not the total before the cut.
            var limit = parsed.Limit > 0 ? parsed.Limit.Value : 200;
            var rows = dependencies
                .Take(limit)
                .Select(d => new DependencyRowDto
                {
                    DependencyId = d.DependencyId,
                    TaskId = d.TaskId,
                    DependsOnTaskId = d.DependsOnTaskId,
                    DependencyType = d.DependencyType
                })
                .ToList();

            var response = new GetTaskDependenciesResponse
            {
                ProjectId = projectId,
                Count = rows.Count,
                Dependencies = rows
            };

            // The message uses the singular only for exactly one row: 1 gives "Found 1 task
            // dependency", while 0 or 3 give "dependencies".
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(response),
                Message = $"Found {rows.Count} task dependenc{(rows.Count == 1 ? "y" : "ies")}"
            };
        }
        catch (Exception ex)
        {
            // Because ToList runs inside the try, errors raised while the lazy filters enumerate
            // the service result are caught here too. Only the exception message is returned.
            return new ToolCallResult
            {
                Error = $"Error getting task dependencies: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Incoming argument shape, in which every field is optional and nullable. This is what lets a
    /// blank argument string map to a plain new Args().
    /// </summary>
    private class Args
    {
        [JsonProperty("projectId")]
        public string? ProjectId { get; set; }

        [JsonProperty("taskId")]
        public string? TaskId { get; set; }

        [JsonProperty("dependencyType")]
        public string? DependencyType { get; set; }

        [JsonProperty("limit")]
        public int? Limit { get; set; }
    }

    /// <summary>
    /// The row and envelope types below fix their JSON names to camelCase through their attributes,
    /// independent of the serializer's default naming.
    /// </summary>
    private class DependencyRowDto
    {
        [JsonProperty("dependencyId")]
        public Guid DependencyId { get; set; }

        [JsonProperty("taskId")]
        public Guid TaskId { get; set; }

        [JsonProperty("dependsOnTaskId")]
        public Guid DependsOnTaskId { get; set; }

        [JsonProperty("dependencyType")]
        public string DependencyType { get; set; }
    }

    private class GetTaskDependenciesResponse
    {
        [JsonProperty("projectId")]
        public Guid ProjectId { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("dependencies")]
        public List<DependencyRowDto> Dependencies { get; set; }
    }
}

/*
 * Exposes a "get-task-dependencies" agent tool that lists dependency rows for one project. The
 * rows can be narrowed to one source task and one dependency type, and are capped in count. The
 * project ID comes from the arguments or, failing that, from the agent context's AdditionalData
 * under "projectId". The caller's username and role names come from TaskFunctionUserContextHelper
 * and go with the project ID to ITaskService.GetDependenciesAsync. The returned rows are then
 * filtered, capped and mapped to small DTOs serialized with Newtonsoft. Every parameter is
 * optional, so an empty argument string is valid input.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class GetTaskDependenciesFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public GetTaskDependenciesFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "get-task-dependencies";
        public override string Description => "Returns dependency relationships for a project, with optional filtering by task and type.";
        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["projectId"] = new GptFunctionParameter { type = "string", description = "Project ID (GUID). Optional if available in context additionalData.projectId." },
                    ["taskId"] = new GptFunctionParameter { type = "string", description = "Optional source task ID (GUID) to filter dependencies where TaskId matches." },
                    ["dependencyType"] = new GptFunctionParameter { type = "string", description = "Optional dependency type filter: BlockedBy or RelatedTo." },
                    ["limit"] = new GptFunctionParameter { type = "number", description = "Optional maximum number of rows to return (default: 200)." }
                },
                required = new List<string>()
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete) return null;

            // Blank arguments mean "all defaults" rather than an error; non-blank text that fails
            // to parse yields null and the error below.
            var parsed = string.IsNullOrWhiteSpace(args) ? new Args() : ParseFunctionArgs<Args>(args);
            if (parsed == null) return ErrorResult("Invalid arguments", isComplete);

            var projectIdString = parsed.ProjectId;
            // The explicit argument wins: the context is read only when projectId is blank, and
            // its value is turned into text with ToString, so a stored Guid or a stored string
            // both work.
            if (string.IsNullOrWhiteSpace(projectIdString) && context?.Agent?.Context?.AdditionalData != null &&
                context.Agent.Context.AdditionalData.TryGetValue("projectId", out var pidObj) && pidObj != null)
            {
                projectIdString = pidObj.ToString();
            }

            // A project ID missing from both sources, or one that is not a GUID, gives a single
            // error naming both places it can come from.
            if (string.IsNullOrWhiteSpace(projectIdString) || !Guid.TryParse(projectIdString, out var projectId))
                return ErrorResult("projectId must be provided (GUID) or available in agent context additionalData.projectId", isComplete);

            // A null taskId means no task filter. A taskId that is present but not a GUID is
            // rejected rather than silently ignored.
            Guid? taskId = null;
            if (!string.IsNullOrWhiteSpace(parsed.TaskId))
            {
                if (!Guid.TryParse(parsed.TaskId, out var parsedTaskId))
                    return ErrorResult("taskId must be a GUID", isComplete);
                taskId = parsedTaskId;
            }

            // The resolved username and its role names are passed to the service together with the
            // project ID.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                var dependencies = await _taskService.GetDependenciesAsync(projectId, username, roleNames);
                // A null result from the service is treated as an empty list, so the filters below
                // and the count still work and give 0.
                IEnumerable<Ixrovik.Models.TaskDependency> filtered = dependencies ?? new List<Ixrovik.Models.TaskDependency>();

                // Filters on the source side (TaskId), so rows where the given task is only the
                // DependsOnTaskId target are left out.
                if (taskId.HasValue)
                    filtered = filtered.Where(d => d.TaskId == taskId.Value);

                // Comparison ignores case, so "blockedby" matches "BlockedBy"; any other text
                // matches no row and gives an empty list, not an error.
                if (!string.IsNullOrWhiteSpace(parsed.DependencyType))
                    filtered = filtered.Where(d => string.Equals(d.DependencyType, parsed.DependencyType, StringComparison.OrdinalIgnoreCase));

                // A missing or non-positive limit becomes 200 (null → 200, 0 → 200, -5 → 200, 50 →
                // 50).
                var limit = (parsed.Limit.HasValue && parsed.Limit.Value > 0) ? parsed.Limit.Value : 200;
                // Take runs after both filters, so the cap counts matching rows only; ToList fixes
                // the result so Count below is the capped number.
                var items = filtered
                    .Take(limit)
                    .Select(d => new DependencyRowDto
                    {
                        DependencyId = d.DependencyId,
                        TaskId = d.TaskId,
                        DependsOnTaskId = d.DependsOnTaskId,
                        DependencyType = d.DependencyType
                    })
                    .ToList();

                // Count is the number of rows returned after the cap, which can be lower than the
                // total number of matches.
                var response = new GetTaskDependenciesResponse
                {
                    ProjectId = projectId,
                    Count = items.Count,
                    Dependencies = items
                };

                // The message picks singular or plural: 1 → "1 task dependency", 0 or 3 → "task
                // dependencies".
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = $"Found {items.Count} task dependenc{(items.Count == 1 ? "y" : "ies")}"
                };
            }
            catch (Exception ex)
            {
                // Any exception from the service or the filtering comes back to the model as an
                // error text with the exception message; it is not logged here.
                return new ToolCallResult { Error = "Error getting task dependencies: " + ex.Message };
            }
        }

        /// <summary>
        /// Argument shape bound by Newtonsoft through the JsonProperty names; Limit is nullable so
        /// a missing key stays null, and null and non-positive values both fall back to 200.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")] public string ProjectId { get; set; }
            [JsonProperty("taskId")] public string TaskId { get; set; }
            [JsonProperty("dependencyType")] public string DependencyType { get; set; }
            [JsonProperty("limit")] public int? Limit { get; set; }
        }

        /// <summary>
        /// One returned row, with camelCase JSON names matching the argument naming.
        /// </summary>
        private class DependencyRowDto
        {
            [JsonProperty("dependencyId")] public Guid DependencyId { get; set; }
            [JsonProperty("taskId")] public Guid TaskId { get; set; }
            [JsonProperty("dependsOnTaskId")] public Guid DependsOnTaskId { get; set; }
            [JsonProperty("dependencyType")] public string DependencyType { get; set; }
        }

        /// <summary>
        /// Response envelope: the resolved project, the post-cap row count and the rows.
        /// </summary>
        private class GetTaskDependenciesResponse
        {
            [JsonProperty("projectId")] public Guid ProjectId { get; set; }
            [JsonProperty("count")] public int Count { get; set; }
            [JsonProperty("dependencies")] public List<DependencyRowDto> Dependencies { get; set; }
        }
    }
}

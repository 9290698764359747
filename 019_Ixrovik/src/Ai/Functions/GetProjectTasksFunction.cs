/*
 * Answers an agent tool call with the tasks of one project, optionally filtered by status and task
 * type and capped in number. ExecuteAsync takes the project id from the arguments or, failing
 * that, from the agent context's additional data. It confirms the project is in the caller's
 * accessible list, loads all of the project's tasks and narrows them lazily before materializing
 * at most the limit. Each task is copied into a DTO whose JSON names are fixed by attributes,
 * including resultData, and the response is serialized together with its count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Sitecore.PageOperations;
using Ixrovik.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Ixrovik.Ai.Functions
{
    public class GetProjectTasksFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public GetProjectTasksFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            // A null task service fails at construction, so ExecuteAsync never has to null-check
            // it.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "get-project-tasks";

        public override string Description =>
            "Returns all tasks for a project, including the plan task with its resultData content. Use this to read the current project plan or browse the full task list.";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// The required list is empty, but a project id must still come from the arguments or from
        /// the agent context, or execution fails.
        /// </summary>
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
                        description = "Project ID (GUID). Optional if the agent context includes additionalData.projectId."
                    },
                    ["status"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional status filter (Todo, InProgress, Review, Done). Returns all statuses if omitted."
                    },
                    ["taskType"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional task type filter (Plan, Task). Returns all types if omitted."
                    },
                    ["limit"] = new GptFunctionParameter
                    {
                        type = "number",
                        description = "Optional max number of tasks to return (default: 200)."
                    }
                },
                required = new List<string>()
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(
            string args,
            string? callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User? user = null)
        {
            // Nothing is parsed or fetched until the call is marked complete.
            if (!isComplete)
                return null;

            // Empty arguments become a default Args, which then relies on the agent context for
            // the project id.
            var parsed = string.IsNullOrWhiteSpace(args)
                ? new Args()
                : ParseFunctionArgs<Args>(args);

            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);

            var projectIdString = parsed.ProjectId;
            // An explicit projectId argument wins. The context value is used only when the
            // argument is blank, and it is converted with ToString, so any stored object whose
            // text is a GUID works.
            if (string.IsNullOrWhiteSpace(projectIdString) && context?.Agent?.Context?.AdditionalData != null &&
                context.Agent.Context.AdditionalData.TryGetValue("projectId", out var pidObj) &&
                pidObj != null)
            {
                projectIdString = pidObj.ToString();
            }

            // A missing id and an unparsable id produce the same error message.
            if (string.IsNullOrWhiteSpace(projectIdString) || !Guid.TryParse(projectIdString, out var projectId))
            {
                return ErrorResult("projectId must be provided (GUID) or available in agent context additionalData.projectId", isComplete);
            }

            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // GetProjectTasksAsync below takes only the project id, so this membership check
                // in the caller's accessible list is the only per-user gate in this method.
                var accessibleProjects = await _taskService.GetProjectsAsync(username, roleNames, false) ?? new List<ProjectWithPermission>();
                if (!accessibleProjects.Any(p => p.Project.ProjectId == projectId))
                    return ErrorResult("Project not found or not accessible", isComplete);

                var allTasks = await _taskService.GetProjectTasksAsync(projectId);
                // A null task list is treated as empty, which yields a successful response with
                // Count 0.
                IEnumerable<Models.TaskItem> filtered = allTasks ?? new List<Models.TaskItem>();

                if (!string.IsNullOrWhiteSpace(parsed.Status))
                {
                    filtered = filtered.Where(t => string.Equals(t.Status, parsed.Status, StringComparison.OrdinalIgnoreCase));
                }

                // TaskType uses the same exact, case-insensitive match. Both filters stay lazy
                // until ToList.
                if (!string.IsNullOrWhiteSpace(parsed.TaskType))
                {
                    filtered = filtered.Where(t => string.Equals(t.TaskType, parsed.TaskType, StringComparison.OrdinalIgnoreCase));
                }

                // Only a positive limit is honoured. Null, 0 or -5 all become 200, and 10 keeps
                // the first 10 matches.
                var limit = parsed.Limit is > 0 ? parsed.Limit.Value : 200;
                // Take runs after the filters, so the limit counts matching tasks in the order the
                // service returned them.
                var items = filtered
                    .Take(limit)
                    .Select(t => new GetProjectTasksTaskDto
                    {
                        TaskId = t.TaskId,
                        ProjectId = t.ProjectId,
                        ParentTaskId = t.ParentTaskId,
                        TaskType = t.TaskType,
                        Title = t.Title,
                        Description = t.Description,
                        Status = t.Status,
                        Priority = t.Priority,
                        DueDate = t.DueDate,
                        SortOrder = t.SortOrder,
                        AssigneeType = t.AssigneeType,
                        AssigneeId = t.AssigneeId,
                        ResultData = t.ResultData
                    })
                    .ToList();

                // Count is taken after the cap, so a Count equal to the limit does not say whether
                // more tasks matched.
                var response = new GetProjectTasksResponse
                {
                    ProjectId = projectId,
                    Count = items.Count,
                    Tasks = items
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = $"Found {items.Count} task(s)"
                };
            }
            catch (Exception ex)
            {
                // Any exception from the service calls is reported through Error with its message
                // and is not rethrown.
                return new ToolCallResult { Error = $"Error getting project tasks: {ex.Message}" };
            }
        }

        /// <summary>
        /// All fields are nullable so that absent filters can be told apart from supplied values.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")]
            public string? ProjectId { get; set; }

            [JsonProperty("status")]
            public string? Status { get; set; }

            [JsonProperty("taskType")]
            public string? TaskType { get; set; }

            [JsonProperty("limit")]
            public int? Limit { get; set; }
        }

        /// <summary>
        /// Per-task JSON shape. ResultData is passed through as a string, which is how the plan
        /// content reaches the caller.
        /// </summary>
        private class GetProjectTasksTaskDto
        {
            [JsonProperty("taskId")]
            public Guid TaskId { get; set; }

            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("parentTaskId")]
            public Guid? ParentTaskId { get; set; }

            [JsonProperty("taskType")]
            public string? TaskType { get; set; }

            [JsonProperty("title")]
            public string? Title { get; set; }

            [JsonProperty("description")]
            public string? Description { get; set; }

            [JsonProperty("status")]
            public string? Status { get; set; }

            [JsonProperty("priority")]
            public string? Priority { get; set; }

            [JsonProperty("dueDate")]
            public DateTime? DueDate { get; set; }

            [JsonProperty("sortOrder")]
            public int SortOrder { get; set; }

            [JsonProperty("executionState")]
            public string? ExecutionState { get; set; }

            [JsonProperty("assigneeType")]
            public string? AssigneeType { get; set; }

            [JsonProperty("assigneeId")]
            public string? AssigneeId { get; set; }

            [JsonProperty("resultData")]
            public string? ResultData { get; set; }
        }

        /// <summary>
        /// Carries the resolved project id, so a caller who relied on the context id can see which
        /// project was read.
        /// </summary>
        private class GetProjectTasksResponse
        {
            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("count")]
            public int Count { get; set; }

            [JsonProperty("tasks")]
            public List<GetProjectTasksTaskDto> Tasks { get; set; }
        }
    }
}

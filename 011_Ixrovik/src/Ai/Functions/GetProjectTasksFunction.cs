/*
 * Answers an agent tool call with the tasks of one project, taken from the projectId argument or,
 * when that is blank, from additionalData.projectId in the agent context. ExecuteAsync fetches the
 * project's tasks once and applies optional case-insensitive status and task-type filters. It then
 * caps the list at a limit and maps each task to a DTO that carries its resultData. The result is
 * serialized into the ToolCallResult Json, and failures while fetching or mapping come back as an
 * Error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Lists project tasks including decomposed sub-tasks and resultData (plan when taskType is Plan).
    /// </summary>
    public class GetProjectTasksFunction : BaseAgentFunction
    {
        /// <summary>
        /// Source of the project's tasks; it is set once in the constructor and cannot be null
        /// afterwards.
        /// </summary>
        private readonly ITaskService _taskService;

        public GetProjectTasksFunction(
            ITraceLog traceLog,
            ITaskService taskService)
            : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "get-project-tasks";
        public override string Description => "Returns all tasks for a project, including the plan task with its resultData content. Use this to read the current project plan or browse the full task list.";

        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // The required list is empty because projectId can come from the agent context and the
            // other three arguments are filters.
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

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Nothing is done until the arguments are complete.
            if (!isComplete)
                return null;

            // Blank arguments give an Args with every field null, which means no filters and the
            // default limit.
            var parsed = string.IsNullOrWhiteSpace(args)
                ? new Args()
                : ParseFunctionArgs<Args>(args);

            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);

            var projectIdRaw = parsed.ProjectId;
            // The context value is consulted only when the argument is blank, so an explicit
            // projectId always takes precedence.
            if (string.IsNullOrWhiteSpace(projectIdRaw))
            {
                if (context?.Agent?.Context?.AdditionalData != null &&
                    context.Agent.Context.AdditionalData.TryGetValue("projectId", out var ctxProjectId) &&
                    ctxProjectId != null)
                {
                    // The stored value is converted with ToString, so any object whose text form
                    // is a GUID is accepted.
                    projectIdRaw = ctxProjectId.ToString();
                }
            }

            // A missing id and an id that is not a GUID produce the same error.
            if (string.IsNullOrWhiteSpace(projectIdRaw) || !Guid.TryParse(projectIdRaw, out var projectId))
            {
                return ErrorResult(
                    "projectId must be provided (GUID) or available in agent context additionalData.projectId",
                    isComplete);
            }

            try
            {
                // The tasks are fetched by project id alone and kept as an IEnumerable, so the
                // filters below are composed lazily and only run at ToList.
                IEnumerable<Ixrovik.Models.TaskItem> tasks = await _taskService.GetProjectTasksAsync(projectId)
                    ?? new List<Ixrovik.Models.TaskItem>();

                if (!string.IsNullOrWhiteSpace(parsed.Status))
                {
                    // Matching ignores case, so "done" selects tasks stored as "Done"; a task with
                    // a null Status never matches a given filter.
                    tasks = tasks.Where(t => string.Equals(
                        t.Status,
                        parsed.Status,
                        StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(parsed.TaskType))
                {
                    // The task-type filter works the same way and combines with the status filter
                    // as an AND.
                    tasks = tasks.Where(t => string.Equals(
                        t.TaskType,
                        parsed.TaskType,
                        StringComparison.OrdinalIgnoreCase));
                }

                // A missing, zero or negative limit falls back to 200. For example, limit 0 gives
                // 200 and limit 5 gives 5.
                var limit = parsed.Limit.HasValue && parsed.Limit.Value > 0
                    ? parsed.Limit.Value
                    : 200;

                // Take runs after the filters, so the limit counts only matching tasks, in the
                // order the service returned them.
                var items = tasks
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

                // Count equals the number of returned items, after filtering and the limit.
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
                // Exceptions from the fetch or from the deferred filtering surface here as an
                // Error with the exception message.
                return new ToolCallResult { Error = $"Error getting project tasks: {ex.Message}" };
            }
        }

        /// <summary>
        /// Raw tool arguments; every field stays null when omitted.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")] public string ProjectId { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("taskType")] public string TaskType { get; set; }
            [JsonProperty("limit")] public int? Limit { get; set; }
        }

        /// <summary>
        /// Per-task output row; resultData is copied through unchanged.
        /// </summary>
        private class GetProjectTasksTaskDto
        {
            [JsonProperty("taskId")] public Guid TaskId { get; set; }
            [JsonProperty("projectId")] public Guid ProjectId { get; set; }
            [JsonProperty("parentTaskId")] public Guid? ParentTaskId { get; set; }
            [JsonProperty("taskType")] public string TaskType { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("description")] public string Description { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("priority")] public string Priority { get; set; }
            [JsonProperty("dueDate")] public DateTime? DueDate { get; set; }
            [JsonProperty("sortOrder")] public int SortOrder { get; set; }
            [JsonProperty("executionState")] public string ExecutionState { get; set; }
            [JsonProperty("assigneeType")] public string AssigneeType { get; set; }
            [JsonProperty("assigneeId")] public string AssigneeId { get; set; }
            [JsonProperty("resultData")] public string ResultData { get; set; }
        }

        /// <summary>
        /// Top-level JSON payload; projectId is the resolved GUID, whether it came from the
        /// arguments or from the context.
        /// </summary>
        private class GetProjectTasksResponse
        {
            [JsonProperty("projectId")] public Guid ProjectId { get; set; }
            [JsonProperty("count")] public int Count { get; set; }
            [JsonProperty("tasks")] public List<GetProjectTasksTaskDto> Tasks { get; set; }
        }
    }
}

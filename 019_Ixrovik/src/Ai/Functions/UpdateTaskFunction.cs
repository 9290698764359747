/*
 * Exposes an agent-callable tool that changes an existing task. ExecuteAsync waits for the
 * complete argument string, checks that taskId is a GUID, checks status against a fixed set and
 * converts any due date to UTC. It then loads the task under the caller's resolved username and
 * roles, and refuses to let an agent mark a plan task Done. Otherwise it sends a single update
 * request. If the service reports that the update moved the task to Done, the orchestrator runs
 * for the task's project, and any failure there is swallowed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions
{
    /// <summary>Updates an existing task (status, title, description, etc.).</summary>
    public class UpdateTaskFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;
        /// <summary>
        /// Used only after an update that the task service reports as a transition to Done.
        /// </summary>
        private readonly TaskOrchestratorService _taskOrchestrator;

        public UpdateTaskFunction(
            ITraceLog? traceLog,
            ITaskService taskService,
            TaskOrchestratorService taskOrchestrator) : base(traceLog)
        {
            // The trace log may be null, but both services are required, so a missing one fails at
            // construction rather than during a tool call.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
        }

        public override string FunctionName => "update-task";

        public override string Description =>
            "Updates an existing task (status, title, description, priority, due date, result data).";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Only taskId is required. Every other property is optional and travels to the update
        /// request as null when the caller omits it.
        /// </summary>
        public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult<GptFunctionParameters?>(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskId"] = new() { type = "string", description = "Task ID (GUID)" },
                    ["title"] = new() { type = "string", description = "New title (optional)" },
                    ["description"] = new() { type = "string", description = "New description (optional)" },
                    ["status"] = new() { type = "string", description = "New status: Todo, Waiting, InProgress, Review, Done (optional)" },
                    ["priority"] = new() { type = "string", description = "Priority: Low, Medium, High, Critical (optional)" },
                    ["dueDate"] = new() { type = "string", description = "Due date in ISO 8601 UTC format (optional)" },
                    ["resultData"] = new() { type = "string", description = "Structured output or summary (optional)" },
                },
                required = new List<string> { "taskId" }
            });
        }

        /// <summary>
        /// Matching ignores case, so "done" is accepted. The value keeps the caller's casing when
        /// it is forwarded to the service.
        /// </summary>
        private static readonly HashSet<string> ValidStatuses = new(StringComparer.OrdinalIgnoreCase)
        {
            "Todo", "Waiting", "InProgress", "Review", "Done"
        };

        public override async Task<ToolCallResult?> ExecuteAsync(
            string args,
            string? callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User? user = null)
        {
            // Calls with partial arguments get a null result, so parsing and validation happen
            // once, on the full string.
            if (!isComplete)
                return null;
            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);
            // A missing taskId is null, which fails TryParse and gets the same GUID error as a
            // malformed one.
            if (!Guid.TryParse(parsed.TaskId, out var taskId))
                return ErrorResult("taskId must be a GUID", isComplete);

            // Validate status value
            if (!string.IsNullOrWhiteSpace(parsed.Status))
            {
                // Trimming before the lookup lets " Done " pass, and the trimmed value is what is
                // sent on.
                parsed.Status = parsed.Status.Trim();
                if (!ValidStatuses.Contains(parsed.Status))
                    return ErrorResult(
                        $"status must be one of: Todo, Waiting, InProgress, Review, Done. Received '{parsed.Status}'",
                        isComplete);
            }

            DateTime? dueDate = null;
            if (!string.IsNullOrWhiteSpace(parsed.DueDate))
            {
                // DateTime.TryParse follows the current culture. A string with no offset comes
                // back unspecified and is treated as local by ToUniversalTime, so it shifts by the
                // server's offset. A string ending in "Z" keeps the same instant.
                if (!DateTime.TryParse(parsed.DueDate, out var dt))
                    return ErrorResult("dueDate must be a valid ISO 8601 date/time string", isComplete);
                dueDate = dt.ToUniversalTime();
            }
            // Roles are derived from the username alone, and the same pair is used for both the
            // read and the update.
            string? username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);
            try
            {
                // Reading the task first provides its type, title and ProjectId for the checks and
                // the orchestration below.
                var existingTask = await _taskService.GetTaskAsync(taskId, username, roleNames).ConfigureAwait(false);
                if (existingTask == null)
                    return ErrorResult($"Task {taskId} not found", isComplete);

                // Enforce plan approval lock: agents must not set the Plan task to Done
                var isPlanTask = string.Equals(existingTask.TaskType, "Plan", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals((existingTask.Title ?? "").Trim(), "Project Plan", StringComparison.OrdinalIgnoreCase);

                // A task counts as a plan if its TaskType is "Plan" or its trimmed title is
                // "Project Plan". The block applies only when the context carries an agent and
                // Done is requested, so a call with no status never trips it.
                var isAgentSettingDone = context?.Agent != null &&
                                         string.Equals(parsed.Status, "Done", StringComparison.OrdinalIgnoreCase);

                if (isPlanTask && isAgentSettingDone)
                    return ErrorResult("Agents cannot set the Plan task to Done. Plan approval must be done by the user via the Approve button.", isComplete);

                // The due date is the UTC value from above, and the agent's Id, if there is one,
                // is recorded as the source of the change.
                var updateResult = await _taskService.UpdateTaskAsync(new UpdateTaskRequest
                {
                    TaskId = taskId,
                    Title = parsed.Title,
                    Description = parsed.Description,
                    Status = parsed.Status,
                    Priority = parsed.Priority,
                    DueDate = dueDate,
                    ResultData = parsed.ResultData,
                    SourceAgentId = context?.Agent?.Id
                }, username, roleNames).ConfigureAwait(false);

                // A null update result is treated as no transition, so orchestration is skipped.
                var transitionsToDone = updateResult?.TransitionsToDone ?? false;

                if (transitionsToDone)
                {
                    try
                    {
                        // The project comes from the task as read before the update.
                        await _taskOrchestrator.RunAsync(existingTask.ProjectId, username, username).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Orchestration error should not fail the tool call — the task was already updated
                    }
                }

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new UpdateTaskResponseDto { TaskId = taskId }),
                    Message = $"Updated task {taskId}"
                };
            }
            catch (Exception ex)
            {
                // This catches failures from the read or the update and reports the exception
                // message as the tool error.
                return new ToolCallResult { Error = $"Error updating task: {ex.Message}" };
            }
        }

        /// <summary>
        /// Maps the camelCase JSON argument names onto the properties read above.
        /// </summary>
        private class Args
        {
            [JsonProperty("taskId")] public string? TaskId { get; set; }
            [JsonProperty("title")] public string? Title { get; set; }
            [JsonProperty("description")] public string? Description { get; set; }
            [JsonProperty("status")] public string? Status { get; set; }
            [JsonProperty("priority")] public string? Priority { get; set; }
            [JsonProperty("dueDate")] public string? DueDate { get; set; }
            [JsonProperty("executionState")] public string? ExecutionState { get; set; }
            [JsonProperty("resultData")] public string? ResultData { get; set; }
        }

        /// <summary>
        /// The success payload carries only the task's id, serialized as {"taskId": ...}.
        /// </summary>
        private class UpdateTaskResponseDto
        {
            [JsonProperty("taskId")] public Guid TaskId { get; set; }
        }
    }
}

/*
 * Exposes a task update as a tool that a language-model agent can call. GetParametersAsync
 * describes the JSON arguments. ExecuteAsync parses and checks those arguments, then loads the
 * task with the resolved user's access and refuses to let an agent complete a plan task. It then
 * applies the change through the task service and runs project orchestration when the service
 * reports a move to Done. The reply is a JSON summary of the supplied fields plus the status
 * outcome that the service returned.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    public class UpdateTaskFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;
        private readonly TaskOrchestratorService _taskOrchestrator;

        /// <summary>
        /// The comparer is case-insensitive, so "done" passes validation, and the caller's own
        /// casing is what gets forwarded to the service.
        /// </summary>
        private static readonly HashSet<string> ValidStatuses = new(StringComparer.OrdinalIgnoreCase)
        {
            "Todo", "Waiting", "InProgress", "Review", "Done"
        };

        public UpdateTaskFunction(
            ITraceLog traceLog,
            ITaskService taskService,
            TaskOrchestratorService taskOrchestrator) : base(traceLog)
        {
            // Both services are required at construction, so ExecuteAsync never has to null-check
            // them.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
        }

        public override string FunctionName => "update-task";

        public override string Description =>
            "Updates an existing task (status, title, description, priority, due date, result data).";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Only taskId is required, and every other property may be absent. The priority values
        /// listed here are text for the model; ExecuteAsync forwards priority as received.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskId"]      = new GptFunctionParameter { type = "string", description = "Task ID (GUID)" },
                    ["title"]       = new GptFunctionParameter { type = "string", description = "New title (optional)" },
                    ["description"] = new GptFunctionParameter { type = "string", description = "New description (optional)" },
                    ["status"]      = new GptFunctionParameter { type = "string", description = "New status: Todo, Waiting, InProgress, Review, Done (optional)" },
                    ["priority"]    = new GptFunctionParameter { type = "string", description = "Priority: Low, Medium, High, Critical (optional)" },
                    ["dueDate"]     = new GptFunctionParameter { type = "string", description = "Due date in ISO 8601 UTC format (optional)" },
                    ["resultData"]  = new GptFunctionParameter { type = "string", description = "Structured output or summary (optional)" }
                },
                required = new List<string> { "taskId" }
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(
            string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            // Partial argument streams return null; only a finished argument set is processed.
            if (!isComplete) return null;

            // A null result means the argument text could not be parsed into Args at all.
            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
            {
                return ErrorResult("Invalid arguments", isComplete);
            }

            // A missing taskId also ends up here, because Guid.TryParse returns false for null.
            if (!Guid.TryParse(parsed.TaskId, out var taskId))
            {
                return ErrorResult("taskId must be a GUID", isComplete);
            }

            // Validate status
            if (!string.IsNullOrWhiteSpace(parsed.Status))
            {
                // Trimming happens before the lookup, so " Done " matches. A whitespace-only
                // status skips this block and is forwarded unchanged.
                parsed.Status = parsed.Status.Trim();
                if (!ValidStatuses.Contains(parsed.Status))
                {
                    return ErrorResult(
                        $"status must be one of: Todo, Waiting, InProgress, Review, Done. Received '{parsed.Status}'",
                        isComplete);
                }
            }

            // Parse due date
            DateTime? dueDate = null;
            if (!string.IsNullOrWhiteSpace(parsed.DueDate))
            {
                // DateTime.TryParse follows the current culture and accepts more than ISO 8601. A
                // string with no offset gets Kind Unspecified, which ToUniversalTime treats as
                // local server time and shifts. A string ending in Z comes back as the same
                // instant.
                if (!DateTime.TryParse(parsed.DueDate, out var dueDateTime))
                {
                    return ErrorResult("dueDate must be a valid ISO 8601 date/time string", isComplete);
                }
                dueDate = dueDateTime.ToUniversalTime();
            }

            // The same username and roles are used for the access-checked read, the update and the
            // orchestration run, so all three see the same permissions.
            var username  = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // Guard: agents cannot mark a Plan task Done — plan approval is a human action only
                var existingTask = await _taskService.GetTaskAsync(taskId, username, roleNames);
                // A null here covers both a missing task and one the resolved user cannot read.
                if (existingTask == null)
                {
                    return ErrorResult($"Task {taskId} not found", isComplete);
                }

                // A task counts as a plan when its type is Plan or its trimmed title is "Project
                // Plan", both compared case-insensitively.
                var isPlanTask = string.Equals(existingTask.TaskType, "Plan", StringComparison.OrdinalIgnoreCase)
                              || string.Equals((existingTask.Title ?? "").Trim(), "Project Plan", StringComparison.OrdinalIgnoreCase);
                // Only calls made on behalf of an agent are restricted. A call whose context has
                // no Agent may still complete a plan task.
                var isAgentCaller = context?.Agent != null;
                // A null status compares unequal to "Done", so updates without a status never
                // trigger the guard.
                var movingToDone  = string.Equals(parsed.Status, "Done", StringComparison.OrdinalIgnoreCase);

                if (isPlanTask && isAgentCaller && movingToDone)
                {
                    return ErrorResult(
                        "Agents cannot set the Plan task to Done. Plan approval must be done by the user via the Approve button.",
                        isComplete);
                }

                // SourceAgentId is null when no agent is present in the context.
                var updateResult = await _taskService.UpdateTaskAsync(new UpdateTaskRequest
                {
                    TaskId       = taskId,
                    Title        = parsed.Title,
                    Description  = parsed.Description,
                    Status       = parsed.Status,
                    Priority     = parsed.Priority,
                    DueDate      = dueDate,
                    ResultData   = parsed.ResultData,
                    SourceAgentId = context?.Agent?.Id
                }, username, roleNames);

                // Orchestrate when task transitions to Done
                if (updateResult?.TransitionsToDone == true)
                {
                    // The project id comes from the task loaded before the update. Any exception
                    // is swallowed, so a failed orchestration still returns a successful update
                    // reply.
                    try { await _taskOrchestrator.RunAsync(existingTask.ProjectId, username, roleNames, username); }
                    catch { /* non-fatal — orchestration failure should not fail the update */ }
                }

                // The list records fields the caller supplied, not fields the service confirmed it
                // changed. For example, an empty-string title is still listed as "title".
                var updatedFields = new List<string>();
                if (parsed.Title         != null) updatedFields.Add("title");
                if (parsed.Description   != null) updatedFields.Add("description");
                if (parsed.Status        != null) updatedFields.Add("status");
                if (parsed.Priority      != null) updatedFields.Add("priority");
                if (dueDate.HasValue)             updatedFields.Add("dueDate");
                if (parsed.ResultData    != null) updatedFields.Add("resultData");

                // If the service returns null, the status read before the update is reported and
                // statusChanged becomes false.
                var currentStatus = updateResult?.CurrentStatus ?? existingTask.Status;
                var statusChanged = updateResult?.StatusChanged ?? false;

                // Updated is always true once this point is reached. PreviousStatus is filled only
                // when the status actually changed, and null properties are left out of the JSON.
                var result = new UpdateTaskResponseDto
                {
                    TaskId          = taskId,
                    Updated         = true,
                    Status          = currentStatus,
                    PreviousStatus  = statusChanged ? updateResult?.PreviousStatus : null,
                    StatusChanged   = statusChanged,
                    Title           = parsed.Title,
                    Description     = parsed.Description,
                    Priority        = parsed.Priority,
                    DueDate         = dueDate,
                    ResultData      = parsed.ResultData,
                    UpdatedFields   = updatedFields,
                    UpdatedAt       = DateTime.UtcNow
                };

                // For example, a call supplying only title and status produces "Updated task <id>
                // (title, status)", and a call with only taskId produces "no changes".
                var fieldSummary = updatedFields.Count > 0 ? string.Join(", ", updatedFields) : "no changes";
                var message      = $"Updated task {taskId} ({fieldSummary})";

                return new ToolCallResult
                {
                    Json    = JsonConvert.SerializeObject(result),
                    Message = message
                };
            }
            catch (Exception ex)
            {
                // This error result is built directly rather than through ErrorResult, and it
                // carries only the exception message.
                return new ToolCallResult { Error = $"Error updating task: {ex.Message}" };
            }
        }

        /// <summary>
        /// Deserialization target for the model's arguments. All properties are nullable strings,
        /// so type checks happen in ExecuteAsync rather than during parsing.
        /// </summary>
        private class Args
        {
            [JsonProperty("taskId")]        public string? TaskId        { get; set; }
            [JsonProperty("title")]         public string? Title         { get; set; }
            [JsonProperty("description")]   public string? Description   { get; set; }
            [JsonProperty("status")]        public string? Status        { get; set; }
            [JsonProperty("priority")]      public string? Priority      { get; set; }
            [JsonProperty("dueDate")]       public string? DueDate       { get; set; }
            [JsonProperty("executionState")] public string? ExecutionState { get; set; }
            [JsonProperty("resultData")]    public string? ResultData    { get; set; }
        }

        /// <summary>
        /// Serialized as the tool's JSON reply. Properties marked NullValueHandling.Ignore are
        /// dropped when null, while statusChanged and updatedFields are always written.
        /// </summary>
        private class UpdateTaskResponseDto
        {
            [JsonProperty("taskId")]        public Guid     TaskId        { get; set; }
            [JsonProperty("updated")]       public bool     Updated       { get; set; }
            [JsonProperty("status",         NullValueHandling = NullValueHandling.Ignore)] public string?   Status         { get; set; }
            [JsonProperty("previousStatus", NullValueHandling = NullValueHandling.Ignore)] public string?   PreviousStatus { get; set; }
            [JsonProperty("statusChanged")]                                                 public bool     StatusChanged  { get; set; }
            [JsonProperty("title",          NullValueHandling = NullValueHandling.Ignore)] public string?   Title          { get; set; }
            [JsonProperty("description",    NullValueHandling = NullValueHandling.Ignore)] public string?   Description    { get; set; }
            [JsonProperty("priority",       NullValueHandling = NullValueHandling.Ignore)] public string?   Priority       { get; set; }
            [JsonProperty("dueDate",        NullValueHandling = NullValueHandling.Ignore)] public DateTime? DueDate        { get; set; }
            [JsonProperty("resultData",     NullValueHandling = NullValueHandling.Ignore)] public string?   ResultData     { get; set; }
            /// <summary>
            /// ExecuteAsync always assigns this list before serializing, so the null-forgiving
            /// default is never what gets written.
            /// </summary>
            [JsonProperty("updatedFields")] public List<string> UpdatedFields { get; set; } = null!;
            [JsonProperty("updatedAt")]     public DateTime UpdatedAt     { get; set; }
        }
    }
}

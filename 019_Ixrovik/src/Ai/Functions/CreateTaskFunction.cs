/*
 * Exposes an agent function that creates a task on a task-board project, optionally as a subtask.
 * GetParametersAsync publishes the JSON schema for the model. ExecuteAsync waits for the complete
 * argument string, parses the ids, resolves the caller's username and roles, and passes a
 * CreateTaskRequest to the task service. It returns a small JSON summary of the created task, or
 * an error message on bad input or a service exception.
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
    public class CreateTaskFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        /// <summary>
        /// Throws ArgumentNullException at construction when the task service is null.
        /// </summary>
        public CreateTaskFunction(ITraceLog traceLog, ITaskService taskService) : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "create-task";

        public override string Description => "Creates a task in a task-board project. Tasks can optionally be created as subtasks.";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Only projectId and title are required. The listed type, status and priority values are
        /// hints to the model and are not checked in this class.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["projectId"] = new GptFunctionParameter { type = "string", description = "Project ID (GUID)" },
                    ["taskType"] = new GptFunctionParameter { type = "string", description = "Task type: Task or Plan (optional)" },
                    ["title"] = new GptFunctionParameter { type = "string", description = "Task title" },
                    ["description"] = new GptFunctionParameter { type = "string", description = "Task description (optional)" },
                    ["status"] = new GptFunctionParameter { type = "string", description = "Status: Todo, InProgress, Review, Done (optional)" },
                    ["parentTaskId"] = new GptFunctionParameter { type = "string", description = "Parent task ID (GUID) if this is a subtask (optional)" },
                    ["priority"] = new GptFunctionParameter { type = "string", description = "Priority: Low, Medium, High, Critical (optional)" }
                },
                required = new List<string> { "projectId", "title" }
            });
        }

        /// <summary>
        /// Only the ids are checked here: projectId must parse, and parentTaskId must parse when
        /// given. Title, description, taskType and priority are passed through unchanged.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Partial streamed arguments are ignored, and nothing is created until isComplete is
            // true.
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null) return ErrorResult("Invalid arguments", isComplete);
            if (!Guid.TryParse(parsed.ProjectId, out var projectId)) return ErrorResult("projectId must be a GUID", isComplete);

            Guid? parentTaskId = null;
            // A blank parentTaskId means a top-level task; a non-blank value that fails to parse
            // is an error.
            if (!string.IsNullOrWhiteSpace(parsed.ParentTaskId))
            {
                if (!Guid.TryParse(parsed.ParentTaskId, out var pt)) return ErrorResult("parentTaskId must be a GUID", isComplete);
                parentTaskId = pt;
            }

            // The username comes from the user or the call context, and roles are looked up from
            // that username. Both are passed to CreateTaskAsync.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                var created = await _taskService.CreateTaskAsync(new CreateTaskRequest
                {
                    ProjectId = projectId,
                    TaskType = parsed.TaskType,
                    ParentTaskId = parentTaskId,
                    Title = parsed.Title,
                    Description = parsed.Description,
                    Priority = parsed.Priority,
                    Status = string.IsNullOrWhiteSpace(parsed.Status) ? "Todo" : parsed.Status
                }, username, roleNames);

                // The summary is built from what the service returned, so Status reflects the
                // stored value rather than the requested one.
                var response = new CreateTaskResponseDto
                {
                    TaskId = created.TaskId,
                    ProjectId = created.ProjectId,
                    Title = created.Title,
                    Status = created.Status
                };

                return new ToolCallResult { Json = JsonConvert.SerializeObject(response), Message = $"Created task '{created.Title}' ({created.TaskId})" };
            }
            catch (Exception ex)
            {
                // Any service exception becomes an error result carrying its message instead of
                // propagating to the caller.
                return new ToolCallResult { Error = $"Error creating task: {ex.Message}" };
            }
        }

        /// <summary>
        /// All fields are strings, so GUIDs are parsed by hand in ExecuteAsync. The JsonProperty
        /// names must match the schema keys.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")]
            public string ProjectId { get; set; }

            [JsonProperty("taskType")]
            public string TaskType { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("parentTaskId")]
            public string ParentTaskId { get; set; }

            [JsonProperty("priority")]
            public string Priority { get; set; }
        }

        private class CreateTaskResponseDto
        {
            [JsonProperty("taskId")]
            public Guid TaskId { get; set; }

            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }
        }
    }
}

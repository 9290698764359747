/*
 * Lets an agent link two tasks through the task service's AddDependencyAsync. ExecuteAsync
 * requires both task ids as GUIDs, resolves the acting username and roles, and forwards the
 * optional dependency type. It returns the stored dependency as JSON.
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
    public class AddTaskDependencyFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public AddTaskDependencyFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "add-task-dependency";

        public override string Description => "Adds a dependency relationship between two tasks. Use dependencyType='BlockedBy' to create blocking chains.";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Both task ids are required; dependencyType is optional, and the schema text names
        /// BlockedBy or RelatedTo.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Task ID (GUID) that will depend on another task"
                    },
                    ["dependsOnTaskId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Task ID (GUID) that the task depends on"
                    },
                    ["dependencyType"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Dependency type: BlockedBy or RelatedTo (optional, default BlockedBy)"
                    }
                },
                required = new List<string> { "taskId", "dependsOnTaskId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Arguments that are still streaming return null; only complete ones are executed.
            if (!isComplete)
                return null;

            var parsedArgs = ParseFunctionArgs<Args>(args);
            if (parsedArgs == null)
                return ErrorResult("Invalid arguments", isComplete);

            // The ids are checked in order, so when both are bad only the taskId error is
            // reported.
            if (!Guid.TryParse(parsedArgs.TaskId, out var taskId))
                return ErrorResult("taskId must be a GUID", isComplete);

            // A missing or null dependsOnTaskId fails TryParse and gets this error.
            if (!Guid.TryParse(parsedArgs.DependsOnTaskId, out var dependsOnTaskId))
                return ErrorResult("dependsOnTaskId must be a GUID", isComplete);

            // Username and roles are resolved from the user or the context and forwarded; this
            // method does no permission check itself.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roles = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // DependencyType is null when omitted. This method applies no default and does not
                // check the value.
                var dependency = await _taskService.AddDependencyAsync(new AddTaskDependencyRequest
                {
                    TaskId = taskId,
                    DependsOnTaskId = dependsOnTaskId,
                    DependencyType = parsedArgs.DependencyType
                }, username, roles);

                // Built from the service's returned dependency, so the ids and type reflect what
                // was stored.
                var response = new AddTaskDependencyResponseDto
                {
                    DependencyId = dependency.DependencyId,
                    TaskId = dependency.TaskId,
                    DependsOnTaskId = dependency.DependsOnTaskId,
                    DependencyType = dependency.DependencyType
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = "Added task dependency"
                };
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes an error result carrying its message,
                // rather than propagating.
                return new ToolCallResult { Error = $"Error adding task dependency: {ex.Message}" };
            }
        }

        /// <summary>
        /// Property names match the camelCase keys declared in the schema.
        /// </summary>
        private class Args
        {
            [JsonProperty("taskId")]
            public string TaskId { get; set; }

            [JsonProperty("dependsOnTaskId")]
            public string DependsOnTaskId { get; set; }

            [JsonProperty("dependencyType")]
            public string DependencyType { get; set; }
        }

        /// <summary>
        /// JSON payload returned in ToolCallResult.Json on success.
        /// </summary>
        private class AddTaskDependencyResponseDto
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
    }
}

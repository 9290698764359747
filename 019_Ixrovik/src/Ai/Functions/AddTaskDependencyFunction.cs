/*
 * Exposes an agent tool that links two tasks with a dependency through
 * ITaskService.AddDependencyAsync. ExecuteAsync waits for complete arguments, requires both task
 * ids to parse as GUIDs, and resolves the caller's username and role names with
 * TaskFunctionUserContextHelper. The dependency type is passed through unchanged. The stored
 * dependency is copied into a response DTO serialized as the result Json, and any service
 * exception becomes an error result with the exception message.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class AddTaskDependencyFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public AddTaskDependencyFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            // The task service is mandatory and is checked at construction.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "add-task-dependency";
        public override string Description => "Adds a dependency relationship between two tasks. Use dependencyType='BlockedBy' to create blocking chains.";
        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Both ids are required. The BlockedBy default mentioned for dependencyType is not applied
        /// in this class, so an omitted type reaches the service as null.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskId"] = new GptFunctionParameter { type = "string", description = "Task ID (GUID) that will depend on another task" },
                    ["dependsOnTaskId"] = new GptFunctionParameter { type = "string", description = "Task ID (GUID) that the task depends on" },
                    ["dependencyType"] = new GptFunctionParameter { type = "string", description = "Dependency type: BlockedBy or RelatedTo (optional, default BlockedBy)" }
                },
                required = new List<string> { "taskId", "dependsOnTaskId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Partial streamed arguments are ignored until the call is complete.
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null) return ErrorResult("Invalid arguments", isComplete);

            // The ids are validated in order, so a bad taskId is reported before a bad
            // dependsOnTaskId.
            if (!Guid.TryParse(parsed.TaskId, out var taskId)) return ErrorResult("taskId must be a GUID", isComplete);
            if (!Guid.TryParse(parsed.DependsOnTaskId, out var dependsOnTaskId)) return ErrorResult("dependsOnTaskId must be a GUID", isComplete);
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            // Role names are looked up from the resolved username alone.
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // The request carries the parsed GUIDs and the raw dependencyType string, e.g.
                // "RelatedTo", "BlockedBy" or null.
                var dependency = await _taskService.AddDependencyAsync(new AddTaskDependencyRequest
                {
                    TaskId = taskId,
                    DependsOnTaskId = dependsOnTaskId,
                    DependencyType = parsed.DependencyType
                }, username, roleNames);

                // The service result, not the input, fills the response, so the Json shows what
                // was actually stored.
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
                // Any exception from the service is returned as error text rather than rethrown.
                return new ToolCallResult
                {
                    Error = "Error adding task dependency: " + ex.Message
                };
            }
        }

        private class Args
        {
            [JsonProperty("taskId")] public string TaskId { get; set; }
            [JsonProperty("dependsOnTaskId")] public string DependsOnTaskId { get; set; }
            [JsonProperty("dependencyType")] public string DependencyType { get; set; }
        }

        private class AddTaskDependencyResponseDto
        {
            [JsonProperty("dependencyId")] public Guid DependencyId { get; set; }
            [JsonProperty("taskId")] public Guid TaskId { get; set; }
            [JsonProperty("dependsOnTaskId")] public Guid DependsOnTaskId { get; set; }
            [JsonProperty("dependencyType")] public string DependencyType { get; set; }
        }
    }
}

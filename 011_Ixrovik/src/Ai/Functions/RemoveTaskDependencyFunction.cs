/*
 * Exposes an agent tool that deletes task-to-task dependency links, identified either by one
 * dependency GUID or by a task GUID together with the GUID of the task it depends on. ExecuteAsync
 * waits for complete arguments, parses each supplied ID into a RemoveTaskDependencyRequest, and
 * rejects the call unless the dependency ID or both task IDs are present. It then asks the task
 * service to remove the matches on behalf of the resolved user and roles. The removed count is
 * reported as JSON and as a message, and service exceptions become error results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Removes task dependency links by dependency ID, or by task/dependency pair.
    /// </summary>
    public class RemoveTaskDependencyFunction : BaseAgentFunction
    {
        /// <summary>
        /// Checked for null in the constructor, so ExecuteAsync uses it directly.
        /// </summary>
        private readonly ITaskService _taskService;

        public RemoveTaskDependencyFunction(ITraceLog traceLog, ITaskService taskService) : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "remove-task-dependency";
        public override string Description => "Removes task dependency relationships by dependencyId, or by taskId + dependsOnTaskId.";
        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// No field is marked required; the choice between dependencyId and the taskId pair is
        /// checked in ExecuteAsync.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["dependencyId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Dependency ID (GUID) to remove. Preferred when known."
                    },
                    ["taskId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Task ID (GUID). Use with dependsOnTaskId when dependencyId is unknown."
                    },
                    ["dependsOnTaskId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Task ID (GUID) that taskId depends on."
                    },
                    ["dependencyType"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional filter when using taskId + dependsOnTaskId: BlockedBy or RelatedTo."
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
            Operations.User user = null)
        {
            // Streaming fragments return null; only the completed call does any work.
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);

            // The dependency type is forwarded unvalidated, and the service applies it as a
            // filter.
            var request = new RemoveTaskDependencyRequest
            {
                DependencyType = parsed.DependencyType
            };

            // Whitespace-only IDs are treated as missing. A malformed ID stops the call with an
            // error naming that field.
            if (!string.IsNullOrWhiteSpace(parsed.DependencyId))
            {
                if (!Guid.TryParse(parsed.DependencyId, out var dependencyId))
                    return ErrorResult("dependencyId must be a GUID", isComplete);
                request.DependencyId = dependencyId;
            }

            // Unlike the project variant, there is no fallback to agent context: taskId must come
            // from the arguments.
            if (!string.IsNullOrWhiteSpace(parsed.TaskId))
            {
                if (!Guid.TryParse(parsed.TaskId, out var taskId))
                    return ErrorResult("taskId must be a GUID", isComplete);
                request.TaskId = taskId;
            }

            if (!string.IsNullOrWhiteSpace(parsed.DependsOnTaskId))
            {
                if (!Guid.TryParse(parsed.DependsOnTaskId, out var dependsOnTaskId))
                    return ErrorResult("dependsOnTaskId must be a GUID", isComplete);
                request.DependsOnTaskId = dependsOnTaskId;
            }

            // Valid forms are dependencyId, or taskId together with dependsOnTaskId. For example,
            // taskId alone is rejected with the "Provide dependencyId" message.
            if (!request.DependencyId.HasValue &&
                (!request.TaskId.HasValue || !request.DependsOnTaskId.HasValue))
            {
                return ErrorResult("Provide dependencyId, or taskId + dependsOnTaskId", isComplete);
            }

            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // The wording follows the count: 0 gives "No matching dependency found", 1 gives
                // "Removed 1 task dependency", and 2 gives "Removed 2 task dependencies".
                var removed = await _taskService.RemoveDependencyAsync(request, username, roleNames);
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new RemoveTaskDependencyResponseDto
                    {
                        RemovedCount = removed
                    }),
                    Message = removed <= 0
                        ? "No matching dependency found"
                        : $"Removed {removed} task dependenc{(removed == 1 ? "y" : "ies")}"
                };
            }
            catch (Exception ex)
            {
                // The exception is not logged; only its message is returned.
                return new ToolCallResult { Error = "Error removing task dependency: " + ex.Message };
            }
        }

        /// <summary>
        /// String properties let a bad GUID be reported per field instead of failing
        /// deserialization as a whole.
        /// </summary>
        private class Args
        {
            [JsonProperty("dependencyId")]
            public string DependencyId { get; set; }

            [JsonProperty("taskId")]
            public string TaskId { get; set; }

            [JsonProperty("dependsOnTaskId")]
            public string DependsOnTaskId { get; set; }

            [JsonProperty("dependencyType")]
            public string DependencyType { get; set; }
        }

        /// <summary>
        /// The result JSON contains only "removedCount".
        /// </summary>
        private class RemoveTaskDependencyResponseDto
        {
            [JsonProperty("removedCount")]
            public int RemovedCount { get; set; }
        }
    }
}

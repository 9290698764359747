/*
 * Exposes an agent tool that deletes links between projects, identified either by one dependency
 * GUID or by the pair of dependent and upstream project GUIDs. GetParametersAsync advertises four
 * optional string arguments. ExecuteAsync acts only on a complete call: it turns the arguments
 * into a RemoveProjectDependencyRequest, checks that one of the two identification forms is
 * present, and passes the request with the resolved user name and roles to the task service. The
 * count the service returns becomes both a JSON payload and a readable message. Exceptions from
 * the service come back as an error result and are not rethrown.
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
    /// Removes subproject dependency links by dependency ID, or by project/upstream pair.
    /// </summary>
    public class RemoveProjectDependencyFunction : BaseAgentFunction
    {
        /// <summary>
        /// The constructor rejects a null service, so ExecuteAsync calls it without further checks.
        /// </summary>
        private readonly ITaskService _taskService;

        public RemoveProjectDependencyFunction(ITraceLog traceLog, ITaskService taskService) : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "remove-project-dependency";
        public override string Description => "Removes subproject dependency relationships by projectDependencyId, or by projectId + dependsOnProjectId.";
        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// The required list is empty because the either/or rule (dependency ID alone, or both
        /// project IDs) cannot be stated as a flat list of required fields; ExecuteAsync enforces
        /// it at run time.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["projectDependencyId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Project dependency ID (GUID) to remove. Preferred when known."
                    },
                    ["projectId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Dependent project ID (GUID). Optional if available in context additionalData.projectId."
                    },
                    ["dependsOnProjectId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Upstream project ID (GUID) that projectId depends on."
                    },
                    ["dependencyType"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional filter when using projectId + dependsOnProjectId. Currently BlockedBy."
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
            // Partial streamed calls return null, so nothing is parsed or removed until the final
            // arguments arrive.
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);

            // The dependency type is passed on as given, with no checks in this method.
            var request = new RemoveProjectDependencyRequest
            {
                DependencyType = parsed.DependencyType
            };

            // Blank or whitespace values count as absent, but a non-blank value that is not a GUID
            // fails the whole call rather than being ignored.
            if (!string.IsNullOrWhiteSpace(parsed.ProjectDependencyId))
            {
                if (!Guid.TryParse(parsed.ProjectDependencyId, out var dependencyId))
                    return ErrorResult("projectDependencyId must be a GUID", isComplete);
                request.ProjectDependencyId = dependencyId;
            }

            var projectId = parsed.ProjectId;
            // When the caller omits projectId, the agent context's AdditionalData entry
            // "projectId" fills it in. That value is turned into text with ToString and parsed
            // like an explicit one, so a non-GUID context value also gives the "projectId must be
            // a GUID" error.
            if (string.IsNullOrWhiteSpace(projectId) &&
                context?.Agent?.Context?.AdditionalData != null &&
                context.Agent.Context.AdditionalData.TryGetValue("projectId", out var fromContext) &&
                fromContext != null)
            {
                projectId = fromContext.ToString();
            }

            if (!string.IsNullOrWhiteSpace(projectId))
            {
                if (!Guid.TryParse(projectId, out var parsedProjectId))
                    return ErrorResult("projectId must be a GUID", isComplete);
                request.ProjectId = parsedProjectId;
            }

            if (!string.IsNullOrWhiteSpace(parsed.DependsOnProjectId))
            {
                if (!Guid.TryParse(parsed.DependsOnProjectId, out var dependsOnProjectId))
                    return ErrorResult("dependsOnProjectId must be a GUID", isComplete);
                request.DependsOnProjectId = dependsOnProjectId;
            }

            // A bare projectId with no dependsOnProjectId fails here. When the dependency ID and
            // both project IDs are all supplied, the service receives all three.
            if (!request.ProjectDependencyId.HasValue &&
                (!request.ProjectId.HasValue || !request.DependsOnProjectId.HasValue))
            {
                return ErrorResult("Provide projectDependencyId, or projectId + dependsOnProjectId", isComplete);
            }

            // The service call uses the resolved user name and the roles looked up for that name.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // A count of zero or less gives the "No matching" message. A count of 1 gives
                // "Removed 1 project dependency", and a count of 3 gives "Removed 3 project
                // dependencies".
                var removed = await _taskService.RemoveProjectDependencyAsync(request, username, roleNames);
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(new RemoveProjectDependencyResponseDto
                    {
                        RemovedCount = removed
                    }),
                    Message = removed <= 0
                        ? "No matching project dependency found"
                        : $"Removed {removed} project dependenc{(removed == 1 ? "y" : "ies")}"
                };
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the caller, and nothing is logged here.
                return new ToolCallResult { Error = "Error removing project dependency: " + ex.Message };
            }
        }

        /// <summary>
        /// Every field is a string so that each GUID can be parsed separately and reported by its
        /// own field name.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectDependencyId")]
            public string ProjectDependencyId { get; set; }

            [JsonProperty("projectId")]
            public string ProjectId { get; set; }

            [JsonProperty("dependsOnProjectId")]
            public string DependsOnProjectId { get; set; }

            [JsonProperty("dependencyType")]
            public string DependencyType { get; set; }
        }

        /// <summary>
        /// The JSON result carries only the count, under the key "removedCount".
        /// </summary>
        private class RemoveProjectDependencyResponseDto
        {
            [JsonProperty("removedCount")]
            public int RemovedCount { get; set; }
        }
    }
}

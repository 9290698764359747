/*
 * Lets an agent record that one project is blocked by another, through the task service.
 * ExecuteAsync takes the dependent project id from the arguments, or from the agent context's
 * additional data when the argument is blank, and parses both ids as GUIDs. It then resolves the
 * acting username and roles and passes the request to AddProjectDependencyAsync. The returned
 * dependency is copied into a small DTO and serialized as the tool's JSON result.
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
    public class AddProjectDependencyFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public AddProjectDependencyFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "add-project-dependency";

        public override string Description => "Adds a blocking dependency between sibling subprojects. The current project stays blocked until the upstream project is marked Finished.";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Only dependsOnProjectId is required in the schema, because projectId can be filled in
        /// from the agent context.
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
                        description = "Dependent project ID (GUID). Optional if available in context additionalData.projectId."
                    },
                    ["dependsOnProjectId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Upstream sibling project ID (GUID) that must reach Finished before the dependent project can execute."
                    },
                    ["dependencyType"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Dependency type. Currently only BlockedBy is supported."
                    }
                },
                required = new List<string> { "dependsOnProjectId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Arguments that are still streaming return null, so no dependency is created until
            // the call is final.
            if (!isComplete)
                return null;

            var parsedArgs = ParseFunctionArgs<Args>(args);
            if (parsedArgs == null)
                return ErrorResult("Invalid arguments", isComplete);

            var projectId = parsedArgs.ProjectId;
            // The fallback applies only when the argument is blank; a non-blank projectId argument
            // wins even if the context holds another value. The context value goes through
            // ToString, so a stored Guid and a stored string both parse.
            if (string.IsNullOrWhiteSpace(projectId) &&
                context?.Agent?.Context?.AdditionalData != null &&
                context.Agent.Context.AdditionalData.TryGetValue("projectId", out var fromContext) &&
                fromContext != null)
            {
                projectId = fromContext.ToString();
            }

            // A missing id and a malformed one such as "abc" hit this same check and get the same
            // error.
            if (string.IsNullOrWhiteSpace(projectId) || !Guid.TryParse(projectId, out var projectGuid))
                return ErrorResult("projectId must be provided (GUID) or available in agent context additionalData.projectId", isComplete);

            // No separate null check is needed, since Guid.TryParse returns false for a null
            // string.
            if (!Guid.TryParse(parsedArgs.DependsOnProjectId, out var dependsOnProjectGuid))
                return ErrorResult("dependsOnProjectId must be a GUID", isComplete);

            // This method does no permission check of its own; it forwards the resolved username
            // and roles with the request.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roles = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // DependencyType is forwarded as given, and is null when omitted; this method
                // neither validates it nor applies a default.
                var dependency = await _taskService.AddProjectDependencyAsync(new AddProjectDependencyRequest
                {
                    ProjectId = projectGuid,
                    DependsOnProjectId = dependsOnProjectGuid,
                    DependencyType = parsedArgs.DependencyType
                }, username, roles);

                // The response carries the values the service returned, not the request values.
                var response = new AddProjectDependencyResponseDto
                {
                    ProjectDependencyId = dependency.ProjectDependencyId,
                    ProjectId = dependency.ProjectId,
                    DependsOnProjectId = dependency.DependsOnProjectId,
                    DependencyType = dependency.DependencyType
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = "Added project dependency"
                };
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes an error result carrying its message,
                // rather than propagating to the caller.
                return new ToolCallResult { Error = $"Error adding project dependency: {ex.Message}" };
            }
        }

        /// <summary>
        /// Property names map to the camelCase keys declared in the schema.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")]
            public string ProjectId { get; set; }

            [JsonProperty("dependsOnProjectId")]
            public string DependsOnProjectId { get; set; }

            [JsonProperty("dependencyType")]
            public string DependencyType { get; set; }
        }

        private class AddProjectDependencyResponseDto
        {
            [JsonProperty("projectDependencyId")]
            public Guid ProjectDependencyId { get; set; }

            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("dependsOnProjectId")]
            public Guid DependsOnProjectId { get; set; }

            [JsonProperty("dependencyType")]
            public string DependencyType { get; set; }
        }
    }
}

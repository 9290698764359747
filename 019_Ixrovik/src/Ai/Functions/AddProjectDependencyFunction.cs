/*
 * Exposes an agent tool that records a dependency of one project on another through
 * ITaskService.AddProjectDependencyAsync. ExecuteAsync takes the dependent project id from the
 * arguments, or from the agent context's AdditionalData "projectId" entry when the argument is
 * blank, and requires both ids to parse as GUIDs. The caller's username and role names come from
 * TaskFunctionUserContextHelper and are passed with the request. The returned dependency is copied
 * into a response DTO that is serialized as the result Json, and exceptions from the service
 * become an error result carrying the exception message.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.Tasks;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class AddProjectDependencyFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public AddProjectDependencyFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            // The task service is mandatory and is checked at construction.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "add-project-dependency";
        public override string Description => "Adds a blocking dependency between sibling subprojects. The current project stays blocked until the upstream project is marked Finished.";
        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Only dependsOnProjectId is required, because projectId can be supplied from the agent
        /// context instead.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["projectId"] = new GptFunctionParameter { type = "string", description = "Dependent project ID (GUID). Optional if available in context additionalData.projectId." },
                    ["dependsOnProjectId"] = new GptFunctionParameter { type = "string", description = "Upstream sibling project ID (GUID) that must reach Finished before the dependent project can execute." },
                    ["dependencyType"] = new GptFunctionParameter { type = "string", description = "Dependency type. Currently only BlockedBy is supported." }
                },
                required = new List<string> { "dependsOnProjectId" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete) return null;

            var parsed = ParseFunctionArgs<Args>(args);
            // Unparsable JSON is reported through the base ErrorResult helper.
            if (parsed == null) return ErrorResult("Invalid arguments", isComplete);

            var projectIdString = parsed.ProjectId;
            // The fallback applies only when the argument is blank and the context holds a
            // non-null "projectId" value. That value is converted with ToString, so it is parsed
            // below whatever its stored type.
            if (string.IsNullOrWhiteSpace(projectIdString)
                && context?.Agent?.Context?.AdditionalData != null
                && context.Agent.Context.AdditionalData.TryGetValue("projectId", out var pidObj)
                && pidObj != null)
            {
                projectIdString = pidObj.ToString();
            }

            // After the fallback, a missing or non-GUID id ends here: both "42" and a blank
            // argument with no context entry return this error.
            if (string.IsNullOrWhiteSpace(projectIdString) || !Guid.TryParse(projectIdString, out var projectId))
                return ErrorResult("projectId must be provided (GUID) or available in agent context additionalData.projectId", isComplete);

            // The upstream id has no fallback, and a null value fails TryParse and returns this
            // error.
            if (!Guid.TryParse(parsed.DependsOnProjectId, out var dependsOnProjectId))
                return ErrorResult("dependsOnProjectId must be a GUID", isComplete);

            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            // Role names are looked up from the resolved username alone, not from the user object.
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                // DependencyType is forwarded exactly as given, and is null when omitted.
                var dependency = await _taskService.AddProjectDependencyAsync(new AddProjectDependencyRequest
                {
                    ProjectId = projectId,
                    DependsOnProjectId = dependsOnProjectId,
                    DependencyType = parsed.DependencyType
                }, username, roleNames);

                // Only these four fields of the service result are exposed in the Json.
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
                // Service failures are returned as a ToolCallResult whose error text appends the
                // exception message, instead of going through ErrorResult like the validation
                // errors above.
                return new ToolCallResult
                {
                    Error = "Error adding project dependency: " + ex.Message
                };
            }
        }

        private class Args
        {
            [JsonProperty("projectId")] public string ProjectId { get; set; }
            [JsonProperty("dependsOnProjectId")] public string DependsOnProjectId { get; set; }
            [JsonProperty("dependencyType")] public string DependencyType { get; set; }
        }

        private class AddProjectDependencyResponseDto
        {
            [JsonProperty("projectDependencyId")] public Guid ProjectDependencyId { get; set; }
            [JsonProperty("projectId")] public Guid ProjectId { get; set; }
            [JsonProperty("dependsOnProjectId")] public Guid DependsOnProjectId { get; set; }
            [JsonProperty("dependencyType")] public string DependencyType { get; set; }
        }
    }
}

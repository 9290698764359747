/*
 * Implements the "get-project-dependencies" agent tool. The project id is taken from the
 * arguments, or else from the agent context's additional data, and it and any upstream id must
 * parse as GUIDs. The caller's username and role names are resolved and passed to the task
 * service, which returns the project's dependencies. Those are then filtered in memory by upstream
 * project and dependency type, capped by a limit, mapped to row DTOs and returned as JSON with a
 * count and a summary message. Exceptions raised from the service call onward become an error
 * result.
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
    public class GetProjectDependenciesFunction : BaseAgentFunction
    {
        private readonly ITaskService _taskService;

        public GetProjectDependenciesFunction(ITraceLog traceLog, ITaskService taskService)
            : base(traceLog)
        {
            // The task service is required; construction fails immediately without it.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        }

        public override string FunctionName => "get-project-dependencies";

        public override string Description => "Returns subproject dependency relationships for a project, with optional filtering by upstream project and dependency type.";

        public override string DefaultFolderName => "Collaboration";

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
                        description = "Project ID (GUID). Optional if available in context additionalData.projectId."
                    },
                    ["dependsOnProjectId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional upstream project ID (GUID) to filter dependencies where DependsOnProjectId matches."
                    },
                    ["dependencyType"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional dependency type filter. Currently BlockedBy."
                    },
                    ["limit"] = new GptFunctionParameter
                    {
                        type = "number",
                        description = "Optional maximum number of rows to return (default: 200)."
                    }
                },
                required = new List<string>()
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete) return null;

            // All parameters are optional, so blank arguments produce a default Args and the
            // project id must then come from context.
            var parsed = string.IsNullOrWhiteSpace(args)
                ? new Args()
                : ParseFunctionArgs<Args>(args);
            if (parsed == null) return ErrorResult("Invalid arguments", isComplete);

            var projectIdString = parsed.ProjectId;
            if (string.IsNullOrWhiteSpace(projectIdString))
            {
                // An explicit projectId argument wins; the context value is only used when the
                // argument is blank, and ToString lets it be stored as a Guid or a string.
                if (context?.Agent?.Context?.AdditionalData != null &&
                    context.Agent.Context.AdditionalData.TryGetValue("projectId", out var pidObj) &&
                    pidObj != null)
                {
                    projectIdString = pidObj.ToString();
                }
            }

            // A missing id and an unparseable one such as "abc" produce the same error message.
            if (string.IsNullOrWhiteSpace(projectIdString) || !Guid.TryParse(projectIdString, out var projectId))
                return ErrorResult("projectId must be provided (GUID) or available in agent context additionalData.projectId", isComplete);

            // Null means no upstream filter; a malformed value is rejected rather than silently
            // ignored.
            Guid? dependsOnProjectId = null;
            if (!string.IsNullOrWhiteSpace(parsed.DependsOnProjectId))
            {
                if (!Guid.TryParse(parsed.DependsOnProjectId, out var parsedDependsOnProjectId))
                    return ErrorResult("dependsOnProjectId must be a GUID", isComplete);

                dependsOnProjectId = parsedDependsOnProjectId;
            }

            // The username comes from the user or the context, and role names are derived from it,
            // so the service can scope which dependencies are visible.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            try
            {
                var dependencies = await _taskService.GetProjectDependenciesAsync(projectId, username, roleNames);
                // A null service result is treated as empty, giving Count 0 and the message "Found
                // 0 project dependencies".
                IEnumerable<Models.ProjectDependency> filtered = dependencies ?? new List<Models.ProjectDependency>();

                if (dependsOnProjectId.HasValue)
                {
                    filtered = filtered.Where(d => d.DependsOnProjectId == dependsOnProjectId.Value);
                }

                if (!string.IsNullOrWhiteSpace(parsed.DependencyType))
                {
                    // Case-insensitive, so "blockedby" matches "BlockedBy".
                    filtered = filtered.Where(d => string.Equals(d.DependencyType, parsed.DependencyType, StringComparison.OrdinalIgnoreCase));
                }

                // A missing, zero or negative limit falls back to 200; 50 keeps the first 50
                // matches in service order. Because the cap comes after filtering, Count reports
                // rows returned, not the total matched.
                var limit = parsed.Limit.HasValue && parsed.Limit.Value > 0 ? parsed.Limit.Value : 200;
                var items = filtered
                    .Take(limit)
                    .Select(d => new ProjectDependencyRowDto
                    {
                        ProjectDependencyId = d.ProjectDependencyId,
                        ProjectId = d.ProjectId,
                        DependsOnProjectId = d.DependsOnProjectId,
                        DependencyType = d.DependencyType,
                        CreatedBy = d.CreatedBy,
                        CreatedAt = d.CreatedAt
                    })
                    .ToList();

                var response = new GetProjectDependenciesResponse
                {
                    ProjectId = projectId,
                    Count = items.Count,
                    Dependencies = items
                };

                // Singular only for exactly one row: 1 gives "dependency", while 0 or 2 give
                // "dependencies".
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(response),
                    Message = $"Found {items.Count} project dependenc{(items.Count == 1 ? "y" : "ies")}"
                };
            }
            catch (Exception ex)
            {
                // The filters are deferred LINQ that runs inside this try, so failures in the
                // service call or the filtering both surface here with the exception message.
                return new ToolCallResult
                {
                    Error = $"Error getting project dependencies: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Limit is nullable so an omitted value can be told apart from an explicit number.
        /// </summary>
        private class Args
        {
            [JsonProperty("projectId")]
            public string ProjectId { get; set; }

            [JsonProperty("dependsOnProjectId")]
            public string DependsOnProjectId { get; set; }

            [JsonProperty("dependencyType")]
            public string DependencyType { get; set; }

            [JsonProperty("limit")]
            public int? Limit { get; set; }
        }

        /// <summary>
        /// Explicit JsonProperty names give camelCase keys in the serialized rows.
        /// </summary>
        private class ProjectDependencyRowDto
        {
            [JsonProperty("projectDependencyId")]
            public Guid ProjectDependencyId { get; set; }

            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("dependsOnProjectId")]
            public Guid DependsOnProjectId { get; set; }

            [JsonProperty("dependencyType")]
            public string DependencyType { get; set; }

            [JsonProperty("createdBy")]
            public string CreatedBy { get; set; }

            [JsonProperty("createdAt")]
            public DateTime CreatedAt { get; set; }
        }

        private class GetProjectDependenciesResponse
        {
            [JsonProperty("projectId")]
            public Guid ProjectId { get; set; }

            [JsonProperty("count")]
            public int Count { get; set; }

            [JsonProperty("dependencies")]
            public List<ProjectDependencyRowDto> Dependencies { get; set; }
        }
    }
}

/*
 * Returns the dependency rows of one project, optionally narrowed by upstream project and
 * dependency type, and capped by a row limit. The project id comes from the arguments or, if blank
 * there, from the agent context's additional data. The task service is queried with the caller's
 * resolved username and role names. Filters and the cap are applied in memory to whatever the
 * service returns. The rows are then projected into DTOs and serialized with a count and a short
 * message.
 */
using Ixrovik.Models;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Returns project dependency edges for a specific project with optional filters.
/// </summary>
public class GetProjectDependenciesFunction : BaseAgentFunction
{
    /// <summary>
    /// Checked for null in the constructor, so ExecuteAsync can call it without a guard.
    /// </summary>
    private readonly ITaskService _taskService;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetProjectDependenciesFunction"/> class.
    /// </summary>
    public GetProjectDependenciesFunction(ITraceLog traceLog, ITaskService taskService)
        : base(traceLog)
    {
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
    }

    /// <inheritdoc />
    public override string FunctionName => "get-project-dependencies";

    /// <inheritdoc />
    public override string Description => "Returns subproject dependency relationships for a project, with optional filtering by upstream project and dependency type.";

    /// <inheritdoc />
    public override string DefaultFolderName => "Collaboration";

    /// <inheritdoc />
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // Nothing is required because projectId can fall back to the agent context; the missing-id
        // case is rejected later in ExecuteAsync.
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["projectId"] = new GptFunctionParameter { type = "string", description = "Project ID (GUID). Optional if available in context additionalData.projectId." },
                ["dependsOnProjectId"] = new GptFunctionParameter { type = "string", description = "Optional upstream project ID (GUID) to filter dependencies where DependsOnProjectId matches." },
                ["dependencyType"] = new GptFunctionParameter { type = "string", description = "Optional dependency type filter. Currently BlockedBy." },
                ["limit"] = new GptFunctionParameter { type = "number", description = "Optional maximum number of rows to return (default: 200)." }
            },
            required = new List<string>()
        });
    }

    /// <inheritdoc />
    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        if (!isComplete)
            return null;

        // Blank arguments mean all defaults. A null parse result is reported as invalid arguments.
        var parsed = string.IsNullOrWhiteSpace(args) ? new Args() : ParseFunctionArgs<Args>(args);
        if (parsed == null)
            return ErrorResult("Invalid arguments", isComplete);

        string projectIdStr = parsed.ProjectId;
        // The context value is used only when the argument is blank. Any object whose ToString
        // gives a GUID string is accepted.
        if (string.IsNullOrWhiteSpace(projectIdStr) && context?.Agent?.Context?.AdditionalData != null)
        {
            if (context.Agent.Context.AdditionalData.TryGetValue("projectId", out var projectIdObj) && projectIdObj != null)
            {
                projectIdStr = projectIdObj.ToString();
            }
        }

        // A blank id and an unparseable id both produce this same error.
        if (string.IsNullOrWhiteSpace(projectIdStr) || !Guid.TryParse(projectIdStr, out Guid projectId))
        {
            return ErrorResult("projectId must be provided (GUID) or available in agent context additionalData.projectId", isComplete);
        }

        // Stays null when no upstream filter is given. A non-blank value that is not a GUID is
        // rejected rather than ignored.
        Guid? dependsOnProjectId = null;
        if (!string.IsNullOrWhiteSpace(parsed.DependsOnProjectId))
        {
            if (!Guid.TryParse(parsed.DependsOnProjectId, out var parsedDependsOnProjectId))
            {
                return ErrorResult("dependsOnProjectId must be a GUID", isComplete);
            }

            dependsOnProjectId = parsedDependsOnProjectId;
        }

        // Both values are passed to the service, which receives the caller's identity and roles
        // along with the project id.
        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

        try
        {
            // A null service result becomes an empty list, so the filters below never see null.
            IEnumerable<ProjectDependency> dependencies = await _taskService.GetProjectDependenciesAsync(projectId, username, roleNames)
                               ?? new List<ProjectDependency>();

            if (dependsOnProjectId.HasValue)
            {
                // The filters are lazy and run only when Take and ToList enumerate inside this try
                // block, so failures there are also caught below.
                dependencies = dependencies.Where(d => d.DependsOnProjectId == dependsOnProjectId.Value);
            }

            if (!string.IsNullOrWhiteSpace(parsed.DependencyType))
            {
                // Exact match ignoring case: "blockedby" matches "BlockedBy". A partial text such
                // as "Blocked" does not match.
                dependencies = dependencies.Where(d =>
                    string.Equals(d.DependencyType, parsed.DependencyType, StringComparison.OrdinalIgnoreCase));
            }

            // A missing, zero or negative limit falls back to 200: limit 5 gives 5, limit 0 gives
            // 200. No upper cap is applied.
            int limit = parsed.Limit > 0 ? parsed.Limit.Value : 200;
            // Take runs before projection and keeps the service's order, so the rows are the first
            // matches, not a sorted selection.
            var rows = dependencies.Take(limit)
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

            // Count is the number of rows after the limit, not the number of matches. The message
            // says "dependency" only for exactly one row, so zero gives "Found 0 project
            // dependencies".
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(new GetProjectDependenciesResponse
                {
                    ProjectId = projectId,
                    Count = rows.Count,
                    Dependencies = rows
                }),
                Message = $"Found {rows.Count} project dependenc{(rows.Count == 1 ? "y" : "ies")}"
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes an error result that carries its message.
            return new ToolCallResult
            {
                Error = $"Error getting project dependencies: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Limit is nullable so an omitted value can be told apart and replaced with the default.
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
    /// Flat JSON projection of one dependency, carrying its ids, type, creator and creation time.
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

    /// <summary>
    /// Response envelope; projectId echoes the resolved id, which may have come from context
    /// instead of the arguments.
    /// </summary>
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

/*
 * Creates a child project under an existing parent from agent-supplied arguments, then links it to
 * sibling projects it is blocked by and starts orchestration for it. All argument and dependency
 * checks run first, and the project is created only after they pass. The only earlier side effects
 * are collections whose ids InitialProjectPropertiesHelper.BuildAsync records in
 * createdCollectionIds. Every error path from that call onward deletes those collections, either
 * through the local CleanupAndError function or through the catch block. Orchestration failures
 * are swallowed, so a created project is still reported as created.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

public class CreateSubprojectFunction : BaseAgentFunction
{
    private readonly ITaskService _taskService;
    /// <summary>
    /// Used both to build initial properties and to delete any collections those properties created
    /// when the call fails.
    /// </summary>
    private readonly ItemCollectionStore _collectionStore;
    private readonly TaskOrchestratorService _taskOrchestrator;

    public CreateSubprojectFunction(
        ITraceLog traceLog,
        ITaskService taskService,
        ItemCollectionStore collectionStore,
        TaskOrchestratorService taskOrchestrator) : base(traceLog)
    {
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
        _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
    }

    public override string FunctionName => "create-subproject";
    public override string Description => "Creates a subproject under an existing parent project in the task board.";
    public override string DefaultFolderName => "Collaboration";
    /// <summary>
    /// ExecuteAsync also returns null until isComplete is true, so partial streamed arguments never
    /// trigger any work.
    /// </summary>
    public override bool AllowStreamingExecution => false;

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // Only parentProjectId and title are required by the schema. The "greater than 0" rules in
        // the descriptions are enforced in ExecuteAsync, not by the schema.
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["parentProjectId"] = new GptFunctionParameter { type = "string", description = "Parent project ID (GUID)" },
                ["title"] = new GptFunctionParameter { type = "string", description = "Subproject title" },
                ["description"] = new GptFunctionParameter { type = "string", description = "Subproject description (optional)" },
                ["taskPrefix"] = new GptFunctionParameter { type = "string", description = "Task key prefix for the subproject (optional)" },
                ["costLimit"] = new GptFunctionParameter { type = "number", description = "Optional cost limit, must be greater than 0 when provided" },
                ["maxConcurrentAgents"] = new GptFunctionParameter { type = "integer", description = "Optional max concurrently running agents, must be greater than 0 when provided" },
                ["projectTemplateId"] = new GptFunctionParameter { type = "string", description = "Optional project template ID (GUID)" },
                ["dependencyProjectIds"] = new GptFunctionParameter
                {
                    type = "array",
                    description = "Optional array of sibling subproject IDs (GUIDs) that this new subproject should be blocked by.",
                    items = new ArrayItems { type = "string" }
                },
                ["initialProperties"] = InitialProjectPropertiesHelper.BuildInitialPropertiesParameter("subproject")
            },
            required = new List<string> { "parentProjectId", "title" }
        });
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
    {
        // A partial call produces no result at all, not an error.
        if (!isComplete) return null;

        var parsed = ParseFunctionArgs<Args>(args);
        if (parsed == null)
            return ErrorResult("Invalid arguments", isComplete);

        // Guid.Empty parses successfully, so it needs the separate check below.
        if (!Guid.TryParse(parsed.ParentProjectId, out var parentProjectId))
            return ErrorResult("parentProjectId must be a GUID", isComplete);
        if (parentProjectId == Guid.Empty)
            return ErrorResult("parentProjectId must not be empty", isComplete);

        if (string.IsNullOrWhiteSpace(parsed.Title))
            return ErrorResult("title is required", isComplete);
        // Null means no limit and is passed through as null. For example, costLimit 0 or -5 is
        // rejected, while an omitted costLimit reaches the request as null.
        if (parsed.CostLimit.HasValue && parsed.CostLimit.Value <= 0)
            return ErrorResult("costLimit must be greater than 0", isComplete);
        if (parsed.MaxConcurrentAgents.HasValue && parsed.MaxConcurrentAgents.Value <= 0)
            return ErrorResult("maxConcurrentAgents must be greater than 0", isComplete);

        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var userDisplayName = TaskFunctionUserContextHelper.ResolveDisplayName(user, username);
        // Roles are derived from the resolved username alone, not from the user object.
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);
        
        var dependencyProjectIds = new List<Guid>();
        var dependencyProjectIdSet = new HashSet<Guid>();
        // Filled by BuildAsync and read by the CleanupAndError closure and the final catch, so
        // both delete whatever collections exist at the moment of failure.
        var createdCollectionIds = new List<Guid>();

        // Deletion failures are ignored so that the caller sees the validation message rather than
        // a cleanup error. With an empty list, it only builds the error result.
        async Task<ToolCallResult> CleanupAndError(string message)
        {
            foreach (var collectionId in createdCollectionIds)
            {
                try { await _collectionStore.DeleteCollectionAsync(collectionId); } catch { }
            }
            return ErrorResult(message, isComplete);
        }

        // A missing dependency list is treated as empty, so no links are made.
        foreach (var rawDependencyProjectId in parsed.DependencyProjectIds ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(rawDependencyProjectId))
                return await CleanupAndError("dependencyProjectIds must contain GUID values");

            if (!Guid.TryParse(rawDependencyProjectId, out var dependencyProjectId))
                return await CleanupAndError("dependencyProjectIds contains an invalid GUID: " + rawDependencyProjectId);

            if (dependencyProjectId == Guid.Empty)
                return await CleanupAndError("dependencyProjectIds must not contain empty GUIDs");

            // The set removes duplicates while the list keeps first-seen order. For example,
            // ["A","B","A"] becomes [A, B], and that deduplicated list is also what the result
            // reports.
            if (dependencyProjectIdSet.Add(dependencyProjectId))
                dependencyProjectIds.Add(dependencyProjectId);
        }

        if (dependencyProjectIds.Count > 0)
        {
            foreach (var dependencyProjectId in dependencyProjectIds)
            {
                // The lookup uses the caller's username and roles. A null response or a null
                // Project is treated as not found or not visible.
                var dependencyProject = await _taskService.GetProjectAsync(dependencyProjectId, username, roleNames);
                if (dependencyProject?.Project == null)
                    return await CleanupAndError($"Dependency project not found or not visible: {dependencyProjectId}");

                // The comparison is case-insensitive, so "editor" or "OWNER" also pass; any other
                // permission value is rejected.
                if (!string.Equals(dependencyProject.Permission, "Editor", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(dependencyProject.Permission, "Owner", StringComparison.OrdinalIgnoreCase))
                {
                    return await CleanupAndError($"Editor access is required for dependency project: {dependencyProjectId}");
                }

                // A dependency must have a parent equal to the requested parent. Top-level
                // projects and projects under another parent are rejected.
                if (!dependencyProject.Project.ParentProjectId.HasValue || dependencyProject.Project.ParentProjectId.Value != parentProjectId)
                    return await CleanupAndError($"Dependency project must be a sibling subproject under parentProjectId: {dependencyProjectId}");
            }
        }

        var initialProperties = new List<ProjectPropertyUpsertInput>();
        // BuildAsync appends to both lists it receives and returns an error message, or null on
        // success. Any collections it already created are recorded before it returns.
        var propertyError = await InitialProjectPropertiesHelper.BuildAsync(
            parsed.InitialProperties,
            _collectionStore,
            username,
            initialProperties,
            createdCollectionIds);
        if (propertyError != null)
            return await CleanupAndError(propertyError);

        // A blank template id means no template; a non-blank one must be a non-empty GUID.
        Guid? parsedProjectTemplateId = null;
        if (!string.IsNullOrWhiteSpace(parsed.ProjectTemplateId))
        {
            if (!Guid.TryParse(parsed.ProjectTemplateId, out var projectTemplateId))
                return await CleanupAndError("projectTemplateId must be a GUID: " + parsed.ProjectTemplateId);
            if (projectTemplateId == Guid.Empty)
                return await CleanupAndError("projectTemplateId must not be empty");
            parsedProjectTemplateId = projectTemplateId;
        }

        try
        {
            // Title is trimmed, and a blank description or task prefix becomes null rather than an
            // empty string.
            var created = await _taskService.CreateProjectAsync(new CreateProjectRequest
            {
                ParentProjectId = parentProjectId,
                Title = parsed.Title.Trim(),
                Description = string.IsNullOrWhiteSpace(parsed.Description) ? null : parsed.Description.Trim(),
                TaskPrefix = string.IsNullOrWhiteSpace(parsed.TaskPrefix) ? null : parsed.TaskPrefix.Trim(),
                CostLimit = parsed.CostLimit,
                MaxConcurrentAgents = parsed.MaxConcurrentAgents,
                ProjectTemplateId = parsedProjectTemplateId,
                InitialProperties = initialProperties
            }, username, userDisplayName, roleNames);

            // Links need the new ProjectId, so they are added only after creation. Any exception
            // from these calls goes to the catch below.
            foreach (var dependencyProjectId in dependencyProjectIds)
            {
                await _taskService.AddProjectDependencyAsync(new AddProjectDependencyRequest
                {
                    ProjectId = created.Project.ProjectId,
                    DependsOnProjectId = dependencyProjectId,
                    DependencyType = "BlockedBy"
                }, username, roleNames);
            }

            if (created?.Project != null)
            {
                try
                {
                    // The created project's id is passed with the caller's identity, and the
                    // username is given again as the last argument. Any orchestration exception is
                    // discarded, so the success result below is still returned.
                    await _taskOrchestrator.RunAsync(created.Project.ProjectId, username, roleNames, username);
                }
                catch
                {
                }
            }

            // Permission is copied from the create response as given and serialized as an object.
            var dto = new CreateSubprojectResult
            {
                ProjectId = created.Project.ProjectId,
                ParentProjectId = created.Project.ParentProjectId,
                Title = created.Project.Title,
                DependencyProjectIds = dependencyProjectIds,
                Permission = created.Permission
            };

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(dto),
                Message = $"Created subproject '{created.Project.Title}' ({created.Project.ProjectId}) under {parentProjectId}"
            };
        }
        catch (Exception ex)
        {
            // Collections created for initial properties are removed on any failure inside the
            // try. Deletion errors are ignored so that the original exception message is what gets
            // reported.
            foreach (var collectionId in createdCollectionIds)
            {
                try { await _collectionStore.DeleteCollectionAsync(collectionId); } catch { }
            }
            return new ToolCallResult { Error = "Error creating subproject: " + ex.Message };
        }
    }

    /// <summary>
    /// Newtonsoft maps the camelCase JSON argument names onto these properties. A value of the
    /// wrong type is handled by ParseFunctionArgs, which returns null for the "Invalid arguments"
    /// path.
    /// </summary>
    private class Args
    {
        [JsonProperty("initialProperties")]
        public List<InitialProjectPropertiesHelper.PropertyArgs>? InitialProperties { get; set; }
        [JsonProperty("parentProjectId")]
        public string? ParentProjectId { get; set; }
        [JsonProperty("title")]
        public string? Title { get; set; }
        [JsonProperty("description")]
        public string? Description { get; set; }
        [JsonProperty("taskPrefix")]
        public string? TaskPrefix { get; set; }
        [JsonProperty("costLimit")]
        public decimal? CostLimit { get; set; }
        [JsonProperty("maxConcurrentAgents")]
        public int? MaxConcurrentAgents { get; set; }
        [JsonProperty("projectTemplateId")]
        public string? ProjectTemplateId { get; set; }
        [JsonProperty("dependencyProjectIds")]
        public List<string>? DependencyProjectIds { get; set; }
    }

    [PreserveNames]
    private sealed class CreateSubprojectResult
    {
        [JsonProperty("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("parentProjectId")]
        public Guid? ParentProjectId { get; set; }
        [JsonProperty("title")]
        public string? Title { get; set; }
        [JsonProperty("dependencyProjectIds")]
        public List<Guid>? DependencyProjectIds { get; set; }
        [JsonProperty("permission")]
        public object? Permission { get; set; }
    }
}

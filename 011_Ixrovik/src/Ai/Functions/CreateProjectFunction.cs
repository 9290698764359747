/*
 * Exposes a "create-project" agent tool that creates at most one top-level task-board project per
 * agent and then starts orchestration for it. GetApprovalInfo and ExecuteAsync both call
 * GetTrackedProject, which reads the project id stored in the agent's context under
 * CreatedProjectIdKey. ExecuteAsync writes that key after a successful create, and clears it when
 * the tracked project can no longer be loaded. Execution runs in a fixed order: validate and
 * normalize the arguments, build initial properties (which may create item collections), check the
 * template id, then create the project. Collections created along the way are deleted when a later
 * step fails.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Holds no per-call state besides the injected services, so the one-project rule depends entirely
/// on the two keys kept in the agent's context data.
/// </summary>
public class CreateProjectFunction : BaseAgentFunction
{
    /// <summary>
    /// Keys in <see cref="AgentContextData.AdditionalData"/> that track the single top-level
    /// project an agent is allowed to create.
    /// </summary>
    internal const string CreatedProjectIdKey = "createdProjectId";
    /// <summary>
    /// The title is stored next to the id so the refusal message in ExecuteAsync can name the
    /// earlier project from the context alone.
    /// </summary>
    internal const string CreatedProjectTitleKey = "createdProjectTitle";

    private readonly ITaskService _taskService;
    private readonly ItemCollectionStore _collectionStore;
    private readonly TaskOrchestratorService _taskOrchestrator;
    private readonly Ixrovik.Agents.IAgentRepository _agentRepository;

    public CreateProjectFunction(
        ITraceLog traceLog,
        ITaskService taskService,
        ItemCollectionStore collectionStore,
        TaskOrchestratorService taskOrchestrator,
        Ixrovik.Agents.IAgentRepository agentRepository)
        : base(traceLog)
    {
        // Every dependency is mandatory, so a missing service fails at construction and not on the
        // first tool call.
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        _collectionStore = collectionStore ?? throw new ArgumentNullException(nameof(collectionStore));
        _taskOrchestrator = taskOrchestrator ?? throw new ArgumentNullException(nameof(taskOrchestrator));
        _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
    }

    public override string FunctionName => "create-project";

    public override string Description =>
        "Creates a new top-level project in the task board. Each agent can create at most one project; "
        + "the created project is tracked in the agent's context.";

    public override string DefaultFolderName
    {
        get { return "Collaboration"; }
    }

    /// <summary>
    /// Project creation triggers orchestration and changes shared project state, so it never
    /// runs as a streaming callback.
    /// </summary>
    public override bool AllowStreamingExecution => false;

    /// <summary>
    /// Creates a shared project, which needs an explicit sign-off even in autonomous mode.
    /// </summary>
    public override bool RequiresApprovalInAutonomousMode => true;

    /// <summary>
    /// Only title is required by the schema. ExecuteAsync also accepts 0 for costLimit and
    /// maxConcurrentAgents and treats it as no limit, even though the descriptions ask for values
    /// greater than 0.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        => Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["title"] = new() { type = "string", description = "Project title" },
                ["description"] = new() { type = "string", description = "Project description (optional)" },
                ["taskPrefix"] = new() { type = "string", description = "Task key prefix for the project (optional)" },
                ["costLimit"] = new() { type = "number", description = "Optional cost limit, must be greater than 0 when provided" },
                ["maxConcurrentAgents"] = new() { type = "integer", description = "Optional max concurrently running agents, must be greater than 0 when provided" },
                ["projectTemplateId"] = new() { type = "string", description = "Optional project template ID (GUID)" },
                ["initialProperties"] = InitialProjectPropertiesHelper.BuildInitialPropertiesParameter("project")
            },
            required = [ "title" ]
        });

    /// <summary>
    /// Returns the project previously created by this agent, if one is tracked in the agent's context.
    /// </summary>
    private static (Guid ProjectId, string? Title)? GetTrackedProject(Ixrovik.Models.Agent? agent)
    {
        // The null-conditional chain means a missing agent, context or data dictionary all count
        // as no tracked project.
        var data = agent?.Context?.AdditionalData;
        if (data is null || !data.TryGetValue(CreatedProjectIdKey, out var raw) || raw is null)
        {
            return null;
        }

        // ExecuteAsync stores the id as a string, so it is round-tripped through ToString and
        // parsed here. An unparsable value or the empty GUID counts as untracked and does not
        // throw.
        if (!Guid.TryParse(raw.ToString(), out var projectId) || projectId == Guid.Empty)
        {
            return null;
        }

        // The title key is optional; when it is absent the title stays null, and ExecuteAsync then
        // leaves the name out of its message.
        data.TryGetValue(CreatedProjectTitleKey, out var title);
        return (projectId, title?.ToString());
    }

    public override ApprovalInfo? GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        // While arguments are still streaming, approval cannot be judged yet, so the status stays
        // Pending.
        if (!isComplete)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Pending,
                Summary = "Awaiting complete arguments to evaluate approval."
            };
        }

        // An agent may create at most one project; if it already created one, this call will
        // fail with an error message, so no sign-off is required.
        if (GetTrackedProject(context?.Agent) is not null)
        {
            // This checks the agent object passed in the context without reloading it from the
            // repository, unlike ExecuteAsync.
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        try
        {
            // Parsing happens inside the try, so malformed JSON falls through to the catch, which
            // still requires approval but with a generic summary.
            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.Title))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will create a new top-level project in the task board (required parameters missing).",
                    RiskLevel = "low"
                };
            }

            var details = new List<string>();
            if (parsed.CostLimit.HasValue)
            {
                // A value of 0 is left out because execution turns it into no limit. Any other
                // value, negative ones included, is shown, e.g. costLimit 25 adds "cost limit 25".
                if (parsed.CostLimit.Value != 0)
                {
                    details.Add($"cost limit {parsed.CostLimit.Value}");
                }
            }
            // Using a template raises the risk level from low to medium.
            var instantiatesTemplate = !string.IsNullOrWhiteSpace(parsed.ProjectTemplateId);
            if (instantiatesTemplate)
            {
                details.Add("instantiated from a project template");
            }

            // Example: costLimit 25 plus a template gives " (cost limit 25, instantiated from a
            // project template)" with risk medium; with neither, the suffix is empty.
            var detailText = details.Count > 0 ? " (" + string.Join(", ", details) + ")" : "";
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = $"This will create a new top-level project '{parsed.Title.Trim()}'{detailText} in the task board.",
                RiskLevel = instantiatesTemplate ? "medium" : "low"
            };
        }
        catch
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = "This will create a new top-level project in the task board.",
                RiskLevel = "low"
            };
        }
    }

    /// <summary>
    /// Deserialization target for the tool arguments. The nullable numbers tell an omitted value
    /// apart from an explicit 0, which ExecuteAsync normalizes.
    /// </summary>
    private class Args
    {
        [JsonProperty("initialProperties")]
        public List<InitialProjectPropertiesHelper.PropertyArgs>? InitialProperties { get; set; }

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
    }

    /// <summary>
    /// JSON payload returned to the model. Permission is passed through exactly as the task service
    /// returned it.
    /// </summary>
    [PreserveNames]
    private sealed class CreateProjectResult
    {
        [JsonProperty("projectId")]
        public Guid ProjectId { get; set; }

        [JsonProperty("title")]
        public string? Title { get; set; }

        [JsonProperty("taskPrefix")]
        public string? TaskPrefix { get; set; }

        [JsonProperty("permission")]
        public object? Permission { get; set; }
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string? callId, bool isComplete, AgentFunctionCallContext context, Operations.User? user = null)
    {
        // Partial streaming arguments produce no result, so nothing is created from incomplete
        // input.
        if (!isComplete)
        {
            // Creates a shared project with orchestration side effects – needs complete args.
            return null;
        }

        var parsed = ParseFunctionArgs<Args>(args);
        if (parsed is null)
        {
            return ErrorResult("Invalid arguments", isComplete);
        }

        if (string.IsNullOrWhiteSpace(parsed.Title))
        {
            return ErrorResult("title is required", isComplete);
        }

        // 0 means "no limit" and is normalized to null.
        if (parsed.CostLimit is 0)
        {
            parsed.CostLimit = null;
        }

        if (parsed.MaxConcurrentAgents is 0)
        {
            parsed.MaxConcurrentAgents = null;
        }

        // After the normalization above, only negative values can remain: -5 is rejected here,
        // while 0 has already become null.
        if (parsed.CostLimit.HasValue && parsed.CostLimit.Value <= 0)
        {
            return ErrorResult("costLimit must be greater than 0", isComplete);
        }

        if (parsed.MaxConcurrentAgents.HasValue && parsed.MaxConcurrentAgents.Value <= 0)
        {
            return ErrorResult("maxConcurrentAgents must be greater than 0", isComplete);
        }

        // Permissions evaluate against the user resolved from the call and its context.
        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var userDisplayName = TaskFunctionUserContextHelper.ResolveDisplayName(user, username);
        // Role names come from the resolved username alone, and the same identity is reused for
        // the lookup, the creation and the orchestration below.
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

        // An agent may create at most one project, tracked in its context. Re-read the agent to
        // work on the freshest context the caller object may predate.
        if (context?.Agent != null && context.Agent.Id != Guid.Empty)
        {
            // If the repository returns no agent, the agent object from the call context is
            // checked instead.
            var agent = await _agentRepository.GetAgentAsync(context.Agent.Id) ?? context.Agent;
            if (GetTrackedProject(agent) is { } tracked)
            {
                // The lookup uses the caller's username and roles. When it yields no project, the
                // tracking is treated as stale and not as a reason to refuse.
                var trackedDetails = await _taskService.GetProjectAsync(tracked.ProjectId, username, roleNames);
                if (trackedDetails?.Project != null)
                {
                    var trackedTitle = string.IsNullOrWhiteSpace(tracked.Title) ? "" : $" '{tracked.Title}'";
                    return ErrorResult(
                        $"This agent has already created project{trackedTitle} ({tracked.ProjectId}) and can only create one project. "
                        + "Work with the existing project instead, e.g. via create-task, create-subproject or get-project-tasks.",
                        isComplete);
                }

                // The previously created project no longer exists – drop the stale tracking.
                await UpdateAgentContextAsync(context, _agentRepository, agentContext =>
                    agentContext.AdditionalData?.Remove(CreatedProjectIdKey) is true
                        | agentContext.AdditionalData?.Remove(CreatedProjectTitleKey) is true);

                // The call still fails after clearing the tracking, so the agent must call again
                // to actually create a project.
                return ErrorResult("The project previously created by this agent no longer exists; its tracking has been cleared. "
                    + "Call create-project again to create a new project.", isComplete);
            }
        }

        // Build initial props before creating, so a bad entry rejects the call without leaving a
        // half-initialised project behind.
        var initialProperties = new List<ProjectPropertyUpsertInput>();
        // BuildAsync reports any collections it creates into this list, so every later failure
        // path can delete them.
        var createdCollectionIds = new List<Guid>();
        var propertiesError = await InitialProjectPropertiesHelper.BuildAsync(
            parsed.InitialProperties, _collectionStore, username, initialProperties, createdCollectionIds);
        if (propertiesError is not null)
        {
            // Property errors are returned before any project exists; only the collections created
            // so far need undoing.
            return await DiscardCreatedCollectionsAndFailAsync(createdCollectionIds, propertiesError, isComplete);
        }

        // Only top-level projects may be created by an agent – no ParentProjectId.
        Guid? templateId = null;
        if (!string.IsNullOrWhiteSpace(parsed.ProjectTemplateId))
        {
            // Example: "abc" is rejected as not a GUID, and the empty GUID is rejected separately.
            // Either way the collections are discarded first.
            if (!Guid.TryParse(parsed.ProjectTemplateId, out var templateGuid))
            {
                return await DiscardCreatedCollectionsAndFailAsync(
                    createdCollectionIds, $"projectTemplateId must be a GUID: {parsed.ProjectTemplateId}", isComplete);
            }
            if (templateGuid == Guid.Empty)
            {
                return await DiscardCreatedCollectionsAndFailAsync(
                    createdCollectionIds, "projectTemplateId must not be empty", isComplete);
            }
            templateId = templateGuid;
        }

        try
        {
            // Title is trimmed. A blank description or task prefix is sent as null rather than as
            // an empty or whitespace string.
            var created = await _taskService.CreateProjectAsync(new CreateProjectRequest
            {
                ParentProjectId = null,
                Title = parsed.Title.Trim(),
                Description = string.IsNullOrWhiteSpace(parsed.Description) ? null : parsed.Description.Trim(),
                TaskPrefix = string.IsNullOrWhiteSpace(parsed.TaskPrefix) ? null : parsed.TaskPrefix.Trim(),
                CostLimit = parsed.CostLimit,
                MaxConcurrentAgents = parsed.MaxConcurrentAgents,
                ProjectTemplateId = templateId,
                InitialProperties = initialProperties
            }, username, userDisplayName, roleNames);

            // Tracking and orchestration happen only when the service actually returned a project.
            if (created?.Project != null)
            {
                // Remember the project so this agent can never create a second one.
                await UpdateAgentContextAsync(context, _agentRepository, agentContext =>
                {
                    // Creates the dictionary if the context had none, and overwrites any earlier
                    // values under both keys.
                    agentContext.AdditionalData ??= new Dictionary<string, object>();
                    agentContext.AdditionalData[CreatedProjectIdKey] = created.Project.ProjectId.ToString();
                    agentContext.AdditionalData[CreatedProjectTitleKey] = created.Project.Title;
                    return true;
                });

                // Kick off orchestration for the new project.
                try
                {
                    // Orchestration runs with the same username, roles and display name used for
                    // creation.
                    await _taskOrchestrator.RunAsync(created.Project.ProjectId, username, roleNames, userDisplayName);
                }
                catch
                {
                    // Orchestration failures don't fail the creation.
                }
            }

            // The result carries the id, title, prefix and permission of the new project for the
            // model to use in follow-up calls.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(new CreateProjectResult
                {
                    ProjectId = created!.Project.ProjectId,
                    Title = created.Project.Title,
                    TaskPrefix = created.Project.TaskPrefix,
                    Permission = created.Permission
                }),
                Message = $"Created project '{created.Project.Title}' ({created.Project.ProjectId}); the project is now tracked in this agent's context"
            };
        }
        catch (Exception ex)
        {
            // Deletes the collections on a best-effort basis: a failed delete is ignored so the
            // remaining ones are still attempted, and the original error is reported.
            foreach (var collectionId in createdCollectionIds)
            {
                try { await _collectionStore.DeleteCollectionAsync(collectionId); } catch { }
            }
            return new ToolCallResult { Error = "Error creating project: " + ex.Message };
        }
    }

    /// <summary>
    /// Shared failure path for the steps before project creation: deletes every collection created
    /// so far, ignoring individual delete errors, then returns the error message.
    /// </summary>
    private async Task<ToolCallResult?> DiscardCreatedCollectionsAndFailAsync(List<Guid> collectionIds, string message, bool isComplete)
    {
        foreach (var collectionId in collectionIds)
        {
            try { await _collectionStore.DeleteCollectionAsync(collectionId); } catch { }
        }
        return ErrorResult(message, isComplete);
    }
}

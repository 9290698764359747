/*
 * Five agent tools let a language-model agent create, update and list project goals and subgoals
 * through IGoalService. Each tool describes its arguments as a JSON schema in GetParametersAsync.
 * In ExecuteAsync it waits for the complete argument string, deserializes it into a private Args
 * class, checks the GUIDs, builds an actor from the call context and user, and passes a request
 * object to the service. A successful call returns the serialized goal, subgoal or listing plus a
 * short message. In the four write tools, UnauthorizedAccessException and ArgumentException go
 * through ErrorResult, and any other exception becomes a bare Error result.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Agent tool that creates one goal in a project, either from a catalog template id or as an ad-hoc
/// goal with a title, with optional data and target-scope payloads.
/// </summary>
public class CreateGoalFunction : BaseAgentFunction
{
    /// <summary>
    /// Receives every create request; the constructor rejects null, so ExecuteAsync never checks
    /// it.
    /// </summary>
    private readonly IGoalService _goalService;

    public CreateGoalFunction(ITraceLog traceLog, IGoalService goalService) : base(traceLog)
    {
        _goalService = goalService ?? throw new System.ArgumentNullException(nameof(goalService));
    }

    /// <summary>
    /// The description names list-goals, which is ListGoalsFunction.FunctionName, so the two
    /// strings have to stay in step if either tool is renamed.
    /// </summary>
    public override string FunctionName => "create-goal";
    public override string Description => "Create a project goal. Provide a sourceGoalTemplateId to instantiate one of the project's predefined goals (from list-goals catalog), or omit it and provide a title for an ad-hoc goal. Optionally attach an arbitrary JSON data object/array.";
    public override string DefaultFolderName => "Collaboration";

    /// <summary>
    /// The required list is empty, so the schema makes every property optional. The rule that title
    /// is needed when sourceGoalTemplateId is absent exists only in the text and is not checked in
    /// ExecuteAsync.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
            {
                ["projectId"] = new GptFunctionParameter { type = "string", description = "Project ID (GUID). Optional; defaults to the agent's current project." },
                ["title"] = new GptFunctionParameter { type = "string", description = "Goal title. Required for ad-hoc goals; optional when sourceGoalTemplateId is given." },
                ["description"] = new GptFunctionParameter { type = "string", description = "Optional goal description." },
                ["sourceGoalTemplateId"] = new GptFunctionParameter { type = "string", description = "Optional GUID of a predefined goal definition from the project's catalog (see list-goals)." },
                ["data"] = new GptFunctionParameter { type = "object", description = "Optional arbitrary JSON payload (object or array) to attach to the goal. Canonical goal-data keys: summary (markdown string), metrics [{label,value}], links [{label?,url}], recommendations [string|{text,severity?,store?,itemId?,language?}], score {value,max?,label?}, severityCounts {critical?,high?,medium?,low?,info?}, checks [{label,status,details?}], table {columns,rows,caption?}, itemRefs [{store,itemId,language,version?,label?,path?}], taskRefs [{taskId,projectId?,label?}]. Content links require their own exact store and locale; a recommendation with itemId must also carry store and language. Keep lists/tables small." },
                ["targetScope"] = new GptFunctionParameter { type = "object", description = "Optional JSON object describing what the goal covers. QA requires {coordinateVersion:1, language, sourceLanguage}, with optional paired rootStore and rootId. Use exact store and locale identities. Producers read it; the goal API stores it as-is." }
            },
            required = new System.Collections.Generic.List<string>()
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        // While arguments are still streaming in, the call returns null and does no work; only the
        // final call with the complete string proceeds.
        if (!isComplete)
            return null;

        // Blank or whitespace args become an empty Args rather than an error, so a call with no
        // arguments can still fall back to the actor's project. A null result from
        // ParseFunctionArgs is reported as invalid arguments.
        var argsObj = string.IsNullOrWhiteSpace(args) ? new Args() : ParseFunctionArgs<Args>(args);
        if (argsObj == null)
            return ErrorResult("Invalid arguments", isComplete);

        // The actor is built before the project is resolved because its ActorProjectId is the
        // fallback when no projectId is supplied.
        var actor = GoalFunctionHelpers.BuildAgentActor(context, user);

        // An explicit projectId always wins, then the actor's project, otherwise the call fails.
        // For example, projectId "abc" is rejected as not a GUID even when the actor has a
        // project, and it does not fall back.
        System.Guid projectGuid;
        if (!string.IsNullOrWhiteSpace(argsObj.ProjectId))
        {
            if (!System.Guid.TryParse(argsObj.ProjectId, out projectGuid))
                return ErrorResult("projectId must be a GUID", isComplete);
        }
        else if (actor.ActorProjectId.HasValue)
        {
            projectGuid = actor.ActorProjectId.Value;
        }
        else
        {
            return ErrorResult("projectId must be provided or available in the agent context", isComplete);
        }

        // A blank template id counts as absent and leaves the nullable Guid null; a non-blank
        // value that is not a GUID fails the call instead of being ignored.
        System.Guid? sourceGoalTemplateId = null;
        if (!string.IsNullOrWhiteSpace(argsObj.SourceGoalTemplateId))
        {
            if (!System.Guid.TryParse(argsObj.SourceGoalTemplateId, out var templateGuid))
                return ErrorResult("sourceGoalTemplateId must be a GUID", isComplete);
            sourceGoalTemplateId = templateGuid;
        }

        try
        {
            // Title, Description, Data and TargetScope are passed through unchecked; Data and
            // TargetScope are whatever JSON value was deserialized into the object-typed Args
            // properties.
            var goal = await _goalService.CreateGoalAsync(new CreateGoalRequest
            {
                ProjectId = projectGuid,
                Title = argsObj.Title,
                Description = argsObj.Description,
                SourceGoalTemplateId = sourceGoalTemplateId,
                Data = argsObj.Data,
                TargetScope = argsObj.TargetScope
            }, actor);

            // The full goal returned by the service is serialized as the tool's JSON output, and
            // its title is echoed in the message.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(goal),
                Message = $"Created goal \"{goal.Title}\""
            };
        }
        catch (System.UnauthorizedAccessException ex)
        {
            // An access denial from the service is returned through ErrorResult with the
            // exception's message unchanged.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.ArgumentException ex)
        {
            // ArgumentException and its subclasses, such as ArgumentNullException, are treated as
            // input errors and their messages are shown to the agent as they are.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.Exception ex)
        {
            // Any other exception skips ErrorResult and yields a result with only Error set,
            // prefixed so the agent can tell which tool failed.
            return new ToolCallResult { Error = $"Error creating goal: {ex.Message}" };
        }
    }

    /// <summary>
    /// Deserialization target for the tool's JSON arguments. Data and TargetScope are typed object,
    /// so Newtonsoft.Json keeps any JSON object, array or primitive as a token instead of forcing a
    /// fixed shape.
    /// </summary>
    private class Args
    {
        [JsonProperty("projectId")] public string ProjectId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("sourceGoalTemplateId")] public string SourceGoalTemplateId { get; set; }
        [JsonProperty("data")] public object Data { get; set; }
        [JsonProperty("targetScope")] public object TargetScope { get; set; }
    }
}

/// <summary>
/// Agent tool that changes a goal's title, status, description, data or target scope. Each change
/// is optional, and data changes can be a merge, a replacement or a clear.
/// </summary>
public class UpdateGoalFunction : BaseAgentFunction
{
    /// <summary>
    /// Receives every update request; the constructor guarantees it is not null.
    /// </summary>
    private readonly IGoalService _goalService;

    public UpdateGoalFunction(ITraceLog traceLog, IGoalService goalService) : base(traceLog)
    {
        _goalService = goalService ?? throw new System.ArgumentNullException(nameof(goalService));
    }

    public override string FunctionName => "update-goal";
    /// <summary>
    /// The text steers the agent to set status Abandoned instead of deleting, and none of these
    /// tools offers deletion.
    /// </summary>
    public override string Description => "Update a goal's title, status (Open/InProgress/Achieved/Abandoned), description, or data. Use dataPatch to shallow-merge into the existing object, or data with replaceData=true to replace it. Set clearData/clearDescription to remove a field. Do not delete goals — set status to Abandoned instead.";
    public override string DefaultFolderName => "Collaboration";

    /// <summary>
    /// Only goalId is required. The boolean flags default to false when omitted, so leaving one out
    /// never clears or replaces anything.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
            {
                ["goalId"] = new GptFunctionParameter { type = "string", description = "Goal ID (GUID)." },
                ["title"] = new GptFunctionParameter { type = "string", description = "Optional new title." },
                ["status"] = new GptFunctionParameter { type = "string", description = "Optional new status: Open, InProgress, Achieved, or Abandoned." },
                ["dataPatch"] = new GptFunctionParameter { type = "object", description = "Optional JSON object whose top-level keys are merged into the existing data. Canonical goal-data keys: summary (markdown string), metrics [{label,value}], links [{label?,url}], recommendations [string|{text,severity?,store?,itemId?,language?}], score {value,max?,label?}, severityCounts {critical?,high?,medium?,low?,info?}, checks [{label,status,details?}], table {columns,rows,caption?}, itemRefs [{store,itemId,language,version?,label?,path?}], taskRefs [{taskId,projectId?,label?}]. Content links require their own exact store and locale; a recommendation with itemId must also carry store and language. Keep lists/tables small." },
                ["data"] = new GptFunctionParameter { type = "object", description = "Optional full replacement JSON payload; requires replaceData=true. Canonical goal-data keys: summary (markdown string), metrics [{label,value}], links [{label?,url}], recommendations [string|{text,severity?,store?,itemId?,language?}], score {value,max?,label?}, severityCounts {critical?,high?,medium?,low?,info?}, checks [{label,status,details?}], table {columns,rows,caption?}, itemRefs [{store,itemId,language,version?,label?,path?}], taskRefs [{taskId,projectId?,label?}]. Content links require their own exact store and locale; a recommendation with itemId must also carry store and language. Keep lists/tables small." },
                ["replaceData"] = new GptFunctionParameter { type = "boolean", description = "Set true together with data to replace the whole payload." },
                ["clearData"] = new GptFunctionParameter { type = "boolean", description = "Set true to clear the data payload." },
                ["description"] = new GptFunctionParameter { type = "string", description = "Optional new description." },
                ["clearDescription"] = new GptFunctionParameter { type = "boolean", description = "Set true to clear the description." },
                ["targetScope"] = new GptFunctionParameter { type = "object", description = "Optional JSON object replacing the goal's target scope. QA requires {coordinateVersion:1, language, sourceLanguage}, with optional paired rootStore and rootId. Use exact store and locale identities. Omit to keep it." },
                ["clearTargetScope"] = new GptFunctionParameter { type = "boolean", description = "Set true to clear the target scope." }
            },
            required = new System.Collections.Generic.List<string> { "goalId" }
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        if (!isComplete)
            return null;

        // Unlike create-goal, blank args give null here because goalId is mandatory. Missing args,
        // a failed parse, a blank goalId and a non-GUID goalId all produce the same message.
        var argsObj = string.IsNullOrWhiteSpace(args) ? null : ParseFunctionArgs<Args>(args);
        if (argsObj == null || string.IsNullOrWhiteSpace(argsObj.GoalId) || !System.Guid.TryParse(argsObj.GoalId, out var goalGuid))
            return ErrorResult("goalId (GUID) is required", isComplete);

        // The actor carries the caller's identity for the service; unlike create-goal, its project
        // is not used as a fallback.
        var actor = GoalFunctionHelpers.BuildAgentActor(context, user);

        try
        {
            // Every field is forwarded as given. Conflicting combinations, such as dataPatch
            // together with data and replaceData, or data with clearData, are not resolved here,
            // and whatever the service does with them decides the outcome.
            var goal = await _goalService.UpdateGoalAsync(new UpdateGoalRequest
            {
                GoalId = goalGuid,
                Title = argsObj.Title,
                Status = argsObj.Status,
                DataPatch = argsObj.DataPatch,
                Data = argsObj.Data,
                ReplaceData = argsObj.ReplaceData,
                ClearData = argsObj.ClearData,
                Description = argsObj.Description,
                ClearDescription = argsObj.ClearDescription,
                TargetScope = argsObj.TargetScope,
                ClearTargetScope = argsObj.ClearTargetScope
            }, actor);

            // The null-conditional on goal.Title means a null goal gives the message Updated goal
            // "" instead of throwing.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(goal),
                Message = $"Updated goal \"{goal?.Title}\""
            };
        }
        catch (System.UnauthorizedAccessException ex)
        {
            // Permission failures keep the service's message so the agent sees why the update was
            // refused.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.ArgumentException ex)
        {
            // Argument errors from the service, such as an unknown status string, are returned
            // with their original message.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.Exception ex)
        {
            // The generic catch is last, so the two specific handlers above take precedence for
            // their exception types.
            return new ToolCallResult { Error = $"Error updating goal: {ex.Message}" };
        }
    }

    /// <summary>
    /// Status stays a string here and is forwarded as given. The bools deserialize to false when
    /// their keys are absent.
    /// </summary>
    private class Args
    {
        [JsonProperty("goalId")] public string GoalId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("dataPatch")] public object DataPatch { get; set; }
        [JsonProperty("data")] public object Data { get; set; }
        [JsonProperty("replaceData")] public bool ReplaceData { get; set; }
        [JsonProperty("clearData")] public bool ClearData { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("clearDescription")] public bool ClearDescription { get; set; }
        [JsonProperty("targetScope")] public object TargetScope { get; set; }
        [JsonProperty("clearTargetScope")] public bool ClearTargetScope { get; set; }
    }
}

/// <summary>
/// Agent tool that adds a subgoal under an existing goal. It can bind the subgoal to a content item
/// identified by store, item id and language.
/// </summary>
public class CreateSubgoalFunction : BaseAgentFunction
{
    /// <summary>
    /// Receives every subgoal create request; the constructor guarantees it is not null.
    /// </summary>
    private readonly IGoalService _goalService;

    public CreateSubgoalFunction(ITraceLog traceLog, IGoalService goalService) : base(traceLog)
    {
        _goalService = goalService ?? throw new System.ArgumentNullException(nameof(goalService));
    }

    public override string FunctionName => "create-subgoal";
    public override string Description => "Create a subgoal under a goal, typically one per page/item. Optionally bind it to a content item via targetStore, targetItemId and targetItemLanguage (the path is snapshotted automatically). Optionally attach an arbitrary JSON data payload.";
    public override string DefaultFolderName => "Collaboration";

    /// <summary>
    /// goalId and title are both required in the schema, and ExecuteAsync checks both again because
    /// the schema alone does not stop a call without them.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
            {
                ["goalId"] = new GptFunctionParameter { type = "string", description = "Parent goal ID (GUID)." },
                ["title"] = new GptFunctionParameter { type = "string", description = "Subgoal title (e.g. the page name or check)." },
                ["targetItemId"] = new GptFunctionParameter { type = "string", description = "Optional content item GUID this subgoal concerns. Requires targetStore and targetItemLanguage." },
                ["targetStore"] = new GptFunctionParameter { type = "string", description = "Exact owning content store ID. Required with targetItemId." },
                ["targetItemLanguage"] = new GptFunctionParameter { type = "string", description = "Exact target locale. Required with targetItemId." },
                ["description"] = new GptFunctionParameter { type = "string", description = "Optional description." },
                ["data"] = new GptFunctionParameter { type = "object", description = "Optional arbitrary JSON payload (object or array). Canonical goal-data keys: summary (markdown string), metrics [{label,value}], links [{label?,url}], recommendations [string|{text,severity?,store?,itemId?,language?}], score {value,max?,label?}, severityCounts {critical?,high?,medium?,low?,info?}, checks [{label,status,details?}], table {columns,rows,caption?}, itemRefs [{store,itemId,language,version?,label?,path?}], taskRefs [{taskId,projectId?,label?}]. Content links require their own exact store and locale; a recommendation with itemId must also carry store and language. Keep lists/tables small." }
            },
            required = new System.Collections.Generic.List<string> { "goalId", "title" }
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        if (!isComplete)
            return null;

        var argsObj = string.IsNullOrWhiteSpace(args) ? null : ParseFunctionArgs<Args>(args);
        // A missing, blank or non-GUID goalId is reported with one message before anything else is
        // checked.
        if (argsObj == null || string.IsNullOrWhiteSpace(argsObj.GoalId) || !System.Guid.TryParse(argsObj.GoalId, out var goalGuid))
            return ErrorResult("goalId (GUID) is required", isComplete);

        // Title is checked here, unlike in create-goal. A whitespace-only title such as "  " is
        // rejected.
        if (string.IsNullOrWhiteSpace(argsObj.Title))
            return ErrorResult("title is required", isComplete);

        // Only targetItemId is parsed. TargetStore and TargetItemLanguage are forwarded as raw
        // strings, and this method does not check that they come together, so targetItemId without
        // targetStore reaches the service with a null store.
        System.Guid? targetItemId = null;
        if (!string.IsNullOrWhiteSpace(argsObj.TargetItemId))
        {
            if (!System.Guid.TryParse(argsObj.TargetItemId, out var itemGuid))
                return ErrorResult("targetItemId must be a GUID", isComplete);
            targetItemId = itemGuid;
        }

        // The actor is built only after all local checks pass, so invalid calls never touch the
        // context or user.
        var actor = GoalFunctionHelpers.BuildAgentActor(context, user);

        try
        {
            // The parsed nullable item id goes in TargetItemId; when no item id was given it stays
            // null alongside whatever store and language strings arrived.
            var subgoal = await _goalService.CreateSubgoalAsync(new CreateSubgoalRequest
            {
                GoalId = goalGuid,
                Title = argsObj.Title,
                Description = argsObj.Description,
                TargetItemId = targetItemId,
                TargetStore = argsObj.TargetStore,
                TargetItemLanguage = argsObj.TargetItemLanguage,
                Data = argsObj.Data
            }, actor);

            // The created subgoal, with whatever fields the service fills in, becomes the JSON
            // output.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(subgoal),
                Message = $"Created subgoal \"{subgoal.Title}\""
            };
        }
        catch (System.UnauthorizedAccessException ex)
        {
            // Refused creations return the service's own message through ErrorResult.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.ArgumentException ex)
        {
            // The service's argument errors, for example about the target item fields, are passed
            // back verbatim.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.Exception ex)
        {
            // Unexpected failures lose the ErrorResult shape and carry only a prefixed message.
            return new ToolCallResult { Error = $"Error creating subgoal: {ex.Message}" };
        }
    }

    /// <summary>
    /// Wire shape of create-subgoal arguments. targetItemId is read as a string so that a malformed
    /// value can be reported instead of failing deserialization.
    /// </summary>
    private class Args
    {
        [JsonProperty("goalId")] public string GoalId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("targetItemId")] public string TargetItemId { get; set; }
        [JsonProperty("targetStore")] public string TargetStore { get; set; }
        [JsonProperty("targetItemLanguage")] public string TargetItemLanguage { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("data")] public object Data { get; set; }
    }
}

/// <summary>
/// Agent tool that changes a subgoal's title, status, description or data, mirroring update-goal
/// without the target-scope fields.
/// </summary>
public class UpdateSubgoalFunction : BaseAgentFunction
{
    /// <summary>
    /// Receives every subgoal update request; the constructor guarantees it is not null.
    /// </summary>
    private readonly IGoalService _goalService;

    public UpdateSubgoalFunction(ITraceLog traceLog, IGoalService goalService) : base(traceLog)
    {
        _goalService = goalService ?? throw new System.ArgumentNullException(nameof(goalService));
    }

    public override string FunctionName => "update-subgoal";
    /// <summary>
    /// Subgoal statuses (Pending, InProgress, Done, Failed, Skipped) are a different set from goal
    /// statuses, and the text sends the agent to Skipped instead of deletion.
    /// </summary>
    public override string Description => "Update a subgoal's title, status (Pending/InProgress/Done/Failed/Skipped), description, or data. Status is the source of truth for goal coverage — mark Done when the page/item is complete. Use dataPatch to merge or data+replaceData to replace; clearData/clearDescription to remove. Do not delete subgoals — set status to Skipped instead.";
    public override string DefaultFolderName => "Collaboration";

    /// <summary>
    /// Only subgoalId is required. There is no targetScope or clearTargetScope, so a subgoal's
    /// scope cannot be changed through this tool.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
            {
                ["subgoalId"] = new GptFunctionParameter { type = "string", description = "Subgoal ID (GUID)." },
                ["title"] = new GptFunctionParameter { type = "string", description = "Optional new title." },
                ["status"] = new GptFunctionParameter { type = "string", description = "Optional new status: Pending, InProgress, Done, Failed, or Skipped." },
                ["dataPatch"] = new GptFunctionParameter { type = "object", description = "Optional JSON object whose top-level keys are merged into the existing data. Canonical goal-data keys: summary (markdown string), metrics [{label,value}], links [{label?,url}], recommendations [string|{text,severity?,store?,itemId?,language?}], score {value,max?,label?}, severityCounts {critical?,high?,medium?,low?,info?}, checks [{label,status,details?}], table {columns,rows,caption?}, itemRefs [{store,itemId,language,version?,label?,path?}], taskRefs [{taskId,projectId?,label?}]. Content links require their own exact store and locale; a recommendation with itemId must also carry store and language. Keep lists/tables small." },
                ["data"] = new GptFunctionParameter { type = "object", description = "Optional full replacement payload; requires replaceData=true. Canonical goal-data keys: summary (markdown string), metrics [{label,value}], links [{label?,url}], recommendations [string|{text,severity?,store?,itemId?,language?}], score {value,max?,label?}, severityCounts {critical?,high?,medium?,low?,info?}, checks [{label,status,details?}], table {columns,rows,caption?}, itemRefs [{store,itemId,language,version?,label?,path?}], taskRefs [{taskId,projectId?,label?}]. Content links require their own exact store and locale; a recommendation with itemId must also carry store and language. Keep lists/tables small." },
                ["replaceData"] = new GptFunctionParameter { type = "boolean", description = "Set true together with data to replace the whole payload." },
                ["clearData"] = new GptFunctionParameter { type = "boolean", description = "Set true to clear the data payload." },
                ["description"] = new GptFunctionParameter { type = "string", description = "Optional new description." },
                ["clearDescription"] = new GptFunctionParameter { type = "boolean", description = "Set true to clear the description." }
            },
            required = new System.Collections.Generic.List<string> { "subgoalId" }
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        if (!isComplete)
            return null;

        // Blank args, a failed parse and a missing or non-GUID subgoalId all produce the same
        // single error.
        var argsObj = string.IsNullOrWhiteSpace(args) ? null : ParseFunctionArgs<Args>(args);
        if (argsObj == null || string.IsNullOrWhiteSpace(argsObj.SubgoalId) || !System.Guid.TryParse(argsObj.SubgoalId, out var subgoalGuid))
            return ErrorResult("subgoalId (GUID) is required", isComplete);

        var actor = GoalFunctionHelpers.BuildAgentActor(context, user);

        try
        {
            // The data flags and fields are forwarded unchanged, with the same unresolved
            // combinations as in update-goal; an omitted flag arrives as false.
            var subgoal = await _goalService.UpdateSubgoalAsync(new UpdateSubgoalRequest
            {
                SubgoalId = subgoalGuid,
                Title = argsObj.Title,
                Status = argsObj.Status,
                DataPatch = argsObj.DataPatch,
                Data = argsObj.Data,
                ReplaceData = argsObj.ReplaceData,
                ClearData = argsObj.ClearData,
                Description = argsObj.Description,
                ClearDescription = argsObj.ClearDescription
            }, actor);

            // subgoal?.Title keeps the message from throwing if the service returns null.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(subgoal),
                Message = $"Updated subgoal \"{subgoal?.Title}\""
            };
        }
        catch (System.UnauthorizedAccessException ex)
        {
            // Refused updates surface the service's message through ErrorResult.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.ArgumentException ex)
        {
            // Service validation errors, for example a status outside the listed set, are passed
            // back with their message.
            return ErrorResult(ex.Message, isComplete);
        }
        catch (System.Exception ex)
        {
            // Any remaining exception becomes a prefixed Error with no other fields set.
            return new ToolCallResult { Error = $"Error updating subgoal: {ex.Message}" };
        }
    }

    /// <summary>
    /// Bool properties default to false when the key is missing from the JSON.
    /// </summary>
    private class Args
    {
        [JsonProperty("subgoalId")] public string SubgoalId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("dataPatch")] public object DataPatch { get; set; }
        [JsonProperty("data")] public object Data { get; set; }
        [JsonProperty("replaceData")] public bool ReplaceData { get; set; }
        [JsonProperty("clearData")] public bool ClearData { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("clearDescription")] public bool ClearDescription { get; set; }
    }
}

/// <summary>
/// Read-only agent tool that returns one project's goals with coverage plus the catalog of goal
/// templates that project can use.
/// </summary>
public class ListGoalsFunction : BaseAgentFunction
{
    /// <summary>
    /// Source of goal lists and catalogs; the constructor guarantees it is not null.
    /// </summary>
    private readonly IGoalService _goalService;

    public ListGoalsFunction(ITraceLog traceLog, IGoalService goalService) : base(traceLog)
    {
        _goalService = goalService ?? throw new System.ArgumentNullException(nameof(goalService));
    }

    public override string FunctionName => "list-goals";
    public override string Description => "List the project's goals and subgoals (with status, data and derived coverage), plus the predefined goal catalog the project can pick from. Use before creating goals to avoid duplicates and to find sourceGoalTemplateId values. Write report data using the canonical vocabulary described by the goal write tools and each definition's DataShape/DisplaySpec.";
    public override string DefaultFolderName => "Collaboration";

    /// <summary>
    /// The single optional projectId property allows a call with no arguments at all.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
            {
                ["projectId"] = new GptFunctionParameter { type = "string", description = "Project ID (GUID). Optional; defaults to the agent's current project." }
            },
            required = new System.Collections.Generic.List<string>()
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
    {
        if (!isComplete)
            return null;

        // Blank args give an empty Args. If ParseFunctionArgs returns null, the null-conditional
        // below treats projectId as absent, so the call falls back to the context project instead
        // of failing.
        var argsObj = string.IsNullOrWhiteSpace(args) ? new Args() : ParseFunctionArgs<Args>(args);

        System.Guid projectId;
        if (!string.IsNullOrWhiteSpace(argsObj?.ProjectId))
        {
            if (!System.Guid.TryParse(argsObj.ProjectId, out projectId))
                return ErrorResult("projectId must be a GUID", isComplete);
        }
        else
        {
            // The fallback project comes from ResolveContextProjectId on the context alone; no
            // actor is built and the user is not consulted, unlike in create-goal.
            var contextProjectId = GoalFunctionHelpers.ResolveContextProjectId(context);
            if (!contextProjectId.HasValue)
                return ErrorResult("projectId must be provided or available in the agent context", isComplete);
            projectId = contextProjectId.Value;
        }

        try
        {
            // The coverage query takes a collection of project ids and is given a one-element
            // array; the catalog is fetched afterward with a second sequential await.
            var goals = await _goalService.GetGoalsWithCoverageAsync(new[] { projectId });
            var catalog = await _goalService.GetGoalCatalogForProjectAsync(projectId);
            var response = new ListGoalsResponse
            {
                ProjectId = projectId,
                Goals = goals,
                Catalog = catalog
            };
            // The message counts both lists, for example 3 goal(s), 5 catalog item(s).
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(response),
                Message = $"{goals.Count} goal(s), {catalog.Count} catalog item(s)"
            };
        }
        catch (System.Exception ex)
        {
            // This is the only catch in the tool, so access and argument exceptions land here too
            // and get the generic prefix instead of going through ErrorResult.
            return new ToolCallResult { Error = $"Error listing goals: {ex.Message}" };
        }
    }

    /// <summary>
    /// Holds the optional projectId string; its parse is checked separately so that a bad value
    /// gives a clear error.
    /// </summary>
    private class Args
    {
        [JsonProperty("projectId")] public string ProjectId { get; set; }
    }

    /// <summary>
    /// Groups the project id, goals and catalog into one JSON object with camelCase keys, so the
    /// agent gets a single payload.
    /// </summary>
    private class ListGoalsResponse
    {
        [JsonProperty("projectId")] public System.Guid ProjectId { get; set; }
        [JsonProperty("goals")] public System.Collections.Generic.List<Goal> Goals { get; set; }
        [JsonProperty("catalog")] public System.Collections.Generic.List<GoalTemplateDefinition> Catalog { get; set; }
    }
}

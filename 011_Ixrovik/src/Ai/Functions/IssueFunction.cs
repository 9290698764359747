/*
 * Exposes issue-tracking and QA-check operations as functions an agent can call. IssueFunction<T>
 * derives the parameter schema from the request type T by reflection, parses the completed
 * argument JSON into T, builds the acting identity from the call context and user, and serializes
 * whatever Run returns. Each sealed subclass only names itself, supplies the model-facing
 * description, and forwards the request to a service method. Exceptions of the caught types become
 * error results instead of propagating, and a conflict becomes a structured IssueConflictResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// T must be a reference type, and its public properties define both the schema the model sees and
/// the shape its arguments are parsed into.
/// </summary>
public abstract class IssueFunction<T>(ITraceLog trace) : BaseAgentFunction(trace) where T : class
{
    public override string DefaultFolderName => "Collaboration";
    /// <summary>
    /// The returned object is serialized with JsonConvert in ExecuteAsync, so any serializable
    /// result shape works.
    /// </summary>
    protected abstract Task<object> Run(T request, GoalActorContext actor);
    /// <summary>
    /// The schema is rebuilt by reflection on every call, and only the property map of T's
    /// description is passed on.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        => Task.FromResult(new GptFunctionParameters { properties = Schema(typeof(T)).properties });

    /// <summary>
    /// Maps a CLR type recursively to a parameter description. Guid becomes "string" because GUIDs
    /// travel as text, int and long both become "integer", and List&lt;&gt; is the only type
    /// recognized as an array. Any other type is described as an object whose properties are its
    /// public properties.
    /// </summary>
    static GptFunctionParameter Schema(Type type)
    {
        // Unwrapping Nullable lets int? and bool? map the same way as int and bool.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string) || type == typeof(Guid)) return new() { type = "string" };
        if (type == typeof(bool)) return new() { type = "boolean" };
        if (type == typeof(int) || type == typeof(long)) return new() { type = "integer" };
        // The element's type and property map are copied into the array's item description, so a
        // List<SomeRequest> exposes the fields of each element.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var item = Schema(type.GetGenericArguments()[0]);
            return new() { type = "array", items = new() { type = item.type, properties = item.properties } };
        }
        // Property names are camel-cased by lowering only the first character, so "IssueId"
        // becomes "issueId". For typeof(object) the property map is left null, which describes a
        // free-form object.
        return new()
        {
            type = "object",
            properties = type == typeof(object) ? null : type.GetProperties().ToDictionary(
                p => char.ToLowerInvariant(p.Name[0]) + p.Name[1..], p => Schema(p.PropertyType))
        };
    }

    /// <summary>
    /// Called while arguments arrive; a call that is not yet complete returns null, and only the
    /// finished argument text is parsed.
    /// </summary>
    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
        AgentFunctionCallContext context, User user = null)
    {
        if (!isComplete) return null;
        try
        {
            var request = ParseFunctionArgs<T>(args);
            // A null parse result is reported as a recoverable error rather than passed to Run.
            if (request == null) return ErrorResult("Arguments are required", true);
            var actor = GoalFunctionHelpers.BuildAgentActor(context, user);
            // The result message is always the function name plus " completed", regardless of what
            // Run returned.
            return new ToolCallResult { Json = JsonConvert.SerializeObject(await Run(request, actor)), Message = FunctionName + " completed" };
        }
        catch (IssueConflictException ex)
        {
            // The same serialized conflict goes into both Json and Error, so the result carries
            // the conflict details and is also marked as an error.
            var json = JsonConvert.SerializeObject(new IssueConflictResponse { Conflict = ex.Conflict });
            return new() { Json = json, Error = json };
        }
        catch (ArgumentException ex) { return ErrorResult(ex.Message, true); }
        catch (UnauthorizedAccessException ex) { return ErrorResult(ex.Message, true); }
        catch (JsonException ex) { return ErrorResult("Invalid JSON: " + ex.Message, true); }
    }
}
/// <summary>
/// None of the rules in a subclass's description are checked in this file; Run forwards the parsed
/// request unchanged to the service.
/// </summary>
public sealed class ListIssuesFunction(ITraceLog t, IIssueService s) : IssueFunction<IssueQuery>(t)
{
    public override string FunctionName => "list-issues";
    public override string Description => "List generic issues with server totals, pagination and row versions. Default disposition is unresolved; All includes closed issues. A goalId or projectId is required.";
    /// <summary>
    /// The third argument is fixed to false for this function.
    /// </summary>
    protected override async Task<object> Run(IssueQuery r, GoalActorContext a) => await s.ListAsync(r, a, false);
}
public sealed class CreateIssuesFunction(ITraceLog t, IIssueService s) : IssueFunction<CreateIssuesRequest>(t)
{
    public override string FunctionName => "create-issues";
    public override string Description => "Create issues with stable categoryKey and occurrenceKey. ContentItem requires targetStore, targetItemId and exact language; the server derives subjectKey. Local requires an application subjectKey and no content coordinates. Repeated identity returns the same issue.";
    protected override async Task<object> Run(CreateIssuesRequest r, GoalActorContext a) => await s.CreateAsync(r, a);
}
public sealed class UpdateIssuesFunction(ITraceLog t, IIssueService s) : IssueFunction<UpdateIssuesRequest>(t)
{
    public override string FunctionName => "update-issues";
    public override string Description => "Update selected issue IDs with their current versions. Actions: Edit, Reopen, Dismiss, Resolve, ConfirmResolved, ChangeResolutionMode. Changing mode requires resolutionMode and reason; closure history is preserved. Dismiss and Resolve require reasons. Recheck-mode issues cannot be resolved by a human decision.";
    protected override async Task<object> Run(UpdateIssuesRequest r, GoalActorContext a) => await s.UpdateAsync(r, a);
}
/// <summary>
/// Depends on IssueTaskService directly, unlike the issue functions above, which take
/// IIssueService.
/// </summary>
public sealed class CreateIssueTasksFunction(ITraceLog t, IssueTaskService s) : IssueFunction<CreateIssueTasksRequest>(t)
{
    public override string FunctionName => "create-issue-tasks";
    public override string Description => "Create ordinary tasks from explicit bundles of issue IDs and versions. First use dryRun=true for preview, then commit the same bundles with a fresh operationKey UUID; preserve that key/body on network retry. Task Done only awaits confirmation.";
    protected override async Task<object> Run(CreateIssueTasksRequest r, GoalActorContext a) => await s.CreateAsync(r, a);
}

/// <summary>
/// The QA check functions all share one QaCheckService, and their descriptions tell the model the
/// order of calls: list, begin, report, or abandon.
/// </summary>
public sealed class ListQaChecksFunction(ITraceLog t, QaCheckService s) : IssueFunction<QaCheckQuery>(t)
{
    public override string FunctionName => "list-qa-checks";
    public override string Description => "List expected and current QA check domains with generation, definition, evaluation inputs, execution state, outcome, producer (beganBy) and diagnostics. New domains have generation zero. configurationFingerprint changes when check definitions or inputs change; warnings name scope problems that block some domains. A crashed Running check is ended with abandon-qa-check, or replaced by an explicit new begin with the listed current generation.";
    protected override async Task<object> Run(QaCheckQuery r, GoalActorContext a) => await s.ListAsync(r, a);
}
public sealed class BeginQaChecksFunction(ITraceLog t, QaCheckService s) : IssueFunction<BeginQaChecksRequest>(t)
{
    public override string FunctionName => "begin-qa-checks";
    public override string Description => "Before reading content, begin domains identified by checkKey and optional page subgoalId. Supply a fresh requestKey UUID and expectedGeneration from list-qa-checks. Returns generation, fingerprint, definition, qualified targetStore/item/language and authoritative inputs (coordinateVersion:1, rootStore, rootId, language, sourceLanguage; use exactly these when reading content) and prior issues with versions and task links. Never blindly retry a generation conflict.";
    protected override async Task<object> Run(BeginQaChecksRequest r, GoalActorContext a) => await s.BeginAsync(r, a);
}
/// <summary>
/// The recovery codes named in this description reach the model as result JSON; an
/// IssueConflictException is caught in the base class and returned as an IssueConflictResponse
/// rather than thrown.
/// </summary>
public sealed class ReportQaChecksFunction(ITraceLog t, QaCheckService s) : IssueFunction<ReportQaChecksRequest>(t)
{
    public override string FunctionName => "report-qa-checks";
    public override string Description => "Report after reading content under the returned generation/fingerprint. State Completed, Failed or Incomplete. Observations use a stable occurrenceKey and title; the server assigns subject/category; wording of existing issues never changes through observations. Set needsHumanReview/reviewReason per uncertain observation; the report-level flag only marks the check outcome. Review issues require explicit Absent, Uncertain, Observed or Reopen decisions with issueId/version/reason; omission never resolves review issues. Reopen needs a fresh observation: Resolved issues reopen with Reopen; AwaitingConfirmation issues observed after their task completed must get a Reopen decision. Conflicts name their domain (conflict.domain) and refreshed issues. Recovery by code: StaleBeginIssues = begin that domain again with currentGeneration, reread, resubmit once; DefinitionChanged = list-qa-checks, begin, reread, resubmit once; ObservationPredatesCompletion = the fix task completed after your read; begin again, reread, add Reopen if still present; GenerationConflict = another worker superseded you: stop that domain, do not begin; GenerationAbandoned = a human ended this run: stop; IssueVersionConflict = reconsider your decisions once with the refreshed issues, then leave the task in Review. A batch is atomic: drop stopped domains and resubmit only the remaining owned domains once.";
    protected override async Task<object> Run(ReportQaChecksRequest r, GoalActorContext a) => await s.ReportAsync(r, a);
}
public sealed class AbandonQaCheckFunction(ITraceLog t, QaCheckService s) : IssueFunction<AbandonQaCheckRequest>(t)
{
    public override string FunctionName => "abandon-qa-check";
    public override string Description => "End the current Running generation of one check domain without starting another (state Failed with your reason). Only the agent that began it or a project Owner/Editor may abandon; requires the current generation. A later report against that generation is rejected as GenerationAbandoned. Restarting is a separate explicit begin.";
    protected override async Task<object> Run(AbandonQaCheckRequest r, GoalActorContext a) => await s.AbandonAsync(r, a);
}

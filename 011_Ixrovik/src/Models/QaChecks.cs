/*
 * Newtonsoft JSON contracts for the QA workflow: reporting issues, grouping selected issues into
 * tasks, editing issues, beginning, reporting and abandoning checks, listing check results, and
 * reconciling issue coordinates. Properties carry explicit camelCase JsonProperty names, so the
 * attribute string, not the C# name, is the wire contract. Initializers supply defaults such as
 * empty lists and status strings, and Newtonsoft keeps them when a property is absent from the
 * JSON. QaDomain and IssueSelection recur as the shared keys for a check and an issue.
 */
using Newtonsoft.Json;
using Ixrovik.Tasks;

namespace Ixrovik.Models;

/// <summary>
/// One observed issue and the element type of ReportQaCheck.Observations; most fields are nullable
/// and stay null when omitted.
/// </summary>
[PreserveNames]
public sealed class NewIssue
{
    [JsonProperty("subgoalId")] public Guid? SubgoalId { get; set; }
    [JsonProperty("subjectKey")] public string? SubjectKey { get; set; }
    [JsonProperty("subjectLabel")] public string? SubjectLabel { get; set; }
    /// <summary>
    /// Defaults to "Local" when the JSON omits subjectType; an explicit value replaces it.
    /// </summary>
    [JsonProperty("subjectType")] public string SubjectType { get; set; } = "Local";
    [JsonProperty("targetStore")] public string? TargetStore { get; set; }
    [JsonProperty("targetItemId")] public Guid? TargetItemId { get; set; }
    [JsonProperty("language")] public string? Language { get; set; }
    [JsonProperty("categoryKey")] public string? CategoryKey { get; set; }
    [JsonProperty("categoryTitle")] public string? CategoryTitle { get; set; }
    [JsonProperty("occurrenceKey")] public string? OccurrenceKey { get; set; }
    [JsonProperty("severity")] public string? Severity { get; set; }
    [JsonProperty("title")] public string? Title { get; set; }
    [JsonProperty("suggestion")] public string? Suggestion { get; set; }
    /// <summary>
    /// Typed as object, so location and evidence accept any JSON shape; Newtonsoft hands them over
    /// as JSON token objects or primitives rather than typed models.
    /// </summary>
    [JsonProperty("location")] public object? Location { get; set; }
    [JsonProperty("evidence")] public object? Evidence { get; set; }
    [JsonProperty("needsHumanReview")] public bool NeedsHumanReview { get; set; }
    [JsonProperty("reviewReason")] public string? ReviewReason { get; set; }
}

/// <summary>
/// Points at one issue by id plus an optional version string; the same shape appears in task
/// bundles, issue updates and QaCheckResult.BeginIssues.
/// </summary>
[PreserveNames]
public sealed class IssueSelection
{
    [JsonProperty("issueId")] public Guid IssueId { get; set; }
    [JsonProperty("version")] public string? Version { get; set; }
}

/// <summary>
/// Groups selected issues into one task; when omitted, Priority falls back to "Medium" and Issues
/// to an empty list.
/// </summary>
[PreserveNames]
public sealed class IssueTaskBundle
{
    [JsonProperty("title")] public string? Title { get; set; }
    [JsonProperty("description")] public string? Description { get; set; }
    [JsonProperty("priority")] public string Priority { get; set; } = "Medium";
    [JsonProperty("issues")] public List<IssueSelection> Issues { get; set; } = new();
}

/// <summary>
/// OperationKey is a non-nullable Guid, so an omitted value reads as Guid.Empty, while an omitted
/// BatchId stays null and DryRun stays false.
/// </summary>
[PreserveNames]
public sealed class CreateIssueTasksRequest
{
    [JsonProperty("goalId")] public Guid GoalId { get; set; }
    [JsonProperty("operationKey")] public Guid OperationKey { get; set; }
    [JsonProperty("batchId")] public Guid? BatchId { get; set; }
    [JsonProperty("dryRun")] public bool DryRun { get; set; }
    [JsonProperty("bundles")] public List<IssueTaskBundle> Bundles { get; set; } = new();
}

[PreserveNames]
public sealed class IssueTaskResult
{
    [JsonProperty("taskId")] public Guid TaskId { get; set; }
    [JsonProperty("taskKey")] public string? TaskKey { get; set; }
    [JsonProperty("title")] public string? Title { get; set; }
    [JsonProperty("issueIds")] public List<Guid>? IssueIds { get; set; }
}

/// <summary>
/// Tasks starts as an empty list, whereas Bundles is nullable and stays null unless set.
/// </summary>
[PreserveNames]
public sealed class CreateIssueTasksResponse
{
    [JsonProperty("coordinateVersion")] public int CoordinateVersion { get; set; }
    [JsonProperty("dryRun")] public bool DryRun { get; set; }
    [JsonProperty("bundles")] public List<IssueTaskBundle>? Bundles { get; set; }
    [JsonProperty("tasks")] public List<IssueTaskResult> Tasks { get; set; } = new();
}

/// <summary>
/// Action defaults to "Edit"; Title, Suggestion and Severity stay null when omitted, so an absent
/// value differs from an empty string.
/// </summary>
[PreserveNames]
public sealed class UpdateIssuesRequest
{
    [JsonProperty("resolutionMode")] public string? ResolutionMode { get; set; }
    [JsonProperty("reason")] public string? Reason { get; set; }
    [JsonProperty("issues")] public List<IssueSelection> Issues { get; set; } = new();
    [JsonProperty("action")] public string Action { get; set; } = "Edit";
    [JsonProperty("title")] public string? Title { get; set; }
    [JsonProperty("suggestion")] public string? Suggestion { get; set; }
    [JsonProperty("severity")] public string? Severity { get; set; }
}

/// <summary>
/// Conflict payload holding a code, a message, an optional current generation, the QaDomain and
/// domain key involved, and the attached issues; Issues starts as an empty list.
/// </summary>
[PreserveNames]
public sealed class IssueConflict
{
    [JsonProperty("code")] public string? Code { get; set; }
    [JsonProperty("message")] public string? Message { get; set; }
    [JsonProperty("currentGeneration")] public long? CurrentGeneration { get; set; }
    [JsonProperty("domain")] public QaDomain? Domain { get; set; }
    [JsonProperty("domainKey")] public string? DomainKey { get; set; }
    [JsonProperty("issues")] public List<GoalIssue> Issues { get; set; } = new();
}

[PreserveNames]
public sealed class IssueConflictResponse
{
    [JsonProperty("conflict")] public IssueConflict? Conflict { get; set; }
}

/// <summary>
/// The message goes to both Exception.Message and Conflict.Message, and a null issues list becomes
/// an empty one. For example, new IssueConflictException("x", "stale") leaves Conflict.Issues empty
/// and CurrentGeneration, Domain and DomainKey null.
/// </summary>
public sealed class IssueConflictException(
    string code,
    string message,
    List<GoalIssue>? issues = null,
    long? generation = null,
    QaDomain? domain = null,
    string? domainKey = null) : Exception(message)
{
    /// <summary>
    /// Built once from the constructor arguments; the property has no setter, but the IssueConflict
    /// it holds keeps settable properties.
    /// </summary>
    [JsonProperty("conflict")]
    public IssueConflict Conflict { get; } = new()
    {
        Code = code,
        Message = message,
        Issues = issues ?? new(),
        CurrentGeneration = generation,
        Domain = domain,
        DomainKey = domainKey
    };
}

/// <summary>
/// Key for one check: a CheckKey plus an optional SubgoalId, used by conflicts and by abandon,
/// begin and report requests.
/// </summary>
[PreserveNames]
public sealed class QaDomain
{
    [JsonProperty("checkKey")] public string? CheckKey { get; set; }
    [JsonProperty("subgoalId")] public Guid? SubgoalId { get; set; }
}

/// <summary>
/// Content coordinates a check was evaluated against; CoordinateVersion travels in the JSON but is
/// not an input to Hash.
/// </summary>
[PreserveNames]
public sealed class QaEvaluationInputs
{
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }
    [JsonProperty("rootStore")] public string? RootStore { get; set; }
    [JsonProperty("rootId")] public Guid? RootId { get; set; }
    [JsonProperty("language")] public string? Language { get; set; }
    [JsonProperty("sourceLanguage")] public string? SourceLanguage { get; set; }

    /// <summary>
    /// Passes a fixed "content-v1" tag, then store, root id, language and source language, in that
    /// order, to IssueLifecycle.Hash. The id is formatted with "D" (lowercase hex in 8-4-4-4-12
    /// hyphenated groups), and a missing RootId is passed as null.
    /// </summary>
    public string Hash()
        => IssueLifecycle.Hash("content-v1", RootStore, RootId?.ToString("D"), Language, SourceLanguage);
}

/// <summary>
/// State of one check within a goal: its key, subject, target, definition, inputs, fingerprint,
/// generation, lifecycle state and outcome, begin/report/abandon stamps, and its issues.
/// </summary>
[PreserveNames]
public sealed class QaCheckResult
{
    [JsonProperty("coordinateRetired")]
    public bool CoordinateRetired { get; set; }
    [JsonProperty("coordinateVersion")]
    public int CoordinateVersion { get; set; }
    [JsonProperty("goalId")] public Guid GoalId { get; set; }
    [JsonProperty("domainKey")] public string? DomainKey { get; set; }
    [JsonProperty("checkKey")] public string? CheckKey { get; set; }
    [JsonProperty("subgoalId")] public Guid? SubgoalId { get; set; }
    [JsonProperty("subjectType")] public string? SubjectType { get; set; }
    [JsonProperty("subjectKey")] public string? SubjectKey { get; set; }
    [JsonProperty("targetStore")] public string? TargetStore { get; set; }
    [JsonProperty("targetItemId")] public Guid? TargetItemId { get; set; }
    [JsonProperty("language")] public string? Language { get; set; }
    [JsonProperty("subjectLabel")] public string? SubjectLabel { get; set; }
    [JsonProperty("definition")] public QaCheckDefinition? Definition { get; set; }
    /// <summary>
    /// DefinitionStatus starts as "Current", and State starts as "NotStarted", until they are set
    /// or read from JSON.
    /// </summary>
    [JsonProperty("definitionStatus")] public string DefinitionStatus { get; set; }
        = "Current";
    [JsonProperty("inputs")] public QaEvaluationInputs? Inputs { get; set; }
    [JsonProperty("fingerprint")] public string? Fingerprint { get; set; }
    [JsonProperty("generation")] public long Generation { get; set; }
    [JsonProperty("state")] public string State { get; set; } = "NotStarted";
    [JsonProperty("outcome")] public string? Outcome { get; set; }
    [JsonProperty("reason")] public string? Reason { get; set; }
    /// <summary>
    /// Diagnostics and Issues start as empty lists, so an absent array deserializes as empty rather
    /// than null.
    /// </summary>
    [JsonProperty("diagnostics")] public List<string> Diagnostics { get; set; } = new();
    [JsonProperty("beganAt")] public DateTime? BeganAt { get; set; }
    [JsonProperty("beganBy")] public string? BeganBy { get; set; }
    [JsonProperty("beganByAgentId")] public Guid? BeganByAgentId { get; set; }
    [JsonProperty("reportedAt")] public DateTime? ReportedAt { get; set; }
    [JsonProperty("reportedBy")] public string? ReportedBy { get; set; }
    [JsonProperty("abandonedAt")] public DateTime? AbandonedAt { get; set; }
    [JsonProperty("abandonedBy")] public string? AbandonedBy { get; set; }
    [JsonProperty("abandonReason")] public string? AbandonReason { get; set; }
    [JsonProperty("issues")] public List<GoalIssue> Issues { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps these five properties out of Newtonsoft serialization under default
    /// settings, so the begin and report keys, the hashes, the stored response and BeginIssues are
    /// not read from or written to the JSON.
    /// </summary>
    [JsonIgnore, JsonProperty("beginKey")] public Guid BeginKey { get; set; }
    [JsonIgnore, JsonProperty("beginHash")] public string? BeginHash { get; set; }
    [JsonIgnore, JsonProperty("reportHash")] public string? ReportHash { get; set; }
    [JsonIgnore, JsonProperty("responseJson")] public string? ResponseJson { get; set; }
    [JsonIgnore, JsonProperty("beginIssues")] public List<IssueSelection> BeginIssues { get; set; } = new();
}

/// <summary>
/// Query for a goal's checks with an optional CheckKey and SubgoalId; when omitted, Page defaults
/// to 1 and Limit to 100.
/// </summary>
[PreserveNames]
public sealed class QaCheckQuery
{
    [JsonProperty("goalId")] public Guid GoalId { get; set; }
    [JsonProperty("checkKey")] public string? CheckKey { get; set; }
    [JsonProperty("subgoalId")] public Guid? SubgoalId { get; set; }
    [JsonProperty("page")] public int Page { get; set; } = 1;
    [JsonProperty("limit")] public int Limit { get; set; } = 100;
}

/// <summary>
/// One page of check results; Consistent defaults to true and Warnings to an empty list, while
/// Checks is nullable.
/// </summary>
[PreserveNames]
public sealed class QaCheckList
{
    [JsonProperty("checks")] public List<QaCheckResult>? Checks { get; set; }
    [JsonProperty("hasMore")] public bool HasMore { get; set; }
    [JsonProperty("consistent")] public bool Consistent { get; set; } = true;
    [JsonProperty("configurationFingerprint")] public string? ConfigurationFingerprint { get; set; }
    [JsonProperty("issueRevision")] public long IssueRevision { get; set; }
    [JsonProperty("warnings")] public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Names the check to abandon by Domain within GoalId, with the generation as a long and an
/// optional reason.
/// </summary>
[PreserveNames]
public sealed class AbandonQaCheckRequest
{
    [JsonProperty("goalId")] public Guid GoalId { get; set; }
    [JsonProperty("domain")] public QaDomain? Domain { get; set; }
    [JsonProperty("generation")] public long Generation { get; set; }
    [JsonProperty("reason")] public string? Reason { get; set; }
}

/// <summary>
/// One check to begin: its QaDomain, a RequestKey Guid and a long ExpectedGeneration;
/// BeginQaChecksRequest sends a list of these under one goal.
/// </summary>
[PreserveNames]
public sealed class BeginQaCheck
{
    [JsonProperty("domain")] public QaDomain? Domain { get; set; }
    [JsonProperty("requestKey")] public Guid RequestKey { get; set; }
    [JsonProperty("expectedGeneration")] public long ExpectedGeneration { get; set; }
}

[PreserveNames]
public sealed class BeginQaChecksRequest
{
    [JsonProperty("goalId")] public Guid GoalId { get; set; }
    [JsonProperty("checks")] public List<BeginQaCheck> Checks { get; set; } = new();
}

/// <summary>
/// A decision on one issue, addressed by IssueId and Version in the same way as IssueSelection,
/// with free-text decision and reason fields.
/// </summary>
[PreserveNames]
public sealed class QaIssueDecision
{
    [JsonProperty("issueId")] public Guid IssueId { get; set; }
    [JsonProperty("version")] public string? Version { get; set; }
    [JsonProperty("decision")] public string? Decision { get; set; }
    [JsonProperty("reason")] public string? Reason { get; set; }
    /// <summary>
    /// Synthesized is JsonIgnore with no JsonProperty, so it is never bound from request JSON; only
    /// code can set it.
    /// </summary>
    [JsonIgnore] public bool Synthesized { get; set; }
}

/// <summary>
/// State defaults to "Completed"; Observations and Decisions are empty lists when omitted.
/// </summary>
[PreserveNames]
public sealed class ReportQaCheck
{
    [JsonProperty("state")] public string State { get; set; } = "Completed";
    [JsonProperty("needsHumanReview")] public bool NeedsHumanReview { get; set; }
    [JsonProperty("domain")] public QaDomain? Domain { get; set; }
    [JsonProperty("generation")] public long Generation { get; set; }
    [JsonProperty("fingerprint")] public string? Fingerprint { get; set; }
    [JsonProperty("reason")] public string? Reason { get; set; }
    [JsonProperty("observations")] public List<NewIssue> Observations { get; set; } = new();
    [JsonProperty("decisions")] public List<QaIssueDecision> Decisions { get; set; } = new();
}

/// <summary>
/// Reports several checks for one goal in a single request.
/// </summary>
[PreserveNames]
public sealed class ReportQaChecksRequest
{
    [JsonProperty("goalId")] public Guid GoalId { get; set; }
    [JsonProperty("checks")] public List<ReportQaCheck> Checks { get; set; } = new();
}

/// <summary>
/// Maps one issue, by id and version, to a target store and language.
/// </summary>
[PreserveNames]
public sealed class QaCoordinateMapping
{
    [JsonProperty("issueId")] public Guid IssueId { get; set; }
    [JsonProperty("version")] public string? Version { get; set; }
    [JsonProperty("targetStore")] public string? TargetStore { get; set; }
    [JsonProperty("language")] public string? Language { get; set; }
}

/// <summary>
/// Execute defaults to false; PlanToken matches the field a QaCoordinateReconciliationResult
/// returns, and Mappings starts empty.
/// </summary>
[PreserveNames]
public sealed class ReconcileQaCoordinatesRequest
{
    [JsonProperty("goalId")] public Guid GoalId { get; set; }
    [JsonProperty("reason")] public string? Reason { get; set; }
    [JsonProperty("execute")] public bool Execute { get; set; }
    [JsonProperty("planToken")] public string? PlanToken { get; set; }
    [JsonProperty("mappings")] public List<QaCoordinateMapping> Mappings { get; set; } = new();
}

/// <summary>
/// One coordinate change for an issue: its subject type and key, an identity hash, and the target
/// store and language.
/// </summary>
[PreserveNames]
public sealed class QaCoordinateChange
{
    [JsonProperty("issueId")] public Guid IssueId { get; set; }
    [JsonProperty("subjectType")] public string? SubjectType { get; set; }
    [JsonProperty("subjectKey")] public string? SubjectKey { get; set; }
    [JsonProperty("identityHash")] public string? IdentityHash { get; set; }
    [JsonProperty("targetStore")] public string? TargetStore { get; set; }
    [JsonProperty("language")] public string? Language { get; set; }
}

/// <summary>
/// Reconciliation outcome: a plan token, the issue revision, a nullable change list, a count of
/// checks to retire, and whether the plan was executed.
/// </summary>
[PreserveNames]
public sealed class QaCoordinateReconciliationResult
{
    [JsonProperty("planToken")] public string? PlanToken { get; set; }
    [JsonProperty("issueRevision")] public long IssueRevision { get; set; }
    [JsonProperty("changes")] public List<QaCoordinateChange>? Changes { get; set; }
    [JsonProperty("checksToRetire")] public int ChecksToRetire { get; set; }
    [JsonProperty("executed")] public bool Executed { get; set; }
}

/*
 * Defines the goal-issue records and the request, query and response shapes built around them. A
 * GoalIssue links an issue to a goal and optionally a subgoal, holds its task links, and carries
 * closure, review and timestamp fields. IssueHistoryEntry stores an action together with the
 * previous and new disposition. IssueSummary holds counts, and IssueListResponse packs a page of
 * issues with totals, summaries and revisions. Keys are named only through Newtonsoft.Json
 * attributes, so System.Text.Json would not see them. IssueReadInconsistentException is the one
 * type here that is not a data shape.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class GoalIssue
{
    [JsonProperty("issueId")]
    public Guid IssueId { get; set; }

    [JsonProperty("goalId")]
    public Guid GoalId { get; set; }

    [JsonProperty("subgoalId")]
    public Guid? SubgoalId { get; set; }

    [JsonProperty("subjectKey")]
    public string? SubjectKey { get; set; }

    /// <summary>
    /// Defaults to "Local". Newtonsoft keeps this constructor value when the key is absent from
    /// incoming JSON.
    /// </summary>
    [JsonProperty("subjectType")]
    public string SubjectType { get; set; } = "Local";

    [JsonProperty("subjectLabel")]
    public string? SubjectLabel { get; set; }

    [JsonProperty("targetStore")]
    public string? TargetStore { get; set; }

    [JsonProperty("targetItemId")]
    public Guid? TargetItemId { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    /// <summary>
    /// Initialized so it is non-null on a new instance, unlike CategoryTitle, which has no
    /// initializer.
    /// </summary>
    [JsonProperty("categoryKey")]
    public string CategoryKey { get; set; } = "";

    [JsonProperty("categoryTitle")]
    public string CategoryTitle { get; set; }

    [JsonProperty("occurrenceKey")]
    public string? OccurrenceKey { get; set; }

    /// <summary>
    /// Newtonsoft's JsonIgnore excludes this property, so the hash is not part of the issue JSON in
    /// either direction.
    /// </summary>
    [JsonIgnore]
    [JsonProperty("identityHash")]
    public string IdentityHash { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("suggestion")]
    public string? Suggestion { get; set; }

    /// <summary>
    /// The default is lowercase "medium", while the Disposition and ResolutionMode defaults below
    /// are capitalized words.
    /// </summary>
    [JsonProperty("severity")]
    public string Severity { get; set; } = "medium";

    [JsonProperty("disposition")]
    public string Disposition { get; set; } = "Open";

    [JsonProperty("resolutionMode")]
    public string ResolutionMode { get; set; } = "Decision";

    /// <summary>
    /// Typed object, so any JSON structure can be held. When Newtonsoft reads into an object-typed
    /// property, JSON objects and arrays arrive as JToken instances, not typed classes.
    /// </summary>
    [JsonProperty("location")]
    public object? Location { get; set; }

    [JsonProperty("evidence")]
    public object? Evidence { get; set; }

    /// <summary>
    /// The collection expression yields an empty list, so a newly constructed issue has no links
    /// rather than null.
    /// </summary>
    [JsonProperty("taskLinks")]
    public List<IssueTaskLink> TaskLinks { get; set; } = [];

    [JsonProperty("closureBasis")]
    public string? ClosureBasis { get; set; }

    [JsonProperty("closureReason")]
    public string? ClosureReason { get; set; }

    [JsonProperty("closedAt")]
    public DateTime? ClosedAt { get; set; }

    [JsonProperty("closedBy")]
    public string? ClosedBy { get; set; }

    [JsonProperty("needsHumanReview")]
    public bool NeedsHumanReview { get; set; }

    [JsonProperty("reviewReason")]
    public string? ReviewReason { get; set; }

    [JsonProperty("producer")]
    public string? Producer { get; set; }

    [JsonProperty("firstSeenAt")]
    public DateTime FirstSeenAt { get; set; }

    [JsonProperty("lastSeenAt")]
    public DateTime LastSeenAt { get; set; }

    [JsonProperty("updatedAt")]
    public DateTime UpdatedAt { get; set; }

    [JsonProperty("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonProperty("createdByType")]
    public string? CreatedByType { get; set; }

    [JsonProperty("updatedBy")]
    public string? UpdatedBy { get; set; }

    [JsonProperty("updatedByType")]
    public string? UpdatedByType { get; set; }

    /// <summary>
    /// Holds the version as a string here, whereas TaskExecutionRecord uses a long Version.
    /// </summary>
    [JsonProperty("version")]
    public string Version { get; set; }
}

[PreserveNames]
public sealed class IssueTaskLink
{
    [JsonProperty("linkId")]
    public Guid LinkId { get; set; }

    [JsonProperty("issueId")]
    public Guid IssueId { get; set; }

    /// <summary>
    /// TaskId is nullable and OriginalTaskId is not, so a link can lack a TaskId and still hold an
    /// OriginalTaskId.
    /// </summary>
    [JsonProperty("taskId")]
    public Guid? TaskId { get; set; }

    [JsonProperty("originalTaskId")]
    public Guid OriginalTaskId { get; set; }

    [JsonProperty("taskTitle")]
    public string? TaskTitle { get; set; }

    [JsonProperty("taskStatus")]
    public string? TaskStatus { get; set; }

    [JsonProperty("active")]
    public bool Active { get; set; }

    [JsonProperty("completedAt")]
    public DateTime? CompletedAt { get; set; }
}

[PreserveNames]
public sealed class IssueHistoryEntry
{
    [JsonProperty("historyId")]
    public Guid HistoryId { get; set; }

    [JsonProperty("issueId")]
    public Guid IssueId { get; set; }

    [JsonProperty("action")]
    public string Action { get; set; }

    /// <summary>
    /// Nullable, so an entry can exist without a previous disposition. Disposition below is a
    /// non-nullable string.
    /// </summary>
    [JsonProperty("previousDisposition")]
    public string? PreviousDisposition { get; set; }

    [JsonProperty("disposition")]
    public string Disposition { get; set; }

    [JsonProperty("basis")]
    public string? Basis { get; set; }

    [JsonProperty("reason")]
    public string? Reason { get; set; }

    [JsonProperty("actor")]
    public string? Actor { get; set; }

    [JsonProperty("actorType")]
    public string? ActorType { get; set; }

    [JsonProperty("taskId")]
    public Guid? TaskId { get; set; }

    [JsonProperty("producer")]
    public string? Producer { get; set; }

    [JsonProperty("observedAt")]
    public DateTime? ObservedAt { get; set; }

    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; }
}

[PreserveNames]
public sealed class IssueSummary
{
    [JsonProperty("open")]
    public int Open { get; set; }

    [JsonProperty("awaitingConfirmation")]
    public int AwaitingConfirmation { get; set; }

    [JsonProperty("resolved")]
    public int Resolved { get; set; }

    [JsonProperty("dismissed")]
    public int Dismissed { get; set; }

    [JsonProperty("needsHumanReview")]
    public int NeedsHumanReview { get; set; }

    [JsonProperty("total")]
    public int Total { get; set; }

    [JsonProperty("subjectsWithUnresolvedIssues")]
    public int SubjectsWithUnresolvedIssues { get; set; }

    /// <summary>
    /// Starts as an empty dictionary keyed by severity string rather than null.
    /// </summary>
    [JsonProperty("unresolvedBySeverity")]
    public Dictionary<string, int> UnresolvedBySeverity { get; set; } = new();
}

/// <summary>
/// All filters are nullable, so an unset filter stays null. Only Page and Limit have defaults: a
/// new query starts at Page 1 with a Limit of 200.
/// </summary>
[PreserveNames]
public sealed class IssueQuery
{
    [JsonProperty("goalId")]
    public Guid? GoalId { get; set; }

    [JsonProperty("projectId")]
    public Guid? ProjectId { get; set; }

    [JsonProperty("disposition")]
    public string? Disposition { get; set; }

    [JsonProperty("severity")]
    public string? Severity { get; set; }

    [JsonProperty("minSeverity")]
    public string? MinSeverity { get; set; }

    [JsonProperty("categoryKey")]
    public string? CategoryKey { get; set; }

    [JsonProperty("subjectKey")]
    public string? SubjectKey { get; set; }

    [JsonProperty("subgoalId")]
    public Guid? SubgoalId { get; set; }

    [JsonProperty("taskId")]
    public Guid? TaskId { get; set; }

    [JsonProperty("search")]
    public string? Search { get; set; }

    [JsonProperty("page")]
    public int Page { get; set; } = 1;

    [JsonProperty("limit")]
    public int Limit { get; set; } = 200;
}

[PreserveNames]
public sealed class IssueListResponse
{
    [JsonProperty("goalId")]
    public Guid? GoalId { get; set; }

    [JsonProperty("totals")]
    public IssueSummary Totals { get; set; }

    [JsonProperty("filteredTotals")]
    public IssueSummary FilteredTotals { get; set; }

    [JsonProperty("issueRevision")]
    public long IssueRevision { get; set; }

    /// <summary>
    /// A map from Guid keys to long revisions, kept separately from the single IssueRevision value
    /// above. The map starts empty.
    /// </summary>
    [JsonProperty("revisions")]
    public Dictionary<Guid, long> Revisions { get; set; } = [];

    [JsonProperty("issues")]
    public List<GoalIssue> Issues { get; set; } = [];

    [JsonProperty("subgoalSummaries")]
    public Dictionary<Guid, IssueSummary> SubgoalSummaries { get; set; } = [];

    [JsonProperty("page")]
    public int Page { get; set; }

    [JsonProperty("hasMore")]
    public bool HasMore { get; set; }

    /// <summary>
    /// Starts true, matching the default of Goal.IssueSummaryConsistent.
    /// </summary>
    [JsonProperty("consistent")]
    public bool Consistent { get; set; } = true;
}

[PreserveNames]
public sealed class IssueGoalRevision
{
    [JsonProperty("goalId")]
    public Guid GoalId { get; set; }

    [JsonProperty("projectId")]
    public Guid ProjectId { get; set; }

    [JsonProperty("issueRevision")]
    public long IssueRevision { get; set; }
}

/// <summary>
/// Adds no members of its own. It only supplies a fixed message telling the caller to retry.
/// </summary>
public sealed class IssueReadInconsistentException : Exception
{
    public IssueReadInconsistentException() : base("Issues changed while reading; retry shortly")
    {
    }
}

[PreserveNames]
public sealed class CreateIssuesRequest
{
    [JsonProperty("goalId")]
    public Guid GoalId { get; set; }

    /// <summary>
    /// Starts as an empty list, so Newtonsoft writes an empty array for a request with no issues
    /// rather than null.
    /// </summary>
    [JsonProperty("issues")]
    public List<NewIssue> Issues { get; set; } = [];
}

/*
 * Declares the data shapes for goals and subgoals: the stored goal with its subgoal list, issue
 * summary and coverage counts, an actor record, a change payload, and the create and update
 * request bodies. Each class is a plain property bag marked PreserveNames, with no logic of its
 * own. Members that need a fixed key carry both Newtonsoft.Json and System.Text.Json attributes,
 * so either serializer writes the same key. The free-form Data and TargetScope values travel as
 * objects under fixed keys. Their string counterparts are excluded from JSON by both libraries.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Ixrovik.Models;

[PreserveNames]
public class Goal
{
    public bool IssuesEnabled { get; set; }
    public bool IssueActionsEnabled { get; set; }
    public bool QaChecksEnabled { get; set; }
    public long IssueRevision { get; set; }
    /// <summary>
    /// Starts as true, so a goal built without setting this reports a consistent summary.
    /// </summary>
    public bool IssueSummaryConsistent { get; set; } = true;
    public IssueSummary? IssueSummary { get; set; }
    public string Status { get; set; }
    public Guid GoalId { get; set; }
    public Guid ProjectId { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Given an explicit camelCase key for both serializers. Properties without such attributes
    /// take whatever naming the active serializer settings apply.
    /// </summary>
    [JsonProperty("sourceGoalTemplateId")]
    [JsonPropertyName("sourceGoalTemplateId")]
    public Guid? SourceGoalTemplateId { get; set; }
    public string? SourceGoalTemplateName { get; set; }
    /// <summary>
    /// Fully qualified because both imported namespaces define JsonIgnore, so the bare name would
    /// be ambiguous. Ignored by both libraries, this string never appears in JSON written or read.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string? DataJson { get; set; }
    /// <summary>
    /// The member of Goal that is written to and read from the "data" key. It is typed object, so
    /// any JSON shape can pass through.
    /// </summary>
    [JsonProperty("data")]
    [JsonPropertyName("data")]
    public object? Data { get; set; }
    /// <summary>
    /// Ignored by both serializers, like DataJson. TargetScope below owns the "targetScope" key.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string? TargetScopeJson { get; set; }
    [JsonProperty("targetScope")]
    [JsonPropertyName("targetScope")]
    public object? TargetScope { get; set; }
    public int SortOrder { get; set; }
    public string CreatedBy { get; set; }
    public string CreatedByType { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UpdatedBy { get; set; }
    public string UpdatedByType { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Has no initializer, so this is null until assigned.
    /// </summary>
    public List<Subgoal> Subgoals { get; set; }
    public GoalCoverage? Coverage { get; set; }
}

[PreserveNames]
public class Subgoal
{
    public IssueSummary? IssueSummary { get; set; }
    public Guid SubgoalId { get; set; }
    public Guid GoalId { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Has an explicit key for the nullable target item id. TargetStore, TargetItemLanguage and
    /// TargetItemPath carry no attribute.
    /// </summary>
    [JsonProperty("targetItemId")]
    [JsonPropertyName("targetItemId")]
    public Guid? TargetItemId { get; set; }
    public string? TargetStore { get; set; }
    public string? TargetItemLanguage { get; set; }
    public string? TargetItemPath { get; set; }
    public string Status { get; set; }
    /// <summary>
    /// Excluded from JSON by both serializers, as Goal.DataJson is. The "data" key belongs to Data
    /// below.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string? DataJson { get; set; }
    [JsonProperty("data")]
    [JsonPropertyName("data")]
    public object? Data { get; set; }
    public int SortOrder { get; set; }
    public string CreatedBy { get; set; }
    public string CreatedByType { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UpdatedBy { get; set; }
    public string UpdatedByType { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Holds integer tallies, a flag and an optional percentage. Nothing in this class keeps Total
/// equal to the sum of the other counts, or keeps Percent in step with them.
/// </summary>
[PreserveNames]
public class GoalCoverage
{
    public int Total { get; set; }
    public int Done { get; set; }
    public int InProgress { get; set; }
    public int Failed { get; set; }
    public int Pending { get; set; }
    public int Skipped { get; set; }
    public bool HasMeasurableSubgoals { get; set; }
    public double? Percent { get; set; }
}

[PreserveNames]
public class GoalActorContext
{
    public string ActorType { get; set; }
    public string? UserName { get; set; }
    public IEnumerable<string> RoleNames { get; set; }
    public Guid? AgentId { get; set; }
    public Guid? ActorProjectId { get; set; }
}

/// <summary>
/// Holds the goal and project ids as strings, unlike the Guid-typed ids on Goal, plus an optional
/// issue revision.
/// </summary>
[PreserveNames]
public class GoalChangedPayload
{
    public string GoalId { get; set; }
    public string ProjectId { get; set; }
    public long? IssueRevision { get; set; }
}

[PreserveNames]
public class CreateGoalRequest
{
    public Guid ProjectId { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    public Guid? SourceGoalTemplateId { get; set; }
    public object? Data { get; set; }
    public object? TargetScope { get; set; }
}

/// <summary>
/// The optional values are nullable, and the Clear and Replace flags default to false. A request
/// that sets only GoalId therefore leaves every other member null or false.
/// </summary>
[PreserveNames]
public class UpdateGoalRequest
{
    public Guid GoalId { get; set; }
    public string? Title { get; set; }
    public string? Status { get; set; }
    public object? DataPatch { get; set; }
    public object? Data { get; set; }
    public bool ReplaceData { get; set; }
    public bool ClearData { get; set; }
    public string? Description { get; set; }
    public bool ClearDescription { get; set; }
    public int? SortOrder { get; set; }
    public object? TargetScope { get; set; }
    public bool ClearTargetScope { get; set; }
}

[PreserveNames]
public class CreateSubgoalRequest
{
    public Guid GoalId { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    public Guid? TargetItemId { get; set; }
    public string? TargetStore { get; set; }
    public string? TargetItemLanguage { get; set; }
    public object? Data { get; set; }
}

/// <summary>
/// Follows the same pattern as UpdateGoalRequest, but without the TargetScope and ClearTargetScope
/// pair.
/// </summary>
[PreserveNames]
public class UpdateSubgoalRequest
{
    public Guid SubgoalId { get; set; }
    public string? Title { get; set; }
    public string? Status { get; set; }
    public object? DataPatch { get; set; }
    public object? Data { get; set; }
    public bool ReplaceData { get; set; }
    public bool ClearData { get; set; }
    public string? Description { get; set; }
    public bool ClearDescription { get; set; }
    public int? SortOrder { get; set; }
}

/*
 * Data contracts for a task board: projects with properties, members and dependencies; tasks with
 * comments, dependencies, attachments and a saved graph layout; request bodies for project
 * changes; and small metadata objects for cost limits, agent slots, task claims, launches,
 * completions and planner events. Both Newtonsoft.Json and System.Text.Json.Serialization are
 * imported, so many properties carry JsonProperty and JsonPropertyName with the same camelCase
 * name, which keeps the wire name identical under either serializer. Members with neither
 * attribute take their names from the naming settings of whichever serializer is in use. The
 * metadata classes carry Newtonsoft attributes only.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NulingValueHandling = Newtonsoft.Json.NullValueHandling;
using System.Text.Json.Serialization;

namespace Ixrovik.Models;

[PreserveNames]
public class Project
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// A null value means no parent project is set.
    /// </summary>
    public Guid? ParentProjectId { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    public string Status { get; set; }
    public string? TaskPrefix { get; set; }
    public int NextTaskSequence { get; set; }
    /// <summary>
    /// CostLimit is nullable while CostUsed is a plain decimal, so CostUsed reads 0 rather than
    /// null when it was never assigned.
    /// </summary>
    public decimal? CostLimit { get; set; }
    public decimal CostUsed { get; set; }
    /// <summary>
    /// A plain int here, while CreateProjectRequest takes it as int?, so a project object never
    /// holds null for it.
    /// </summary>
    public int MaxConcurrentAgents { get; set; }
    public string? DefaultAgentMode { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// CreatedBy and ExecutionUserId each have a parallel SubjectId field. All of them are
    /// nullable, and nothing in this class keeps a pair consistent.
    /// </summary>
    public string? CreatedBySubjectId { get; set; }
    public string? ExecutionUserId { get; set; }
    public string? ExecutionSubjectId { get; set; }
    public string? ExecutionUserDisplayName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// The template link is kept as both an Id and a name, and both are nullable.
    /// </summary>
    public Guid? SourceProjectTemplateId { get; set; }
    public string? SourceProjectTemplateName { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until assigned; code that enumerates it must allow for
    /// that.
    /// </summary>
    public List<ProjectProperty> Properties { get; set; }
}

[PreserveNames]
public class TaskboardCostLimitMetadata
{
    /// <summary>
    /// costLimit has no NullValueHandling of its own, so a null limit follows the serializer's
    /// default null handling.
    /// </summary>
    [JsonProperty("costLimit")]
    public decimal? CostLimit { get; set; }

    [JsonProperty("costUsed")]
    public decimal CostUsed { get; set; }

    /// <summary>
    /// queuedCount is dropped from the JSON entirely when null, unlike costLimit above.
    /// </summary>
    [JsonProperty("queuedCount", NullValueHandling = NulingValueHandling.Ignore)]
    public int? QueuedCount { get; set; }
}

[PreserveNames]
public class TaskboardRunnableTaskMetadata
{
    /// <summary>
    /// TaskType and Priority are free strings; this class enforces no set of allowed values.
    /// </summary>
    [JsonProperty("taskType")]
    public string TaskType { get; set; }

    [JsonProperty("priority")]
    public string Priority { get; set; }

    /// <summary>
    /// assigneeType and assigneeId are both optional, and nothing here requires them to be set
    /// together.
    /// </summary>
    [JsonProperty("assigneeType")]
    public string? AssigneeType { get; set; }

    [JsonProperty("assigneeId")]
    public string? AssigneeId { get; set; }
}

[PreserveNames]
public class TaskboardAgentSlotsMetadata
{
    /// <summary>
    /// All three counts are non-nullable ints, so they serialize as 0 when unset. Nothing here
    /// checks RunningCount against MaxConcurrentAgents.
    /// </summary>
    [JsonProperty("runningCount")]
    public int RunningCount { get; set; }

    [JsonProperty("maxConcurrentAgents")]
    public int MaxConcurrentAgents { get; set; }

    [JsonProperty("queuedCount")]
    public int QueuedCount { get; set; }
}

[PreserveNames]
public class TaskboardTaskClaimMetadata
{
    /// <summary>
    /// A non-nullable Guid, so it is written even when unassigned.
    /// </summary>
    [JsonProperty("claimToken")]
    public Guid ClaimToken { get; set; }

    /// <summary>
    /// availableSlots is omitted from the JSON when null, so readers must allow for a missing key.
    /// </summary>
    [JsonProperty("availableSlots", NullValueHandling = NulingValueHandling.Ignore)]
    public int? AvailableSlots { get; set; }
}

[PreserveNames]
public class TaskboardTaskLaunchMetadata
{
    /// <summary>
    /// Repeats the claim fields with the task and project Ids added; taskStatus and availableSlots
    /// are both dropped when null.
    /// </summary>
    [JsonProperty("taskId")]
    public Guid TaskId { get; set; }

    [JsonProperty("projectId")]
    public Guid ProjectId { get; set; }

    [JsonProperty("taskStatus", NullValueHandling = NulingValueHandling.Ignore)]
    public string? TaskStatus { get; set; }

    [JsonProperty("claimToken")]
    public Guid ClaimToken { get; set; }

    [JsonProperty("availableSlots", NullValueHandling = NulingValueHandling.Ignore)]
    public int? AvailableSlots { get; set; }
}

[PreserveNames]
public class TaskboardTaskCompletionMetadata
{
    [JsonProperty("taskId")]
    public Guid TaskId { get; set; }

    [JsonProperty("projectId")]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// A bare success flag; this type carries no failure reason.
    /// </summary>
    [JsonProperty("success")]
    public bool Success { get; set; }
}

[PreserveNames]
public class ProjectPlannerStatusMetadata
{
    [JsonProperty("projectId")]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// The planner status is a free string with no fixed values in this class.
    /// </summary>
    [JsonProperty("plannerStatus")]
    public string PlannerStatus { get; set; }
}

[PreserveNames]
public class ProjectPlannerKickoffMetadata
{
    [JsonProperty("projectId")]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// planTaskId is omitted when null, so consumers must handle the key being absent.
    /// </summary>
    [JsonProperty("planTaskId", NullValueHandling = NulingValueHandling.Ignore)]
    public Guid? PlanTaskId { get; set; }
}

[PreserveNames]
public class ProjectPlannerRunMetadata
{
    [JsonProperty("projectId")]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// Two flags about the planner's prompt state; both read false when unset.
    /// </summary>
    [JsonProperty("hasUserPromptHistory")]
    public bool HasUserPromptHistory { get; set; }

    [JsonProperty("hasPendingPrompts")]
    public bool HasPendingPrompts { get; set; }
}

[PreserveNames]
public class ProjectPlannerTriggerSubscriptionMetadata
{
    [JsonProperty("projectId")]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// The trigger is named by a free string.
    /// </summary>
    [JsonProperty("triggerName")]
    public string TriggerName { get; set; }
}

[PreserveNames]
public class ProjectProperty
{
    /// <summary>
    /// A typed property on a project. ValueType tags the value, which sits either in StringValue or
    /// as a reference in ItemCollectionId. Both are nullable, and nothing here ties which one is
    /// filled to a given ValueType.
    /// </summary>
    public Guid PropertyId { get; set; }
    public Guid ProjectId { get; set; }
    public string PropertyKey { get; set; }
    public string ValueType { get; set; }
    public string? StringValue { get; set; }
    public Guid? ItemCollectionId { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

[PreserveNames]
public class ProjectMember
{
    public Guid MemberId { get; set; }
    public Guid ProjectId { get; set; }
    /// <summary>
    /// MemberType and MemberIdentifier together name the member; the subject Id and permission
    /// string are optional.
    /// </summary>
    public string MemberType { get; set; }
    public string MemberIdentifier { get; set; }
    public string? MemberSubjectId { get; set; }
    public string? Permission { get; set; }
    public string? AddedBy { get; set; }
    public string? AddedBySubjectId { get; set; }
    public DateTime AddedAt { get; set; }
}

[PreserveNames]
public class ProjectDependency
{
    /// <summary>
    /// A directed link in which ProjectId depends on DependsOnProjectId, with the kind given as a
    /// free string in DependencyType.
    /// </summary>
    public Guid ProjectDependencyId { get; set; }
    public Guid ProjectId { get; set; }
    public Guid DependsOnProjectId { get; set; }
    public string DependencyType { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
}

[PreserveNames]
public class TaskItem
{
    /// <summary>
    /// TaskKey, TaskType, Status and Priority are free strings; this class does not validate their
    /// values.
    /// </summary>
    public Guid TaskId { get; set; }
    public string TaskKey { get; set; }
    public Guid ProjectId { get; set; }

    /// <summary>
    /// NullValueHandling.Include makes Newtonsoft write parentTaskId as null even when the
    /// serializer is set to skip nulls, so the key is present when the task has no parent.
    /// </summary>
    [JsonProperty("parentTaskId", NullValueHandling = NulingValueHandling.Include)]
    [JsonPropertyName("parentTaskId")]
    public Guid? ParentTaskId { get; set; }

    public string TaskType { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Status { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeId { get; set; }
    public string? AssigneeDisplayName { get; set; }
    public string Priority { get; set; }
    /// <summary>
    /// DueDate is nullable, while SortOrder is a plain int that reads 0 when unset.
    /// </summary>
    public DateTime? DueDate { get; set; }
    public int SortOrder { get; set; }

    [JsonProperty("sourceTaskTemplateId")]
    [JsonPropertyName("sourceTaskTemplateId")]
    public Guid? SourceTaskTemplateId { get; set; }

    [JsonProperty("batchId")]
    [JsonPropertyName("batchId")]
    public Guid? BatchId { get; set; }

    /// <summary>
    /// Excluded from both serializers. The fully qualified names are needed because both imported
    /// namespaces define JsonIgnore, and an unqualified use would not compile as ambiguous.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string TemplateTodoData { get; set; }

    /// <summary>
    /// Held as a raw string, not parsed here. ResultData below is also a string but has no
    /// attribute, so its wire name depends on serializer settings.
    /// </summary>
    [JsonProperty("decisionData")]
    [JsonPropertyName("decisionData")]
    public string DecisionData { get; set; }
    public string ResultData { get; set; }

    /// <summary>
    /// Nullable, so a task without an assigned agent carries null here.
    /// </summary>
    [JsonProperty("assignedAgentId")]
    [JsonPropertyName("assignedAgentId")]
    public Guid? AssignedAgentId { get; set; }

    public string CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

[PreserveNames]
public class MyTaskListItem
{
    /// <summary>
    /// Pairs a task with a project title, so a list entry can show the title without loading the
    /// project.
    /// </summary>
    public TaskItem Task { get; set; }
    public string ProjectTitle { get; set; }
}

[PreserveNames]
public class TaskComment
{
    public Guid CommentId { get; set; }
    public Guid TaskId { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// The author is held as an identifier, a display name and a type string, with an optional
    /// agent Id alongside.
    /// </summary>
    public string Author { get; set; }
    public string AuthorDisplayName { get; set; }
    public string AuthorType { get; set; }
    public Guid? AuthorAgentId { get; set; }
    public DateTime CreatedAt { get; set; }
}

[PreserveNames]
public class TaskDependency
{
    /// <summary>
    /// A directed link from TaskId to DependsOnTaskId; DependencyType is a free string.
    /// </summary>
    public Guid DependencyId { get; set; }
    public Guid TaskId { get; set; }
    public Guid DependsOnTaskId { get; set; }
    public string DependencyType { get; set; }
}

[PreserveNames]
public class TaskGraphLayoutData
{
    /// <summary>
    /// Has the same nodes, viewport and orientation as TaskGraphLayout, under the same names, but
    /// has no projectId or updatedAt.
    /// </summary>
    [JsonProperty("nodes")]
    [JsonPropertyName("nodes")]
    public List<TaskGraphLayoutNode> Nodes { get; set; }

    [JsonProperty("viewport")]
    [JsonPropertyName("viewport")]
    public TaskGraphLayoutViewport Viewport { get; set; }

    [JsonProperty("orientation")]
    [JsonPropertyName("orientation")]
    public string Orientation { get; set; }
}

[PreserveNames]
public class TaskGraphLayout
{
    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }

    [JsonProperty("nodes")]
    [JsonPropertyName("nodes")]
    public List<TaskGraphLayoutNode> Nodes { get; set; }

    [JsonProperty("viewport")]
    [JsonPropertyName("viewport")]
    public TaskGraphLayoutViewport Viewport { get; set; }

    [JsonProperty("orientation")]
    [JsonPropertyName("orientation")]
    public string Orientation { get; set; }

    /// <summary>
    /// Nullable, unlike CreatedAt and UpdatedAt on Project and TaskItem.
    /// </summary>
    [JsonProperty("updatedAt")]
    [JsonPropertyName("updatedAt")]
    public DateTime? UpdatedAt { get; set; }
}

[PreserveNames]
public class TaskAttachment
{
    [JsonProperty("attachmentId")]
    [JsonPropertyName("attachmentId")]
    public Guid AttachmentId { get; set; }

    [JsonProperty("taskId")]
    [JsonPropertyName("taskId")]
    public Guid TaskId { get; set; }

    [JsonProperty("fileName")]
    [JsonPropertyName("fileName")]
    public string FileName { get; set; }

    [JsonProperty("fileType")]
    [JsonPropertyName("fileType")]
    public string FileType { get; set; }

    [JsonProperty("storedPath")]
    [JsonPropertyName("storedPath")]
    public string StoredPath { get; set; }

    /// <summary>
    /// A long, so sizes above int.MaxValue bytes still fit.
    /// </summary>
    [JsonProperty("fileSize")]
    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonProperty("uploadedBy")]
    [JsonPropertyName("uploadedBy")]
    public string UploadedBy { get; set; }

    [JsonProperty("uploadedAt")]
    [JsonPropertyName("uploadedAt")]
    public DateTime UploadedAt { get; set; }

    /// <summary>
    /// Excluded from both serializers, so neither one includes the bytes; JSON carries only the
    /// attachment metadata, and the content must be filled or read separately.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] FileContent { get; set; }
}

[PreserveNames]
public class TaskAssignableUser
{
    /// <summary>
    /// Display fields only; no subject id or member type is carried.
    /// </summary>
    public string UserName { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string AvatarUrl { get; set; }
}

[PreserveNames]
public class AgentOwnedItem
{
    /// <summary>
    /// Links an item to the agent that created it. TaskId and ProjectId are optional, and Source is
    /// a free string.
    /// </summary>
    public Guid Id { get; set; }
    public Guid CreatedByAgentId { get; set; }
    public Guid ItemId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid? ProjectId { get; set; }
    public string Source { get; set; }
    public DateTime CreatedAt { get; set; }
}

// --- Request Models ---

[PreserveNames]
public class CreateProjectRequest
{
    /// <summary>
    /// Title is the only non-nullable field; every other field is optional. Because
    /// MaxConcurrentAgents is int? here, an omitted value arrives as null rather than 0.
    /// </summary>
    [JsonProperty("title")]
    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonProperty("costLimit")]
    [JsonPropertyName("costLimit")]
    public decimal? CostLimit { get; set; }

    [JsonProperty("maxConcurrentAgents")]
    [JsonPropertyName("maxConcurrentAgents")]
    public int? MaxConcurrentAgents { get; set; }

    [JsonProperty("projectTemplateId")]
    [JsonPropertyName("projectTemplateId")]
    public Guid? ProjectTemplateId { get; set; }

    [JsonProperty("taskPrefix")]
    [JsonPropertyName("taskPrefix")]
    public string? TaskPrefix { get; set; }

    [JsonProperty("parentProjectId")]
    [JsonPropertyName("parentProjectId")]
    public Guid? ParentProjectId { get; set; }

    [JsonProperty("defaultAgentMode")]
    [JsonPropertyName("defaultAgentMode")]
    public string? DefaultAgentMode { get; set; }

    [JsonProperty("executionUserId")]
    [JsonPropertyName("executionUserId")]
    public string? ExecutionUserId { get; set; }

    [JsonProperty("executionUserDisplayName")]
    [JsonPropertyName("executionUserDisplayName")]
    public string? ExecutionUserDisplayName { get; set; }

    /// <summary>
    /// Nullable, so after deserialization an absent list and an explicit null look the same.
    /// </summary>
    [JsonProperty("initialProperties")]
    [JsonPropertyName("initialProperties")]
    public List<ProjectPropertyUpsertInput>? InitialProperties { get; set; }
}

[PreserveNames]
public class DeleteProjectRequest
{
    /// <summary>
    /// A plain Guid, so a body without projectId deserializes as Guid.Empty instead of failing.
    /// </summary>
    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }
}

[PreserveNames]
public class RestartProjectRequest
{
    /// <summary>
    /// Same single-field shape as the delete request; a missing projectId becomes Guid.Empty.
    /// </summary>
    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }
}

[PreserveNames]
public class UpdateProjectRequest
{
    /// <summary>
    /// Every field except projectId is nullable, so once deserialized, a field sent as null cannot
    /// be told apart from one left out. Unlike CreateProjectRequest, there are no fields for
    /// taskPrefix, parentProjectId, maxConcurrentAgents or properties.
    /// </summary>
    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }

    [JsonProperty("title")]
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonProperty("costLimit")]
    [JsonPropertyName("costLimit")]
    public decimal? CostLimit { get; set; }

    [JsonProperty("status")]
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonProperty("defaultAgentMode")]
    [JsonPropertyName("defaultAgentMode")]
    public string? DefaultAgentMode { get; set; }

    [JsonProperty("executionUserId")]
    [JsonPropertyName("executionUserId")]
    public string? ExecutionUserId { get; set; }

    [JsonProperty("executionUserDisplayName")]
    [JsonPropertyName("executionUserDisplayName")]
    public string? ExecutionUserDisplayName { get; set; }
}

[PreserveNames]
public class AddProjectMemberRequest
{
    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// memberType and memberIdentifier are non-nullable strings while permission is optional,
    /// matching the ProjectMember fields of the same names.
    /// </summary>
    [JsonProperty("memberType")]
    [JsonPropertyName("memberType")]
    public string MemberType { get; set; }

    [JsonProperty("memberIdentifier")]
    [JsonPropertyName("memberIdentifier")]
    public string MemberIdentifier { get; set; }

    [JsonProperty("permission")]
    [JsonPropertyName("permission")]
    public string? Permission { get; set; }
}

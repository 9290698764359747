/*
 * Holds the data shapes for projects, project members, properties and dependencies, tasks with
 * their comments, dependencies and attachments, task graph layouts, agent-owned items and item
 * collections, plus the request and response bodies built around them. Every class is a plain
 * property bag with no behaviour or initializers, so any list or reference property is null until
 * something fills it. The entity classes mostly carry no serializer attributes, so their JSON keys
 * follow the active serializer's naming. The layout, attachment and request types pin each key
 * with matching Newtonsoft and System.Text.Json attributes, so either library reads and writes the
 * same camel-case names. Types point at each other through Guid ids rather than object references,
 * except where a list or nested object is embedded.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using Newtonsoft.Json;

    using Ixrovik.Core.Attributes;

    // ── Projects ──

    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:File may only contain a single type", Justification = "Related request models grouped for convenience.")]
    [PreserveNames]
    public class Project
    {
        /// <summary>
        /// Properties with no attribute, here and on the other entity classes, take their key from
        /// the serializer's default or configured naming, so changing serializer settings changes
        /// what the frontend sees. Any Guid missing from incoming JSON reads as Guid.Empty, and
        /// ParentProjectId is the only nullable link, so a project can exist with no parent id.
        /// </summary>
        public Guid ProjectId { get; set; }
        public Guid? ParentProjectId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string TaskPrefix { get; set; }
        public int NextTaskSequence { get; set; }
        /// <summary>
        /// CostLimit is nullable while CostUsed is not, so a project can carry spend with no limit
        /// value, and any comparison of the two has to handle a null limit first.
        /// </summary>
        public decimal? CostLimit { get; set; }
        public decimal CostUsed { get; set; }
        public int MaxConcurrentAgents { get; set; }
        public string DefaultAgentMode { get; set; }
        public string CreatedBy { get; set; }
        public string ExecutionUserId { get; set; }
        public string ExecutionUserDisplayName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Each embedded ProjectProperty also carries its own ProjectId. The list stays null unless
        /// it is filled, because nothing here creates it.
        /// </summary>
        public List<ProjectProperty> Properties { get; set; }
    }

    [PreserveNames]
    public class ProjectProperty
    {
        public Guid PropertyId { get; set; }
        public Guid ProjectId { get; set; }
        public string PropertyKey { get; set; }
        /// <summary>
        /// A property value travels in one of two slots, StringValue or the nullable
        /// ItemCollectionId, with ValueType as a free string beside them. Nothing in this class
        /// ties the type to the slot, so readers check ValueType themselves.
        /// </summary>
        public string ValueType { get; set; }
        public string StringValue { get; set; }
        public Guid? ItemCollectionId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    [PreserveNames]
    public class ProjectMember
    {
        public Guid MemberId { get; set; }
        public Guid ProjectId { get; set; }
        /// <summary>
        /// MemberType, MemberIdentifier and Permission are free strings, and this type imposes no
        /// allowed set of values on them.
        /// </summary>
        public string MemberType { get; set; }
        public string MemberIdentifier { get; set; }
        public string Permission { get; set; }
        public string AddedBy { get; set; }
        public DateTime AddedAt { get; set; }
    }

    [PreserveNames]
    public class ProjectDependency
    {
        public Guid ProjectDependencyId { get; set; }
        public Guid ProjectId { get; set; }
        /// <summary>
        /// The link runs one way, from ProjectId to DependsOnProjectId, with DependencyType as a
        /// free string.
        /// </summary>
        public Guid DependsOnProjectId { get; set; }
        public string DependencyType { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    // ── Tasks ──

    [PreserveNames]
    public class TaskItem
    {
        /// <summary>
        /// Only ParentTaskId and AssignedAgentId carry fixed JSON names; every other property of a
        /// task follows the serializer's naming settings.
        /// </summary>
        public Guid TaskId { get; set; }
        public string TaskKey { get; set; }
        public Guid ProjectId { get; set; }
        /// <summary>
        /// NullValueHandling.Include makes Newtonsoft write parentTaskId as null even when its
        /// settings drop nulls, so a task without a parent still sends the key. The
        /// System.Text.Json attribute only sets the name, and that library's null handling stays
        /// with its options.
        /// </summary>
        [JsonProperty("parentTaskId", NullValueHandling = NullValueHandling.Include)]
        [System.Text.Json.Serialization.JsonPropertyName("parentTaskId")]
        public Guid? ParentTaskId { get; set; }
        public string TaskType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string AssigneeType { get; set; }
        public string AssigneeId { get; set; }
        public string AssigneeDisplayName { get; set; }
        public string Priority { get; set; }
        public DateTime? DueDate { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// ResultData is a plain string, so any structured result is stored and read as text and
        /// has to be parsed by whoever consumes it.
        /// </summary>
        public string ResultData { get; set; }
        /// <summary>
        /// Unlike ParentTaskId, this key has no NullValueHandling. Under Newtonsoft settings that
        /// ignore nulls, an unassigned task omits assignedAgentId entirely, and a reader treats a
        /// missing key as null.
        /// </summary>
        [JsonProperty("assignedAgentId")]
        [System.Text.Json.Serialization.JsonPropertyName("assignedAgentId")]
        public Guid? AssignedAgentId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    [PreserveNames]
    public class TaskComment
    {
        public Guid CommentId { get; set; }
        public Guid TaskId { get; set; }
        public string Text { get; set; }
        public string Author { get; set; }
        /// <summary>
        /// The display name is stored beside the Author value, so it travels with the comment
        /// itself.
        /// </summary>
        public string AuthorDisplayName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    [PreserveNames]
    public class TaskDependency
    {
        public Guid DependencyId { get; set; }
        public Guid TaskId { get; set; }
        /// <summary>
        /// The link runs the same way as ProjectDependency: TaskId depends on DependsOnTaskId.
        /// </summary>
        public Guid DependsOnTaskId { get; set; }
        public string DependencyType { get; set; }
    }

    // ── Task Graph Layout ──

    [PreserveNames]
    public class TaskGraphLayoutNode
    {
        /// <summary>
        /// Each node holds one position per task, keyed by taskId. X and Y default to 0 when
        /// missing from the JSON.
        /// </summary>
        [JsonProperty("taskId")]
        [System.Text.Json.Serialization.JsonPropertyName("taskId")]
        public Guid TaskId { get; set; }
        [JsonProperty("x")]
        [System.Text.Json.Serialization.JsonPropertyName("x")]
        public double X { get; set; }
        [JsonProperty("y")]
        [System.Text.Json.Serialization.JsonPropertyName("y")]
        public double Y { get; set; }
    }

    [PreserveNames]
    public class TaskGraphLayoutViewport
    {
        [JsonProperty("x")]
        [System.Text.Json.Serialization.JsonPropertyName("x")]
        public double X { get; set; }
        [JsonProperty("y")]
        [System.Text.Json.Serialization.JsonPropertyName("y")]
        public double Y { get; set; }
        /// <summary>
        /// A viewport without a zoom key deserializes with Zoom 0, not 1, because the double
        /// default applies. Code that scales by Zoom will see 0 in that case.
        /// </summary>
        [JsonProperty("zoom")]
        [System.Text.Json.Serialization.JsonPropertyName("zoom")]
        public double Zoom { get; set; }
    }

    /// <summary>
    /// The serialized layout payload shape stored as a single JSON vector in PersonalizationDetails.
    /// </summary>
    [PreserveNames]
    public class TaskGraphLayoutData
    {
        /// <summary>
        /// The nodes, viewport and orientation keys match those of TaskGraphLayout and
        /// SaveTaskGraphLayoutRequest, so one JSON fragment fits all three. Renaming a key in one
        /// type breaks that round trip.
        /// </summary>
        [JsonProperty("nodes")]
        [System.Text.Json.Serialization.JsonPropertyName("nodes")]
        public List<TaskGraphLayoutNode> Nodes { get; set; }
        [JsonProperty("viewport")]
        [System.Text.Json.Serialization.JsonPropertyName("viewport")]
        public TaskGraphLayoutViewport Viewport { get; set; }
        [JsonProperty("orientation")]
        [System.Text.Json.Serialization.JsonPropertyName("orientation")]
        public string Orientation { get; set; }
    }

    /// <summary>
    /// Full layout model returned to the frontend, including per-project metadata.
    /// </summary>
    [PreserveNames]
    public class TaskGraphLayout
    {
        /// <summary>
        /// This shape adds projectId and a nullable updatedAt to the stored shape, so it can be
        /// returned with no timestamp.
        /// </summary>
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("nodes")]
        [System.Text.Json.Serialization.JsonPropertyName("nodes")]
        public List<TaskGraphLayoutNode> Nodes { get; set; }
        [JsonProperty("viewport")]
        [System.Text.Json.Serialization.JsonPropertyName("viewport")]
        public TaskGraphLayoutViewport Viewport { get; set; }
        [JsonProperty("orientation")]
        [System.Text.Json.Serialization.JsonPropertyName("orientation")]
        public string Orientation { get; set; }
        [JsonProperty("updatedAt")]
        [System.Text.Json.Serialization.JsonPropertyName("updatedAt")]
        public DateTime? UpdatedAt { get; set; }
    }

    // ── Task Attachments ──

    [PreserveNames]
    public class TaskAttachment
    {
        /// <summary>
        /// Every key is pinned for both serializers, so attachment metadata looks the same
        /// whichever library writes it.
        /// </summary>
        [JsonProperty("attachmentId")]
        [System.Text.Json.Serialization.JsonPropertyName("attachmentId")]
        public Guid AttachmentId { get; set; }
        [JsonProperty("taskId")]
        [System.Text.Json.Serialization.JsonPropertyName("taskId")]
        public Guid TaskId { get; set; }
        [JsonProperty("fileName")]
        [System.Text.Json.Serialization.JsonPropertyName("fileName")]
        public string FileName { get; set; }
        [JsonProperty("fileType")]
        [System.Text.Json.Serialization.JsonPropertyName("fileType")]
        public string FileType { get; set; }
        [JsonProperty("storedPath")]
        [System.Text.Json.Serialization.JsonPropertyName("storedPath")]
        public string StoredPath { get; set; }
        /// <summary>
        /// FileSize is a long, so sizes beyond the int range still fit.
        /// </summary>
        [JsonProperty("fileSize")]
        [System.Text.Json.Serialization.JsonPropertyName("fileSize")]
        public long FileSize { get; set; }
        [JsonProperty("uploadedBy")]
        [System.Text.Json.Serialization.JsonPropertyName("uploadedBy")]
        public string UploadedBy { get; set; }
        [JsonProperty("uploadedAt")]
        [System.Text.Json.Serialization.JsonPropertyName("uploadedAt")]
        public DateTime UploadedAt { get; set; }
        /// <summary>
        /// Both JsonIgnore attributes keep the raw bytes out of every payload under either
        /// serializer. The content moves some other way, and StoredPath and FileSize describe it in
        /// JSON.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public byte[] FileContent { get; set; }
    }

    // ── Assignable Users ──

    [PreserveNames]
    public class TaskAssignableUser
    {
        /// <summary>
        /// There is no id field; UserName is the only key-like value here.
        /// </summary>
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }

    // ── AGENT RELATED ──────────────────────────────────────────────────────────────

    [PreserveNames]
    public class AgentOwnedItem
    {
        public Guid Id { get; set; }
        public Guid CreatedByAgentId { get; set; }
        public Guid ItemId { get; set; }
        /// <summary>
        /// TaskId and ProjectId are nullable, so a record can name its creating agent and item with
        /// either, both or neither of the task and project links. Source is a free string.
        /// </summary>
        public Guid? TaskId { get; set; }
        public Guid? ProjectId { get; set; }
        public string Source { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    // ── Request Models ──

    [PreserveNames]
    public class CreateProjectRequest
    {
        /// <summary>
        /// The nullable CostLimit, MaxConcurrentAgents, ProjectTemplateId and ParentProjectId stay
        /// null when their key is omitted, which keeps "not sent" apart from 0 or Guid.Empty.
        /// Project.MaxConcurrentAgents is a plain int, so mapping onto Project needs a value for
        /// the null case. InitialProperties is also null when absent, so it needs a null check
        /// before iteration.
        /// </summary>
        [JsonProperty("title")]
        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; }
        [JsonProperty("description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }
        [JsonProperty("costLimit")]
        [System.Text.Json.Serialization.JsonPropertyName("costLimit")]
        public decimal? CostLimit { get; set; }
        [JsonProperty("maxConcurrentAgents")]
        [System.Text.Json.Serialization.JsonPropertyName("maxConcurrentAgents")]
        public int? MaxConcurrentAgents { get; set; }
        [JsonProperty("projectTemplateId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectTemplateId")]
        public Guid? ProjectTemplateId { get; set; }
        [JsonProperty("taskPrefix")]
        [System.Text.Json.Serialization.JsonPropertyName("taskPrefix")]
        public string TaskPrefix { get; set; }
        [JsonProperty("parentProjectId")]
        [System.Text.Json.Serialization.JsonPropertyName("parentProjectId")]
        public Guid? ParentProjectId { get; set; }
        [JsonProperty("defaultAgentMode")]
        [System.Text.Json.Serialization.JsonPropertyName("defaultAgentMode")]
        public string DefaultAgentMode { get; set; }
        [JsonProperty("executionUserId")]
        [System.Text.Json.Serialization.JsonPropertyName("executionUserId")]
        public string ExecutionUserId { get; set; }
        [JsonProperty("executionUserDisplayName")]
        [System.Text.Json.Serialization.JsonPropertyName("executionUserDisplayName")]
        public string ExecutionUserDisplayName { get; set; }
        /// <summary>
        /// Properties to pre-populate on the new project (e.g. from Agent Settings).
        /// </summary>
        [JsonProperty("initialProperties")]
        [System.Text.Json.Serialization.JsonPropertyName("initialProperties")]
        public List<ProjectPropertyUpsertInput> InitialProperties { get; set; }
    }

    [PreserveNames]
    public class DeleteProjectRequest
    {
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
    }

    [PreserveNames]
    public class UpdateProjectRequest
    {
        /// <summary>
        /// This body has no taskPrefix, parentProjectId or maxConcurrentAgents key, so those
        /// Project fields cannot travel in it. CostLimit is nullable here, as it is on Project.
        /// </summary>
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("title")]
        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; }
        [JsonProperty("description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }
        [JsonProperty("costLimit")]
        [System.Text.Json.Serialization.JsonPropertyName("costLimit")]
        public decimal? CostLimit { get; set; }
        [JsonProperty("status")]
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; }
        [JsonProperty("defaultAgentMode")]
        [System.Text.Json.Serialization.JsonPropertyName("defaultAgentMode")]
        public string DefaultAgentMode { get; set; }
        [JsonProperty("executionUserId")]
        [System.Text.Json.Serialization.JsonPropertyName("executionUserId")]
        public string ExecutionUserId { get; set; }
        [JsonProperty("executionUserDisplayName")]
        [System.Text.Json.Serialization.JsonPropertyName("executionUserDisplayName")]
        public string ExecutionUserDisplayName { get; set; }
    }

    [PreserveNames]
    public class AddProjectMemberRequest
    {
        /// <summary>
        /// The body carries the same three free-string fields as ProjectMember, without MemberId,
        /// AddedBy or AddedAt.
        /// </summary>
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("memberType")]
        [System.Text.Json.Serialization.JsonPropertyName("memberType")]
        public string MemberType { get; set; }
        [JsonProperty("memberIdentifier")]
        [System.Text.Json.Serialization.JsonPropertyName("memberIdentifier")]
        public string MemberIdentifier { get; set; }
        [JsonProperty("permission")]
        [System.Text.Json.Serialization.JsonPropertyName("permission")]
        public string Permission { get; set; }
    }

    [PreserveNames]
    public class UpsertProjectPropertiesRequest
    {
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        /// <summary>
        /// This list shares ProjectPropertyUpsertInput with CreateProjectRequest.InitialProperties,
        /// so one input shape serves both creation and later upserts.
        /// </summary>
        [JsonProperty("properties")]
        [System.Text.Json.Serialization.JsonPropertyName("properties")]
        public List<ProjectPropertyUpsertInput> Properties { get; set; }
    }

    [PreserveNames]
    public class ProjectPropertyUpsertInput
    {
        /// <summary>
        /// There is no PropertyId here; within this shape, PropertyKey is what names the property
        /// inside its project.
        /// </summary>
        [JsonProperty("propertyKey")]
        [System.Text.Json.Serialization.JsonPropertyName("propertyKey")]
        public string PropertyKey { get; set; }
        [JsonProperty("valueType")]
        [System.Text.Json.Serialization.JsonPropertyName("valueType")]
        public string ValueType { get; set; }
        [JsonProperty("stringValue")]
        [System.Text.Json.Serialization.JsonPropertyName("stringValue")]
        public string StringValue { get; set; }
        [JsonProperty("itemCollectionId")]
        [System.Text.Json.Serialization.JsonPropertyName("itemCollectionId")]
        public Guid? ItemCollectionId { get; set; }
    }

    [PreserveNames]
    public class DeleteProjectPropertyRequest
    {
        /// <summary>
        /// The body targets a property by projectId plus propertyKey, the same way the upsert input
        /// names properties, rather than by ProjectProperty.PropertyId.
        /// </summary>
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("propertyKey")]
        [System.Text.Json.Serialization.JsonPropertyName("propertyKey")]
        public string PropertyKey { get; set; }
    }

    [PreserveNames]
    public class SaveTaskGraphLayoutRequest
    {
        /// <summary>
        /// The body mirrors TaskGraphLayoutData with projectId added and no updatedAt, so the
        /// client sends no timestamp.
        /// </summary>
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        [JsonProperty("nodes")]
        [System.Text.Json.Serialization.JsonPropertyName("nodes")]
        public List<TaskGraphLayoutNode> Nodes { get; set; }
        [JsonProperty("viewport")]
        [System.Text.Json.Serialization.JsonPropertyName("viewport")]
        public TaskGraphLayoutViewport Viewport { get; set; }
        [JsonProperty("orientation")]
        [System.Text.Json.Serialization.JsonPropertyName("orientation")]
        public string Orientation { get; set; }
    }

    [PreserveNames]
    public class RemoveProjectMemberRequest
    {
        /// <summary>
        /// Only memberId is sent; unlike AddProjectMemberRequest, no projectId travels with it.
        /// </summary>
        [JsonProperty("memberId")]
        [System.Text.Json.Serialization.JsonPropertyName("memberId")]
        public Guid MemberId { get; set; }
    }

    [PreserveNames]
    public class CreateItemCollectionRequest
    {
        [JsonProperty("name")]
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonProperty("items")]
        [System.Text.Json.Serialization.JsonPropertyName("items")]
        public List<CreateItemCollectionItem> Items { get; set; }
    }

    [PreserveNames]
    public class CreateItemCollectionItem
    {
        [JsonProperty("descriptor")]
        [System.Text.Json.Serialization.JsonPropertyName("descriptor")]
        public CreateItemCollectionDescriptor Descriptor { get; set; }
        /// <summary>
        /// A missing includeSubitems key reads as false unless the client sends true.
        /// </summary>
        [JsonProperty("includeSubitems")]
        [System.Text.Json.Serialization.JsonPropertyName("includeSubitems")]
        public bool IncludeSubitems { get; set; }
    }

    [PreserveNames]
    public class CreateItemCollectionDescriptor
    {
        /// <summary>
        /// Id is a string, not a Guid, and Version is an int that reads as 0 when the key is
        /// missing.
        /// </summary>
        [JsonProperty("id")]
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonProperty("language")]
        [System.Text.Json.Serialization.JsonPropertyName("language")]
        public string Language { get; set; }
        [JsonProperty("version")]
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public int Version { get; set; }
    }

    [PreserveNames]
    public class CreateItemCollectionResponse
    {
        /// <summary>
        /// collectionId is a string, while the ItemCollectionId of ProjectProperty and
        /// ProjectPropertyUpsertInput is a Guid?, so passing a new collection id into a property
        /// needs a parse step.
        /// </summary>
        [JsonProperty("collectionId")]
        [System.Text.Json.Serialization.JsonPropertyName("collectionId")]
        public string CollectionId { get; set; }
    }
}

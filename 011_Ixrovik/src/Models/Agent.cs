using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Ixrovik.Ai;
using Ixrovik.Agents;

namespace Ixrovik.Models;

/// <summary>
/// Assigned-skills row.
/// </summary>
public class AgentAssignedSkill
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public Guid SkillId { get; set; }
    public string AssignedBy { get; set; }
    public string Reason { get; set; }
    public DateTime AssignedDate { get; set; }
}

public sealed class AgentAccessSnapshot
{
    public Guid Id { get; set; }
    public string UserId { get; set; }
    public string OwnerSubjectId { get; set; }
    public AgentVisibilityMode? VisibilityMode { get; set; }
    public Guid? ProjectId { get; set; }
}

/// <summary>Full visibility-member descriptor shared by owners and designated visitors.</summary>
[PreserveNames]
public class AgentVisibilityMember
{
    public Guid MemberId { get; set; }
    public Guid AgentId { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public AgentMemberPrincipalType PrincipalType { get; set; }
    public string PrincipalIdentifier { get; set; }
    public string PrincipalSubjectId { get; set; }
    public string DisplayName { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public AgentAccessLevel AccessLevel { get; set; }
    public string AddedBy { get; set; }
    public string AddedBySubjectId { get; set; }
    public DateTime AddedAt { get; set; }
}

[PreserveNames]
public class Agent
{
    public RequestUsageSnapshot RequestUsage { get; set; }

    public ConversationUsageSnapshot ConversationUsage { get; set; }

    /// <summary>
    /// Shared by the Context setter so the stored AgentContext JSON is camelCase, omits nulls and
    /// writes dates as UTC.
    /// </summary>
    internal static readonly JsonSerializerSettings CamelCaseSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    [JsonIgnore]
    private AgentContextData _context;

    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public Guid SessionId { get; set; }
    public string InstanceId { get; set; }
    public DateTime? InstanceAssignedUtc { get; set; }

    public string UserId { get; set; }

    /// <summary>Canonical owner.</summary>
    public string OwnerSubjectId { get; set; }

    /// <summary>Best-known owner name, kept alongside the owner subject.</summary>
    public string UserDisplayName { get; set; }

    [JsonProperty("isShared")]
    public bool IsShared { get; set; }

    [JsonProperty("ownerName")]
    public string OwnerName { get; set; }

    [JsonIgnore]
    public AgentVisibilityMode? VisibilityModeValue { get; set; }

    /// <summary>
    /// Wire form of VisibilityModeValue; blank clears it, parsing ignores case, and an unrecognised
    /// string leaves the previous value unchanged.
    /// </summary>
    [JsonProperty("visibilityMode")]
    public string VisibilityMode
    {
        get => VisibilityModeValue?.ToString();
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                VisibilityModeValue = null;
                return;
            }

            if (Enum.TryParse<AgentVisibilityMode>(value, true, out var parsed))
            {
                VisibilityModeValue = parsed;
            }
        }
    }

    [JsonIgnore]
    public AgentAccessLevel EffectiveAccessLevelValue { get; set; }

    /// <summary>
    /// Always serialised, including the enum's default value when no access level was set.
    /// </summary>
    [JsonProperty("effectiveAccessLevel")]
    public string EffectiveAccessLevel => EffectiveAccessLevelValue.ToString();

    /// <summary>
    /// Relies on the enum's numeric order: any level at or above Manage grants management.
    /// </summary>
    [JsonProperty("canManage")]
    public bool CanManage => EffectiveAccessLevelValue >= AgentAccessLevel.FullAccess;

    public Guid? ProfileId { get; set; }
    public string ProfileName { get; set; }
    [JsonProperty("profileSvgIcon")]
    public string ProfileSvgIcon { get; set; }
    public Guid? OriginalProfileId { get; set; }
    public string Model { get; set; }
    public string Mode { get; set; }
    public string ReasoningEffort { get; set; }
    public string ActiveModelName { get; set; }
    public string ActiveModelItemId { get; set; }
    public AiModelDto ActiveReasoningModel { get; set; }

    [JsonIgnore]
    public AgentChatStatus Status { get; set; }

    /// <summary>
    /// The client sees a mapped status string, not the raw enum, which is hidden by JsonIgnore.
    /// </summary>
    [JsonProperty("status")]
    public string StatusName => AgentStatusContract.ToClientStatus(Status);

    public DateTime? NextRunAt { get; set; }
    public string StatusMessage { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime UpdatedDate { get; set; }
    public DateTime? LastMessageDate { get; set; }

    public int TotalTokensUsed { get; set; }
    public int TotalInputTokens { get; set; }
    public int TotalOutputTokens { get; set; }
    public int TotalCachedInputTokens { get; set; }
    public int TotalCacheWriteTokens { get; set; }
    public decimal TotalInputTokenCost { get; set; }
    public decimal TotalOutputTokenCost { get; set; }
    public decimal TotalCachedInputTokenCost { get; set; }
    public decimal TotalCacheWriteTokenCost { get; set; }
    public decimal TotalImageCost { get; set; }
    public decimal TotalReviewCost { get; set; }
    public long TotalReviewTokens { get; set; }
    public decimal TotalMarkupCost { get; set; }
    public decimal TotalReportedCost { get; set; }
    public int TotalInputAudioTokens { get; set; }
    public int TotalOutputAudioTokens { get; set; }
    public int TotalOutputImageTokens { get; set; }
    public int TotalReasoningTokens { get; set; }
    public decimal TotalInputAudioCost { get; set; }
    public decimal TotalOutputAudioCost { get; set; }
    public decimal TotalOutputImageCost { get; set; }
    public string Currency { get; set; } = "USD";
    public decimal TotalCost { get; set; }
    /// <summary>Cost attributed to spawned descendant agents.</summary>
    public decimal DescendantCost { get; set; }
    public int TriggerSubscriptionCount { get; set; }
    public int MessageCount { get; set; }

    /// <summary>
    /// Tokens used by the last run. Null before the agent's first run.
    /// Client compares against ContextWindowTokens to show utilization.
    /// </summary>
    [JsonProperty("contextUsedTokens")]
    public int? ContextUsedTokens { get; set; }

    [JsonProperty("contextBreakdown")]
    public Dictionary<string, int> ContextBreakdown { get; set; }

    [JsonProperty("contextWindowTokens")]
    public int? ContextWindowTokens { get; set; }

    /// <summary>Index of the last message included in conversation compression. Messages before this index are summarized.</summary>
    public int? CompressionMarkerIndex { get; set; }

    /// <summary>AI-generated summary of all compressed messages (up to and including the marker message).</summary>
    public string CompressedSummary { get; set; }

    /// <summary>Index of the most recent cache marker message. -1 means no marker set.</summary>
    public int CacheMarkerMessageIndex { get; set; } = -1;

    /// <summary>Parent agent that spawned this child agent. Null for top-level agents.</summary>
    public Guid? ParentAgentId { get; set; }

    /// <summary>Project this agent is scoped to.</summary>
    public Guid? ProjectId { get; set; }

    /// <summary>Project task context assigned to this agent.</summary>
    public Guid? TaskId { get; set; }

    /// <summary>Daily cost limit in USD (null or 0 = unlimited).</summary>
    public decimal? CostLimit { get; set; }

    /// <summary>JSON-serialized context data. Use the Context property to access strongly-typed data.</summary>
    public string AgentContext { get; set; }

    /// <summary>
    /// Strongly-typed access to agent context. Automatically serializes/deserializes
    /// the JSON stored in AgentContext.
    /// </summary>
    [JsonIgnore]
    public AgentContextData Context
    {
        // Deserialised once and cached; later edits to the AgentContext string are not picked up
        // by this getter once the cache is filled.
        get
        {
            if (_context == null)
            {
                // An empty string gives a fresh object instead of null, so callers can read
                // members directly.
                _context = string.IsNullOrEmpty(AgentContext)
                    ? new AgentContextData()
                    : JsonConvert.DeserializeObject<AgentContextData>(AgentContext);
            }
            return _context;
        }
        // Setting null stores an empty context; the JSON string is rewritten on every set, so
        // mutating the returned object alone never reaches AgentContext.
        set
        {
            _context = value ?? new AgentContextData();

            // Drop entries with empty keys from AdditionalData
            if (_context.AdditionalData != null && _context.AdditionalData.Any())
            {
                // Dictionary keys can't be null, so this filter removes empty-string keys before
                // the blob is serialised.
                var cleanedAdditionalData = _context.AdditionalData
                    .Where(kvp => !string.IsNullOrEmpty(kvp.Key))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                _context.AdditionalData = cleanedAdditionalData;
            }

            AgentContext = JsonConvert.SerializeObject(_context, CamelCaseSettings);
        }
    }

    [JsonProperty("loadedMemoryIds")]
    public List<Guid> LoadedMemoryIds { get; set; }

    /// <summary>
    /// Basenames of static tools that have been promoted to permanent added-tools
    /// during this conversation.
    /// </summary>
    [JsonProperty("loadedToolNames")]
    public List<string> LoadedToolNames { get; set; }

    /// <summary>
    /// IDs of skills that have been dynamically assigned to this agent during the conversation.
    /// </summary>
    [JsonProperty("assignedSkillIds")]
    public List<Guid> AssignedSkillIds { get; set; } = new List<Guid>();

    /// <summary>
    /// Initialised to an empty list so a new agent can be appended to without a null check.
    /// </summary>
    public List<AgentChatMessage> Messages { get; set; } = new List<AgentChatMessage>();
}

/// <summary>
/// List-view DTO for an agent.
/// </summary>
[PreserveNames]
public sealed class AgentSummary : Agent
{
}

[PreserveNames]
public class AgentChatMessage
{
    /// <summary>Request id. Groups the primary message with its tool-call messages from the same request.</summary>
    public Guid? RequestId { get; set; }

    /// <summary>Execution-intent ownership.</summary>
    public Guid? LogicalTurnId { get; set; }

    /// <summary>Provider attempt that produced this assistant message.</summary>
    public Guid? AttemptId { get; set; }

    /// <summary>Logical run that published this message.</summary>
    public Guid? RunId { get; set; }

    /// <summary>Model item the message was generated with.</summary>
    public Guid? ModelItemId { get; set; }

    /// <summary>Provider item backing the serving client at generation time.</summary>
    public Guid? ProviderItemId { get; set; }

    /// <summary>Model name string the provider reported (may differ from the configured name).</summary>
    public string ModelName { get; set; }

    /// <summary>Provider name string the client reported (e.g. "openai", "openrouter", "bedrock").</summary>
    public string ProviderName { get; set; }

    /// <summary>Milliseconds from request dispatch to the first response chunk. Null for non-streaming calls and tool/user messages.</summary>
    public int? TimeToFirstChunkMs { get; set; }

    /// <summary>Reasoning tokens the provider reported for this call, separate from OutputTokens. Null when the provider does not report a reasoning split.</summary>
    public int? ReasoningTokens { get; set; }

    /// <summary>The provider's raw usage payload, verbatim JSON.</summary>
    public string ProviderUsageJson { get; set; }

    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public int MessageIndex { get; set; }
    public string Role { get; set; }
    public string Content { get; set; }
    public string Name { get; set; }
    public string ToolCallId { get; set; }
    public string MessageType { get; set; }
    public bool IsCompleted { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int CachedInputTokens { get; set; }
    public int CacheWriteTokens { get; set; }
    public decimal InputTokenCost { get; set; }
    public decimal OutputTokenCost { get; set; }
    public decimal CachedInputTokenCost { get; set; }
    public decimal CacheWriteTokenCost { get; set; }
    public decimal TotalCost { get; set; }
    public int? ResponseTimeMs { get; set; }
    public DateTime CreatedDate { get; set; }
    public string EditOperations { get; set; }
    /// <summary>
    /// Parsed by splitting on commas; an id containing a comma would split wrongly.
    /// </summary>
    public string LongRunningTaskIds { get; set; } // Comma-delimited task IDs that were active during this message/responses

    /// <summary>
    /// JSON-serialized metadata blob. Consumers should use typed accessors,
    /// not deserialize the raw string directly.
    /// </summary>
    public string Metadata { get; set; }

    /// <summary>Provider reasoning text for an assistant turn.</summary>
    public string Reasoning { get; set; }

    /// <summary>Provider reasoning metadata, serialized according to the provider's requirements.</summary>
    public string ReasoningDetails { get; set; }

    /// <summary>File attachments linked to this message (for user role). Null when metadata is absent or malformed.</summary>
    /// <remarks>
    /// Reads the flat shape (an array under <c>attachments</c> or <c>uploadedDocuments</c>) and, when neither is
    /// present, the ask_user envelope <c>{ "answers": [{ "uploadedDocuments": [...] }] }</c>.
    /// </remarks>
    [JsonProperty("attachments")]
    public List<AgentMessageAttachment> Attachments
    {
        get
        {
            // Recomputed on every read from Metadata; there is no setter, so attachments change
            // only by rewriting Metadata.
            if (string.IsNullOrWhiteSpace(Metadata)) return null;
            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(Metadata);

                // A flat "attachments" array wins over "uploadedDocuments", and either one
                // suppresses the answers envelope.
                var flat = json["attachments"] ?? json["uploadedDocuments"];

                // Legacy ask_user envelope: collect across all answers, scoped to this message.
                if (flat == null && json["answers"] is Newtonsoft.Json.Linq.JArray answers)
                {
                    var collected = new List<AgentMessageAttachment>();
                    foreach (var answer in answers)
                    {
                        // Answers without an uploadedDocuments array are skipped rather than
                        // failing the whole list.
                        if (answer?["uploadedDocuments"] is Newtonsoft.Json.Linq.JArray documents)
                            collected.AddRange(documents.ToObject<List<AgentMessageAttachment>>() ?? new List<AgentMessageAttachment>());
                    }
                    // Empty results become null, matching the flat path, so callers test one value
                    // for "no attachments".
                    return collected.Count > 0 ? collected : null;
                }

                var simple = flat?.ToObject<List<AgentMessageAttachment>>();
                return simple is { Count: > 0 } ? simple : null;
            }
            catch
            {
                // Malformed JSON or a shape that won't bind yields null rather than throwing from
                // a property read.
                return null;
            }
        }
    }

    [JsonProperty("toolCalls")]
    public List<AgentToolCall> ToolCalls { get; set; }
    public Agent Agent { get; set; }
    public string Currency { get; set; } = "USD";
}

/// <summary>Attachment descriptor stored in AgentChatMessage.Metadata.</summary>
[PreserveNames]
public class AgentMessageAttachment
{
    [JsonProperty("id")]
    public string Id { get; set; }
    [JsonProperty("agentId")]
    public string AgentId { get; set; }
    [JsonProperty("attachmentId")]
    public string AttachmentId { get; set; }
    [JsonProperty("fileName")]
    public string FileName { get; set; }
    [JsonProperty("fileSize")]
    public long? FileSize { get; set; }
    [JsonProperty("contentType")]
    public string ContentType { get; set; }
    [JsonProperty("uploadedBy")]
    public string UploadedBy { get; set; }
    [JsonProperty("uploadedDate")]
    public DateTime? UploadedDate { get; set; }
    [JsonProperty("url")]
    public string Url { get; set; }
}

[PreserveNames]
public class AgentToolCall
{
    [JsonProperty("id")]
    public Guid Id { get; set; }
    [JsonProperty("messageId")]
    public Guid MessageId { get; set; }
    [JsonProperty("toolCallId")]
    public string ToolCallId { get; set; }
    [JsonProperty("functionName")]
    public string FunctionName { get; set; }
    [JsonProperty("functionArguments")]
    public string FunctionArguments { get; set; }
    [JsonProperty("functionResult")]
    public string FunctionResult { get; set; }
    [JsonProperty("functionResultRichContent")]
    public string FunctionResultRichContent { get; set; }
    [JsonProperty("functionError")]
    public string FunctionError { get; set; }
    /// <summary>Opaque thought signature from thinking models (e.g. Gemini 3+). Must be round-tripped on subsequent tool calls.</summary>
    [JsonProperty("thoughtSignature")]
    public string ThoughtSignature { get; set; }
    [JsonProperty("isCompleted")]
    public bool IsCompleted { get; set; }
    /// <summary>Milliseconds from request dispatch to first response chunk.</summary>
    [JsonProperty("responseTimeMs")]
    public int? ResponseTimeMs { get; set; }
    [JsonProperty("callOrdinal")]
    public int? CallOrdinal { get; set; }
    /// <summary>Approval posture frozen before grants can change.</summary>
    [JsonProperty("frozenApprovalRequirement")]
    public string FrozenApprovalRequirement { get; set; }
    /// <summary>Opaque fingerprint of the exact arguments covered by an approval or refusal.</summary>
    [JsonProperty("approvalFingerprint")]
    public string ApprovalFingerprint { get; set; }

    /// <summary>Number bumped on every approve/deny decision.</summary>
    [JsonIgnore]
    public long? ApprovalGeneration { get; set; }
    /// <summary>Stable dependency digest captured when an execution suspension is established.</summary>
    [JsonIgnore]
    public string AncestorGenerationsDigest { get; set; }

    /// <summary>
    /// The approval batch this tool call belongs to.
    /// </summary>
    [JsonIgnore]
    public string ApprovalBatchId { get; set; }

    /// <summary>How this call's current approval decision was arrived at.</summary>
    [JsonProperty("approvalSource")]
    public string ApprovalSource { get; set; }

    [JsonIgnore]
    public Guid? AutoApprovalRunId { get; set; }
    [JsonIgnore]
    public Guid? ExecutionClaimId { get; set; }
    [JsonProperty("bindingVersion")]
    public int BindingVersion { get; set; }
    [JsonProperty("executionStartedAt")]
    public DateTime? ExecutionStartedAt { get; set; }
    [JsonProperty("executionCompletedAt")]
    public DateTime? ExecutionCompletedAt { get; set; }
    /// <summary>Who fulfilled the exchange.</summary>
    [JsonProperty("executionSource")]
    public string ExecutionSource { get; set; }
    /// <summary>Size of the persisted result envelope.</summary>
    [JsonProperty("resultBytes")]
    public long? ResultBytes { get; set; }
    [JsonProperty("createdDate")]
    public DateTime CreatedDate { get; set; }
    [JsonProperty("isPruned")]
    public bool? IsPruned { get; set; }
    [JsonProperty("prunedAt")]
    public DateTime? PrunedAt { get; set; }
    [JsonProperty("approvalBy")]
    public string ApprovalBy { get; set; }
    [JsonProperty("approvalAt")]
    public DateTime? ApprovalAt { get; set; }
    /// <summary>In-memory backing fields for the requiresApproval typed block.</summary>
    [JsonIgnore]
    public bool? RequiresApproval { get; set; }
    [JsonIgnore]
    public string ApprovalSummary { get; set; }
    [JsonIgnore]
    public string ApprovalRiskLevel { get; set; }
    [JsonIgnore]
    public AllowableScope ApprovalAllowableScope { get; set; }
    [JsonIgnore]
    public object ApprovalDetails { get; set; }
    [JsonIgnore]
    public string ApprovalDecisionSource { get; set; }

    /// <summary>
    /// Present when the tool's execution is awaiting explicit user approval; null otherwise.
    /// Composed from the approval fields above.
    /// </summary>
    [JsonProperty("requiresApproval")]
    public ApprovalInfo RequiresApprovalInfo
    {
        // Null unless approval is required and a summary exists, so a flag without a summary is
        // never shown to the client.
        get => RequiresApproval == true && !string.IsNullOrEmpty(ApprovalSummary)
            ? new ApprovalInfo { Summary = ApprovalSummary, RiskLevel = ApprovalRiskLevel, AllowableScope = ApprovalAllowableScope, Details = ApprovalDetails, Source = ApprovalDecisionSource }
            : null;
    }

    /// <summary>Parent message (the assistant message that initiated this tool call).</summary>
    public AgentChatMessage Message { get; set; }
}

[PreserveNames]
public class AgentToolCallRichContent
{
    public Guid Id { get; set; }
    public Guid MessageId { get; set; }
    public string ToolCallId { get; set; }
    public string ContentJson { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime UpdatedDate { get; set; }
}

[PreserveNames]
public class AgentContextData
{
    /// <summary>
    /// Mirrors the snapshot fields of AgentEditorContextSnapshot, plus comment, extra data and
    /// child agents that only live at this level.
    /// </summary>
    public AgentCurrentItemRef CurrentItemRef { get; set; }
    public string SelectedText { get; set; }
    public List<AgentItemDescriptor> Items { get; set; }
    public string CurrentItemId { get; set; }
    public List<ComponentContext> Components { get; set; }
    public AgentFieldContext Field { get; set; }
    public CommentContext Comment { get; set; }
    public string ActiveWorkspace { get; set; }
    public bool? HasPageLoaded { get; set; }
    public AgentEditorContextSources EditorContext { get; set; }
    /// <summary>
    /// Entries with empty keys are dropped whenever Agent.Context is assigned.
    /// </summary>
    public Dictionary<string, object> AdditionalData { get; set; }
    public List<ChildAgentInfo> ChildAgents { get; set; }
}

[PreserveNames]
public class AgentEditorContextSources
{
    /// <summary>Editor projection at the user's opening message, retained for the whole conversation.</summary>
    public AgentEditorContextSnapshot StartedFrom { get; set; }

    /// <summary>Editor projection at the user's most recent message.</summary>
    public AgentEditorContextSnapshot CurrentlyViewing { get; set; }
}

[PreserveNames]
public class AgentEditorContextSnapshot
{
    public AgentCurrentItemRef CurrentItemRef { get; set; }
    public string SelectedText { get; set; }
    public List<AgentItemDescriptor> Items { get; set; }
    public string CurrentItemId { get; set; }
    public List<ComponentContext> Components { get; set; }
    public AgentFieldContext Field { get; set; }
    public string ActiveWorkspace { get; set; }
    public bool? HasPageLoaded { get; set; }
    /// <summary>Secondary panels open in the editor.</summary>
    public List<string> OpenSidebars { get; set; }
}

/*
 * Defines the data shapes the agent layer exchanges: token counts, streamed content chunks, cost
 * totals, results of agent tool calls, memory API replies and a nested diagnostics snapshot. It
 * also defines a static mapper that turns status enums into client status strings and parses such
 * strings back. Classes whose properties carry JsonProperty names are written and read under those
 * fixed camelCase keys by Newtonsoft.Json. Classes without that attribute use whatever naming the
 * active serializer settings give. Apart from the status mapper, the file holds no logic, so every
 * field is only as reliable as the code that fills it.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// Every count is a nullable int, so a key absent from the JSON deserializes to null rather than 0,
/// and "not reported" stays distinct from a reported zero.
/// </summary>
[PreserveNames]
public class AgentTokenInfo
{
    [JsonProperty("total")]
    public int? Total { get; set; }

    [JsonProperty("input")]
    public int? Input { get; set; }

    [JsonProperty("output")]
    public int? Output { get; set; }

    [JsonProperty("cached")]
    public int? Cached { get; set; }

    [JsonProperty("cacheWrite")]
    public int? CacheWrite { get; set; }

    [JsonProperty("inputAudio")]
    public int? InputAudio { get; set; }

    [JsonProperty("outputAudio")]
    public int? OutputAudio { get; set; }

    [JsonProperty("outputImage")]
    public int? OutputImage { get; set; }

    [JsonProperty("reasoning")]
    public int? Reasoning { get; set; }
}

[PreserveNames]
public class AgentContentChunk
{
    /// <summary>
    /// A property bag with no checks: nothing here ties IsIncremental, DeltaContent and the two
    /// lengths together, so their consistency rests entirely on the producer.
    /// </summary>
    public bool IsIncremental { get; set; }
    public string? DeltaContent { get; set; }
    public string? Reasoning { get; set; }
    public List<Ai.Clients.ReasoningDetail>? ReasoningDetails { get; set; }
    /// <summary>
    /// Plain ints with no validation here; they default to 0 when the producer leaves them unset.
    /// </summary>
    public int PreviousContentLength { get; set; }
    public int TotalContentLength { get; set; }
    public string? State { get; set; }

    /// <summary>
    /// ID des Chat-Nachrichten-Dokuments. Null wenn kein Dokument-Stream
    /// (dann ist DeltaContent das volle kumulative Content).
    /// </summary>
    public Guid? MessageId { get; set; }
}

/// <summary>
/// Costs are decimal, so summing many small per-token prices avoids binary floating-point rounding;
/// TotalCost is a stored value, not computed from the three part costs in this class.
/// </summary>
[PreserveNames]
public class AgentTokenUsage
{
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int CachedTokens { get; set; }
    public decimal InputTokenCost { get; set; }
    public decimal OutputTokenCost { get; set; }
    public decimal CachedTokenCost { get; set; }
    public decimal TotalCost { get; set; }
    /// <summary>
    /// Defaults to "USD" when the producer never sets a currency; QueryAgentStatusResult.Currency
    /// has no such default.
    /// </summary>
    public string Currency { get; set; } = "USD";
}

[PreserveNames]
public class AgentCompletionData
{
    /// <summary>
    /// default! silences the nullable warning only; a freshly constructed instance holds null here
    /// until a caller assigns a list.
    /// </summary>
    public List<AgentChatMessage> Messages { get; set; } = default!;
    public AgentTokenUsage TokenUsage { get; set; } = default!;
    public int ResponseTimeMs { get; set; }
}

[PreserveNames]
public class SpawnAgentResult
{
    public Guid AgentId { get; set; }
    public string? AgentName { get; set; }
    public string? ProfileName { get; set; }
    /// <summary>
    /// With NullValueHandling.Ignore, a null CostLimit is left out of the JSON entirely instead of
    /// written as null; AgentName and ProfileName still serialize as null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public decimal? CostLimit { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? CostLimitNote { get; set; }
    /// <summary>
    /// Status and Message are non-nullable by declaration but start as null because of default!, so
    /// serializing an unfilled result writes nulls.
    /// </summary>
    public string Status { get; set; } = default!;
    public string Message { get; set; } = default!;
}

[PreserveNames]
public class SendPromptToAgentResult
{
    /// <summary>
    /// Same shape as ReportToParentResult apart from the target fields; QueueId and Priority are
    /// plain values with no range enforced here.
    /// </summary>
    public bool Success { get; set; }
    public Guid QueueId { get; set; }
    public Guid TargetAgentId { get; set; }
    public string? TargetAgentName { get; set; }
    public string Message { get; set; } = default!;
    public int Priority { get; set; }
}

[PreserveNames]
public class ReportToParentResult
{
    /// <summary>
    /// Mirrors SendPromptToAgentResult, with the parent agent as the target of the queued item.
    /// </summary>
    public bool Success { get; set; }
    public Guid QueueId { get; set; }
    public Guid ParentAgentId { get; set; }
    public string? ParentAgentName { get; set; }
    public string Message { get; set; } = default!;
    public int Priority { get; set; }
}

[PreserveNames]
public class QueryAgentStatusResult
{
    /// <summary>
    /// A flat snapshot: HasReachedCostLimit, TotalCost, DescendantCost and ChildAgentCount are
    /// stored as given and are not derived from each other in this class.
    /// </summary>
    public Guid AgentId { get; set; }
    public string AgentName { get; set; } = default!;
    public string? ProfileName { get; set; }
    public string Status { get; set; } = default!;
    public string Mode { get; set; } = default!;
    public DateTime CreatedDate { get; set; }
    public DateTime UpdatedDate { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedDate and UpdatedDate, so an agent with no messages can report null
    /// here.
    /// </summary>
    public DateTime? LastMessageDate { get; set; }
    public int MessageCount { get; set; }
    public decimal TotalCost { get; set; }
    public decimal DescendantCost { get; set; }
    public int TotalTokensUsed { get; set; }
    public string Currency { get; set; } = default!;
    /// <summary>
    /// A null CostLimit leaves the limit unset, while HasReachedCostLimit is still written as a
    /// plain bool.
    /// </summary>
    public decimal? CostLimit { get; set; }
    public Guid? ParentAgentId { get; set; }
    public int ChildAgentCount { get; set; }
    public bool HasReachedCostLimit { get; set; }
}


[PreserveNames]
public class SendEmailResult
{
    /// <summary>
    /// Holds the addressing fields as strings; Cc and Bcc are nullable, while To, Subject and From
    /// start null via default! until set.
    /// </summary>
    public string To { get; set; } = default!;
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string Subject { get; set; } = default!;
    public string From { get; set; } = default!;
}

// Memory API DTOs

[PreserveNames]
public class AgentMemoryDto
{
    /// <summary>
    /// Id is a non-nullable Guid, so an unset instance serializes it as Guid.Empty.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>Profile id for profile memory scopes, otherwise null.</summary>
    public Guid? ProfileId { get; set; }
    /// <summary>Canonical community id for group-backed shared scopes.</summary>
    public Guid? ScopeId { get; set; }
    /// <summary>
    /// ScopeStore and ScopePath are nullable, unlike the non-nullable Scope, CreatedBy and LoadMode
    /// strings.
    /// </summary>
    public string? ScopeStore { get; set; }
    public string? ScopePath { get; set; }
    public string Scope { get; set; } = default!;
    /// <summary>
    /// A list of language strings that starts null via default! until the producer sets it.
    /// </summary>
    public List<string> Languages { get; set; } = default!;
    public string LoadMode { get; set; } = default!;
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string CreatedBy { get; set; } = default!;
    public DateTime CreatedDate { get; set; }
    public DateTime UpdatedDate { get; set; }
}

[PreserveNames]
public class AgentMemoryListResponse
{
    /// <summary>
    /// Success and Error travel together; on a failed call the producer may leave Memories null,
    /// since nothing here gives it an empty default.
    /// </summary>
    public bool Success { get; set; }
    public List<AgentMemoryDto> Memories { get; set; } = default!;
    /// <summary>
    /// TotalCount is stored on its own and is not computed from Memories.Count.
    /// </summary>
    public int TotalCount { get; set; }
    public bool CanWrite { get; set; }
    public string? Error { get; set; }
}

[PreserveNames]
public class AgentMemorySaveResponse
{
    /// <summary>
    /// Memory is nullable, so a failed save can carry only Success and Error.
    /// </summary>
    public bool Success { get; set; }
    public AgentMemoryDto? Memory { get; set; }
    public string? Error { get; set; }
}

[PreserveNames]
public class AgentMemoryScopeDto
{
    /// <summary>
    /// Unlike AgentMemoryDto, ScopeId, ScopeStore, Name and Path are non-nullable here.
    /// </summary>
    public Guid ScopeId { get; set; }
    public string ScopeStore { get; set; } = default!;
    public string Name { get; set; } = default!;
    public string Path { get; set; } = default!;
    public int EntryCount { get; set; }
    public bool CanWrite { get; set; }
}

[PreserveNames]
public class AgentMemoryScopeListResponse
{
    /// <summary>
    /// Same Success and Error pattern as the other memory responses, with Scopes starting null
    /// until assigned.
    /// </summary>
    public bool Success { get; set; }
    public List<AgentMemoryScopeDto> Scopes { get; set; } = default!;
    public string? Error { get; set; }
}

[PreserveNames]
public class AgentSettingsUpdateResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Values are typed object?, so Newtonsoft.Json writes each entry by its runtime type; a null
    /// value stays in the map as a JSON null.
    /// </summary>
    public Dictionary<string, object?> Updates { get; set; } = default!;
}

[PreserveNames]
public class AgentCostLimitResponse
{
    /// <summary>
    /// Both limits are nullable decimals, so either one can be reported as absent.
    /// </summary>
    public bool Success { get; set; }
    public decimal? CostLimit { get; set; }
    public decimal? InitialCostLimit { get; set; }
}

[PreserveNames]
public class PageSummaryResponse
{
    /// <summary>
    /// A non-nullable PageId with all descriptive fields nullable, each holding whatever the
    /// producer supplies.
    /// </summary>
    public Guid PageId { get; set; }
    public string? ItemName { get; set; }
    public string? DisplayName { get; set; }
    public string? Path { get; set; }
    public string? TemplateName { get; set; }
    public string? PageSummary { get; set; }
    public string? Language { get; set; }
}

[PreserveNames]
public class GetLastPayloadResponse
{
    /// <summary>
    /// Payload and RawResponse are carried as opaque strings under fixed lowercase keys and are not
    /// parsed here.
    /// </summary>
    [JsonProperty("payload")]
    public string? Payload { get; set; }

    [JsonProperty("rawResponse")]
    public string? RawResponse { get; set; }
}

[PreserveNames]
public class AgentDiagnosticsResponse
{
    /// <summary>
    /// The root of the diagnostics tree; ids are strings rather than Guids, and the null! defaults
    /// mean unfilled child objects serialize as null.
    /// </summary>
    [JsonProperty("agentId")] public string AgentId { get; set; } = null!;
    [JsonProperty("execution")] public AgentDiagnosticsExecutionResponse Execution { get; set; } = null!;
    [JsonProperty("transport")] public AgentDiagnosticsTransportResponse Transport { get; set; } = null!;
    [JsonProperty("currentSession")] public AgentDiagnosticsSessionResponse? CurrentSession { get; set; }
    [JsonProperty("lastRunRequest")] public AgentDiagnosticsRunRequestResponse? LastRunRequest { get; set; }
    [JsonProperty("lastCancellation")] public AgentDiagnosticsCancellationResponse? LastCancellation { get; set; }
    [JsonProperty("persistentLogs")] public List<AgentPersistentLogResponse> PersistentLogs { get; set; } = null!;
    [JsonProperty("machineCapacity")] public AgentMachineCapacityDiagnosticsResponse MachineCapacity { get; set; } = null!;
    /// <summary>
    /// PendingDialogCount is a separate field and is not computed from PendingDialogs.Count in this
    /// class.
    /// </summary>
    [JsonProperty("pendingDialogs")] public List<Ai.PendingDialogDiagnosticsRecord> PendingDialogs { get; set; } = null!;
    [JsonProperty("pendingDialogCount")] public int PendingDialogCount { get; set; }
}

[PreserveNames]
public class AgentExecutionSummaryDto
{
    /// <summary>
    /// Keeps the persisted status, the live execution status and the final status side by side,
    /// with HasExecution as a separate flag rather than inferred from a null ExecutionStatus.
    /// </summary>
    [JsonProperty("id")] public Guid Id { get; set; }
    [JsonProperty("persistedStatus")] public string? PersistedStatus { get; set; }
    [JsonProperty("hasExecution")] public bool HasExecution { get; set; }
    [JsonProperty("executionStatus")] public string? ExecutionStatus { get; set; }
    [JsonProperty("finalStatus")] public string? FinalStatus { get; set; }
}

[PreserveNames]
public class PrincipalDto
{
    /// <summary>
    /// PrincipalType, Identifier and DisplayName are declared non-nullable, while Email may be
    /// null.
    /// </summary>
    [JsonProperty("principalType")] public string PrincipalType { get; set; } = null!;
    [JsonProperty("identifier")] public string Identifier { get; set; } = null!;
    [JsonProperty("displayName")] public string DisplayName { get; set; } = null!;
    [JsonProperty("email")] public string? Email { get; set; }
}

[PreserveNames]
public class AgentMachineCapacityDiagnosticsResponse
{
    /// <summary>
    /// MaxRunningAgents and RunningExecutions are reported as given; nothing here compares them or
    /// checks them against Occupants.Count.
    /// </summary>
    [JsonProperty("currentInstanceId")] public string CurrentInstanceId { get; set; } = null!;
    [JsonProperty("maxRunningAgents")] public int MaxRunningAgents { get; set; }
    [JsonProperty("runningExecutions")] public int RunningExecutions { get; set; }
    [JsonProperty("occupants")] public List<AgentMachineCapacityOccupantResponse> Occupants { get; set; } = null!;
}

[PreserveNames]
public class AgentMachineCapacityOccupantResponse
{
    [JsonProperty("agentId")] public string AgentId { get; set; } = null!;
    [JsonProperty("agentName")] public string? AgentName { get; set; }
    [JsonProperty("runId")] public string? RunId { get; set; }
    [JsonProperty("status")] public string? Status { get; set; }
    [JsonProperty("startedAt")] public DateTime? StartedAt { get; set; }
    [JsonProperty("completedAt")] public DateTime? CompletedAt { get; set; }
    [JsonProperty("userId")] public string? UserId { get; set; }
    [JsonProperty("sessionId")] public string? SessionId { get; set; }
    [JsonProperty("mode")] public string? Mode { get; set; }
    /// <summary>
    /// Three separate execution flags plus a status string; whether they agree is up to the code
    /// that fills them.
    /// </summary>
    [JsonProperty("hasActiveExecutionTask")] public bool HasActiveExecutionTask { get; set; }
    [JsonProperty("isInExecutionLoop")] public bool IsInExecutionLoop { get; set; }
    [JsonProperty("executionTaskStatus")] public string? ExecutionTaskStatus { get; set; }
    /// <summary>
    /// A per-occupant flag, so a list entry need not count toward RunningExecutions.
    /// </summary>
    [JsonProperty("consumesMachineCapacity")] public bool ConsumesMachineCapacity { get; set; }
}

[PreserveNames]
public class AgentDiagnosticsRunRequestResponse
{
    /// <summary>
    /// RequestedAt is nullable while Source is non-nullable, so a run request always carries a
    /// source string.
    /// </summary>
    [JsonProperty("requestedAt")] public DateTime? RequestedAt { get; set; }
    [JsonProperty("source")] public string Source { get; set; } = null!;
    [JsonProperty("detail")] public string? Detail { get; set; }
}

[PreserveNames]
public class AgentDiagnosticsCancellationResponse
{
    /// <summary>
    /// Pairs the requested side (when, source, reason, by whom) with the observed side (ObservedAt,
    /// ObservedSource, ObservedDetail), so one record can show a cancellation that was asked for
    /// but not yet seen by the execution.
    /// </summary>
    [JsonProperty("requestedAt")] public DateTime? RequestedAt { get; set; }
    [JsonProperty("source")] public string Source { get; set; } = null!;
    [JsonProperty("reason")] public string? Reason { get; set; }
    [JsonProperty("requestedBy")] public string? RequestedBy { get; set; }
    [JsonProperty("detail")] public string? Detail { get; set; }
    [JsonProperty("observedAt")] public DateTime? ObservedAt { get; set; }
    [JsonProperty("observedSource")] public string? ObservedSource { get; set; }
    [JsonProperty("observedDetail")] public string? ObservedDetail { get; set; }
}

[PreserveNames]
public class AgentDiagnosticsExecutionResponse
{
    /// <summary>
    /// Status is the live view and PersistedStatus the stored one; LiveMode is nullable while
    /// PersistedMode is not.
    /// </summary>
    [JsonProperty("status")] public string Status { get; set; } = null!;
    [JsonProperty("persistedStatus")] public string PersistedStatus { get; set; } = null!;
    [JsonProperty("persistedMode")] public string PersistedMode { get; set; } = null!;
    [JsonProperty("liveMode")] public string? LiveMode { get; set; }
    [JsonProperty("startedAt")] public DateTime? StartedAt { get; set; }
    [JsonProperty("completedAt")] public DateTime? CompletedAt { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
    [JsonProperty("isInMemoryExecution")] public bool IsInMemoryExecution { get; set; }
    [JsonProperty("runId")] public string? RunId { get; set; }
    /// <summary>
    /// AssignedInstanceId can be compared with CurrentInstanceId to see whether the execution
    /// belongs to the instance answering.
    /// </summary>
    [JsonProperty("assignedInstanceId")] public string? AssignedInstanceId { get; set; }
    [JsonProperty("assignedInstanceAt")] public DateTime? AssignedInstanceAt { get; set; }
    [JsonProperty("currentInstanceId")] public string CurrentInstanceId { get; set; } = null!;
}

[PreserveNames]
public class AgentPersistentLogResponse
{
    /// <summary>
    /// One stored log entry; ids are strings and several are nullable, depending on which context
    /// was available when the event was logged.
    /// </summary>
    [JsonProperty("logId")] public string LogId { get; set; } = null!;
    [JsonProperty("agentId")] public string AgentId { get; set; } = null!;
    [JsonProperty("projectId")] public string? ProjectId { get; set; }
    [JsonProperty("taskId")] public string? TaskId { get; set; }
    [JsonProperty("runId")] public string? RunId { get; set; }
    [JsonProperty("sessionId")] public string? SessionId { get; set; }
    [JsonProperty("userId")] public string? UserId { get; set; }
    [JsonProperty("parentAgentId")] public string? ParentAgentId { get; set; }
    [JsonProperty("messageId")] public string? MessageId { get; set; }
    [JsonProperty("toolCallId")] public string? ToolCallId { get; set; }
    [JsonProperty("eventType")] public string EventType { get; set; } = null!;
    [JsonProperty("stage")] public string Stage { get; set; } = null!;
    [JsonProperty("status")] public string Status { get; set; } = null!;
    [JsonProperty("source")] public string Source { get; set; } = null!;
    /// <summary>
    /// Seq, DurationMs and Success are nullable, so entries without a sequence number, timing or
    /// outcome still deserialize.
    /// </summary>
    [JsonProperty("seq")] public int? Seq { get; set; }
    [JsonProperty("summary")] public string? Summary { get; set; }
    [JsonProperty("payloadPreview")] public string? PayloadPreview { get; set; }
    [JsonProperty("resultPreview")] public string? ResultPreview { get; set; }
    /// <summary>
    /// MetadataJson is carried as a raw string and not parsed into an object here.
    /// </summary>
    [JsonProperty("metadataJson")] public string? MetadataJson { get; set; }
    [JsonProperty("durationMs")] public int? DurationMs { get; set; }
    [JsonProperty("success")] public bool? Success { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
    [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
}

[PreserveNames]
public class AgentDiagnosticsTransportResponse
{
    /// <summary>
    /// Last-seen values for the outbound stream; each is nullable until a first message or failure
    /// has been recorded.
    /// </summary>
    [JsonProperty("lastMessageType")] public string? LastMessageType { get; set; }
    [JsonProperty("lastDeltaType")] public string? LastDeltaType { get; set; }
    [JsonProperty("lastStatusState")] public string? LastStatusState { get; set; }
    [JsonProperty("lastLifecycleEventType")] public string? LastLifecycleEventType { get; set; }
    [JsonProperty("lastSeq")] public int? LastSeq { get; set; }
    [JsonProperty("lastProducedAt")] public DateTime? LastProducedAt { get; set; }
    [JsonProperty("lastBroadcastAt")] public DateTime? LastBroadcastAt { get; set; }
    [JsonProperty("lastFailureAt")] public DateTime? LastFailureAt { get; set; }
    [JsonProperty("lastFailure")] public string? LastFailure { get; set; }
    /// <summary>
    /// Target, successful and failed session counts are reported independently; this class does not
    /// enforce that the last two add up to the first.
    /// </summary>
    [JsonProperty("targetSessionCount")] public int TargetSessionCount { get; set; }
    [JsonProperty("successfulSessionCount")] public int SuccessfulSessionCount { get; set; }
    [JsonProperty("failedSessionCount")] public int FailedSessionCount { get; set; }
    [JsonProperty("connectedSubscriberCount")] public int ConnectedSubscriberCount { get; set; }
    [JsonProperty("recentEvents")] public List<AgentDiagnosticsEventResponse> RecentEvents { get; set; } = null!;
}

[PreserveNames]
public class AgentDiagnosticsEventResponse
{
    /// <summary>
    /// One entry of RecentEvents; Kind and MessageType are required strings, while Seq, SessionId
    /// and DeliveryStatus may be null.
    /// </summary>
    [JsonProperty("timestamp")] public DateTime Timestamp { get; set; }
    [JsonProperty("kind")] public string Kind { get; set; } = null!;
    [JsonProperty("messageType")] public string MessageType { get; set; } = null!;
    [JsonProperty("detail")] public string? Detail { get; set; }
    [JsonProperty("seq")] public int? Seq { get; set; }
    [JsonProperty("sessionId")] public string? SessionId { get; set; }
    [JsonProperty("deliveryStatus")] public string? DeliveryStatus { get; set; }
}

[PreserveNames]
public class AgentDiagnosticsSessionResponse
{
    /// <summary>
    /// SessionFound, BrowserMatched, IsConnected and IsSubscribed are separate flags, so each can
    /// be false for a different reason.
    /// </summary>
    [JsonProperty("sessionId")] public string SessionId { get; set; } = null!;
    [JsonProperty("sessionFound")] public bool SessionFound { get; set; }
    [JsonProperty("browserMatched")] public bool BrowserMatched { get; set; }
    [JsonProperty("isConnected")] public bool IsConnected { get; set; }
    [JsonProperty("isSubscribed")] public bool IsSubscribed { get; set; }
    [JsonProperty("connectedAt")] public DateTime? ConnectedAt { get; set; }
    [JsonProperty("lastDelivery")] public AgentDiagnosticsSessionDeliveryResponse? LastDelivery { get; set; }
}

[PreserveNames]
public class AgentDiagnosticsSessionDeliveryResponse
{
    /// <summary>
    /// Holds attempt, success and failure timestamps separately, so a failure newer than the last
    /// success can be seen by comparing them.
    /// </summary>
    [JsonProperty("lastAttemptAt")] public DateTime? LastAttemptAt { get; set; }
    [JsonProperty("lastSuccessAt")] public DateTime? LastSuccessAt { get; set; }
    [JsonProperty("lastFailureAt")] public DateTime? LastFailureAt { get; set; }
    [JsonProperty("lastFailureReason")] public string? LastFailureReason { get; set; }
    [JsonProperty("lastMessageType")] public string? LastMessageType { get; set; }
    [JsonProperty("lastSeq")] public int? LastSeq { get; set; }
    [JsonProperty("lastDeliveryStatus")] public string? LastDeliveryStatus { get; set; }
}

/// <summary>
/// The constants are the camelCase status strings sent to clients; the methods below map
/// AgentChatStatus and AgentExecutionStatus onto them and read client strings back into an
/// execution status.
/// </summary>
public static class AgentStatusContract
{
    public const string New = "new";
    public const string Running = "running";
    public const string WaitingForApproval = "waitingForApproval";
    public const string WaitingForInput = "waitingForInput";
    public const string Completed = "completed";
    public const string Closed = "closed";
    public const string Error = "error";
    public const string Idle = "idle";
    public const string CostLimitReached = "costLimitReached";

    /// <summary>
    /// A null enum yields null instead of a status string; any value goes through the non-nullable
    /// overload.
    /// </summary>
    public static string? ToClientStatus(AgentChatStatus? status)
    {
        return status.HasValue ? ToClientStatus(status.Value) : null;
    }

    /// <summary>
    /// Each listed chat status maps one to one onto its constant; an enum member not listed falls
    /// to the default arm and is sent as its PascalCase ToString name, not as a camelCase constant.
    /// </summary>
    public static string ToClientStatus(AgentChatStatus status)
    {
        return status switch
        {
            AgentChatStatus.New => New,
            AgentChatStatus.Running => Running,
            AgentChatStatus.WaitingForApproval => WaitingForApproval,
            AgentChatStatus.WaitingForInput => WaitingForInput,
            AgentChatStatus.Completed => Completed,
            AgentChatStatus.Closed => Closed,
            AgentChatStatus.Error => Error,
            AgentChatStatus.Idle => Idle,
            AgentChatStatus.CostLimitReached => CostLimitReached,
            _ => status.ToString(),
        };
    }

    public static string ToClientStatus(AgentExecutionStatus status)
    {
        // This mapping loses information: Queued and Running both become "running", and Cancelled
        // becomes "idle". Parsing "running" back gives Running, so a queued execution does not
        // survive a round trip.
        return status switch
        {
            AgentExecutionStatus.Queued or AgentExecutionStatus.Running => Running,
            AgentExecutionStatus.WaitingForApproval => WaitingForApproval,
            AgentExecutionStatus.Completed => Completed,
            AgentExecutionStatus.Error => Error,
            AgentExecutionStatus.Cancelled => Idle,
            _ => status.ToString(),
        };
    }

    /// <summary>
    /// Normalizes first, so "Queued" becomes "running" and yields Running, and "Stopped" becomes
    /// "idle" and yields Cancelled. Strings that normalize to "new", "waitingForInput", "closed" or
    /// "costLimitReached", along with unknown, null or blank input, fall to the default case and
    /// return false.
    /// </summary>
    public static bool TryParseExecutionStatus(string? status, out AgentExecutionStatus executionStatus)
    {
        var normalized = NormalizeClientStatus(status);

        switch (normalized)
        {
            case Running:
                executionStatus = AgentExecutionStatus.Running;
                return true;
            case WaitingForApproval:
                executionStatus = AgentExecutionStatus.WaitingForApproval;
                return true;
            case Completed:
                executionStatus = AgentExecutionStatus.Completed;
                return true;
            case Error:
                executionStatus = AgentExecutionStatus.Error;
                return true;
            case Idle:
                executionStatus = AgentExecutionStatus.Cancelled;
                return true;
            default:
                // The out parameter must be assigned on every path, so Queued is only a filler
                // here; callers have to check the false return rather than trust this value.
                executionStatus = AgentExecutionStatus.Queued;
                return false;
        }
    }

    public static string? NormalizeClientStatus(string? status)
    {
        // Null, empty or whitespace input is returned as is, so "  " comes back as "  " rather
        // than null.
        if (string.IsNullOrWhiteSpace(status))
        {
            return status;
        }

        // Accepts both the PascalCase enum names and the camelCase constants and returns the
        // camelCase form. Matching is exact and case-sensitive, so "RUNNING" or any other unlisted
        // spelling comes back unchanged. "Stopped", "stopped", "Cancelled" and "canceled" all
        // become "idle", matching how ToClientStatus maps Cancelled.
        return status switch
        {
            "New" or New => New,
            "Queued" or "queued" or "Running" or Running => Running,
            "WaitingForApproval" or WaitingForApproval => WaitingForApproval,
            "WaitingForInput" or WaitingForInput => WaitingForInput,
            "Completed" or Completed => Completed,
            "Closed" or Closed => Closed,
            "Error" or Error => Error,
            "Idle" or Idle => Idle,
            "CostLimitReached" or CostLimitReached => CostLimitReached,
            "Stopped" or "stopped" or "Cancelled" or "canceled" => Idle,
            _ => status,
        };
    }
}

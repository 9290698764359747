/*
 * Defines the JSON shapes of a diagnostics snapshot for one agent. The root is
 * AgentDiagnosticsResponse, which nests sections for execution state, transport activity, the
 * current session, the last run request, the last cancellation and a list of persistent log
 * entries. Every property carries a JsonProperty attribute, so its camelCase wire name stays fixed
 * even if the C# property is renamed. Identifiers travel as strings, and optional timestamps and
 * counters are nullable so they can be left null instead of showing a default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    /// <summary>
    /// Each section is a separate reference-typed object that stays null until assigned, so a
    /// consumer must handle any section being null.
    /// </summary>
    [PreserveNames]
    public class AgentDiagnosticsResponse
    {
        /// <summary>
        /// AgentId is a string on the wire, unlike the Guid AgentId used by AgentExecution and
        /// RunAgentRequest.
        /// </summary>
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("execution")]
        public AgentDiagnosticsExecutionResponse Execution { get; set; }

        [JsonProperty("transport")]
        public AgentDiagnosticsTransportResponse Transport { get; set; }

        [JsonProperty("currentSession")]
        public AgentDiagnosticsSessionResponse CurrentSession { get; set; }

        [JsonProperty("lastRunRequest")]
        public AgentDiagnosticsRunRequestResponse LastRunRequest { get; set; }

        [JsonProperty("lastCancellation")]
        public AgentDiagnosticsCancellationResponse LastCancellation { get; set; }

        /// <summary>
        /// With default Newtonsoft settings, an unassigned list is written as null and an assigned
        /// empty list as [], so clients may receive either.
        /// </summary>
        [JsonProperty("persistentLogs")]
        public List<AgentPersistentLogResponse> PersistentLogs { get; set; }
    }

    [PreserveNames]
    public class AgentDiagnosticsRunRequestResponse
    {
        [JsonProperty("requestedAt")]
        public DateTime? RequestedAt { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("detail")]
        public string Detail { get; set; }
    }

    /// <summary>
    /// Holds two independent groups of fields. RequestedAt, Source, Reason, RequestedBy and Detail
    /// describe the request, while ObservedAt, ObservedSource and ObservedDetail describe the
    /// observation, so either group can be filled while the other stays null.
    /// </summary>
    [PreserveNames]
    public class AgentDiagnosticsCancellationResponse
    {
        [JsonProperty("requestedAt")]
        public DateTime? RequestedAt { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("requestedBy")]
        public string RequestedBy { get; set; }

        [JsonProperty("detail")]
        public string Detail { get; set; }

        [JsonProperty("observedAt")]
        public DateTime? ObservedAt { get; set; }

        [JsonProperty("observedSource")]
        public string ObservedSource { get; set; }

        [JsonProperty("observedDetail")]
        public string ObservedDetail { get; set; }
    }

    /// <summary>
    /// PersistedMode and LiveMode are separate strings, so one response can show them with
    /// different values; StartedAt and CompletedAt are nullable so either can be left empty.
    /// </summary>
    [PreserveNames]
    public class AgentDiagnosticsExecutionResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("persistedMode")]
        public string PersistedMode { get; set; }

        [JsonProperty("liveMode")]
        public string LiveMode { get; set; }

        [JsonProperty("startedAt")]
        public DateTime? StartedAt { get; set; }

        [JsonProperty("completedAt")]
        public DateTime? CompletedAt { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        /// <summary>
        /// Non-nullable, so it is always written and reads false when never set.
        /// </summary>
        [JsonProperty("isInMemoryExecution")]
        public bool IsInMemoryExecution { get; set; }

        [JsonProperty("runId")]
        public string RunId { get; set; }
    }

    /// <summary>
    /// Every identifier here is a plain string, and Seq, DurationMs and Success are nullable;
    /// CreatedAt is the only non-nullable value type, so an unset value serializes as
    /// DateTime.MinValue.
    /// </summary>
    [PreserveNames]
    public class AgentPersistentLogResponse
    {
        [JsonProperty("logId")]
        public string LogId { get; set; }

        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("taskId")]
        public string TaskId { get; set; }

        [JsonProperty("runId")]
        public string RunId { get; set; }

        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("parentAgentId")]
        public string ParentAgentId { get; set; }

        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("toolCallId")]
        public string ToolCallId { get; set; }

        [JsonProperty("eventType")]
        public string EventType { get; set; }

        [JsonProperty("stage")]
        public string Stage { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("seq")]
        public int? Seq { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("payloadPreview")]
        public string PayloadPreview { get; set; }

        [JsonProperty("resultPreview")]
        public string ResultPreview { get; set; }

        /// <summary>
        /// Holds JSON as text, so it is written as an escaped string value rather than a nested
        /// object: an object {"a":1} appears as "{\"a\":1}".
        /// </summary>
        [JsonProperty("metadataJson")]
        public string MetadataJson { get; set; }

        [JsonProperty("durationMs")]
        public int? DurationMs { get; set; }

        [JsonProperty("success")]
        public bool? Success { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }
    }

    [PreserveNames]
    public class AgentDiagnosticsTransportResponse
    {
        [JsonProperty("lastMessageType")]
        public string LastMessageType { get; set; }

        [JsonProperty("lastDeltaType")]
        public string LastDeltaType { get; set; }

        [JsonProperty("lastStatusState")]
        public string LastStatusState { get; set; }

        [JsonProperty("lastLifecycleEventType")]
        public string LastLifecycleEventType { get; set; }

        /// <summary>
        /// Nullable, so the response can report null here rather than 0.
        /// </summary>
        [JsonProperty("lastSeq")]
        public int? LastSeq { get; set; }

        [JsonProperty("lastProducedAt")]
        public DateTime? LastProducedAt { get; set; }

        [JsonProperty("lastBroadcastAt")]
        public DateTime? LastBroadcastAt { get; set; }

        [JsonProperty("lastFailureAt")]
        public DateTime? LastFailureAt { get; set; }

        [JsonProperty("lastFailure")]
        public string LastFailure { get; set; }

        /// <summary>
        /// These four counts are non-nullable ints, so they read 0 when unset and are always
        /// present in the output.
        /// </summary>
        [JsonProperty("targetSessionCount")]
        public int TargetSessionCount { get; set; }

        [JsonProperty("successfulSessionCount")]
        public int SuccessfulSessionCount { get; set; }

        [JsonProperty("failedSessionCount")]
        public int FailedSessionCount { get; set; }

        [JsonProperty("connectedSubscriberCount")]
        public int ConnectedSubscriberCount { get; set; }

        /// <summary>
        /// Follows the same null-versus-empty behaviour as PersistentLogs on the root.
        /// </summary>
        [JsonProperty("recentEvents")]
        public List<AgentDiagnosticsEventResponse> RecentEvents { get; set; }
    }
}

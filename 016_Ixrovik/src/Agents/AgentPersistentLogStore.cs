/*
 * Holds the records used to write and query durable run-process logs, several JSON metadata
 * payloads, a retry policy for model response errors, and an in-memory per-agent run diagnostics
 * store. AgentRetryPolicy sorts error strings into retryable kinds and gives a doubling backoff,
 * but only for timeout and network errors. AgentRunDiagnosticsStore keeps one mutable state per
 * agent in a static concurrent dictionary, guarded by that state's own lock. Its Record methods
 * update last-seen fields and add to a bounded list of recent events. GetSnapshot returns copies
 * that later records do not change. RecordDispatch zeroes the per-dispatch success and failure
 * counters and RecordDelivery increments them, so a dispatch should be recorded before its
 * deliveries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Ai;

namespace Ixrovik.Agents;

/// <summary>
/// One run-process log record.
/// </summary>
public class AgentPersistentLogEntry
{
    public Guid LogId { get; set; }
    public Guid? AgentId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid? RunId { get; set; }
    public Guid? SessionId { get; set; }
    public string UserId { get; set; }
    public Guid? ParentAgentId { get; set; }
    public Guid? MessageId { get; set; }
    public string ToolCallId { get; set; }
    public string EventType { get; set; }
    public string Stage { get; set; }
    public string Status { get; set; }
    public string Source { get; set; }
    public int? Seq { get; set; }
    public string Summary { get; set; }
    /// <summary>
    /// The entry holds text forms (PayloadPreview, ResultPreview, MetadataJson), while
    /// AgentPersistentLogEvent carries the raw Payload, Result and Metadata objects.
    /// </summary>
    public string PayloadPreview { get; set; }
    public string ResultPreview { get; set; }
    public string MetadataJson { get; set; }
    public int? DurationMs { get; set; }
    public bool? Success { get; set; }
    public string Error { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Query filters for the run-process log browser.
/// </summary>
public class AgentPersistentLogQuery
{
    public Guid? AgentId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid? RunId { get; set; }
    public string EventType { get; set; }
    public string Stage { get; set; }
    public string Status { get; set; }
    public string Source { get; set; }
    public string SearchTerm { get; set; }
    public bool? Success { get; set; }
    /// <summary>
    /// Defaults to 200 when the caller does not set it; this type does no clamping or validation of
    /// the value.
    /// </summary>
    public int Limit { get; set; } = 200;
}

/// <summary>
/// Input envelope for durable run-process log writes.
/// </summary>
public class AgentPersistentLogEvent
{
    public Guid? AgentId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public Guid? RunId { get; set; }
    public Guid? SessionId { get; set; }
    public string UserId { get; set; }
    public Guid? ParentAgentId { get; set; }
    public Guid? MessageId { get; set; }
    public string ToolCallId { get; set; }
    public string EventType { get; set; }
    public string Stage { get; set; }
    public string Status { get; set; }
    public string Source { get; set; }
    public int? Seq { get; set; }
    public string Summary { get; set; }
    public object Payload { get; set; }
    public object Result { get; set; }
    public object Metadata { get; set; }
    public int? DurationMs { get; set; }
    public bool? Success { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Nullable here, unlike the entry's CreatedAt, so a caller may leave the time unset.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
}

/// <summary>
/// Metadata payload written for stop and cancellation requests.
/// </summary>
[PreserveNames]
public class AgentStopRequestMetadata
{
    /// <summary>
    /// The explicit JSON names give camelCase keys, whatever the serializer's naming settings are.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("requestedBy")]
    public string RequestedBy { get; set; }
}

/// <summary>
/// Metadata payload written when a cost limit stops or restricts spawning.
/// </summary>
[PreserveNames]
public class AgentCostLimitMetadata
{
    [Newtonsoft.Json.JsonProperty("limit")]
    public decimal Limit { get; set; }

    [Newtonsoft.Json.JsonProperty("currentCost")]
    public decimal CurrentCost { get; set; }

    [Newtonsoft.Json.JsonProperty("descendantCost")]
    public decimal DescendantCost { get; set; }

    /// <summary>
    /// Left out of the JSON when null; the other properties here use Newtonsoft's default, which
    /// writes nulls.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("ancestorAgentId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public Guid? AncestorAgentId { get; set; }
}

/// <summary>
/// Payload written for trigger-fired diagnostics.
/// </summary>
[PreserveNames]
public class AgentTriggerLogPayload
{
    [Newtonsoft.Json.JsonProperty("triggerName")]
    public string TriggerName { get; set; }

    [Newtonsoft.Json.JsonProperty("filter")]
    public string Filter { get; set; }
}

/// <summary>
/// Metadata written for transport sessions that attach to or close from one agent's real-time stream.
/// </summary>
[PreserveNames]
public class AgentTransportSessionMetadata
{
    [Newtonsoft.Json.JsonProperty("sessionId")]
    public Guid SessionId { get; set; }

    [Newtonsoft.Json.JsonProperty("detail")]
    public string Detail { get; set; }
}

/// <summary>
/// Metadata written for transport-level broadcasts, including targeted user deliveries.
/// </summary>
[PreserveNames]
public class AgentTransportBroadcastResult
{
    [Newtonsoft.Json.JsonProperty("validCount")]
    public int ValidCount { get; set; }

    [Newtonsoft.Json.JsonProperty("filteredCount")]
    public int FilteredCount { get; set; }

    [Newtonsoft.Json.JsonProperty("totalSessions")]
    public int TotalSessions { get; set; }

    [Newtonsoft.Json.JsonProperty("detail")]
    public string Detail { get; set; }
}

/// <summary>
/// Decides from a response error string whether a model call should be retried, and how long to
/// wait first.
/// </summary>
public static class AgentRetryPolicy
{
    private const int InitialTimeoutRetryDelayMs = 250;
    private const int MaxTimeoutRetryDelayMs = 1000;
    /// <summary>
    /// Both markers are matched case-insensitively as substrings anywhere in the error text, not as
    /// whole codes.
    /// </summary>
    private const string CorruptedThoughtSignatureMarker = "corrupted thought signature";
    private const string InvalidThoughtSignatureMarker = "thought signature is not valid";

    /// <summary>
    /// Retries on an exact, case-insensitive "server_error", or on any of the narrower checks
    /// below; a null error fails the first four checks because each one guards against null or uses
    /// a null-tolerant string.Equals.
    /// </summary>
    public static bool ShouldRetryResponseError(string error)
    {
        return string.Equals(error, "server_error", StringComparison.OrdinalIgnoreCase)
            || IsTimeoutResponseError(error)
            || IsNetworkResponseError(error)
            || IsCorruptedThoughtSignatureError(error)
            || IsRepeatingOutputError(error);
    }

    public static bool IsRepeatingOutputError(string error)
        => RepeatingOutputDetector.IsError(error);

    public static bool IsTimeoutResponseError(string error)
    {
        // Exact match only, so a value with extra text such as "request_timeout: 30s" is not a
        // timeout here, unlike the prefix test used for network errors.
        return string.Equals(error, "request_timeout", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsNetworkResponseError(string error)
    {
        // Needs the "network_error:" prefix including the colon, so a bare "network_error" returns
        // false.
        return !string.IsNullOrWhiteSpace(error)
            && error.StartsWith("network_error:", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCorruptedThoughtSignatureError(string error)
    {
        return !string.IsNullOrWhiteSpace(error)
            && (error.IndexOf(CorruptedThoughtSignatureMarker, StringComparison.OrdinalIgnoreCase) >= 0
                || error.IndexOf(InvalidThoughtSignatureMarker, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Gives a backoff only for timeout and network errors, so server_error, thought-signature and
    /// repeating-output retries get 0 ms. The delay starts at 250 ms and doubles per attempt up to
    /// 1000 ms: attempt 1 gives 250, attempt 2 gives 500, and attempts 3 and later give 1000. An
    /// attempt of 0 or below returns 0.
    /// </summary>
    public static int GetDelayBeforeRetryMs(string error, int retryAttempt)
    {
        if ((!IsTimeoutResponseError(error) && !IsNetworkResponseError(error)) || retryAttempt <= 0)
        {
            return 0;
        }

        var delayMs = InitialTimeoutRetryDelayMs;
        // The loop runs retryAttempt minus 1 times, so the first retry keeps the initial delay.
        for (var index = 1; index < retryAttempt; index++)
        {
            delayMs = Math.Min(delayMs * 2, MaxTimeoutRetryDelayMs);
        }

        return delayMs;
    }
}

/// <summary>
/// The detached copy of one agent's diagnostics that AgentRunDiagnosticsStore.GetSnapshot returns.
/// </summary>
public sealed class AgentRunDiagnosticsSnapshot
{
    public Guid AgentId { get; set; }
    public string LastMessageType { get; set; }
    public string LastDeltaType { get; set; }
    public string LastStatusState { get; set; }
    public string LastLifecycleEventType { get; set; }
    public int? LastSeq { get; set; }
    public DateTime? LastProducedAt { get; set; }
    public DateTime? LastBroadcastAt { get; set; }
    /// <summary>
    /// Set by each RecordDispatch. The success and failure counts below count the RecordDelivery
    /// calls made since that dispatch.
    /// </summary>
    public int LastTargetSessionCount { get; set; }
    public int LastSuccessfulSessionCount { get; set; }
    public int LastFailedSessionCount { get; set; }
    public DateTime? LastFailureAt { get; set; }
    public string LastFailure { get; set; }
    public AgentRunRequestSnapshot LastRunRequest { get; set; }
    public AgentCancellationSnapshot LastCancellation { get; set; }
    /// <summary>
    /// These default to empty arrays so a snapshot built directly can be enumerated without null
    /// checks; GetSnapshot replaces them with lists.
    /// </summary>
    public IReadOnlyList<AgentRunDiagnosticEvent> RecentEvents { get; set; } = Array.Empty<AgentRunDiagnosticEvent>();
    public IReadOnlyList<AgentSessionDeliverySnapshot> SessionDeliveries { get; set; } = Array.Empty<AgentSessionDeliverySnapshot>();
}

public sealed class AgentRunDiagnosticEvent
{
    public DateTime Timestamp { get; set; }
    public string Kind { get; set; }
    public string MessageType { get; set; }
    public string Detail { get; set; }
    public int? Seq { get; set; }
    /// <summary>
    /// Filled only for delivery events, as the session Guid in "D" format; it is null for every
    /// other kind.
    /// </summary>
    public string SessionId { get; set; }
    /// <summary>
    /// Holds "targeted:N" for dispatch events, "success" or "failure" for delivery events, and null
    /// otherwise.
    /// </summary>
    public string DeliveryStatus { get; set; }
}

public sealed class AgentSessionDeliverySnapshot
{
    public Guid SessionId { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public DateTime? LastFailureAt { get; set; }
    public string LastFailureReason { get; set; }
    public string LastMessageType { get; set; }
    public int? LastSeq { get; set; }
    public string LastDeliveryStatus { get; set; }
}

public sealed class AgentRunRequestSnapshot
{
    public DateTime? RequestedAt { get; set; }
    public string Source { get; set; }
    public string Detail { get; set; }
}

public sealed class AgentCancellationSnapshot
{
    public DateTime? RequestedAt { get; set; }
    public string Source { get; set; }
    public string Reason { get; set; }
    public string RequestedBy { get; set; }
    public string Detail { get; set; }
    /// <summary>
    /// The Observed fields are written by RecordCancellationObserved and the request fields by
    /// RecordCancellationRequest, so one object can hold both halves.
    /// </summary>
    public DateTime? ObservedAt { get; set; }
    public string ObservedSource { get; set; }
    public string ObservedDetail { get; set; }
}

/// <summary>
/// Keeps process-wide, in-memory run diagnostics per agent id; nothing is persisted, and the state
/// for an agent stays until Clear removes it.
/// </summary>
public static class AgentRunDiagnosticsStore
{
    /// <summary>
    /// The recent-event list keeps only the newest 25 entries, and the oldest are dropped first.
    /// </summary>
    private const int MaxRecentEvents = 25;
    /// <summary>
    /// The dictionary makes lookup and creation safe across threads; the fields inside each state
    /// are protected by that state's SyncRoot instead.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, AgentDiagnosticsState> _states = new();

    public static void RecordRunRequest(Guid agentId, string source, string? detail = null, DateTime? timestamp = null)
    {
        // An empty agent id is ignored without error, the same as in every other public method
        // here.
        if (agentId == Guid.Empty)
        {
            return;
        }

        // An optional timestamp lets the caller supply the time; otherwise the current UTC time is
        // used, and the value is stored as given.
        var utcNow = timestamp ?? DateTime.UtcNow;
        var state = GetOrCreateState(agentId);
        lock (state.SyncRoot)
        {
            // Replaces the whole run-request snapshot, so only the most recent request is kept.
            state.LastRunRequest = new AgentRunRequestSnapshot
            {
                RequestedAt = utcNow,
                Source = source,
                Detail = detail,
            };
            AddRecentEvent(state, new AgentRunDiagnosticEvent
            {
                Timestamp = utcNow,
                Kind = "run-request",
                MessageType = "agent:run:request",
                Detail = BuildEventDetail(source, detail),
            });
        }
    }

    public static void RecordCancellationRequest(Guid agentId, string source, string? reason = null, string? requestedBy = null, string? detail = null, DateTime? timestamp = null)
    {
        if (agentId == Guid.Empty)
        {
            return;
        }

        var utcNow = timestamp ?? DateTime.UtcNow;
        var state = GetOrCreateState(agentId);
        lock (state.SyncRoot)
        {
            // Updates the request fields in place, so Observed values from an earlier observation
            // stay alongside the new request.
            var cancellation = state.LastCancellation ?? new AgentCancellationSnapshot();
            cancellation.RequestedAt = utcNow;
            cancellation.Source = source;
            cancellation.Reason = reason;
            cancellation.RequestedBy = requestedBy;
            cancellation.Detail = detail;
            state.LastCancellation = cancellation;

            // With source "ui", reason "user", requestedBy "admin" and no detail, the event detail
            // becomes "source=ui; reason=user; requestedBy=admin".
            AddRecentEvent(state, new AgentRunDiagnosticEvent
            {
                Timestamp = utcNow,
                Kind = "cancellation-request",
                MessageType = "agent:run:cancellation-request",
                Detail = BuildEventDetail(source, BuildCancellationDetail(reason, requestedBy, detail)),
            });
        }
    }

    public static void RecordCancellationObserved(Guid agentId, string source, string? detail = null, DateTime? timestamp = null)
    {
        if (agentId == Guid.Empty)
        {
            return;
        }

        var utcNow = timestamp ?? DateTime.UtcNow;
        var state = GetOrCreateState(agentId);
        lock (state.SyncRoot)
        {
            // Mirrors RecordCancellationRequest, touching only the Observed fields and keeping any
            // request fields already stored.
            var cancellation = state.LastCancellation ?? new AgentCancellationSnapshot();
            cancellation.ObservedAt = utcNow;
            cancellation.ObservedSource = source;
            cancellation.ObservedDetail = detail;
            state.LastCancellation = cancellation;

            AddRecentEvent(state, new AgentRunDiagnosticEvent
            {
                Timestamp = utcNow,
                Kind = "cancellation-observed",
                MessageType = "agent:run:cancellation-observed",
                Detail = BuildEventDetail(source, detail),
            });
        }
    }

    public static void RecordNote(Guid agentId, string source, string detail, DateTime? timestamp = null)
    {
        // A note with a blank detail is dropped, but a blank source is allowed; the stored detail
        // is then just the note text.
        if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(detail))
        {
            return;
        }

        var utcNow = timestamp ?? DateTime.UtcNow;
        var state = GetOrCreateState(agentId);
        lock (state.SyncRoot)
        {
            AddRecentEvent(state, new AgentRunDiagnosticEvent
            {
                Timestamp = utcNow,
                Kind = "note",
                MessageType = "agent:run:note",
                Detail = BuildEventDetail(source, detail),
            });
        }
    }

    /// <summary>
    /// Records a message the agent produced. ApplyMessageMetadata skips heartbeats, but the event
    /// is still added to the recent list, so frequent heartbeats can push older events out of the
    /// 25 kept.
    /// </summary>
    public static void RecordProduced(Guid agentId, string messageType, int? seq = null, string? detail = null, DateTime? timestamp = null)
    {
        if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(messageType))
        {
            return;
        }

        var utcNow = timestamp ?? DateTime.UtcNow;
        var state = GetOrCreateState(agentId);
        lock (state.SyncRoot)
        {
            ApplyMessageMetadata(state, messageType, seq, detail, utcNow, isProduced: true);
            AddRecentEvent(state, new AgentRunDiagnosticEvent
            {
                Timestamp = utcNow,
                Kind = "produced",
                MessageType = messageType,
                Detail = detail,
                Seq = seq,
            });
        }
    }

    /// <summary>
    /// Starts a new delivery round for one message. It stores the target count and zeroes the
    /// success and failure counts that RecordDelivery then increments.
    /// </summary>
    public static void RecordDispatch(Guid agentId, string messageType, int? seq, int targetSessionCount, string? detail = null, DateTime? timestamp = null)
    {
        if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(messageType))
        {
            return;
        }

        var utcNow = timestamp ?? DateTime.UtcNow;
        var state = GetOrCreateState(agentId);
        lock (state.SyncRoot)
        {
            ApplyMessageMetadata(state, messageType, seq, detail, utcNow, isProduced: false);
            // Heartbeats do not advance LastBroadcastAt, so that time reflects the last real
            // message sent.
            if (!IsHeartbeatMessage(messageType, detail))
            {
                state.LastBroadcastAt = utcNow;
            }
            // These counters are set even for heartbeat dispatches, so a heartbeat starts a new
            // round and clears the counts of the message before it.
            state.LastTargetSessionCount = targetSessionCount;
            state.LastSuccessfulSessionCount = 0;
            state.LastFailedSessionCount = 0;
            AddRecentEvent(state, new AgentRunDiagnosticEvent
            {
                Timestamp = utcNow,
                Kind = "dispatch",
                MessageType = messageType,
                Detail = detail,
                Seq = seq,
                DeliveryStatus = $"targeted:{targetSessionCount}",
            });
        }
    }

    /// <summary>
    /// Records one session's delivery attempt, both per session and in the agent-wide counters for
    /// the current round.
    /// </summary>
    public static void RecordDelivery(Guid agentId, Guid sessionId, string messageType, int? seq, bool success, string? detail = null, DateTime? timestamp = null)
    {
        if (agentId == Guid.Empty || sessionId == Guid.Empty || string.IsNullOrWhiteSpace(messageType))
        {
            return;
        }

        var utcNow = timestamp ?? DateTime.UtcNow;
        var state = GetOrCreateState(agentId);
        lock (state.SyncRoot)
        {
            // A session entry is created on its first delivery and is kept until Clear; the
            // dictionary is not trimmed.
            if (!state.SessionDeliveries.TryGetValue(sessionId, out var delivery))
            {
                delivery = new AgentSessionDeliverySnapshot
                {
                    SessionId = sessionId,
                };
                state.SessionDeliveries[sessionId] = delivery;
            }

            delivery.LastAttemptAt = utcNow;
            delivery.LastMessageType = messageType;
            delivery.LastSeq = seq;
            // On failure the detail is stored both as the session's reason and as the agent-wide
            // LastFailure, which only the next failure overwrites.
            delivery.LastDeliveryStatus = success ? "success" : "failure";
            if (success)
            {
                delivery.LastSuccessAt = utcNow;
                // The count keeps growing across deliveries until the next RecordDispatch resets
                // it, so deliveries with no dispatch before them keep adding to the old round.
                state.LastSuccessfulSessionCount++;
            }
            else
            {
                delivery.LastFailureAt = utcNow;
                delivery.LastFailureReason = detail;
                state.LastFailedSessionCount++;
                state.LastFailureAt = utcNow;
                state.LastFailure = detail;
            }

            AddRecentEvent(state, new AgentRunDiagnosticEvent
            {
                Timestamp = utcNow,
                Kind = "delivery",
                MessageType = messageType,
                Detail = detail,
                Seq = seq,
                SessionId = sessionId.ToString("D"),
                DeliveryStatus = success ? "success" : "failure",
            });
        }
    }

    /// <summary>
    /// Uses TryGetValue rather than GetOrAdd, so asking about an unknown agent returns null and
    /// creates no state. SessionDeliveries comes out in the dictionary's enumeration order, which
    /// is not defined.
    /// </summary>
    public static AgentRunDiagnosticsSnapshot? GetSnapshot(Guid agentId)
    {
        if (agentId == Guid.Empty)
        {
            return null;
        }

        if (!_states.TryGetValue(agentId, out var state))
        {
            return null;
        }

        // Copying under the agent's lock gives a consistent view, because no Record call can
        // change the fields partway through the copy.
        lock (state.SyncRoot)
        {
            return new AgentRunDiagnosticsSnapshot
            {
                AgentId = state.AgentId,
                LastMessageType = state.LastMessageType,
                LastDeltaType = state.LastDeltaType,
                LastStatusState = state.LastStatusState,
                LastLifecycleEventType = state.LastLifecycleEventType,
                LastSeq = state.LastSeq,
                LastProducedAt = state.LastProducedAt,
                LastBroadcastAt = state.LastBroadcastAt,
                LastTargetSessionCount = state.LastTargetSessionCount,
                LastSuccessfulSessionCount = state.LastSuccessfulSessionCount,
                LastFailedSessionCount = state.LastFailedSessionCount,
                LastFailureAt = state.LastFailureAt,
                LastFailure = state.LastFailure,
                LastRunRequest = CloneRunRequest(state.LastRunRequest),
                LastCancellation = CloneCancellation(state.LastCancellation),
                RecentEvents = state.RecentEvents.Select(CloneEvent).ToList(),
                SessionDeliveries = state.SessionDeliveries.Values.Select(CloneDelivery).ToList(),
            };
        }
    }

    /// <summary>
    /// Removes the agent's whole state, including its session entries. The next Record call for
    /// that agent starts again from a fresh, empty state.
    /// </summary>
    public static void Clear(Guid agentId)
    {
        if (agentId == Guid.Empty)
        {
            return;
        }

        _states.TryRemove(agentId, out _);
    }

    private static AgentDiagnosticsState GetOrCreateState(Guid agentId)
    {
        // GetOrAdd may run the factory more than once when threads race, but only one instance is
        // stored and returned to all callers. The static lambda captures nothing.
        return _states.GetOrAdd(agentId, static id => new AgentDiagnosticsState
        {
            AgentId = id,
        });
    }

    /// <summary>
    /// Updates the last-seen fields unless the message is a heartbeat. LastSeq is overwritten even
    /// when seq is null. For "agent:run:delta" the detail becomes LastDeltaType, and for
    /// "agent:run:status" it becomes LastStatusState. start, complete, error and closed set
    /// LastLifecycleEventType, and any other type changes only the message type and seq.
    /// </summary>
    private static void ApplyMessageMetadata(AgentDiagnosticsState state, string messageType, int? seq, string? detail, DateTime timestamp, bool isProduced)
    {
        if (IsHeartbeatMessage(messageType, detail))
        {
            return;
        }

        state.LastMessageType = messageType;
        state.LastSeq = seq;
        if (isProduced)
        {
            state.LastProducedAt = timestamp;
        }

        if (string.Equals(messageType, "agent:run:delta", StringComparison.OrdinalIgnoreCase))
        {
            state.LastDeltaType = detail;
            return;
        }

        if (string.Equals(messageType, "agent:run:status", StringComparison.OrdinalIgnoreCase))
        {
            state.LastStatusState = detail;
            return;
        }

        if (string.Equals(messageType, "agent:run:start", StringComparison.OrdinalIgnoreCase)
            || string.Equals(messageType, "agent:run:complete", StringComparison.OrdinalIgnoreCase)
            || string.Equals(messageType, "agent:run:error", StringComparison.OrdinalIgnoreCase)
            || string.Equals(messageType, "agent:run:closed", StringComparison.OrdinalIgnoreCase))
        {
            state.LastLifecycleEventType = messageType;
        }
    }

    /// <summary>
    /// A message is a heartbeat if its type is "agent:run:heartbeat", or if it is a delta whose
    /// detail is "Heartbeat"; both comparisons ignore case.
    /// </summary>
    private static bool IsHeartbeatMessage(string messageType, string? detail)
    {
        if (string.Equals(messageType, "agent:run:heartbeat", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(messageType, "agent:run:delta", StringComparison.OrdinalIgnoreCase)
            && string.Equals(detail, "Heartbeat", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The event is added first and the oldest are trimmed afterwards; with 26 entries,
    /// RemoveRange(0, 1) drops the first one and the newest 25 are left.
    /// </summary>
    private static void AddRecentEvent(AgentDiagnosticsState state, AgentRunDiagnosticEvent diagnosticEvent)
    {
        state.RecentEvents.Add(diagnosticEvent);
        if (state.RecentEvents.Count <= MaxRecentEvents)
        {
            return;
        }

        state.RecentEvents.RemoveRange(0, state.RecentEvents.Count - MaxRecentEvents);
    }

    private static AgentRunDiagnosticEvent CloneEvent(AgentRunDiagnosticEvent source)
    {
        return new AgentRunDiagnosticEvent
        {
            Timestamp = source.Timestamp,
            Kind = source.Kind,
            MessageType = source.MessageType,
            Detail = source.Detail,
            Seq = source.Seq,
            SessionId = source.SessionId,
            DeliveryStatus = source.DeliveryStatus,
        };
    }

    /// <summary>
    /// The null check covers states whose run request is null; a state fresh from GetOrCreateState
    /// already holds an empty object.
    /// </summary>
    private static AgentRunRequestSnapshot? CloneRunRequest(AgentRunRequestSnapshot? source)
    {
        if (source == null)
        {
            return null;
        }

        return new AgentRunRequestSnapshot
        {
            RequestedAt = source.RequestedAt,
            Source = source.Source,
            Detail = source.Detail,
        };
    }

    private static AgentCancellationSnapshot? CloneCancellation(AgentCancellationSnapshot? source)
    {
        if (source == null)
        {
            return null;
        }

        return new AgentCancellationSnapshot
        {
            RequestedAt = source.RequestedAt,
            Source = source.Source,
            Reason = source.Reason,
            RequestedBy = source.RequestedBy,
            Detail = source.Detail,
            ObservedAt = source.ObservedAt,
            ObservedSource = source.ObservedSource,
            ObservedDetail = source.ObservedDetail,
        };
    }

    private static AgentSessionDeliverySnapshot CloneDelivery(AgentSessionDeliverySnapshot source)
    {
        return new AgentSessionDeliverySnapshot
        {
            SessionId = source.SessionId,
            LastAttemptAt = source.LastAttemptAt,
            LastSuccessAt = source.LastSuccessAt,
            LastFailureAt = source.LastFailureAt,
            LastFailureReason = source.LastFailureReason,
            LastMessageType = source.LastMessageType,
            LastSeq = source.LastSeq,
            LastDeliveryStatus = source.LastDeliveryStatus,
        };
    }

    /// <summary>
    /// ("ui", null) gives "source=ui", (null, "x") gives "x", and ("ui", "x") gives "source=ui; x".
    /// If both are blank, the detail is returned as it was given.
    /// </summary>
    private static string? BuildEventDetail(string? source, string? detail)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return detail;
        }

        if (string.IsNullOrWhiteSpace(detail))
        {
            return $"source={source}";
        }

        return $"source={source}; {detail}";
    }

    /// <summary>
    /// Returns null when all three parts are blank, so BuildEventDetail then yields only
    /// "source=..." for the cancellation event.
    /// </summary>
    private static string? BuildCancellationDetail(string? reason, string? requestedBy, string? detail)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(reason))
        {
            parts.Add($"reason={reason}");
        }

        if (!string.IsNullOrWhiteSpace(requestedBy))
        {
            parts.Add($"requestedBy={requestedBy}");
        }

        if (!string.IsNullOrWhiteSpace(detail))
        {
            parts.Add(detail);
        }

        return parts.Count == 0 ? null : string.Join("; ", parts);
    }

    /// <summary>
    /// Mutable per-agent state. Every read and write of its fields goes through a lock on SyncRoot,
    /// apart from the dictionary's own creation and removal.
    /// </summary>
    private sealed class AgentDiagnosticsState
    {
        public Guid AgentId { get; set; }
        public object SyncRoot { get; } = new();
        public string? LastMessageType { get; set; }
        public string? LastDeltaType { get; set; }
        public string? LastStatusState { get; set; }
        public string? LastLifecycleEventType { get; set; }
        public int? LastSeq { get; set; }
        public DateTime? LastProducedAt { get; set; }
        public DateTime? LastBroadcastAt { get; set; }
        public int LastTargetSessionCount { get; set; }
        public int LastSuccessfulSessionCount { get; set; }
        public int LastFailedSessionCount { get; set; }
        public DateTime? LastFailureAt { get; set; }
        public string? LastFailure { get; set; }
        /// <summary>
        /// Starts as an empty object, so GetSnapshot returns a run request with null fields rather
        /// than null before any request is recorded; the same holds for LastCancellation.
        /// </summary>
        public AgentRunRequestSnapshot LastRunRequest { get; set; } = new();
        public AgentCancellationSnapshot LastCancellation { get; set; } = new();
        public List<AgentRunDiagnosticEvent> RecentEvents { get; } = new();
        public Dictionary<Guid, AgentSessionDeliverySnapshot> SessionDeliveries { get; } = new();
    }
}

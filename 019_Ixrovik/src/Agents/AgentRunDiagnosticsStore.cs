/*
 * Keeps in-memory diagnostics for each agent's live runs. A concurrent dictionary maps each agent
 * id to a mutable state object, and every Record method updates that object under its own lock and
 * appends to a recent-events log capped at 25 entries. ApplyMessageMetadata folds produced and
 * dispatched message types into last-seen fields and skips heartbeats. RecordDispatch resets the
 * per-dispatch success and failure counters, and later RecordDelivery calls increment them for
 * each session. GetSnapshot copies the state into the public snapshot classes while holding the
 * lock, so callers get detached copies. Calls with an empty agent id are ignored, and Clear drops
 * an agent's state entirely.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Agents
{
    /// <summary>
    /// A detached copy of one agent's diagnostics built by GetSnapshot; changing it does not affect
    /// the store, and its lists default to empty rather than null.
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
        /// These three counts describe the most recent dispatch: RecordDispatch sets the target and
        /// zeroes the other two, and each later delivery adds one to success or failure.
        /// </summary>
        public int LastTargetSessionCount { get; set; }
        public int LastSuccessfulSessionCount { get; set; }
        public int LastFailedSessionCount { get; set; }
        public DateTime? LastFailureAt { get; set; }
        public string LastFailure { get; set; }
        public AgentRunRequestSnapshot LastRunRequest { get; set; }
        public AgentCancellationSnapshot LastCancellation { get; set; }
        /// <summary>
        /// Holds at most 25 events, oldest first, as trimmed by AddRecentEvent.
        /// </summary>
        public IReadOnlyList<AgentRunDiagnosticEvent> RecentEvents { get; set; } = Array.Empty<AgentRunDiagnosticEvent>();
        public IReadOnlyList<AgentSessionDeliverySnapshot> SessionDeliveries { get; set; } = Array.Empty<AgentSessionDeliverySnapshot>();
    }

    /// <summary>
    /// One entry in an agent's rolling event log; Kind is "run-request", "cancellation-request",
    /// "cancellation-observed", "note", "produced", "dispatch" or "delivery", depending on which
    /// Record method wrote it.
    /// </summary>
    public sealed class AgentRunDiagnosticEvent
    {
        public DateTime Timestamp { get; set; }
        public string Kind { get; set; }
        public string MessageType { get; set; }
        public string Detail { get; set; }
        public int? Seq { get; set; }
        /// <summary>
        /// Set only on delivery events, as the session guid in "D" format.
        /// </summary>
        public string SessionId { get; set; }
        /// <summary>
        /// Dispatch events store "targeted:N" with the target session count, and delivery events
        /// store "success" or "failure".
        /// </summary>
        public string DeliveryStatus { get; set; }
    }

    /// <summary>
    /// Holds the delivery history for one session; the store keeps one per session id and updates
    /// it in place on each RecordDelivery.
    /// </summary>
    public sealed class AgentSessionDeliverySnapshot
    {
        public Guid SessionId { get; set; }
        public DateTime? LastAttemptAt { get; set; }
        public DateTime? LastSuccessAt { get; set; }
        public DateTime? LastFailureAt { get; set; }
        /// <summary>
        /// Updated only on failures, so it still shows the last failure reason after later
        /// successes.
        /// </summary>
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

    /// <summary>
    /// Holds both halves of a cancellation; RecordCancellationRequest writes only the request
    /// fields and RecordCancellationObserved writes only the Observed fields, so each half survives
    /// updates to the other.
    /// </summary>
    public sealed class AgentCancellationSnapshot
    {
        public DateTime? RequestedAt { get; set; }
        public string Source { get; set; }
        public string Reason { get; set; }
        public string RequestedBy { get; set; }
        public string Detail { get; set; }
        public DateTime? ObservedAt { get; set; }
        public string ObservedSource { get; set; }
        public string ObservedDetail { get; set; }
    }

    /// <summary>
    /// Process-local diagnostics for live agent streaming. This is intentionally minimal and is not persisted.
    /// </summary>
    public static class AgentRunDiagnosticsStore
    {
        /// <summary>
        /// Cap on each agent's event log; older entries are dropped first.
        /// </summary>
        private const int MaxRecentEvents = 25;
        /// <summary>
        /// A state is created on the first Record call for an agent and stays until Clear removes
        /// it.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, AgentDiagnosticsState> _states = new ConcurrentDictionary<Guid, AgentDiagnosticsState>();

        public static void RecordRunRequest(Guid agentId, string source, string detail = null, DateTime? timestamp = null)
        {
            // The empty guid is never tracked, so calls without a real agent id do nothing.
            if (agentId == Guid.Empty) return;

            var state = GetOrCreateState(agentId);
            // Callers can pass their own time, for example when the event happened earlier;
            // otherwise UTC now is used.
            var effectiveTimestamp = timestamp ?? DateTime.UtcNow;

            // Every read and write of a state's fields happens under its SyncRoot, because the
            // state object is shared across threads through the dictionary.
            lock (state.SyncRoot)
            {
                // Replaces the whole previous run request instead of merging it.
                state.LastRunRequest = new AgentRunRequestSnapshot
                {
                    RequestedAt = effectiveTimestamp,
                    Source = source,
                    Detail = detail
                };

                // Example detail: source "ui" with detail "manual" is logged as "source=ui;
                // manual".
                AddRecentEvent(state, new AgentRunDiagnosticEvent
                {
                    Timestamp = effectiveTimestamp,
                    Kind = "run-request",
                    MessageType = "agent:run:request",
                    Detail = BuildEventDetail(source, detail)
                });
            }
        }

        public static void RecordCancellationRequest(Guid agentId, string source, string reason = null, string requestedBy = null, string detail = null, DateTime? timestamp = null)
        {
            if (agentId == Guid.Empty) return;

            var state = GetOrCreateState(agentId);
            var effectiveTimestamp = timestamp ?? DateTime.UtcNow;

            lock (state.SyncRoot)
            {
                // Reuses the existing object so that observed fields from an earlier observation
                // are kept.
                var cancellation = state.LastCancellation ?? new AgentCancellationSnapshot();
                cancellation.RequestedAt = effectiveTimestamp;
                cancellation.Source = source;
                cancellation.Reason = reason;
                cancellation.RequestedBy = requestedBy;
                cancellation.Detail = detail;
                state.LastCancellation = cancellation;

                // Example: source "ui", reason "timeout" and no requester give "source=ui;
                // reason=timeout".
                AddRecentEvent(state, new AgentRunDiagnosticEvent
                {
                    Timestamp = effectiveTimestamp,
                    Kind = "cancellation-request",
                    MessageType = "agent:run:cancellation-request",
                    Detail = BuildEventDetail(source, BuildCancellationDetail(reason, requestedBy, detail))
                });
            }
        }

        public static void RecordCancellationObserved(Guid agentId, string source, string detail = null, DateTime? timestamp = null)
        {
            if (agentId == Guid.Empty) return;

            var state = GetOrCreateState(agentId);
            var effectiveTimestamp = timestamp ?? DateTime.UtcNow;

            lock (state.SyncRoot)
            {
                // Reuses the existing object so the request fields stay beside the observed ones.
                var cancellation = state.LastCancellation ?? new AgentCancellationSnapshot();
                cancellation.ObservedAt = effectiveTimestamp;
                cancellation.ObservedSource = source;
                cancellation.ObservedDetail = detail;
                state.LastCancellation = cancellation;

                AddRecentEvent(state, new AgentRunDiagnosticEvent
                {
                    Timestamp = effectiveTimestamp,
                    Kind = "cancellation-observed",
                    MessageType = "agent:run:cancellation-observed",
                    Detail = BuildEventDetail(source, detail)
                });
            }
        }

        public static void RecordNote(Guid agentId, string source, string detail, DateTime? timestamp = null)
        {
            // A note with no detail text carries no information, so it is dropped before any state
            // is created.
            if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(detail)) return;

            var state = GetOrCreateState(agentId);
            var effectiveTimestamp = timestamp ?? DateTime.UtcNow;

            lock (state.SyncRoot)
            {
                AddRecentEvent(state, new AgentRunDiagnosticEvent
                {
                    Timestamp = effectiveTimestamp,
                    Kind = "note",
                    MessageType = "agent:run:note",
                    Detail = BuildEventDetail(source, detail)
                });
            }
        }

        public static void RecordProduced(Guid agentId, string messageType, int? seq = null, string detail = null, DateTime? timestamp = null)
        {
            if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(messageType)) return;

            var state = GetOrCreateState(agentId);
            var effectiveTimestamp = timestamp ?? DateTime.UtcNow;

            lock (state.SyncRoot)
            {
                // Produced messages also stamp LastProducedAt, unless they are heartbeats.
                ApplyMessageMetadata(state, messageType, seq, detail, effectiveTimestamp, isProduced: true);
                AddRecentEvent(state, new AgentRunDiagnosticEvent
                {
                    Timestamp = effectiveTimestamp,
                    Kind = "produced",
                    MessageType = messageType,
                    Detail = detail,
                    Seq = seq
                });
            }
        }

        public static void RecordDispatch(Guid agentId, string messageType, int? seq, int targetSessionCount, string detail = null, DateTime? timestamp = null)
        {
            if (agentId == Guid.Empty || string.IsNullOrWhiteSpace(messageType)) return;

            var state = GetOrCreateState(agentId);
            var effectiveTimestamp = timestamp ?? DateTime.UtcNow;

            lock (state.SyncRoot)
            {
                ApplyMessageMetadata(state, messageType, seq, detail, effectiveTimestamp, isProduced: false);
                
                // Heartbeats do not advance LastBroadcastAt, but they still reset the session
                // counters and still appear in the event log.
                if (!IsHeartbeatMessage(messageType, detail))
                {
                    state.LastBroadcastAt = effectiveTimestamp;
                }
                
                // Starts a new delivery tally; deliveries recorded after this call count against
                // this dispatch until the next one.
                state.LastTargetSessionCount = targetSessionCount;
                state.LastSuccessfulSessionCount = 0;
                state.LastFailedSessionCount = 0;

                AddRecentEvent(state, new AgentRunDiagnosticEvent
                {
                    Timestamp = effectiveTimestamp,
                    Kind = "dispatch",
                    MessageType = messageType,
                    Detail = detail,
                    Seq = seq,
                    DeliveryStatus = $"targeted:{targetSessionCount}"
                });
            }
        }

        public static void RecordDelivery(Guid agentId, Guid sessionId, string messageType, int? seq, bool success, string detail = null, DateTime? timestamp = null)
        {
            if (agentId == Guid.Empty || sessionId == Guid.Empty || string.IsNullOrWhiteSpace(messageType)) return;

            var state = GetOrCreateState(agentId);
            var effectiveTimestamp = timestamp ?? DateTime.UtcNow;

            lock (state.SyncRoot)
            {
                // Creates the session record on its first delivery, so the dictionary gains one
                // entry per distinct session id.
                if (!state.SessionDeliveries.TryGetValue(sessionId, out var sessionDelivery))
                {
                    sessionDelivery = new AgentSessionDeliverySnapshot
                    {
                        SessionId = sessionId
                    };
                    state.SessionDeliveries[sessionId] = sessionDelivery;
                }

                sessionDelivery.LastAttemptAt = effectiveTimestamp;
                sessionDelivery.LastMessageType = messageType;
                sessionDelivery.LastSeq = seq;
                sessionDelivery.LastDeliveryStatus = success ? "success" : "failure";

                // Success touches only the session's success time and the success counter; earlier
                // failure fields stay as they were.
                if (success)
                {
                    sessionDelivery.LastSuccessAt = effectiveTimestamp;
                    state.LastSuccessfulSessionCount++;
                }
                else
                {
                    // A failure is written both to the session record and to the agent-wide
                    // LastFailure fields, so the snapshot shows the latest failure from any
                    // session.
                    sessionDelivery.LastFailureAt = effectiveTimestamp;
                    sessionDelivery.LastFailureReason = detail;
                    state.LastFailedSessionCount++;
                    state.LastFailureAt = effectiveTimestamp;
                    state.LastFailure = detail;
                }

                AddRecentEvent(state, new AgentRunDiagnosticEvent
                {
                    Timestamp = effectiveTimestamp,
                    Kind = "delivery",
                    MessageType = messageType,
                    Detail = detail,
                    Seq = seq,
                    SessionId = sessionId.ToString("D"),
                    DeliveryStatus = success ? "success" : "failure"
                });
            }
        }

        public static AgentRunDiagnosticsSnapshot GetSnapshot(Guid agentId)
        {
            if (agentId == Guid.Empty) return null;
            // Returns null when nothing has been recorded for this agent, or after Clear.
            if (!_states.TryGetValue(agentId, out var state)) return null;

            // The lock makes the copy consistent, so counters and the event list come from the
            // same moment.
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
                    SessionDeliveries = state.SessionDeliveries.Values.Select(CloneDelivery).ToList()
                };
            }
        }

        public static void Clear(Guid agentId)
        {
            if (agentId == Guid.Empty) return;
            // Removes the entry without taking the state's lock; the next Record call for this
            // agent starts a fresh state.
            _states.TryRemove(agentId, out _);
        }

        private static AgentDiagnosticsState GetOrCreateState(Guid agentId)
        {
            // GetOrAdd stores a single state per agent id, even if several threads ask for one at
            // the same time.
            return _states.GetOrAdd(agentId, id => new AgentDiagnosticsState { AgentId = id });
        }

        /// <summary>
        /// Updates the last-seen message fields and routes detail by message type: delta detail is
        /// the delta type, status detail is the status state, and start, complete, error and closed
        /// set the lifecycle type.
        /// </summary>
        private static void ApplyMessageMetadata(AgentDiagnosticsState state, string messageType, int? seq, string detail, DateTime timestamp, bool isProduced)
        {
            // Heartbeats leave every last-seen field unchanged, so they cannot hide the last real
            // message.
            if (IsHeartbeatMessage(messageType, detail)) return;

            state.LastMessageType = messageType;
            state.LastSeq = seq;
            // Only the produced path stamps LastProducedAt; a dispatch updates type and sequence
            // but not the produce time.
            if (isProduced) state.LastProducedAt = timestamp;

            if (string.Equals(messageType, "agent:run:delta", StringComparison.OrdinalIgnoreCase))
            {
                state.LastDeltaType = detail;
            }
            else if (string.Equals(messageType, "agent:run:status", StringComparison.OrdinalIgnoreCase))
            {
                state.LastStatusState = detail;
            }
            else if (string.Equals(messageType, "agent:run:start", StringComparison.OrdinalIgnoreCase)
                || string.Equals(messageType, "agent:run:complete", StringComparison.OrdinalIgnoreCase)
                || string.Equals(messageType, "agent:run:error", StringComparison.OrdinalIgnoreCase)
                || string.Equals(messageType, "agent:run:closed", StringComparison.OrdinalIgnoreCase))
            {
                state.LastLifecycleEventType = messageType;
            }
        }

        /// <summary>
        /// A heartbeat is either the "agent:run:heartbeat" type or a delta whose detail is
        /// "Heartbeat", both compared case-insensitively.
        /// </summary>
        private static bool IsHeartbeatMessage(string messageType, string detail)
        {
            if (string.Equals(messageType, "agent:run:heartbeat", StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(messageType, "agent:run:delta", StringComparison.OrdinalIgnoreCase)
                && string.Equals(detail, "Heartbeat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The caller must already hold the state's lock. The list is trimmed from the front, so
        /// after a 26th add the oldest entry is removed and 25 remain.
        /// </summary>
        private static void AddRecentEvent(AgentDiagnosticsState state, AgentRunDiagnosticEvent diagnosticEvent)
        {
            state.RecentEvents.Add(diagnosticEvent);
            if (state.RecentEvents.Count <= MaxRecentEvents) return;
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
                DeliveryStatus = source.DeliveryStatus
            };
        }

        private static AgentRunRequestSnapshot CloneRunRequest(AgentRunRequestSnapshot source)
        {
            if (source == null) return null;

            return new AgentRunRequestSnapshot
            {
                RequestedAt = source.RequestedAt,
                Source = source.Source,
                Detail = source.Detail
            };
        }

        private static AgentCancellationSnapshot CloneCancellation(AgentCancellationSnapshot source)
        {
            if (source == null) return null;

            return new AgentCancellationSnapshot
            {
                RequestedAt = source.RequestedAt,
                Source = source.Source,
                Reason = source.Reason,
                RequestedBy = source.RequestedBy,
                Detail = source.Detail,
                ObservedAt = source.ObservedAt,
                ObservedSource = source.ObservedSource,
                ObservedDetail = source.ObservedDetail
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
                LastDeliveryStatus = source.LastDeliveryStatus
            };
        }

        /// <summary>
        /// Example: (null, "x") gives "x", ("ui", null) gives "source=ui", and ("ui", "x") gives
        /// "source=ui; x".
        /// </summary>
        private static string BuildEventDetail(string source, string detail)
        {
            if (string.IsNullOrWhiteSpace(source)) return detail;
            if (string.IsNullOrWhiteSpace(detail)) return "source=" + source;
            return "source=" + source + "; " + detail;
        }

        /// <summary>
        /// Joins the non-blank parts in a fixed order; reason "user" and detail "stop" give
        /// "reason=user; stop", and returns null when all three are blank.
        /// </summary>
        private static string BuildCancellationDetail(string reason, string requestedBy, string detail)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(reason))
            {
                parts.Add("reason=" + reason);
            }

            if (!string.IsNullOrWhiteSpace(requestedBy))
            {
                parts.Add("requestedBy=" + requestedBy);
            }

            if (!string.IsNullOrWhiteSpace(detail))
            {
                parts.Add(detail);
            }

            return parts.Count == 0 ? null : string.Join("; ", parts);
        }

        /// <summary>
        /// Mutable per-agent state shared across threads; apart from the read-only SyncRoot, its
        /// members are read and written only inside lock(SyncRoot).
        /// </summary>
        private sealed class AgentDiagnosticsState
        {
            public Guid AgentId { get; set; }
            public string LastMessageType { get; set; }
            public string LastDeltaType { get; set; }
            public string LastStatusState { get; set; }
            public string LastLifecycleEventType { get; set; }
            public int? LastSeq { get; set; }
            public DateTime? LastProducedAt { get; set; }
            public DateTime? LastBroadcastAt { get; set; }
            public int LastTargetSessionCount { get; set; }
            public int LastSuccessfulSessionCount { get; set; }
            public int LastFailedSessionCount { get; set; }
            public DateTime? LastFailureAt { get; set; }
            public string LastFailure { get; set; }
            public object SyncRoot { get; } = new object();
            /// <summary>
            /// Starts as an empty object rather than null, so a snapshot taken before any run
            /// request still has a non-null LastRunRequest with null fields.
            /// </summary>
            public AgentRunRequestSnapshot LastRunRequest { get; set; } = new AgentRunRequestSnapshot();
            /// <summary>
            /// Starts as an empty object, so the cancellation methods always have an object to
            /// update in place.
            /// </summary>
            public AgentCancellationSnapshot LastCancellation { get; set; } = new AgentCancellationSnapshot();
            public List<AgentRunDiagnosticEvent> RecentEvents { get; } = new List<AgentRunDiagnosticEvent>();
            /// <summary>
            /// Keyed by session id; entries are never removed one by one and disappear only when
            /// Clear drops the whole state.
            /// </summary>
            public Dictionary<Guid, AgentSessionDeliverySnapshot> SessionDeliveries { get; } = new Dictionary<Guid, AgentSessionDeliverySnapshot>();
        }
    }
}

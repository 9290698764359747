/*
 * Defines two data types for agent dialogs: a status payload that marks a run as waiting for user
 * input, and the record kept for a dialog awaiting a response. The pending record pairs its
 * serialised request, timing, session and acceptance and replay counters with members marked
 * JsonIgnore. These are the completion source, the capture ownership and identity, the per-target
 * replay times and a lock object, and they live only in memory. SyncRoot gives code that updates
 * the counters a shared object to lock on.
 */
using System.Collections.Concurrent;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Runtime-signaled wait state.
    /// </summary>
    [PreserveNames]
    public class WaitingForInputStatusData
    {
        /// <summary>
        /// Defaults to "waitingForInput", so a new instance already signals the wait state.
        /// </summary>
        public string State { get; set; } = "waitingForInput";
        public string? DialogType { get; set; }
        public string? Title { get; set; }
        public string? CallbackId { get; set; }
    }

    /// <summary>
    /// Represents a pending dialog waiting for user response
    /// </summary>
    [PreserveNames]
    public class PendingDialogInfo
    {
        [JsonProperty("request")]
        public AgentDialogRequest Request { get; set; }

        /// <summary>
        /// Marked JsonIgnore, so it is not restored when the record is deserialised.
        /// </summary>
        [JsonIgnore]
        public TaskCompletionSource<AgentDialogResponse> TaskCompletionSource { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("runId")]
        public Guid? RunId { get; set; }

        [JsonProperty("sessionId")]
        public Guid? SessionId { get; set; }

        /// <summary>
        /// Prefers the captured identity's user id and uses UserId when no capture identity is set
        /// or its id is null.
        /// </summary>
        [JsonIgnore]
        internal string SessionUserName => CaptureIdentity?.UserId ?? UserId;

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("parentAgentId")]
        public Guid? ParentAgentId { get; set; }

        [JsonProperty("toolCallId")]
        public string ToolCallId { get; set; }

        [JsonProperty("eventType")]
        public string EventType { get; set; }

        [JsonProperty("firstAcceptedAt")]
        public DateTime? FirstAcceptedAt { get; set; }

        [JsonProperty("firstAcceptedSessionId")]
        public Guid? FirstAcceptedSessionId { get; set; }

        [JsonProperty("firstAcceptedTerminalInstanceId")]
        public string? FirstAcceptedTerminalInstanceId { get; set; }

        [JsonProperty("acceptedCount")]
        public int AcceptedCount { get; set; }

        [JsonProperty("lastReplayAt")]
        public DateTime? LastReplayAt { get; set; }

        [JsonProperty("replayCount")]
        public int ReplayCount { get; set; }

        [JsonIgnore]
        public CaptureSidecar.CaptureOwnership? CaptureOwnership { get; set; }

        [JsonIgnore]
        public CaptureSidecar.CaptureIdentity? CaptureIdentity { get; set; }

        /// <summary>
        /// Keys compare case-insensitively, so targets that differ only in letter case share one
        /// replay time.
        /// </summary>
        [JsonIgnore]
        public ConcurrentDictionary<string, DateTime> LastReplayAtByTarget { get; } = new(StringComparer.OrdinalIgnoreCase);

        [JsonIgnore]
        public object SyncRoot { get; } = new();
    }
}

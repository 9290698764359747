using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Agents;
using Ixrovik.Security;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Models
{

    /// <summary>
    /// Represents a single agent execution run.
    /// </summary>
    [PreserveNames]
    public class AgentExecution
    {
        /// <summary>
        /// Starts at 0, so the first GetNextSequenceNumber call returns 1.
        /// </summary>
        private int _sequenceNumber;

        public Guid RunId { get; set; }
        public AgentExecutionStatus Status { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string Error { get; set; }
        public string CancelReason { get; set; }
        public bool CloseAfterCancellation { get; set; }
        /// <summary>
        /// The cancellation source and task are live runtime handles and are kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public CancellationTokenSource CancellationTokenSource { get; set; }
        [JsonIgnore]
        public Task ExecutionTask { get; set; }
        /// <summary>
        /// IsInExecutionLoop is a plain bool with no synchronization on this type.
        /// </summary>
        public bool IsInExecutionLoop { get; set; }
        public AgentExecutionContext Context { get; set; }
        public Guid AgentId { get; set; }
        /// <summary>Maximum cost (USD) allowed for this execution. Null means no limit.</summary>
        public decimal? CostLimit { get; set; }

        /// <summary>
        /// Interlocked gives concurrent callers distinct values. After int.MaxValue the counter
        /// wraps to int.MinValue.
        /// </summary>
        public int GetNextSequenceNumber()
        {
            return Interlocked.Increment(ref _sequenceNumber);
        }
    }

    /// <summary>
    /// Context for an agent execution request.
    /// </summary>
    [PreserveNames]
    public class AgentExecutionContext
    {
        /// <summary>Client-owned chat generation id when the queued prompt should be deferred.</summary>
        public Guid? ParentRequestId { get; set; }
        /// <summary>Semantics for an admitted prompt: User, CommandFollowUp, or OwnerInput.</summary>
        public string RequestOrigin { get; set; }
        /// <summary>True after HandleChatCoreAsync wrote the initial queue rows before queue-first preparation.</summary>
        public bool QueuePromptPrepared { get; set; }
        /// <summary>Server receipt/business-request timestamp shared by queue cancellation and tool temporal guards.</summary>
        public DateTime? RequestAdmittedAt { get; set; }
        /// <summary>Client-stable user request id, separate from run lifecycle ids.</summary>
        public Guid? RequestId { get; set; }
        public Guid RunId { get; set; }

        /// <summary>
        /// Ignored by both Newtonsoft and System.Text.Json, so neither serializer writes the
        /// capability object.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public AgentSettingsCapability AgentSettingsCapability { get; set; }

        /// <summary>
        /// Prompt here matches RunAgentRequest.Message.
        /// </summary>
        public string Prompt { get; set; }
        public string SystemPromptOverride { get; set; }
        public Guid SessionId { get; set; }
        public string Mode { get; set; }
        public string ReasoningEffort { get; set; }

        /// <summary>Trusted actor's GUID-shaped editor-user value for this run; null when unresolved.</summary>
        public string UserId { get; set; }

        /// <summary>Editor-supplied display name when available; otherwise the actor's user name.</summary>
        public string UserDisplayName { get; set; }
        /// <summary>
        /// Deterministic and Seed travel together. Seed is null when no seed is supplied.
        /// </summary>
        public bool Deterministic { get; set; }
        public int? Seed { get; set; }
        public AgentContextData Context { get; set; }
        public string ModelId { get; set; }
        public string ActiveModelName { get; set; }
        public string ActiveModelItemId { get; set; }
        public AiModelDto ActiveReasoningModel { get; set; }
        public bool SkipInteractiveInstructions { get; set; }
        /// <summary>Client-generated pending prompt/request id for optimistic chat rows.</summary>
        public string ClientMessageId { get; set; }
        /// <summary>Metadata for non-image attachments sent with this prompt.</summary>
        public List<AgentMessageAttachment> Attachments { get; set; }
        public string SourceAgentName { get; set; }
        /// <summary>"user" for direct user turns, or a reserved relay origin for agent-authored visible messages.</summary>
        public string MessageOrigin { get; set; } = "user";
        /// <summary>Editor-selected item IDs/paths sent for this prompt.</summary>
        public List<string> Selection { get; set; }
        /// <summary>Visible text selected in the active content editor for this prompt.</summary>
        public string SelectedText { get; set; }
    }

    /// <summary>
    /// Message sent over SignalR during agent execution.
    /// </summary>
    [PreserveNames]
    public class AgentStreamMessage
    {
        public AgentStreamMessageType Type { get; set; }
        public object Data { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// The timestamp is set in UTC when the object is constructed, not when it is sent.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Data for a heartbeat message.
    /// </summary>
    [PreserveNames]
    public class AgentHeartbeatData
    {
        public string Message { get; set; }

        /// <summary>
        /// True while a provider call is in flight and the elapsed wait refers to that call.
        /// False when the backend reports general execution activity or no provider request.
        /// </summary>
        public bool ProviderRequestInFlight { get; set; } = true;
        /// <summary>
        /// WaitedMs is in milliseconds. An int covers waits of up to about 24 days.
        /// </summary>
        public int WaitedMs { get; set; }
        /// <summary>
        /// Left unset, this is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime ProviderRequestStartedAt { get; set; }
    }

    /// <summary>
    /// Data for a context update message.
    /// </summary>
    [PreserveNames]
    public class AgentContextUpdateData
    {
        /// <summary>
        /// Each list can be null when that kind of context is not part of the update.
        /// </summary>
        public Dictionary<string, object> AdditionalData { get; set; }
        public List<ChildAgentInfo> ChildAgents { get; set; }
        public List<ComponentContext> Components { get; set; }
        public List<AgentItemDescriptor> Items { get; set; }
    }

    /// <summary>
    /// Request to run an agent.
    /// </summary>
    [PreserveNames]
    public class RunAgentRequest
    {
        /// <summary>
        /// RequestId and ParentRequestId are nullable and carry client-owned ids alongside the run.
        /// </summary>
        public Guid? RequestId { get; set; }
        public Guid? ParentRequestId { get; set; }
        public Guid AgentId { get; set; }
        public string Message { get; set; }
        public string SystemPromptOverride { get; set; }
        public Guid SessionId { get; set; }
        public Guid ProfileId { get; set; }
        public string Mode { get; set; }
        public string ReasoningEffort { get; set; }
        public string ModelId { get; set; }
        public string SubjectId { get; set; }

        /// <summary>Editor user id sent by the client. Diagnostic only; the server resolves and overwrites after auth.</summary>
        public string UserId { get; set; }

        /// <summary>Editor user display name sent by the client. Diagnostic only; the server resolves before use.</summary>
        public string UserDisplayName { get; set; }
        public string Name { get; set; }
        public bool Deterministic { get; set; }
        public int? Seed { get; set; }
        public string TriggerSource { get; set; }
        public AgentContextData Context { get; set; }
        public bool SkipInteractiveInstructions { get; set; }
        /// <summary>
        /// Nullable, so "not sent" is kept apart from an explicit false.
        /// </summary>
        public bool? AutoSelect { get; set; }
        public string StartProfileId { get; set; }
        public string StartProfileName { get; set; }
        /// <summary>Client-generated pending prompt/request id for optimistic chat rows.</summary>
        public string ClientMessageId { get; set; }
        /// <summary>Metadata for non-image attachments sent with this prompt.</summary>
        public List<AgentMessageAttachment> Attachments { get; set; }
        /// <summary>
        /// Together with MessageOrigin, this marks turns relayed from another agent.
        /// </summary>
        public string SourceAgentName { get; set; }
        /// <summary>"user" for direct user turns, or a reserved relay origin for agent-authored visible messages.</summary>
        public string MessageOrigin { get; set; } = "user";
    }

    /// <summary>
    /// Request to stop an agent.
    /// </summary>
    [PreserveNames]
    public class StopAgentRequest
    {
        public Guid AgentId { get; set; }
        public string Reason { get; set; }
        public string Source { get; set; }
        public string RequestedBy { get; set; }
        /// <summary>
        /// Asks for the agent to be closed once cancellation completes, in addition to stopping the
        /// run.
        /// </summary>
        public bool CloseAfterCancellation { get; set; }
    }

    /// <summary>
    /// Response from stopping an agent.
    /// </summary>
    [PreserveNames]
    public class StopAgentResponse
    {
        public Guid AgentId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// An execution current at the stop admission held a non-blocking lock for the
        /// whole rollback budget and could not be settled. The stop itself did not fail
        /// (the request was recorded and any later acquisition observes it once released).
        /// Operators can query
        /// <c>GET /api/agent/queue/requests?agentId=&lt;id&gt;&amp;mode=governing</c> for the runtime's knowledge.
        /// </summary>
        public bool Unsettled { get; set; }
    }

    /// <summary>
    /// Agent status update for SignalR.
    /// </summary>
    [PreserveNames]
    public class AgentStatusUpdate
    {
        /// <summary>
        /// Status is kept out of JSON. Clients see only the derived "state" token below.
        /// </summary>
        [JsonIgnore]
        public AgentExecutionStatus Status { get; set; }

        /// <summary>
        /// Editor-client status token consumed by agentChat.js.
        /// Kept separate from <see cref="Status"/> so the C# enum names can continue to
        /// drive server-side control flow without leaking into the browser contract.
        /// </summary>
        [JsonProperty("state")]
        public string State => AgentStatusContract.ToClientStatus(Status);

        public string Message { get; set; }

        /// <summary>
        /// Structured reason the status is set.  For stopped/failed transitions this
        /// carries the explanation (e.g. repetition-loop detection).
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// The timestamp is set in UTC when the object is constructed.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// DTO representing cost information for an agent, sent to clients.
    /// </summary>
    [PreserveNames]
    public class AgentCostInfo
    {
        /// <summary>
        /// Every amount is nullable, so a missing value is kept apart from a real zero.
        /// </summary>
        [JsonProperty("total")]
        public decimal? Total { get; set; }

        [JsonProperty("input")]
        public decimal? Input { get; set; }

        [JsonProperty("output")]
        public decimal? Output { get; set; }

        [JsonProperty("cached")]
        public decimal? Cached { get; set; }

        [JsonProperty("cacheWrite")]
        public decimal? CacheWrite { get; set; }

        /// <summary>Explicit image generation cost (included in Output, not a separate bucket).</summary>
        [JsonProperty("imageCost")]
        public decimal? ImageCost { get; set; }

        /// <summary>
        /// Estimated reviewer cost for the latest agent reply. Separate from the
        /// main agent token total so the UI can display it independently.
        /// </summary>
        [JsonProperty("reviewCost")]
        public decimal? ReviewCost { get; set; }

        /// <summary>
        /// Platform infrastructure handling fee embedded in the request total.
        /// Distinct from per-model UI markup (ModelMarkupPercentage).
        /// </summary>
        [JsonProperty("markup")]
        public decimal? Markup { get; set; }

        /// <summary>Reported total from the provider API, if available.</summary>
        [JsonProperty("reportedTotal")]
        public decimal? ReportedTotal { get; set; }
        /// <summary>
        /// The audio and image output amounts are separate nullable buckets, like the others.
        /// </summary>
        [JsonProperty("inputAudio")]
        public decimal? InputAudio { get; set; }
        [JsonProperty("outputAudio")]
        public decimal? OutputAudio { get; set; }
        [JsonProperty("outputImage")]
        public decimal? OutputImage { get; set; }

        /// <summary>
        /// Cost limit for this execution. When CostLimit is set on the AgentExecution,
        /// the value is forwarded here. Null when no limit is configured.
        /// </summary>
        [JsonProperty("limit")]
        public decimal? Limit { get; set; }

        /// <summary>Persisted token totals, including cached input and output reasoning.</summary>
        [JsonProperty("tokens")]
        public AgentTokenInfo Tokens { get; set; }

        /// <summary>
        /// Total context window size (tokens) for the active model.
        /// </summary>
        [JsonProperty("contextWindow")]
        public int? ContextWindow { get; set; }

        /// <summary>
        /// Total tokens currently occupying the context window.
        /// </summary>
        [JsonProperty("contextUsed")]
        public int? ContextUsed { get; set; }

        /// <summary>
        /// Estimated breakdown of context usage by category (System, Skill, Document, Message),
        /// expressed as absolute token counts. Null when not yet calculated.
        /// </summary>
        [JsonProperty("contextBreakdown", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, int> ContextBreakdown { get; set; }
    }
}

using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Models
{
    /// <summary>
    /// Represents an in-memory agent execution tracking object.
    /// </summary>
    [PreserveNames]
    public class AgentExecution
    {
        /// <summary>
        /// RunId identifies this run and AgentId identifies the agent. Context has its own RunId,
        /// and nothing in this type keeps the two RunIds equal.
        /// </summary>
        public Guid RunId { get; set; }
        public AgentExecutionStatus Status { get; set; }
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Nullable, so null means no completion time has been recorded. StartedAt always holds a
        /// value, which is DateTime.MinValue if it is never set.
        /// </summary>
        public DateTime? CompletedAt { get; set; }
        public string Error { get; set; }
        public string CancelReason { get; set; }
        /// <summary>
        /// CancellationTokenSource is IDisposable, and this type never disposes it.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public Task ExecutionTask { get; set; }

        /// <summary>
        /// Execution context information.
        /// </summary>
        public AgentExecutionContext Context { get; set; }

        /// <summary>
        /// Agent ID for tracking sequence numbers.
        /// </summary>
        public Guid AgentId { get; set; }

        /// <summary>
        /// Starts at 0, so the first GetNextSequenceNumber call returns 1 and the second returns 2.
        /// Interlocked.Increment gives concurrent callers distinct values, and after int.MaxValue
        /// it wraps to int.MinValue without throwing.
        /// </summary>
        private int _sequenceNumber = 0;

        /// <summary>
        /// The counter lives on this instance, so numbering restarts at 1 for each new
        /// AgentExecution. It does not continue per AgentId.
        /// </summary>
        public int GetNextSequenceNumber()
        {
            return System.Threading.Interlocked.Increment(ref _sequenceNumber);
        }
    }

    /// <summary>
    /// Context information for an agent execution.
    /// </summary>
    [PreserveNames]
    public class AgentExecutionContext
    {
        public Guid RunId { get; set; }
        public string Prompt { get; set; }
        public string SystemPromptOverride { get; set; }
        public Guid SessionId { get; set; }
        public string Mode { get; set; }
        public string UserId { get; set; }
        public string UserDisplayName { get; set; }
        public bool Deterministic { get; set; }
        public int? Seed { get; set; }
        public AgentContextData Context { get; set; }
        public string ModelId { get; set; }
        public bool SkipInteractiveInstructions { get; set; }
        /// <summary>
        /// Optional selected asset item IDs from Content Editor (configured or chosen media/template items).
        /// </summary>
        public List<string> Selection { get; set; }
        /// <summary>
        /// Optional selected text from the Content Editor field text selection.
        /// </summary>
        public string SelectedText { get; set; }
    }

    /// <summary>
    /// Represents a streaming message from agent execution.
    /// </summary>
    [PreserveNames]
    public class AgentStreamMessage
    {
        public AgentStreamMessageType Type { get; set; }
        /// <summary>
        /// Typed as object, so the payload's shape depends on Type. When read back through
        /// Newtonsoft it arrives as a JToken or a primitive, not the original class, so readers
        /// check Type before interpreting it.
        /// </summary>
        public object Data { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Set when the message object is constructed, not when it is sent. If the JSON carries a
        /// timestamp, deserialization replaces this value with it.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    [PreserveNames]
    public class AgentHeartbeatData
    {
        public string Message { get; set; }
        public int WaitedMs { get; set; }
        /// <summary>
        /// Defaults to true, so a heartbeat reports a provider request in flight unless the sender
        /// clears the flag.
        /// </summary>
        public bool ProviderRequestInFlight { get; set; } = true;
        /// <summary>
        /// Non-nullable, so an unset value reads DateTime.MinValue rather than null.
        /// </summary>
        public DateTime ProviderRequestStartedAt { get; set; }
    }

    [PreserveNames]
    public class AgentContextUpdateData
    {
        public Dictionary<string, object> AdditionalData { get; set; }
        public List<ChildAgentInfo> ChildAgents { get; set; }
        public List<ComponentContext> Components { get; set; }
        public List<AgentItemDescriptor> Items { get; set; }
    }

    /// <summary>
    /// Request to start an agent run.
    /// </summary>
    [PreserveNames]
    public class RunAgentRequest
    {
        public Guid AgentId { get; set; }
        public string Message { get; set; }
        public string SystemPromptOverride { get; set; }
        /// <summary>
        /// SessionId and ProfileId are Guid, not Guid?, so an omitted value arrives as Guid.Empty.
        /// That is the only form "not provided" can take.
        /// </summary>
        public Guid SessionId { get; set; }

        /// <summary>
        /// Optional target profile. When provided, RunAgent ensures an agent entity
        /// exists for that profile (creating one if needed) and resolves it.
        /// This avoids a separate profile-to-agent resolution step in the client.
        /// </summary>
        public Guid ProfileId { get; set; }

        public string Mode { get; set; } // "build" or "plan"
        public string ModelId { get; set; }
        public string UserId { get; set; }
        public string UserDisplayName { get; set; }
        public string Name { get; set; } // Optional name for auto-creation
        public bool Deterministic { get; set; }
        /// <summary>
        /// Nullable and independent of Deterministic, so Deterministic can be true with no seed
        /// given.
        /// </summary>
        public int? Seed { get; set; }
        public string TriggerSource { get; set; }
        public AgentContextData Context { get; set; }
        public bool SkipInteractiveInstructions { get; set; }

        /// <summary>
        /// Whether to automatically select a suitable agent profile based on the message content.
        /// When true and no ProfileId is provided, the system will analyze the message and
        /// create/use an appropriate profile from the available capabilities.
        /// </summary>
        public bool? AutoSelect { get; set; }

        /// <summary>
        /// Profile ID to start the workflow from. If not specified, starts from "__start__"
        /// which routes to the profile with IsDefault=true.
        /// Workflow advancement is always profile-driven: completing a profile's run
        /// executes its transition to the next profile.
        /// </summary>
        public string StartProfileId { get; set; }

        /// <summary>
        /// Profile name to start the workflow from (alternative to StartProfileId).
        /// If both StartProfileId and StartProfileName are specified, StartProfileId takes precedence.
        /// </summary>
        public string StartProfileName { get; set; }
    }

    [PreserveNames]
    public class AgentTodoItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("instructions")]
        public string Instructions { get; set; }

        [JsonProperty("agentProfileId")]
        public Guid? AgentProfileId { get; set; }
    }

    [PreserveNames]
    public class AgentTodoList
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("items")]
        public List<AgentTodoItem> Items { get; set; }
    }

    /// <summary>
    /// Response from starting an agent run.
    /// </summary>
    [PreserveNames]
    public class RunAgentResponse
    {
        public Guid AgentId { get; set; }
        /// <summary>
        /// Status is never written to JSON directly. StatusName carries it as the client string
        /// from AgentStatusContract.ToClientStatus under the key "status". StatusName has no
        /// setter, so reading this JSON back leaves Status at its default.
        /// </summary>
        [JsonIgnore]
        public AgentExecutionStatus Status { get; set; }
        [JsonProperty("status")]
        public string StatusName => AgentStatusContract.ToClientStatus(Status);
        public string Message { get; set; }
        public DateTime StartedAt { get; set; }
    }

    /// <summary>
    /// Request to stop an agent run.
    /// </summary>
    [PreserveNames]
    public class StopAgentRequest
    {
        public Guid AgentId { get; set; }
        public string Reason { get; set; }
        public string Source { get; set; }
        public string RequestedBy { get; set; }
    }

    /// <summary>
    /// Response from stopping an agent run.
    /// </summary>
    [PreserveNames]
    public class StopAgentResponse
    {
        public Guid AgentId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Agent status update.
    /// </summary>
    [PreserveNames]
    public class AgentStatusUpdate
    {
        /// <summary>
        /// Same pattern as RunAgentResponse, but here the client string is written under "state",
        /// not "status".
        /// </summary>
        [JsonIgnore]
        public AgentExecutionStatus Status { get; set; }
        [JsonProperty("state")]
        public string State => AgentStatusContract.ToClientStatus(Status);
        public string Message { get; set; }
        public string Reason { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Cost information for streaming updates.
    /// </summary>
    [PreserveNames]
    public class AgentCostInfo
    {
        /// <summary>
        /// Every amount is nullable, and null means not reported, which differs from a cost of 0.
        /// Total is stored as given, not summed from the other amounts here.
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

        [JsonProperty("imageCost")]
        public decimal? ImageCost { get; set; }

        [JsonProperty("limit")]
        public decimal? Limit { get; set; }

        [JsonProperty("tokens")]
        public AgentTokenInfo Tokens { get; set; }

        [JsonProperty("contextWindow")]
        public int? ContextWindow { get; set; }

        [JsonProperty("contextUsed")]
        public int? ContextUsed { get; set; }
    }

    /// <summary>
    /// Token information.
    /// </summary>
    [PreserveNames]
    public class AgentTokenInfo
    {
        /// <summary>
        /// Total is its own value. For example, Input 1000 and Output 200 do not make Total 1200
        /// unless the sender sets it.
        /// </summary>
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
    }

    /// <summary>
    /// Content chunk for streaming.
    /// </summary>
    [PreserveNames]
    public class AgentContentChunk
    {
        /// <summary>
        /// The length fields are non-nullable ints, so a chunk that never sets them reports 0 for
        /// both.
        /// </summary>
        public bool IsIncremental { get; set; }
        public string DeltaContent { get; set; }
        public string Reasoning { get; set; }
        public List<ReasoningDetail> ReasoningDetails { get; set; }
        public int PreviousContentLength { get; set; }
        public int TotalContentLength { get; set; }
        public string State { get; set; }
        public Guid? MessageId { get; set; }  // Link to message this delta applies to
    }

    /// <summary>
    /// Token usage information.
    /// </summary>
    [PreserveNames]
    public class AgentTokenUsage
    {
        /// <summary>
        /// Unlike AgentCostInfo, these are non-nullable, so unreported counts and costs read as 0.
        /// TotalCost is stored as given, and nothing here adds up the three costs.
        /// </summary>
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int CachedTokens { get; set; }
        public decimal InputTokenCost { get; set; }
        public decimal OutputTokenCost { get; set; }
        public decimal CachedTokenCost { get; set; }
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Defaults to "USD", so amounts carry that label unless a sender sets another currency.
        /// </summary>
        public string Currency { get; set; } = "USD";
    }

    /// <summary>
    /// Completion data.
    /// </summary>
    [PreserveNames]
    public class AgentCompletionData
    {
        public List<AgentChatMessage> Messages { get; set; }
        public AgentTokenUsage TokenUsage { get; set; }
        public int ResponseTimeMs { get; set; }
    }

    /// <summary>
    /// Result of spawning a new agent.
    /// </summary>
    [PreserveNames]
    public class SpawnAgentResult
    {
        public Guid AgentId { get; set; }
        public string AgentName { get; set; }
        public string ProfileName { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Result of sending a prompt to an agent.
    /// </summary>
    [PreserveNames]
    public class SendPromptToAgentResult
    {
        public bool Success { get; set; }
        public Guid QueueId { get; set; }
        public Guid TargetAgentId { get; set; }
        public string TargetAgentName { get; set; }
        public string Message { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>
    /// Result of reporting to parent agent.
    /// </summary>
    [PreserveNames]
    public class ReportToParentResult
    {
        public bool Success { get; set; }
        public Guid QueueId { get; set; }
        public Guid ParentAgentId { get; set; }
        public string ParentAgentName { get; set; }
        public string Message { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>
    /// Result of querying agent status.
    /// </summary>
    [PreserveNames]
    public class QueryAgentStatusResult
    {
        public Guid AgentId { get; set; }
        public string AgentName { get; set; }
        public string ProfileName { get; set; }
        public string Status { get; set; }
        public string Mode { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        public DateTime? LastMessageDate { get; set; }
        public int MessageCount { get; set; }
        public decimal TotalCost { get; set; }
        public int TotalTokensUsed { get; set; }
        /// <summary>
        /// This Currency has no default, unlike AgentTokenUsage.Currency, so an unset value is
        /// null.
        /// </summary>
        public string Currency { get; set; }
        public decimal? CostLimit { get; set; }
        public Guid? ParentAgentId { get; set; }
        public int ChildAgentCount { get; set; }
        /// <summary>
        /// A stored flag, not computed from TotalCost against CostLimit here, so whoever fills this
        /// object must keep the three consistent.
        /// </summary>
        public bool HasReachedCostLimit { get; set; }
    }

    /// <summary>
    /// Result of send_email.
    /// </summary>
    [PreserveNames]
    public class SendEmailResult
    {
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
    }

    /// <summary>
    /// Response from updating agent settings.
    /// </summary>
    [PreserveNames]
    public class AgentSettingsUpdateResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Values are typed as object, so each one serializes by its runtime type. After a
        /// Newtonsoft round trip they come back as JToken or primitive values.
        /// </summary>
        public Dictionary<string, object> Updates { get; set; }
    }

    /// <summary>
    /// Response from setting agent cost limit.
    /// </summary>
    [PreserveNames]
    public class AgentCostLimitResponse
    {
        public bool Success { get; set; }
        public decimal? CostLimit { get; set; }
        public decimal? InitialCostLimit { get; set; }
    }

    /// <summary>
    /// Page summary response for get-page-summary endpoint.
    /// </summary>
    [PreserveNames]
    public class PageSummaryResponse
    {
        public Guid PageId { get; set; }
        public string ItemName { get; set; }
        public string DisplayName { get; set; }
        public string Path { get; set; }
        public string TemplateName { get; set; }
        public string PageSummary { get; set; }
        public string Language { get; set; }
    }

    /// <summary>
    /// Response for diagnostics endpoint.
    /// </summary>
    [PreserveNames]
    public class GetLastPayloadResponse
    {
        /// <summary>
        /// Both are strings, so a JSON payload is embedded as escaped text rather than as a nested
        /// object.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }

        [JsonProperty("rawResponse")]
        public string RawResponse { get; set; }
    }
}

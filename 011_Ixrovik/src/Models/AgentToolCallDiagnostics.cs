/*
 * Diagnostic snapshot of an agent's tool calls, automatic reviews and review requests, written
 * with fixed camelCase JSON names. The response holds four int limits next to three lists of
 * entries. Entries share key fields such as MessageId, ToolCallId, BatchId and Generation, and a
 * tool call entry carries a nullable AutoReviewId of the same Guid type as a review's ReviewId.
 * Nullable fields stay null when nothing was recorded, while non-nullable ones fall back to 0,
 * false, Guid.Empty or DateTime.MinValue.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models;

[PreserveNames]
public class AgentToolCallDiagnosticsResponse
{
    [JsonProperty("toolCallLimit")]
    public int ToolCallLimit { get; set; }

    [JsonProperty("reviewLimit")]
    public int ReviewLimit { get; set; }

    [JsonProperty("reviewRequestLimit")]
    public int ReviewRequestLimit { get; set; }

    [JsonProperty("maxTextChars")]
    public int MaxTextChars { get; set; }

    /// <summary>
    /// These lists start empty, so a new instance, or JSON that omits the key, yields an empty list
    /// rather than null. Under Newtonsoft's default object creation handling, an incoming array is
    /// added into this existing list.
    /// </summary>
    [JsonProperty("toolCalls")]
    public List<AgentToolCallDiagnosticsEntry> ToolCalls { get; set; } = [];

    [JsonProperty("reviews")]
    public List<AgentAutoReviewDiagnosticsEntry> Reviews { get; set; } = [];

    [JsonProperty("reviewRequests")]
    public List<AgentAutoReviewRequestDiagnosticsEntry> ReviewRequests { get; set; } = [];
}

[PreserveNames]
public class AgentToolCallDiagnosticsEntry
{
    [JsonProperty("messageId")]
    public Guid MessageId { get; set; }

    [JsonProperty("messageIndex")]
    public int MessageIndex { get; set; }

    [JsonProperty("toolCallId")]
    public string? ToolCallId { get; set; }

    [JsonProperty("callOrdinal")]
    public int? CallOrdinal { get; set; }

    [JsonProperty("functionName")]
    public string? FunctionName { get; set; }

    /// <summary>
    /// The three text fields each have a matching long? length. This type does not compute either
    /// value from the other, so each is set independently.
    /// </summary>
    [JsonProperty("functionArguments")]
    public string? FunctionArguments { get; set; }

    [JsonProperty("argumentsLength")]
    public long? ArgumentsLength { get; set; }

    [JsonProperty("functionResult")]
    public string? FunctionResult { get; set; }

    [JsonProperty("resultLength")]
    public long? ResultLength { get; set; }

    [JsonProperty("functionError")]
    public string? FunctionError { get; set; }

    [JsonProperty("errorLength")]
    public long? ErrorLength { get; set; }

    [JsonProperty("isCompleted")]
    public bool IsCompleted { get; set; }

    [JsonProperty("isPruned")]
    public bool IsPruned { get; set; }

    /// <summary>
    /// Nullable, so a call that never recorded a response time stays null rather than reading as 0.
    /// </summary>
    [JsonProperty("responseTimeMs")]
    public int? ResponseTimeMs { get; set; }

    [JsonProperty("createdDate")]
    public DateTime CreatedDate { get; set; }

    [JsonProperty("executionStartedAt")]
    public DateTime? ExecutionStartedAt { get; set; }

    [JsonProperty("executionCompletedAt")]
    public DateTime? ExecutionCompletedAt { get; set; }

    [JsonProperty("executionSource")]
    public string? ExecutionSource { get; set; }

    [JsonProperty("approvalBy")]
    public string? ApprovalBy { get; set; }

    [JsonProperty("approvalAt")]
    public DateTime? ApprovalAt { get; set; }

    [JsonProperty("approvalSource")]
    public string? ApprovalSource { get; set; }

    /// <summary>
    /// Approval details are all optional strings and timestamps. A call with no approval record
    /// leaves every one of them null.
    /// </summary>
    [JsonProperty("frozenApprovalRequirement")]
    public string? FrozenApprovalRequirement { get; set; }

    [JsonProperty("approvalBatchId")]
    public string? ApprovalBatchId { get; set; }

    /// <summary>
    /// ApprovalGeneration is nullable here, while Generation on review entries is a non-nullable
    /// long that defaults to 0.
    /// </summary>
    [JsonProperty("approvalGeneration")]
    public long? ApprovalGeneration { get; set; }

    /// <summary>
    /// Null when no automatic review is attached to this call.
    /// </summary>
    [JsonProperty("autoReviewId")]
    public Guid? AutoReviewId { get; set; }
}

[PreserveNames]
public class AgentAutoReviewDiagnosticsEntry
{
    [JsonProperty("reviewId")]
    public Guid ReviewId { get; set; }

    [JsonProperty("messageId")]
    public Guid? MessageId { get; set; }

    [JsonProperty("toolCallId")]
    public string? ToolCallId { get; set; }

    [JsonProperty("batchId")]
    public string? BatchId { get; set; }

    [JsonProperty("generation")]
    public long Generation { get; set; }

    [JsonProperty("state")]
    public string? State { get; set; }

    [JsonProperty("decision")]
    public string? Decision { get; set; }

    [JsonProperty("recommendedOutcome")]
    public string? RecommendedOutcome { get; set; }

    [JsonProperty("riskLevel")]
    public string? RiskLevel { get; set; }

    [JsonProperty("userAuthorization")]
    public string? UserAuthorization { get; set; }

    [JsonProperty("reasonCode")]
    public string? ReasonCode { get; set; }

    [JsonProperty("rationale")]
    public string? Rationale { get; set; }

    [JsonProperty("failure")]
    public string? Failure { get; set; }

    [JsonProperty("promptVersion")]
    public string? PromptVersion { get; set; }

    [JsonProperty("policyVersion")]
    public string? PolicyVersion { get; set; }

    [JsonProperty("modelName")]
    public string? ModelName { get; set; }

    [JsonProperty("batchInputTokens")]
    public int? BatchInputTokens { get; set; }

    [JsonProperty("batchOutputTokens")]
    public int? BatchOutputTokens { get; set; }

    /// <summary>
    /// A decimal, so Newtonsoft reads the cost as an exact decimal rather than as a floating-point
    /// number.
    /// </summary>
    [JsonProperty("batchCost")]
    public decimal? BatchCost { get; set; }

    [JsonProperty("durationMs")]
    public int? DurationMs { get; set; }

    /// <summary>
    /// Non-nullable, so an entry missing this key deserializes to DateTime.MinValue.
    /// </summary>
    [JsonProperty("createdAtUtc")]
    public DateTime CreatedAtUtc { get; set; }
}

[PreserveNames]
public class AgentAutoReviewRequestDiagnosticsEntry
{
    [JsonProperty("requestId")]
    public Guid RequestId { get; set; }

    [JsonProperty("messageId")]
    public Guid? MessageId { get; set; }

    [JsonProperty("batchId")]
    public string? BatchId { get; set; }

    [JsonProperty("runId")]
    public Guid? RunId { get; set; }

    [JsonProperty("generation")]
    public long Generation { get; set; }

    /// <summary>
    /// Defaults to 0 when the key is missing.
    /// </summary>
    [JsonProperty("attempt")]
    public int Attempt { get; set; }

    [JsonProperty("modelName")]
    public string? ModelName { get; set; }

    [JsonProperty("promptVersion")]
    public string? PromptVersion { get; set; }

    /// <summary>
    /// The prompt and response texts are plain strings with no limit in this type. MaxTextChars on
    /// the response is a separate value and nothing here applies it to them.
    /// </summary>
    [JsonProperty("systemPrompt")]
    public string? SystemPrompt { get; set; }

    [JsonProperty("userPrompt")]
    public string? UserPrompt { get; set; }

    [JsonProperty("response")]
    public string? Response { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("inputTokens")]
    public int? InputTokens { get; set; }

    [JsonProperty("outputTokens")]
    public int? OutputTokens { get; set; }

    [JsonProperty("cost")]
    public decimal? Cost { get; set; }

    [JsonProperty("durationMs")]
    public int? DurationMs { get; set; }

    [JsonProperty("createdAtUtc")]
    public DateTime CreatedAtUtc { get; set; }
}

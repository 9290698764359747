/*
 * Defines the data shapes sent to the editor client during an AI editing turn. EditorAiResponse
 * carries edit operations, messages, reasoning, incremental text deltas, running cost and token
 * totals, context-window usage, and the current tool call or tool result. The other classes
 * describe a tool call, its approval state and scope, and its result. In EditorAiResponse most
 * properties carry matching Newtonsoft and System.Text.Json names, so both serializers write the
 * same keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ixrovik.Models;
using Ixrovik.Operations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Ixrovik.Ai;

[PreserveNames]
public class EditorAiResponse
{
  [JsonProperty("editOperations")]
  [JsonPropertyName("editOperations")]
  public List<EditOperation>? EditOperations { get; set; }

  /// <summary>
  /// State and Messages declare no JSON names, so each serializer's own naming settings decide
  /// their keys.
  /// </summary>
  public string? State { get; set; }

  public List<Clients.ChatMessage>? Messages { get; set; }

  [JsonProperty("errorMessage")]
  [JsonPropertyName("errorMessage")]
  public string? ErrorMessage { get; set; }

  [JsonProperty("reasoning")]
  [JsonPropertyName("reasoning")]
  public string? Reasoning { get; set; }

  [JsonProperty("reasoningDetails")]
  [JsonPropertyName("reasoningDetails")]
  public List<Clients.ReasoningDetail>? ReasoningDetails { get; set; }

  /// <summary>
  /// If true, this response represents incremental changes to append to accumulated content.
  /// The client should append DeltaContent to the existing content rather than replacing it.
  /// </summary>
  [JsonProperty("isIncremental")]
  [JsonPropertyName("isIncremental")]
  public bool IsIncremental { get; set; }

  /// <summary>
  /// The index of the assistant message in the Messages list.
  /// Used to match accumulated content to the correct message when multiple iterations exist.
  /// </summary>
  [JsonProperty("assistantMessageIndex")]
  [JsonPropertyName("assistantMessageIndex")]
  public int? AssistantMessageIndex { get; set; }

  /// <summary>
  /// The incremental text delta to append to accumulated content.
  /// Only populated when IsIncremental is true.
  /// </summary>
  [JsonProperty("deltaContent")]
  [JsonPropertyName("deltaContent")]
  public string? DeltaContent { get; set; }

  /// <summary>
  /// Content length before this chunk was appended. Used to detect and skip duplicate updates.
  /// </summary>
  [JsonProperty("previousContentLength")]
  [JsonPropertyName("previousContentLength")]
  public int PreviousContentLength { get; set; }

  /// <summary>
  /// Total content length after this chunk. Used for duplicate detection.
  /// </summary>
  [JsonProperty("totalContentLength")]
  [JsonPropertyName("totalContentLength")]
  public int TotalContentLength { get; set; }

  [JsonProperty("agentName")]
  [JsonPropertyName("agentName")]
  public string? AgentName { get; set; }

  /// <summary>
  /// Costs are nullable decimals, so an unset total differs from zero and sums avoid binary
  /// floating-point rounding. Whether null is written depends on serializer settings.
  /// </summary>
  [JsonProperty("totalCost")]
  [JsonPropertyName("totalCost")]
  public decimal? TotalCost { get; set; }

  [JsonProperty("totalInputTokenCost")]
  [JsonPropertyName("totalInputTokenCost")]
  public decimal? TotalInputTokenCost { get; set; }

  [JsonProperty("totalOutputTokenCost")]
  [JsonPropertyName("totalOutputTokenCost")]
  public decimal? TotalOutputTokenCost { get; set; }

  [JsonProperty("totalCachedTokenCost")]
  [JsonPropertyName("totalCachedTokenCost")]
  public decimal? TotalCachedTokenCost { get; set; }

  [JsonProperty("totalCacheWriteTokenCost")]
  [JsonPropertyName("totalCacheWriteTokenCost")]
  public decimal? TotalCacheWriteTokenCost { get; set; }

  [JsonProperty("totalImageCost")]
  [JsonPropertyName("totalImageCost")]
  public decimal? TotalImageCost { get; set; }

  [JsonProperty("totalReviewCost")]
  [JsonPropertyName("totalReviewCost")]
  public decimal? TotalReviewCost { get; set; }

  [JsonProperty("totalMarkupCost")]
  [JsonPropertyName("totalMarkupCost")]
  public decimal? TotalMarkupCost { get; set; }

  [JsonProperty("totalReportedCost")]
  [JsonPropertyName("totalReportedCost")]
  public decimal? TotalReportedCost { get; set; }

  [JsonProperty("totalInputAudioCost")]
  [JsonPropertyName("totalInputAudioCost")]
  public decimal? TotalInputAudioCost { get; set; }

  [JsonProperty("totalOutputAudioCost")]
  [JsonPropertyName("totalOutputAudioCost")]
  public decimal? TotalOutputAudioCost { get; set; }

  [JsonProperty("totalOutputImageCost")]
  [JsonPropertyName("totalOutputImageCost")]
  public decimal? TotalOutputImageCost { get; set; }

  /// <summary>
  /// Token totals are nullable ints, so a total that was never counted is distinct from a count of
  /// zero.
  /// </summary>
  [JsonProperty("totalInputAudioTokens")]
  [JsonPropertyName("totalInputAudioTokens")]
  public int? TotalInputAudioTokens { get; set; }

  [JsonProperty("totalOutputAudioTokens")]
  [JsonPropertyName("totalOutputAudioTokens")]
  public int? TotalOutputAudioTokens { get; set; }

  [JsonProperty("totalOutputImageTokens")]
  [JsonPropertyName("totalOutputImageTokens")]
  public int? TotalOutputImageTokens { get; set; }

  [JsonProperty("totalReasoningTokens")]
  [JsonPropertyName("totalReasoningTokens")]
  public int? TotalReasoningTokens { get; set; }

  [JsonProperty("totalInputTokens")]
  [JsonPropertyName("totalInputTokens")]
  public int? TotalInputTokens { get; set; }

  [JsonProperty("totalOutputTokens")]
  [JsonPropertyName("totalOutputTokens")]
  public int? TotalOutputTokens { get; set; }

  [JsonProperty("totalCachedTokens")]
  [JsonPropertyName("totalCachedTokens")]
  public int? TotalCachedTokens { get; set; }

  [JsonProperty("totalCacheWriteTokens")]
  [JsonPropertyName("totalCacheWriteTokens")]
  public int? TotalCacheWriteTokens { get; set; }

  [JsonProperty("totalTokens")]
  [JsonPropertyName("totalTokens")]
  public int? TotalTokens { get; set; }

  [JsonProperty("totalMessages")]
  [JsonPropertyName("totalMessages")]
  public int? TotalMessages { get; set; }

  /// <summary>Context window size for the current model, in tokens.</summary>
  [JsonProperty("contextWindow")]
  [JsonPropertyName("contextWindow")]
  public int? ContextWindow { get; set; }

  /// <summary>Total tokens currently counted against the context window.</summary>
  [JsonProperty("contextUsed")]
  [JsonPropertyName("contextUsed")]
  public int? ContextUsed { get; set; }

  /// <summary>
  /// Per-contributor context usage in tokens.
  /// </summary>
  [JsonProperty("contextBreakdown", NullValueHandling = NullValueHandling.Ignore)]
  [JsonPropertyName("contextBreakdown")]
  public Dictionary<string, int>? ContextBreakdown { get; set; }

  /// <summary>
  /// ToolCall and ToolResult describe the tool activity this response reports.
  /// </summary>
  [JsonProperty("toolCall")]
  [JsonPropertyName("toolCall")]
  public ToolCallInfo? ToolCall { get; set; }

  [JsonProperty("toolResult")]
  [JsonPropertyName("toolResult")]
  public ToolResultInfo? ToolResult { get; set; }

  [JsonProperty("todoList")]
  [JsonPropertyName("todoList")]
  public AgentTodoList? TodoList { get; set; }

  /// <summary>
  /// Ignored by both serializers, so the stream message stays in process with the response and
  /// never reaches the JSON.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  [Newtonsoft.Json.JsonIgnore]
  public AgentStreamMessage? StreamMessage { get; set; }
}

/// <summary>
/// Approval state for a tool call. Status is written as its enum member name by both serializers,
/// not as a number.
/// </summary>
[PreserveNames]
public class ApprovalInfo
{
  [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
  [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
  public ApprovalStatus Status { get; set; }

  public string? Summary { get; set; }

  public string? RiskLevel { get; set; }

  public AllowableScope? AllowableScope { get; set; }

  /// <summary>
  /// Details and Source are left out of the JSON when null under either serializer, unlike the
  /// other properties in this class.
  /// </summary>
  [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
  [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  public object? Details { get; set; }

  [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
  [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  public string? Source { get; set; }

  /// <summary>
  /// The result a tool decided while its approval was checked; kept in process, never written.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  [Newtonsoft.Json.JsonIgnore]
  public ToolCallResult? ToolCallResult { get; set; }
}

/// <summary>
/// Represents a tool call requiring user approval.
/// </summary>
[PreserveNames]
public class ToolApprovalRequest
{
  /// <summary>
  /// None of these properties declares a JSON name, so the serializer's naming settings decide the
  /// keys.
  /// </summary>
  public string? FunctionName { get; set; }

  public string? DisplayName { get; set; }

  public string? FunctionArguments { get; set; }

  public ApprovalInfo? Approval { get; set; }
}

/// <summary>
/// Every member is a string, ParentItemId included, so ids travel as text without parsing.
/// </summary>
[PreserveNames]
public class AllowableScope
{
  public string? Store { get; set; }

  public string? ParentItemId { get; set; }

  public string? ParentItemPath { get; set; }

  public string? OperationType { get; set; }
}

/// <summary>
/// Only RequiresApproval and Reviewing have explicit JSON names; the other properties follow the
/// serializer's naming settings.
/// </summary>
[PreserveNames]
public class ToolCallInfo
{
  public string? Id { get; set; }

  public string? DisplayName { get; set; }

  public string? Name { get; set; }

  public string? Arguments { get; set; }

  /// <summary>
  /// This index is non-nullable, unlike the response's AssistantMessageIndex, so an unset index
  /// serializes as 0.
  /// </summary>
  public int AssistantMessageIndex { get; set; }

  public Guid? MessageId { get; set; }

  [JsonProperty("requiresApproval")]
  [JsonPropertyName("requiresApproval")]
  public ApprovalInfo? RequiresApproval { get; set; }

  [JsonProperty("reviewing")]
  [JsonPropertyName("reviewing")]
  public bool Reviewing { get; set; }
}

/// <summary>
/// Carries the outcome of one tool call: its call id, result text, optional rich content or error,
/// the arguments used, and timing. No property declares a JSON name.
/// </summary>
[PreserveNames]
public class ToolResultInfo
{
  public string? ToolCallId { get; set; }

  public string? Result { get; set; }

  public string? RichContent { get; set; }

  public string? Error { get; set; }

  public string? FunctionArguments { get; set; }

  public int AssistantMessageIndex { get; set; }

  public Guid? MessageId { get; set; }

  public string? DisplayName { get; set; }

  public string? FunctionName { get; set; }

  /// <summary>
  /// Nullable, so a missing timing differs from a response that took 0 ms.
  /// </summary>
  public int? ResponseTimeMs { get; set; }
}

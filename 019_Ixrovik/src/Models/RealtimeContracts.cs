/*
 * Payloads streamed to clients while an agent runs: tool calls and their results, completion and
 * approval state, cost and token totals, and errors. It also covers run notices for start, status,
 * delta, error, completion and close, plus user messages and execution status. Two payloads pair
 * an AgentId and an integer Seq with an untyped Data object, so their shape varies by event.
 * ToolCallStreamData and ToolResultStreamDataPayload set keys for both Newtonsoft and
 * System.Text.Json, and the last four classes only for Newtonsoft. The rest carry no naming
 * attribute.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    /// <summary>
    /// A smaller form of ToolResultStreamDataPayload with no naming attributes; it lacks MessageId,
    /// RichContent and FunctionArguments.
    /// </summary>
    [PreserveNames]
    public class ToolResultStreamData
    {
        public string ToolCallId { get; set; }
        public string Result { get; set; }
        public string Error { get; set; }
        public string DisplayName { get; set; }
        public string FunctionName { get; set; }
    }

    [PreserveNames]
    public class CompletionStatusData
    {
        public string Status { get; set; }
    }

    [PreserveNames]
    public class ToolApprovalStatusData
    {
        /// <summary>
        /// ApprovedAt and RejectedAt are nullable and the by-fields are strings, so a record can
        /// fill either side or neither.
        /// </summary>
        public string State { get; set; }
        public Guid MessageId { get; set; }
        public string ToolCallId { get; set; }
        public string ApprovedBy { get; set; }
        public string RejectedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public DateTime? RejectedAt { get; set; }
    }

    [PreserveNames]
    public class AgentStatusUpdateData
    {
        public string State { get; set; }
        /// <summary>
        /// Costs are nullable decimals and token counts nullable ints, so an unreported total stays
        /// null instead of reading 0.
        /// </summary>
        public decimal? TotalCost { get; set; }
        public decimal? TotalInputTokenCost { get; set; }
        public decimal? TotalOutputTokenCost { get; set; }
        public decimal? TotalCachedTokenCost { get; set; }
        public decimal? TotalCacheWriteTokenCost { get; set; }
        public int? TotalTokens { get; set; }
        public int? TotalInputTokens { get; set; }
        public int? TotalOutputTokens { get; set; }
        public int? TotalCachedTokens { get; set; }
        public int? TotalCacheWriteTokens { get; set; }
    }

    [PreserveNames]
    public class AgentErrorStatusData
    {
        public string State { get; set; }
        /// <summary>
        /// Typed object, so it accepts any JSON shape.
        /// </summary>
        public object Messages { get; set; }
    }

    [PreserveNames]
    public class AgentRunStartPayload
    {
        public string AgentId { get; set; }
        public string AgentName { get; set; }
        public string StartedBy { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so it reads DateTime.MinValue when unset.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public bool? AutoSelect { get; set; }
        public string ProfileId { get; set; }
        public string ProfileName { get; set; }
    }

    [PreserveNames]
    public class AgentRunStatusPayload
    {
        public string AgentId { get; set; }
        /// <summary>
        /// Seq is a plain int, unlike the nullable Seq on diagnostics events, and Data is untyped.
        /// </summary>
        public int Seq { get; set; }
        public object Data { get; set; }
    }

    [PreserveNames]
    public class AgentRunErrorPayload
    {
        public string AgentId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Error { get; set; }
    }

    [PreserveNames]
    public class AgentRunCompletePayload
    {
        public string AgentId { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// FinalStatus is a free string, not an enum, so no fixed set of values is enforced here.
        /// </summary>
        public string FinalStatus { get; set; }
    }

    [PreserveNames]
    public class AgentRunClosedPayload
    {
        public string AgentId { get; set; }
    }

    [PreserveNames]
    public class ToolCallStreamData
    {
        /// <summary>
        /// Each property names its key for both Newtonsoft and System.Text.Json, so either
        /// serializer uses the same camelCase keys.
        /// </summary>
        [JsonPropertyAttribute("id")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("id")]
        public string Id { get; set; }

        [JsonPropertyAttribute("displayName")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyAttribute("name")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("arguments")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("arguments")]
        public object Arguments { get; set; }

        [JsonPropertyAttribute("messageId")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("messageId")]
        public Guid? MessageId { get; set; }

        /// <summary>
        /// Typed object rather than bool, so it holds whatever value the producer sets, whether a
        /// flag or a structured value.
        /// </summary>
        [JsonPropertyAttribute("requiresApproval")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("requiresApproval")]
        public object RequiresApproval { get; set; }
    }

    [PreserveNames]
    public class ToolResultStreamDataPayload
    {
        [JsonPropertyAttribute("toolCallId")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("toolCallId")]
        public string ToolCallId { get; set; }

        /// <summary>
        /// Nullable, so a result not tied to a message leaves it null.
        /// </summary>
        [JsonPropertyAttribute("messageId")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("messageId")]
        public Guid? MessageId { get; set; }

        [JsonPropertyAttribute("result")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("result")]
        public string Result { get; set; }

        [JsonPropertyAttribute("richContent")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("richContent")]
        public string RichContent { get; set; }

        [JsonPropertyAttribute("error")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("error")]
        public string Error { get; set; }

        [JsonPropertyAttribute("functionArguments")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("functionArguments")]
        public string FunctionArguments { get; set; }

        [JsonPropertyAttribute("displayName")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyAttribute("functionName")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("functionName")]
        public string FunctionName { get; set; }
    }

    [PreserveNames]
    public class AgentRunDeltaPayload
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("seq")]
        public int Seq { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Cost is a nested AgentCostInfo that stays null when unset.
        /// </summary>
        [JsonProperty("cost")]
        public AgentCostInfo Cost { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }
    }

    [PreserveNames]
    public class AgentUserMessagePayload
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        /// <summary>
        /// MessageId is a string here, while the tool payloads use a nullable Guid.
        /// </summary>
        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }
    }

    [PreserveNames]
    public class AgentStartedWithStatusPayload
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        /// <summary>
        /// Status is a plain string, so no fixed set of values is enforced on it here.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    [PreserveNames]
    public class AgentExecutionStatusPayload
    {
        /// <summary>
        /// AgentId is a Guid here, unlike the string AgentId on the other run payloads. StartedAt
        /// and CompletedAt are nullable, so either time can be left empty.
        /// </summary>
        [JsonProperty("agentId")]
        public Guid AgentId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("startedAt")]
        public DateTime? StartedAt { get; set; }

        [JsonProperty("completedAt")]
        public DateTime? CompletedAt { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}

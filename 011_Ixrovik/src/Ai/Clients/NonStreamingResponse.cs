using Newtonsoft.Json;
using Ixrovik.Ai.Functions;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Clients;

public class ChatGptNonStreamingResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("object")]
    public string Object { get; set; }

    [JsonProperty("created")]
    public long Created { get; set; }

    [JsonProperty("model")]
    public string Model { get; set; }

    [JsonProperty("choices")]
    public List<NonStreamingChoice> Choices { get; set; }

    [JsonProperty("provider")]
    public string Provider { get; set; }

    [JsonProperty("service_tier")]
    public string ServiceTier { get; set; }

    [JsonProperty("usage")]
    public GptUsage Usage { get; set; }

    [JsonProperty("error")]
    public ErrorResponse Error { get; set; }
}

/// <summary>
/// The non-streaming reply has a whole message per choice, where the streaming reply has a delta;
/// here finish_reason is a string.
/// </summary>
public class NonStreamingChoice
{
    [JsonProperty("index")]
    public int Index { get; set; }

    [JsonProperty("message")]
    public NonStreamingMessage Message { get; set; }

    [JsonProperty("finish_reason")]
    public string FinishReason { get; set; }
}

public class NonStreamingMessage
{
    [JsonProperty("role")]
    public string Role { get; set; }

    [JsonProperty("content")]
    public string Content { get; set; }

    [JsonProperty("tool_calls")]
    public List<ToolCall> ToolCalls { get; set; }

    [JsonProperty("reasoning")]
    public string Reasoning { get; set; }

    [JsonProperty("reasoning_details")]
    public List<ReasoningDetail> ReasoningDetails { get; set; }
}

/// <summary>
/// Envelope for a fully-received model response, normalized from either the streaming or
/// non-streaming path.
/// </summary>
public class GptResponse
{
    /// <summary>
    /// The upstream usage object serialized as JSON, for callers that need
    /// fields outside completion_tokens/prompt_tokens.
    /// </summary>
    public string ProviderUsageJson { get; set; }

    /// <summary>
    /// The model the endpoint reported for this response (OpenAI-style "model" field).
    /// Null when the provider stream omitted it.
    /// </summary>
    public string ReportedModel { get; set; }

    /// <summary>
    /// The upstream provider that actually served the request (OpenAI-style "provider" field),
    /// when the provider stream reported it. Null when omitted.
    /// </summary>
    public string UpstreamProvider { get; set; }

    /// <summary>
    /// The service_tier this request asked the upstream for, as sent — distinct from
    /// <see cref="ServiceTier"/>, which is what the upstream reported back. Null when the request carried none.
    /// </summary>
    public string RequestedServiceTier { get; set; }

    /// <summary>
    /// The service tier the upstream reported for the request (OpenAI-style "service_tier" field,
    /// e.g. "flex" or "default"), when the provider stream reported it. Null when omitted.
    /// </summary>
    public string ServiceTier { get; set; }

    public string Content { get; set; }

    public List<ToolCall> ToolCalls { get; set; }
    public string Reasoning { get; set; }
    public List<ReasoningDetail> ReasoningDetails { get; set; }

    /// <summary>
    /// Completion tokens the model generated for this response.
    /// </summary>
    public int NumOutputTokens { get; set; }

    /// <summary>
    /// Non-null when the response failed.
    /// </summary>
    public string Error { get; set; }
    /// <summary>
    /// Set apart from Error, so a caller can tell whether any partial output came before a failure.
    /// </summary>
    public bool FailedBeforeOutput { get; set; }
    /// <summary>
    /// These counts default to 0 when usage was absent; unlike ReportedCost, 0 here cannot be told
    /// apart from a missing value.
    /// </summary>
    public int NumInputTokens { get; set; }
    public int NumCachedTokens { get; set; }
    public int NumCacheCreationTokens { get; set; }
    public string FinishReason { get; set; }

    // Billing facts the provider reports directly (usage.cost and
    // usage.cost_details.upstream_inference_*_cost). Null when the stream omitted them.
    public decimal? ReportedCost { get; set; }
    public decimal? ReportedInputCost { get; set; }
    public decimal? ReportedOutputCost { get; set; }
    public int NumInputAudioTokens { get; set; }
    public int NumOutputAudioTokens { get; set; }
    public int NumOutputImageTokens { get; set; }
    public int NumReasoningTokens { get; set; }
}

/// <summary>
/// Record of the function calls the model requested.
/// </summary>
public class FunctionCallContext
{
    /// <summary>
    /// Starts as an empty list, so callers can add to it without a null check.
    /// </summary>
    public List<ExtendedToolCall> ToolCalls { get; set; } = new();
}

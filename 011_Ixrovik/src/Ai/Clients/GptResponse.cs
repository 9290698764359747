using Newtonsoft.Json;
using Ixrovik.Ai.Functions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
namespace Ixrovik.Ai.Clients;


public class ChatGptStreamChunkResponse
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
    public List<ChunkChoice> Choices { get; set; }

    [JsonProperty("error")]
    public ErrorResponse Error { get; set; }

    [JsonProperty("provider")]
    public string Provider { get; set; }

    [JsonProperty("service_tier")]
    public string ServiceTier { get; set; }

    [JsonProperty("usage")]
    public GptUsage Usage { get; set; }
}

/// <summary>
/// Property names match the wire keys directly, since there are no JsonProperty attributes.
/// Nullable fields stay null when the reply omits them, which keeps "absent" apart from 0.
/// </summary>
public class GptUsage
{
    public int completion_tokens { get; set; }
    public int prompt_tokens { get; set; }
    public int total_tokens { get; set; }
    public PromptTokenDetails prompt_tokens_details { get; set; }
    public CompletionTokenDetails completion_tokens_details { get; set; }
    public int? cache_write_tokens { get; set; }
    /// <summary>
    /// A decimal keeps reported money values exact, with no binary rounding.
    /// </summary>
    public decimal? cost { get; set; }
    public CostDetails cost_details { get; set; }
}

public class PromptTokenDetails
{
    public int audio_tokens { get; set; }
    public int video_tokens { get; set; }
    public int? cached_tokens { get; set; }
    public int? cache_write_tokens { get; set; }
    public int? cache_creation_input_tokens { get; set; }
    public int? cache_read_input_tokens { get; set; }
}

public class CompletionTokenDetails
{
    public int reasoning_tokens { get; set; }
    public int image_tokens { get; set; }
    public int audio_tokens { get; set; }
}

public class CostDetails
{
    public decimal? upstream_inference_cost { get; set; }
    public decimal? upstream_inference_prompt_cost { get; set; }
    public decimal? upstream_inference_completions_cost { get; set; }
}

public class ErrorResponse
{
    public string Type { get; set; }
    public string Message { get; set; }
}

public class ChunkChoice
{
    [JsonProperty("delta")]
    public Delta Delta { get; set; }

    [JsonProperty("index")]
    public long Index { get; set; }

    /// <summary>
    /// object rather than string, because a chunk may carry null or a string here.
    /// </summary>
    [JsonProperty("finish_reason")]
    public object FinishReason { get; set; }
}


public class Delta
{
    [JsonProperty("content")]
    public string Content { get; set; }

    [JsonProperty("reasoning")]
    public string Reasoning { get; set; }

    [JsonProperty("tool_calls")]
    public List<ToolCall> ToolCalls { get; set; }

    [JsonProperty("reasoning_details")]
    public List<ReasoningDetail> ReasoningDetails { get; set; }

}

public class ToolCall
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("function")]
    public FunctionCall Function { get; set; }

    /// <summary>
    /// Index identifies which call a streamed fragment belongs to, so that partial name and
    /// argument pieces can be joined per call.
    /// </summary>
    [JsonProperty("index")]
    public int Index { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class ReasoningDetail
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("format")]
    public string Format { get; set; }

    [JsonProperty("index")]
    public int? Index { get; set; }

    [JsonProperty("summary")]
    public string Summary { get; set; }

    [JsonProperty("data")]
    public string Data { get; set; }

    [JsonProperty("text")]
    public string Text { get; set; }

    [JsonProperty("signature")]
    public string Signature { get; set; }
}

/// <summary>
/// A ToolCall that also carries local execution state. Timing, loop-guard and ImageCost fields are
/// JsonIgnore and never sent.
/// </summary>
public class ExtendedToolCall : ToolCall
{
    [JsonIgnore]
    public DateTime? ExecutionStartedAt { get; set; }

    [JsonIgnore]
    public DateTime? ExecutionCompletedAt { get; set; }

    [JsonIgnore]
    public string? ExecutionSource { get; set; }

    [JsonIgnore]
    public int? ResponseTimeMs { get; set; }

    [JsonIgnore]
    public long? ResultBytes { get; set; }

    /// <summary>
    /// Runs the tool and records when it started and ended, how long it took and how big the result
    /// was. The timing fields are set even when execute throws, because they are written in
    /// finally. ResultBytes is only set on success.
    /// </summary>
    public async Task<ToolCallResult> MeasureExecutionAsync(
        Func<Task<ToolCallResult>> execute,
        string source)
    {
        // Start time and source are set before execute runs, so they are present even if it fails.
        ExecutionStartedAt = DateTime.UtcNow;
        ExecutionSource = source;

        var clock = Stopwatch.StartNew();

        try
        {
            var result = await execute();
            // Size is the UTF-8 byte count of the serialized result, so "é" counts as 2. A null
            // serialization counts as 0.
            ResultBytes = System.Text.Encoding.UTF8.GetByteCount(
                ToolCallResultSerializer.Serialize(result) ?? string.Empty);
            return result;
        }
        finally
        {
            ExecutionCompletedAt = DateTime.UtcNow;
            // Elapsed milliseconds are a long; clamping to int.MaxValue keeps the cast from
            // wrapping to a negative number on very long runs.
            ResponseTimeMs = (int)Math.Min(int.MaxValue, clock.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Unlike the fields above, these go into JSON, so they are written out along with the base
    /// ToolCall fields.
    /// </summary>
    [JsonProperty("isCompleted")]
    public bool IsCompleted { get; set; }

    [JsonProperty("result")]
    public string Result { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }

    [JsonIgnore]
    public decimal ImageCost { get; set; }

    // If set (e.g. by the load_skill tool), this content will replace the normal tool
    // response content when constructing the LLM context. This allows tools to inject
    // extra content (such as skill instructions wrapped in XML) into the model input
    // without making it part of the user/assistant displayable message flow.
    [JsonIgnore]
    public object ModelContent { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName { get; set; } // Human-readable description from ToolMetadata.DisplayName

    [JsonProperty("requiresApproval")]
    public bool RequiresApproval { get; set; } // Set when this tool call requires user confirmation before execution

    [JsonIgnore]
    public int? AssistantMessageIndex { get; set; } // The index of the assistant message that contains this tool call, used for correlating tool responses with their originating assistant message during historical correction

    [JsonIgnore]
    public int LastExecutedArgsLength { get; set; } // The args length at the time of the last execution attempt; used by the pre-dispatch loop guard to detect repeated no-op retries of the same call

    [JsonIgnore]
    public bool BlockedByLoopGuard { get; set; } // Set by the pre-dispatch guard when this call was blocked due to a repeated no-op retry
}

public class FunctionCall
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("arguments")]
    public string Arguments { get; set; }

    [JsonProperty("thought_signature", NullValueHandling = NullValueHandling.Ignore)]
    public string ThoughtSignature { get; set; }
}

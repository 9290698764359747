/*
 * Classes that describe the JSON request body for a chat-completions call, serialized with
 * Newtonsoft. GptPayload holds the model, the ChatMessage history, the tools and the request
 * options. Each GptTool wraps a GptFunction whose parameters form a recursive schema tree of
 * GptFunctionParameter and ArrayItems nodes. Attributes drop null members, and the ShouldSerialize
 * methods drop empty required lists.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
namespace Ixrovik.Ai.Clients;

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class GptFunction
{
    public string name { get; set; }
    public string description { get; set; }
    public GptFunctionParameters parameters { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class GptFunctionParameters
{
    public string type { get; set; } = "object";
    /// <summary>
    /// The default empty dictionary means a function with no arguments still serializes an object
    /// schema with empty properties.
    /// </summary>
    public Dictionary<string, GptFunctionParameter> properties { get; set; } = new();
    public List<string> required { get; set; } = new List<string>();

    /// <summary>
    /// Newtonsoft finds this method by the name ShouldSerialize plus the exact property name, so
    /// the lowercase suffix must stay; it keeps an empty or null list from being written as
    /// "required": [].
    /// </summary>
    public bool ShouldSerializerequired()
    {
        return required != null && required.Count > 0;
    }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class GptFunctionParameter
{
    public string type { get; set; }
    public string description { get; set; }
    /// <summary>
    /// With no JsonProperty, the key is written exactly as "default_value".
    /// </summary>
    public object? default_value { get; set; }
    // enum is a JSON schema restriction
    [JsonProperty("enum")]
    public List<string>? Enum { get; set; }
    /// <summary>
    /// Items gives the element schema when type is an array; properties and required nest a child
    /// object schema, and each level can recurse again.
    /// </summary>
    public ArrayItems items { get; set; }
    public Dictionary<string, GptFunctionParameter> properties { get; set; }
    public List<string> required { get; set; }

    public bool ShouldSerializerequired()
    {
        return required != null && required.Count > 0;
    }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class ArrayItems
{
    public string type { get; set; }
    /// <summary>
    /// Each OneOf entry is a complete parameter schema for one allowed element shape.
    /// </summary>
    [JsonProperty("oneOf")]
    public List<GptFunctionParameter> OneOf { get; set; }
    // enum is a JSON schema restriction
    [JsonProperty("enum")]
    public List<string>? Enum { get; set; }

    public Dictionary<string, GptFunctionParameter> properties { get; set; }
    public List<string> required { get; set; }

    public bool ShouldSerializerequired()
    {
        return required != null && required.Count > 0;
    }
}

public class ResponseFormat
{
    public string type { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class GptPayload
{
    /// <summary>
    /// Newtonsoft writes public fields as well as properties, so these fields appear in the body;
    /// model and stream fall back to these defaults unless a caller sets them.
    /// </summary>
    public string model = "gpt-4o";
    /// <summary>
    /// Integer keys become JSON object keys as strings, e.g. {12: 3} is written as {"12": 3}.
    /// </summary>
    public Dictionary<int, int> logit_bias;
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? max_completion_tokens { get; set; }
    public bool stream = true;
    public List<GptTool> tools;
    public List<ChatMessage> messages;
    public ResponseFormat response_format { get; set; }
    public StreamOptions stream_options { get; set; }
    public string reasoning_effort { get; set; }  // "none", "minimal", "low", "medium", "high", or "xhigh"

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? seed { get; set; } // Random seed for deterministic output

    [JsonProperty("provider", NullValueHandling = NullValueHandling.Ignore)]
    public ProviderConfig provider { get; set; }

    [JsonProperty("prompt_cache_key", NullValueHandling = NullValueHandling.Ignore)]
    public string prompt_cache_key { get; set; } // Explicit client-side prompt cache key for OpenAI-style per-user cache affinity

    [JsonProperty("service_tier", NullValueHandling = NullValueHandling.Ignore)]
    public string service_tier { get; set; } // OpenAI-style processing tier; values include default, flex, priority, and scale depending on account/model support.

    // Catch-all for any other parameters not explicitly defined
    [JsonExtensionData]
    public Dictionary<string, JToken> ExtraParameters { get; set; }
}

public class StreamOptions
{
    public bool include_usage { get; set; }
}

public class ProviderConfig
{
    /// <summary>
    /// This serializes as "provider": {"only": [...]}, and the whole provider object is omitted
    /// when it is null.
    /// </summary>
    [JsonProperty("only", NullValueHandling = NullValueHandling.Ignore)]
    public List<string> Only { get; set; }
}

public class GptTool
{
    public string type { get; set; }
    public GptFunction function { get; set; }
}

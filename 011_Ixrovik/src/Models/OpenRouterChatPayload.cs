#nullable disable
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// Payload POSTed to OpenRouter's chat-completions endpoint for an
/// image-generation request.
/// </summary>
[PreserveNames]
public class OpenRouterChatPayload
{
    /// <summary>
    /// The snake_case keys are set by attributes, independent of the C# names.
    /// </summary>
    [JsonProperty("model")]
    public string Model { get; set; }

    [JsonProperty("messages")]
    public OpenRouterMessage[] Messages { get; set; }

    /// <summary>
    /// Sets which output modalities the request asks for.
    /// </summary>
    [JsonProperty("modalities")]
    public string[] Modalities { get; set; }

    [JsonProperty("image_config")]
    public OpenRouterImageConfig ImageConfig { get; set; }

    /// <summary>
    /// False asks for the whole response rather than a stream.
    /// </summary>
    [JsonProperty("stream")]
    public bool Stream { get; set; }
}

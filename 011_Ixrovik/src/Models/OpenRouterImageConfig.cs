#nullable disable
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// OpenRouter <c>image_config</c> payload object.
/// </summary>
[PreserveNames]
public class OpenRouterImageConfig
{
    /// <summary>
    /// Snake_case key set by the attribute.
    /// </summary>
    [JsonProperty("aspect_ratio")]
    public string AspectRatio { get; set; }
}

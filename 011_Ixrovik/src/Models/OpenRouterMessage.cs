#nullable disable
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// One chat message in an OpenRouter chat-completions request. Property
/// names (<c>role</c>, <c>content</c>) are part of the upstream wire
/// contract.
/// </summary>
[PreserveNames]
public class OpenRouterMessage
{
    /// <summary>
    /// Role and content keys fixed by the attributes.
    /// </summary>
    [JsonProperty("role")]
    public string Role { get; set; }

    [JsonProperty("content")]
    public string Content { get; set; }
}

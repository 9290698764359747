using Newtonsoft.Json;

namespace Ixrovik.Personalization;

/// <summary>
/// A condition or action definition a content store offers for personalization rules.
/// </summary>
[PreserveNames]
public sealed class RuleElementDto
{
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>"condition" or "action".</summary>
    [JsonProperty("kind")]
    public string Kind { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }

    /// <summary>The element's rule text, with its parameters as placeholders.</summary>
    [JsonProperty("text")]
    public string Text { get; set; }

    [JsonProperty("parameters")]
    public List<RuleElementParameterDto> Parameters { get; set; }
}

using Newtonsoft.Json;

namespace Ixrovik.Personalization;

/// <summary>
/// One parameter a rule element takes.
/// </summary>
[PreserveNames]
public sealed class RuleElementParameterDto
{
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>The value kind; "tree" and "item" take a content item below RootItemId.</summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>The item a tree or item parameter picks below; empty when the parameter is no lookup.</summary>
    [JsonProperty("rootItemId")]
    public string RootItemId { get; set; }
}

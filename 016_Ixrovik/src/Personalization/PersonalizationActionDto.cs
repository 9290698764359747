using Newtonsoft.Json;

namespace Ixrovik.Personalization;

/// <summary>
/// One action of a rule.
/// </summary>
[PreserveNames]
public sealed class PersonalizationActionDto
{
    [JsonProperty("uid")]
    public string Uid { get; set; }

    /// <summary>The action definition.</summary>
    [JsonProperty("definitionItemId")]
    public string DefinitionItemId { get; set; }

    /// <summary>Parameter values keyed by parameter name.</summary>
    [JsonProperty("parameters")]
    public Dictionary<string, string> Parameters { get; set; }
}

using Newtonsoft.Json;

namespace Ixrovik.Personalization;

/// <summary>
/// A node of a rule's condition tree: a leaf naming a condition definition, or a composite and/or/not group of child nodes.
/// </summary>
[PreserveNames]
public sealed class PersonalizationConditionNodeDto
{
    /// <summary>"leaf" or "composite"; the reader marks a node it cannot represent "unsupported".</summary>
    [JsonProperty("kind")]
    public string Kind { get; set; }

    /// <summary>The condition definition of a leaf.</summary>
    [JsonProperty("definitionItemId")]
    public string DefinitionItemId { get; set; }

    [JsonProperty("uniqueId")]
    public string UniqueId { get; set; }

    /// <summary>Parameter values keyed by parameter name.</summary>
    [JsonProperty("parameters")]
    public Dictionary<string, string> Parameters { get; set; }

    /// <summary>"and", "or" or "not" for a composite node.</summary>
    [JsonProperty("op")]
    public string Op { get; set; }

    [JsonProperty("children")]
    public List<PersonalizationConditionNodeDto> Children { get; set; }
}

using Newtonsoft.Json;

namespace Ixrovik.Personalization;

/// <summary>
/// A component's personalization rules as the editor and the agent read and write them.
/// </summary>
[PreserveNames]
public sealed class PersonalizationRuleSetDto
{
    [JsonProperty("rules")]
    public List<PersonalizationRuleDto> Rules { get; set; } = new();

    /// <summary>Set when the rules cannot be shown or edited faithfully, for example when a rule names an element the store does not offer.</summary>
    [JsonProperty("unsupported")]
    public bool Unsupported { get; set; }

    /// <summary>The rule the editing session shows as active, when one is chosen.</summary>
    [JsonProperty("activeRuleId")]
    public string? ActiveRuleId { get; set; }

    [JsonProperty("unsupportedReasons")]
    public List<string> UnsupportedReasons { get; set; } = new();
}

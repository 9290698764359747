using Newtonsoft.Json;

namespace Ixrovik.Personalization;

/// <summary>
/// One rule: a condition tree and the actions that run when it matches.
/// </summary>
[PreserveNames]
public sealed class PersonalizationRuleDto
{
    [JsonProperty("uid")]
    public string Uid { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("conditions")]
    public PersonalizationConditionNodeDto Conditions { get; set; }

    [JsonProperty("actions")]
    public List<PersonalizationActionDto> Actions { get; set; }

    /// <summary>Set when a condition or action of the rule is not offered by the store.</summary>
    [JsonProperty("unsupported")]
    public bool Unsupported { get; set; }
}

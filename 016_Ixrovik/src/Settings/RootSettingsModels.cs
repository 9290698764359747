using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Settings;

/// <summary>What the root-settings page receives: each setting's effective value, the default it falls back to, and which of them a saved value changes.</summary>
[PreserveNames]
public sealed class RootSettingsAnswer
{
    /// <summary>
    /// The keys are the setting names and the values are display forms: text, bool, int, or a
    /// profile id in "D" format or "".
    /// </summary>
    [JsonProperty("settings")]
    public Dictionary<string, object> Settings { get; set; } = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Holds the same keys as Settings, built from the defaults alone and without the stored
    /// overrides.
    /// </summary>
    [JsonProperty("defaults")]
    public Dictionary<string, object> Defaults { get; set; } = new(System.StringComparer.Ordinal);

    /// <summary>The names that have a stored value.</summary>
    [JsonProperty("customized")]
    public List<string> Customized { get; set; } = new();

    /// <summary>The names this installation cannot change.</summary>
    [JsonProperty("unavailable")]
    public List<string> Unavailable { get; set; } = new();

    /// <summary>
    /// Only number settings have an entry here; Min and Max are both inclusive.
    /// </summary>
    [JsonProperty("ranges")]
    public Dictionary<string, RootSettingsRangeDto> Ranges { get; set; } = new(System.StringComparer.Ordinal);

    [JsonProperty("agentProfiles")]
    public List<RootSettingsProfileOptionDto> AgentProfiles { get; set; } = new();
}

[PreserveNames]
public sealed class RootSettingsRangeDto
{
    [JsonProperty("min")]
    public int Min { get; set; }

    [JsonProperty("max")]
    public int Max { get; set; }
}

[PreserveNames]
public sealed class RootSettingsProfileOptionDto
{
    /// <summary>
    /// The profile id in "D" format, matching the strings shown in Settings and accepted in a save.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Either list may be null or empty, but not both, or the save is refused with "request-empty".
/// </summary>
[PreserveNames]
public sealed class RootSettingsSaveRequest
{
    /// <summary>The values to save, named as the page names them.</summary>
    [JsonProperty("set")]
    public Dictionary<string, JToken> Set { get; set; }

    /// <summary>The names a saved value is dropped for, so their defaults apply.</summary>
    [JsonProperty("reset")]
    public List<string> Reset { get; set; }
}

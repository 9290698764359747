/*
 * Defines one QA check as Newtonsoft.Json maps it. It has an id, a key, a title and instructions,
 * string-typed severity, resolution, target and kind fields with defaults, a revision string
 * starting at "1", and an integer sort order.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class QaCheckDefinition
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// GoalIssueConfigurationMerge rejects a save that changes this key for a check whose id
    /// already exists.
    /// </summary>
    [JsonProperty("key")]
    public string Key { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("instructions")]
    public string Instructions { get; set; }

    /// <summary>
    /// Defaults to false, so a check is active unless the JSON sets it.
    /// </summary>
    [JsonProperty("disabled")]
    public bool Disabled { get; set; }

    [JsonProperty("defaultSeverity")]
    public string DefaultSeverity { get; set; } = "medium";

    [JsonProperty("resolutionMode")]
    public string ResolutionMode { get; set; } = "Decision";

    [JsonProperty("targetMode")]
    public string TargetMode { get; set; } = "Item";

    [JsonProperty("kind")]
    public string Kind { get; set; } = "Review";

    [JsonProperty("implementationRevision")]
    public string ImplementationRevision { get; set; } =
        "1";

    [JsonProperty("sortOrder")]
    public int SortOrder { get; set; }
}

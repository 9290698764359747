/*
 * Holds issue settings that Newtonsoft.Json maps to camel-case names. A new instance starts
 * enabled, titled Issues, with medium default severity and Decision resolution mode, and values
 * absent from the JSON keep these defaults.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class IssuesConfiguration
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonProperty("title")]
    public string Title { get; set; } = "Issues";

    [JsonProperty("defaultSeverity")]
    public string DefaultSeverity { get; set; } = "medium";

    [JsonProperty("resolutionMode")]
    public string ResolutionMode { get; set; } = "Decision";
}

#nullable disable
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// Response shape of <c>Generic/ScrapeWebpage</c>. The trailing three
/// metadata fields are omitted from the payload when null.
/// </summary>
[PreserveNames]
public class ScrapeWebpageResult
{
    public string Url { get; set; }
    public string Selector { get; set; }
    public string Output { get; set; }
    public string Content { get; set; }

    /// <summary>
    /// Omitted when null, so the client must treat a missing key as unknown.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Truncated { get; set; }

    /// <summary>
    /// Total character count before any truncation, when known.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? TotalChars { get; set; }

    /// <summary>
    /// Omitted when null, like the two fields above.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public IReadOnlyList<string> Outline { get; set; }
}

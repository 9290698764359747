#nullable disable
using System.Text.Json.Serialization;

namespace Ixrovik.Models;

/// <summary>
/// Request body for <c>/api/sitecore/GridReference/Resolve</c>. Carries
/// a grid-style <c>reference</c> string and an optional <c>locale</c>.
/// </summary>
[PreserveNames]
public class ResolveReferenceRequest
{
    /// <summary>
    /// The wire names are fixed by the attributes, so renaming these properties leaves the JSON
    /// contract intact.
    /// </summary>
    [JsonPropertyName("reference")]
    public string Reference { get; set; }

    [JsonPropertyName("locale")]
    public string Locale { get; set; }
}

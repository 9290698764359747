using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Summary stored as the tool result JSON; the HTML itself goes to the model content only, and
/// null fields are omitted from the serialized output.
/// </summary>
[PreserveNames]
public class CapturePageDomToolResult
{
    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("scope", NullValueHandling = NullValueHandling.Ignore)]
    public string? Scope { get; set; }

    [JsonProperty("length", NullValueHandling = NullValueHandling.Ignore)]
    public int? Length { get; set; }

    [JsonProperty("truncated", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Truncated { get; set; }

    [JsonProperty("documentTitle", NullValueHandling = NullValueHandling.Ignore)]
    public string? DocumentTitle { get; set; }

    [JsonProperty("preview", NullValueHandling = NullValueHandling.Ignore)]
    public string? Preview { get; set; }
}

using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Reply from the browser dialog: the serialized DOM of the active page iframe, or why it could
/// not be captured.
/// </summary>
[PreserveNames]
public class CapturePageDomResult
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("scope")]
    public string? Scope { get; set; }

    [JsonProperty("html")]
    public string? Html { get; set; }

    [JsonProperty("length")]
    public int? Length { get; set; }

    [JsonProperty("documentTitle")]
    public string? DocumentTitle { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonProperty("requiredContext")]
    public CapturePageTargetContext? RequiredContext { get; set; }

    [JsonProperty("currentContext")]
    public CapturePageTargetContext? CurrentContext { get; set; }

    [JsonProperty("recommendedAction")]
    public string? RecommendedAction { get; set; }
}

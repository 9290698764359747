using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Payload sent to the browser dialog that captures the page DOM; the JSON names are the contract
/// with the client-side capture code.
/// </summary>
[PreserveNames]
public class CapturePageDomParameters
{
    [JsonProperty("viewportWidth")]
    public int? ViewportWidth { get; set; }

    [JsonProperty("viewportHeight")]
    public int? ViewportHeight { get; set; }

    [JsonProperty("targetContext")]
    public CapturePageTargetContext? TargetContext { get; set; }
}

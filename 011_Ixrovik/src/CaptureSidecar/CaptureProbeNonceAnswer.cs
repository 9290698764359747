using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>What the egress probe's GET answers: the nonce of the open probe.</summary>
    [PreserveNames]
    public sealed class CaptureProbeNonceAnswer
    {
        [JsonProperty("nonce")]
        public string Nonce { get; set; }
    }
}

using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>An opened egress probe: the token the worker fetches at the path and the nonce that fetch must return.</summary>
    [PreserveNames]
    public sealed class CaptureProbeOpenedAnswer
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("nonce")]
        public string Nonce { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }
    }
}

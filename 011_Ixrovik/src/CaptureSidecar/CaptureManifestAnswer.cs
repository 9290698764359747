using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>The sidecar build a worker should run and the policy for updating to it.</summary>
    [PreserveNames]
    public sealed class CaptureManifestAnswer
    {
        [JsonProperty("protocolVersion")]
        public int ProtocolVersion { get; set; }

        [JsonProperty("updatePolicy")]
        public string UpdatePolicy { get; set; }

        [JsonProperty("capabilities")]
        public IReadOnlyList<string> Capabilities { get; set; }

        [JsonProperty("release")]
        public bool Release { get; set; }

        [JsonProperty("manifest")]
        public CaptureSidecarManifest Manifest { get; set; }
    }
}

using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>The answer to a pairing: the new worker's id and name, what it may capture and the protocol it speaks.</summary>
    [PreserveNames]
    public sealed class CapturePairedAnswer
    {
        [JsonProperty("workerId")]
        public string WorkerId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("capabilities")]
        public IReadOnlyList<string> Capabilities { get; set; }

        [JsonProperty("protocolVersion")]
        public int ProtocolVersion { get; set; }
    }
}

using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// The browser build a worker installs beside the sidecar, named like the sidecar's own build.
    /// </summary>
    public sealed class CaptureBrowserManifest
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("integrity")]
        public string Integrity { get; set; }

        [JsonProperty("tarball")]
        public string Tarball { get; set; }
    }
}

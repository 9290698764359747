namespace Ixrovik.Models
{
    /// <summary>
    /// Request safe summary for rendering host probes.
    /// </summary>
    [PreserveNames]
    public class HeadlessLayoutPayloadDto
    {
        /// <summary>
        /// Only these four strings are carried in the probe summary.
        /// </summary>
        public string Host { get; set; }

        public string Path { get; set; }

        public string Language { get; set; }

        public string Mode { get; set; }
    }
}

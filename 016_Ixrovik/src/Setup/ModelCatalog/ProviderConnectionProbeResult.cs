namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Result of a direct provider-endpoint connection check.
    /// Secret-free: never echoes the API key or a full token in Message.
    /// </summary>
    public class ProviderConnectionProbeResult
    {
        /// <summary>
        /// ModelCount and HttpStatusCode are nullable because a probe may fail before any response
        /// or model list.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ProbeUrl { get; set; }
        public int? HttpStatusCode { get; set; }
        public int? ModelCount { get; set; }
    }
}

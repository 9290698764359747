namespace Ixrovik.Mcp.OAuth
{
    using System;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Result of fetching and validating a Client ID Metadata document.
    /// </summary>
    public sealed class CimdFetchResult
    {
        /// <summary>Gets or sets the validated client metadata document.</summary>
        public JObject Document { get; set; }

        /// <summary>Gets or sets the error code when validation failed.</summary>
        public string Error { get; set; }

        /// <summary>Gets or sets how long the client document may be cached.</summary>
        public TimeSpan CacheFor { get; set; }
    }
}

using Ixrovik.Settings;

#nullable enable

namespace Ixrovik.Ai
{
    /// <summary>
    /// The resolved auth and endpoint inputs an AI-provider worker needs.
    /// </summary>
    public class AiProviderCredentials
    {
        /// <summary>
        /// The API key.
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>The provider's API endpoint.</summary>
        public string BaseUrl { get; set; }

        /// <summary>The OAuth2 client id.</summary>
        public string ClientId { get; set; }

        /// <summary>The OAuth2 client secret.</summary>
        public string ClientSecret { get; set; }

        /// <summary>The OAuth2 token URL.</summary>
        public string AuthUrl { get; set; }

        /// <summary>The OAuth2 scope; optional.</summary>
        public string Scope { get; set; }

        /// <summary>Whether to use Application Default Credentials (ADC) rather than an API key.</summary>
        public bool UseApplicationDefaultCredentials { get; set; }

        /// <summary>The name of the connection string the worker reads the endpoint from.</summary>
        public string ConnectionStringName { get; set; }

        /// <summary>The cloud workspace this provider's API calls are authorized against.</summary>
        public string WorkspaceId { get; set; }

        /// <summary>
        /// The provider type backing this endpoint.
        /// </summary>
        public string Source { get; set; }
    }
}

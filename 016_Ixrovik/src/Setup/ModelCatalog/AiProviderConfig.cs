/*
 * Holds one AI provider's connection settings as unvalidated, settable strings: endpoint, API key
 * or client-credential pair with auth URL and scope, provider type and workspace. Every member
 * starts null.
 */
namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// The persisted configuration for an AI model provider.
    /// </summary>
    public class AiProviderConfig
    {
        public string ProviderId { get; set; }
        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string AuthUrl { get; set; }
        public string Scope { get; set; }
        public string ProviderType { get; set; }
        public string WorkspaceId { get; set; }
    }
}

/*
 * Holds one AI provider's identifier, endpoint, credential and type as plain settable properties.
 */
namespace Ixrovik.Setup.ModelCatalog
{
    public class AiProviderConfig
    {
        public string ProviderId { get; set; }
        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string ProviderType { get; set; }
    }
}

/*
 * Connection settings for one AI provider: an API key, a base URL, client-credential fields, a
 * default-credentials flag, a connection-string name and a source.
 */
namespace Ixrovik.Ai
{
    public class AiProviderCredentials
    {
        public string ApiKey { get; set; }
        public string BaseUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string AuthUrl { get; set; }
        public string Scope { get; set; }
        public bool UseApplicationDefaultCredentials { get; set; }
        public string ConnectionStringName { get; set; }
        public string Source { get; set; }
    }
}

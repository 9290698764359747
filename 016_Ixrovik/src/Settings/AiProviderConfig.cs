/*
 * Holds the endpoint and credential settings for one AI provider. Clone is a shallow copy, and
 * every property besides Id is an immutable string.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Settings;

public class AiProviderConfig
{
    public SettingsId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; }
    public string ApiKey { get; set; }
    public string ApiBaseUrl { get; set; }
    public string ConnectionStringName { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string AuthUrl { get; set; }
    public string Scope { get; set; }

    public AiProviderConfig Clone() => (AiProviderConfig)MemberwiseClone();
}

using Ixrovik.Settings;

namespace Ixrovik.Ai;

/// <summary>
/// Resolves an AI provider's credentials from configuration WITHOUT ever logging or
/// persisting the raw key. The key lives only in the returned
/// <see cref="AiProviderCredentials"/>; callers must set
/// Authorization/api-key headers promptly and let the instance go.
///
/// Resolution order and source-identity semantics are documented on
/// <see cref="AiProviderSecretResolver"/>. This static type (no injected
/// dependencies) is the source of truth; an optional injected-wrapper interface can
/// be added without changing resolution semantics.
/// </summary>
public interface IAiProviderSecretResolver
{
    /// <summary>Resolves credentials for a provider entry (key + resolved base URL).</summary>
    AiProviderCredentials Resolve(AiProviderConfig providerConfig);

    /// <summary>True only if the named ConnectionStrings entry exists in configuration.
    /// Does NOT parse or expose any key.</summary>
    bool IsConnectionStringConfigured(string connectionStringName);

    /// <summary>Parses (key, uri) out of a named connection string WITHOUT logging or
    /// persisting the key. Each call re-parses at the use site; nothing is memoized
    /// beyond the config system's own binding (which is what swaps on reload).</summary>
    AiProviderCredentials ParseConnectionString(string connectionStringName);

    /// <summary>
    /// Entity-model/SSL-settings-shaped resolution: the key comes from the named
    /// ConnectionStrings entry (if configured); the base URL is the connection
    /// string's OwnUri when present, otherwise the caller-supplied fallback.
    /// </summary>
    AiProviderCredentials ResolveFromConnectionStringName(string connectionStringName, string fallbackBaseUrl);
}

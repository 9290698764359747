using Ixrovik.Settings;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Factory for creating embedding clients based on endpoint configuration.
/// Resolves the appropriate provider by name and creates configured clients.
/// </summary>
public interface IEmbeddingProviderFactory
{
    /// <summary>
    /// Creates an embedding client for the specified endpoint configuration.
    /// The provider is determined by row protocol first, then Kind fallback.
    /// </summary>
    /// <param name="endpoint">IEndpoint containing ApiKey, Endpoint, and other configuration.</param>
    /// <returns>An IEmbeddingClient instance, or null if configuration is invalid.</returns>
    IEmbeddingClient CreateClient(AiProviderConfig endpoint);

    /// <summary>
    /// Gets the provider for a specific endpoint without creating a client.
    /// Returns null when no provider explicitly handles the protocol. The
    /// universal DashScope base URL can be inherited by an unlimited number of
    /// user-defined OpenAI-compatible aliases, so a URL-only match must never
    /// become a provider fallback. Only the deprecated Kind fallback preserves
    /// the tested, live rows whose URLs predate the chat WireProtocol column.
    /// </summary>
    IEmbeddingProvider GetProvider(AiProviderConfig endpoint);
}

using Ixrovik.Settings;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Interface for embedding API provider. Providers enumerate
/// <see cref="WireProtocol"/> values they handle; the factory uses protocol first
/// and only falls back to the deprecated Kind resolver for legacy rows. Build batch
/// capability by chaining the client returned by <see cref="CreateClient"/>.
/// </summary>
public interface IEmbeddingProvider
{
    /// <summary>
    /// Provider identifier (e.g., "gemini", "voyageai", "jina", "togetherai", "mistral").
    /// </summary>
    string ProviderId { get; }

    /// <summary>
    /// Whether this provider supports Batch API for cost-effective bulk embedding.
    /// </summary>
    bool SupportsBatchApi(AiProviderConfig endpoint);

    /// <summary>
    /// Creates an embedding client for the specified endpoint configuration.
    /// </summary>
    /// <param name="endpoint">IEndpoint containing ApiKey, Endpoint, and other configuration.</param>
    /// <returns>An IEmbeddingClient instance, or null if configuration is invalid.</returns>
    IEmbeddingClient CreateClient(AiProviderConfig endpoint);
}

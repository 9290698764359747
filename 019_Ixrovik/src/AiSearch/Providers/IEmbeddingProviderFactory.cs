using Ixrovik.AiSearch.Providers;
using Sitecore.Data.Items;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Both methods pick the provider configured on the endpoint item; the client is IDisposable, so
/// the caller disposes it.
/// </summary>
public interface IEmbeddingProviderFactory
{
    /// <summary>
    /// Creates an embedding client for the provider configured on the endpoint.
    /// </summary>
    /// <param name="endpointItem">The Embedding Endpoint configuration item.</param>
    /// <returns>Embedding client instance configured for the endpoint.</returns>
    IEmbeddingClient CreateClient(Item endpointItem);

    /// <summary>
    /// Gets the provider configured on the endpoint.
    /// </summary>
    /// <param name="endpointItem">The Embedding Endpoint configuration item.</param>
    /// <returns>The embedding provider.</returns>
    IEmbeddingProvider GetProvider(Item endpointItem);
}

using Sitecore.Data.Items;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Provider abstraction for embedding vendors (OpenAI, Anthropic, Ollama, etc.).
/// Each provider implements its own client creation logic based on endpoint configuration.
/// </summary>
public interface IEmbeddingProvider
{
    /// <summary>
    /// Provider identifier (e.g., "openai", "anthropic", "ollama").
    /// Must match the provider selected in the Embedding Endpoint item's SearchEmbeddingProviders field.
    /// </summary>
    string ProviderId { get; }
    
    /// <summary>
    /// Checks if this provider supports batch API operations for the given endpoint.
    /// </summary>
    /// <param name="endpointItem">The Embedding Endpoint configuration item.</param>
    /// <returns>True if batch API is supported, false otherwise.</returns>
    bool SupportsBatchApi(Item endpointItem);
    
    /// <summary>
    /// Creates a new embedding client instance configured with the provided endpoint settings.
    /// Each call returns a new disposable client instance.
    /// </summary>
    /// <param name="endpointItem">The Embedding Endpoint configuration item containing all settings.</param>
    /// <returns>A new embedding client instance configured for the endpoint.</returns>
    IEmbeddingClient CreateClient(Item endpointItem);
}

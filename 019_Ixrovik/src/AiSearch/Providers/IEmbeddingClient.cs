using Sitecore.Data.Items;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Interface for embedding API clients. Implementations should be stateless
/// and disposable to support both one-off instances and IDisposableFactory registration.
/// </summary>
public interface IEmbeddingClient : IDisposable
{
    /// <summary>
    /// Creates an embedding vector for a single input text.
    /// </summary>
    /// <param name="input">Text to embed</param>
    /// <param name="model">Model identifier (e.g., "text-embedding-3-large")</param>
    /// <param name="dimensions">Optional embedding dimensions (must match endpoint configuration)</param>
    /// <returns>Embedding vector as float array</returns>
    Task<float[]> CreateEmbeddingAsync(string input, string model, int? dimensions = null);

    /// <summary>
    /// Creates embedding vectors for multiple input texts in a single API call.
    /// </summary>
    /// <param name="inputs">List of texts to embed</param>
    /// <param name="model">Model identifier (e.g., "text-embedding-3-small")</param>
    /// <param name="dimensions">Optional embedding dimensions (must match endpoint configuration)</param>
    /// <returns>List of embedding vectors in the same order as inputs</returns>
    Task<float[][]> CreateEmbeddingsBatchAsync(IList<string> inputs, string model, int? dimensions = null);
}

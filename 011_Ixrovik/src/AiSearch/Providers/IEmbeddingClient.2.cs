using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Interface for embedding API clients.
/// </summary>
public interface IEmbeddingClient : IDisposable
{
    /// <summary>Creates an embedding for a single text input.</summary>
    /// <param name="input">Text to embed.</param>
    /// <param name="model">Model identifier.</param>
    /// <param name="dimensions">Optional dimension reduction (if model supports it).</param>
    Task<float[]> CreateEmbeddingAsync(string input, string model, int? dimensions = null);

    /// <summary>Creates embeddings for multiple text inputs in a batch.</summary>
    /// <param name="inputs">Texts to embed.</param>
    /// <param name="model">Model identifier.</param>
    /// <param name="dimensions">Optional dimension reduction (if model supports it).</param>
    Task<float[][]> CreateEmbeddingsBatchAsync(IList<string> inputs, string model, int? dimensions = null);
}

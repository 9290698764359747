using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai;

namespace Ixrovik.AiSearch.Providers;

/// <summary>
/// Embedding client that can carry image bytes alongside text in a single endpoint call.
/// Jina V4 is the only implementation today; text-only providers (OpenAI,
/// Voyage, Gemini, TogetherAI, Mistral) continue to throw
/// NotSupportedException via the base IEmbeddingClient so a misconfigured
/// caller fails loudly rather than silently discarding the image. Providers
/// other than JinaEmbeddingClient are expected to refuse multimodal calls for
/// now until provider-specific task formats are implemented.
/// </summary>
public interface IMultimodalEmbeddingClient : IEmbeddingClient
{
    /// <summary>
    /// Embeds a heterogeneous list of text + image inputs under a shared
    /// cross-modal embedding space. Image inputs carry base64 bytes whose
    /// MIME type determines the discriminator the provider sees.
    /// </summary>
    /// <param name="documentPrefix">
    /// Chunk-index documents in provider-level batches are prepended with the
    /// shared document prefix; query embeddings in the same batch are not.
    /// Image inputs remain raw bytes. The prefix is not metadata and requires a
    /// full rebuild to change.</param>
    Task<float[][]> CreateEmbeddingsBatchAsync(
        IList<EmbeddingInput> inputs,
        string model,
        int? dimensions = null,
        string? documentPrefix = null);
}

using System.Threading.Tasks;
using Ixrovik.Search;

namespace Ixrovik.AiSearch;

/// <summary>
/// Resolves embedding generation settings; a missing persisted model falls back to the
/// build-prefixed key and then the resolver default, never to inherited configuration.
/// </summary>
public interface IEmbeddingGenerationResolver
{
    /// <summary>Resolves persisted model/client/prefix settings. A missing persisted
    /// value falls back to the historical build-prefixed key and finally resolver
    /// default; inherited configuration never supplies a missing model.</summary>
    Task<EmbeddingGenerationConfig> ResolveAsync(EmbeddingGeneration generation);

    /// <summary>
    /// Resolves settings for the generation currently active.
    /// </summary>
    Task<EmbeddingGenerationConfig> ResolveActiveAsync();

    /// <summary>
    /// Captures current settings as a generation bound to rebuildId.
    /// </summary>
    EmbeddingGeneration SnapshotCurrentSettings(string rebuildId);
}

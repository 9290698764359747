using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.DependencyInjection;
using Ixrovik.Search;

namespace Ixrovik.AiSearch;

public class EmbeddingSearchService : IEmbeddingSearchService
{
    private readonly IEmbeddingRepository _embeddingRepository;
    private readonly ITraceLog _traceLog;
    private readonly IReadOnlyList<IEmbeddingStoreExclusion> _storeExclusions;

    // storeExclusions is the same shape the indexing service takes, so one
    // registration covers building and the searches a store never satisfies.
    // Null leaves the process-wide registry in force.
    public EmbeddingSearchService(IEmbeddingRepository embeddingRepository = null, ITraceLog traceLog = null, IEnumerable<IEmbeddingStoreExclusion> storeExclusions = null)
    {
        // Falls back to the process-wide service provider, which must already be set up before
        // this service is built.
        _traceLog = traceLog ?? ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
        _embeddingRepository = embeddingRepository ?? new EmbeddingRepository(_traceLog);
        // The exclusions are copied, so later changes to the caller's sequence have no effect
        // here.
        _storeExclusions = storeExclusions is null ? EmbeddingIndexScope.Registered() : new List<IEmbeddingStoreExclusion>(storeExclusions);
    }

    /// <summary>
    /// Runs the embedding query for an already embedded query vector.
    /// </summary>
    public async Task<IList<EmbeddingSearchResult>> QueryAsync(string contentStore, float[] query, IEnumerable<string> refAny, IEnumerable<string> refAll, IEnumerable<string> refNot, int topK = 20, int alpha = 6, int probeClusters = 8, int? generationId = null)
    {
        // Validation runs first, so an invalid store throws even when it is excluded.
        EmbeddingRepository.ValidateStore(contentStore);
        // A store the registration shuts out has no index at all, so a query
        // answers with nothing instead of reading a table it was never built
        // into.
        if (!EmbeddingIndexScope.Indexes(contentStore, _storeExclusions))
        {
            return new List<EmbeddingSearchResult>();
        }
        // With no generation picked, read the active generation, with zero as
        // the fallback when none is active.
        var serving = generationId ?? (await _embeddingRepository.GetActiveGenerationAsync())?.GenerationId ?? 0;
        return await _embeddingRepository.QueryAsync(contentStore, query, refAny, refAll, refNot, topK, alpha, probeClusters, serving);
    }

    /// <summary>
    /// Removes an item's embeddings in every generation table.
    /// </summary>
    public Task RemoveItemAsync(string contentStore, Guid itemId)
    {
        // No exclusion check is made here, so removal still reaches stores the registration shuts
        // out.
        EmbeddingRepository.ValidateStore(contentStore);
        return _embeddingRepository.RemoveEmbeddingsAsync(contentStore, itemId);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Settings;

namespace Ixrovik.Search.Providers {
    /// <summary>
    /// Search provider using semantic vector search.
    /// Uses embeddings from the configured embeddings endpoint for semantic matching.
    /// Finds results based on meaning, not keywords.
    ///
    /// All content access flows through the content contract (Reads/ContractAccess) —
    /// this provider never touches the item layer.
    /// </summary>
    public class AiSearchProvider : ISearchProvider {
        /// <summary>
        /// Escape hatch for unit tests constructing over fakes: resolves a content store to
        /// its registration for scope validation. Null in production, where the authoritative
        /// <see cref="IContentStores"/> passed to the constructor is the source of truth —
        /// see <see cref="SearchService.RequireScope(IContentStores, string, string)"/>.
        /// </summary>
        private readonly Func<string, ContentStoreRegistration> _findRegistration;
        private readonly IEmbeddingSearchService _embeddingSearchService;
        private readonly IAiSearchResultValidator _aiSearchResultValidator;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IEmbeddingProviderFactory _providerFactory;
        private readonly IEmbeddingRepository _embeddingRepository;
        private readonly Ixrovik.AiSearch.IEmbeddingGenerationResolver _generationResolver;
        private readonly Ixrovik.ITraceLog _traceLog;
        // Authoritative store registry. The sole scope/registration source in production.
        private readonly IContentStores _stores;

        public AiSearchProvider(
            IEmbeddingSearchService embeddingSearchService,
            IAiSearchResultValidator aiSearchResultValidator,
            IxrovikSettings ixrovikSettings,
            IEmbeddingProviderFactory providerFactory,
            IEmbeddingRepository embeddingRepository,
            Ixrovik.AiSearch.IEmbeddingGenerationResolver generationResolver,
            Ixrovik.ITraceLog traceLog,
            IContentStores stores,
            Func<string, ContentStoreRegistration> findRegistration = null) {
            _embeddingSearchService = embeddingSearchService;
            _aiSearchResultValidator = aiSearchResultValidator;
            _ixrovikSettings = ixrovikSettings;
            _providerFactory = providerFactory;
            _embeddingRepository = embeddingRepository;
            _generationResolver = generationResolver;
            _traceLog = traceLog;
            // Escape hatch for unit tests over fakes: when a registration seam is supplied it
            // is the scope source and the authoritative store is not needed; otherwise it is required.
            _findRegistration = findRegistration;
            // Exactly one scope source is kept: with a supplied seam the store registry is dropped
            // to null, so RequireScope must test the seam first or it would dereference a null
            // registry.
            _stores = findRegistration == null
                ? (stores ?? throw new ArgumentNullException(nameof(stores)))
                : null;
        }

        /// <summary>Scope validation: the same rule as every other provider
        /// (see SearchService.RequireScope).</summary>
        private void RequireScope(string store, string locale) {
            if (_findRegistration != null) {
                SearchService.RequireScope(_findRegistration, store, locale);
            } else {
                SearchService.RequireScope(_stores, store, locale);
            }
        }

        public string Name => "ai-vector";
        public int Priority => 20;

        public bool CanHandle(SearchContext context) {
            return AiSearchProviderEligibility.CanHandle(context?.NameOnly == true, context?.Query);
        }

        public async Task<IList<SearchResult>> SearchAsync(SearchContext context) {
            var results = new List<SearchResult>();
            var contentStore = context?.DatabaseName;

            // Without a store or locale there is nothing to scope or describe against, so the
            // search yields an empty list rather than failing.
            if (context == null || string.IsNullOrWhiteSpace(contentStore) || string.IsNullOrWhiteSpace(context.LanguageName)) {
                return results;
            }

            try {
                // Scope check for the content store and locale.
                RequireScope(contentStore, context.LanguageName);

                // Filter embeddings by subtree and template (when scoped). A scope that
                // resolves to no filter values cannot match anything.
                var refAny = new List<string>();
                // A scope is present when either list has entries; empty lists count as unscoped
                // and search the whole store.
                bool hasScope = (context.RootGuids != null && context.RootGuids.Count > 0)
                    || (context.TemplateIds != null && context.TemplateIds.Count > 0);
                if (hasScope) {
                    if (context.RootGuids != null) {
                        refAny.AddRange(context.RootGuids.Select(Ixrovik.AiSearch.EmbeddingTags.OfItem));
                    }
                    if (context.TemplateIds != null) {
                        refAny.AddRange(context.TemplateIds
                            .Select(templateId => context.Reads.TypeKeyOf(contentStore, templateId))
                            .Where(key => !string.IsNullOrEmpty(key)));
                    }
                    // Scoped but nothing resolved, for example every template maps to no type key:
                    // return nothing instead of falling back to an unfiltered, wider search.
                    if (refAny.Count == 0) {
                        return results;
                    }
                }

                var generation = await _embeddingRepository.GetActiveGenerationAsync();
                var config = await _generationResolver.ResolveAsync(generation);

                // Vector search needs the embeddings endpoint; without one, skip quietly.
                if (config?.ProviderItem == null) {
                    _traceLog.Warn<AiSearchProvider>("Embeddings endpoint is not configured - skipping AI search");
                    return results;
                }

                var modelName = config.ModelName;
                int? dimensions = config.Dimensions;

                // The configured query prefix is prepended unchanged and the query is lower-cased
                // with the invariant culture, so "Find X" with prefix "query: " becomes "query:
                // find x".
                string processedQuery = (config.QueryPrefix ?? string.Empty) + context.Query.ToLowerInvariant();

                IEmbeddingProvider provider = _providerFactory.GetProvider(config.ProviderItem);
                // The client is disposed when the block ends, including on the early returns
                // inside it.
                using (IEmbeddingClient embeddingClient = provider.CreateClient(config.ProviderItem)) {
                    float[] queryEmbedding;
                    try {
                        queryEmbedding = await embeddingClient.CreateEmbeddingAsync(processedQuery, modelName, dimensions);
                    } catch (Exception embeddingException) {
                        // Expected when the embeddings endpoint is unreachable or mis-configured -
                        // AI search is one of many providers, so degrade gracefully.
                        _traceLog.Warn<AiSearchProvider>($"Embedding provider failed for query - skipping AI search. Error: {embeddingException.Message}");
                        return results;
                    }

                    if (queryEmbedding == null || queryEmbedding.Length == 0) {
                        _traceLog.Warn<AiSearchProvider>("Failed to create query embedding");
                        return results;
                    }

                    // Over-fetch so the downstream relevance validator can filter.
                    int retrievalLimit = Math.Max((context.MaxResults * 3), 50);
                    int efSearchScoped = 6;
                    int fastLaneEfSearch = 8;
                    // The tag filter is passed only when scoped; unscoped searches send null
                    // rather than an empty list.
                    var vectorResults = await _embeddingSearchService.QueryAsync(contentStore, queryEmbedding, hasScope ? refAny : null, null, null, retrievalLimit, efSearchScoped, fastLaneEfSearch, config.GenerationId);

                    // Best-effort: one batched resolution for the hit refs. The contract
                    // check below is authoritative regardless.
                    if (!string.IsNullOrWhiteSpace(context.LanguageName) && context.LanguageName != "*") {
                        // Skipped for the wildcard locale; only hits from this store with a
                        // non-empty id are prefetched, using the current version.
                        await context.Reads.PrefetchAsync(
                            vectorResults
                                .Where(r => string.Equals(r.Store, contentStore, StringComparison.Ordinal) && r.ItemId != Guid.Empty)
                                .Select(r => new ContentRef(r.Store, r.ItemId, context.LanguageName, VersionSelector.Current))
                                .ToList()
                        );
                    }

                    // The visibility barrier: every candidate passes through the shared
                    // contract. The described row is what the caller gets back; the
                    // embedding only nominates by id.
                    foreach (var hit in vectorResults) {
                        // Hits from any other store are dropped even if the search service
                        // returned them.
                        if (!string.Equals(hit.Store, contentStore, StringComparison.Ordinal)) {
                            continue;
                        }
                        var row = context.Reads.Describe(hit.Store, hit.ItemId, context.LanguageName);
                        // The described row must echo both the requested store and locale exactly
                        // (ordinal); a null row or a fallback to another locale excludes the hit.
                        if (row == null || !string.Equals(row.StoreId, hit.Store, StringComparison.Ordinal) || !string.Equals(row.Locale, context.LanguageName, StringComparison.Ordinal)) {
                            continue; // deleted or (not valid for this locale)
                        }
                        // Only an explicit true admits the item; false and null both hide it.
                        if (ContractAccess.MayReadAs(hit.Store, hit.ItemId, context.LanguageName, context.EffectiveUserName) != true) {
                            continue; // no read right for this locale — invisible
                        }
                        results.Add(SearchResult.FromRow(row, Name, hit.Score));
                    }
                }

                // The validator runs only when there is something to filter and the caller has not
                // opted out; it may shrink the list to empty.
                if (!context.SkipValidation && results.Count > 0) {
                    var filtered = await _aiSearchResultValidator.FilterRelevantResultsAsync(context, results);
                    results = filtered.ToList();
                }

                _traceLog.Info<AiSearchProvider>($"AI search returned {results.Count} results for query: {context.Query}");
            } catch (Exception ex) {
                _traceLog.Error<AiSearchProvider>($"AI search failed: {ex.Message}");
            }

            return results;
        }
    }
}

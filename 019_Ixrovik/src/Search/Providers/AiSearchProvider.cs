/*
 * Answers natural-language queries by embedding the lowercased query text with the configured
 * embeddings provider. It then runs a vector query against the embedding search service and turns
 * hits into SearchResults for items that exist in the database. Root and template filters are
 * merged into one list of reference GUIDs for the vector query. Unless SkipValidation is set, the
 * hits are then passed through the AI result validator. Missing configuration, an empty embedding
 * or any exception yields an empty or partial list instead of an error.
 */
using Ixrovik.AiSearch.Providers;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Search.Providers
{
    /// <summary>
    /// Search provider that uses AI embeddings for semantic vector search.
    /// Wraps the existing EmbeddingSearchService and AiSearchResultValidator.
    /// </summary>
    public class AiSearchProvider : ISearchProvider
    {
        private readonly IEmbeddingSearchService _embeddingSearchService;
        private readonly IAiSearchResultValidator _aiSearchResultValidator;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IEmbeddingProviderFactory _providerFactory;
        private readonly ITraceLog _traceLog;

        public AiSearchProvider(
            IEmbeddingSearchService embeddingSearchService,
            IAiSearchResultValidator aiSearchResultValidator,
            IxrovikSettings ixrovikSettings,
            IEmbeddingProviderFactory providerFactory,
            ITraceLog traceLog)
        {
            _embeddingSearchService = embeddingSearchService;
            _aiSearchResultValidator = aiSearchResultValidator;
            _ixrovikSettings = ixrovikSettings;
            _providerFactory = providerFactory;
            _traceLog = traceLog;
        }

        /// <summary>
        /// This name is stamped on every result as SourceProvider, so processors can tell which
        /// provider produced a hit.
        /// </summary>
        public string Name => "ai-vector";

        /// <summary>
        /// SearchService orders providers by ascending Priority and merges their results in that
        /// order. Hits from providers with a lower number therefore come before these.
        /// </summary>
        public int Priority => 20;

        public bool CanHandle(SearchContext context)
        {
            // Can handle any query that doesn't look like a path
            if (string.IsNullOrWhiteSpace(context.Query)) return false;
            // Queries starting with "/" are content paths. SearchService normally resolves those
            // before providers are consulted.
            if (context.Query.StartsWith("/")) return false;

            // Any natural language query is fine
            return true;
        }

        public async Task<IList<SearchResult>> SearchAsync(SearchContext context)
        {
            var results = new List<SearchResult>();

            try
            {
                // The master database is used only when the context has none. SearchService always
                // sets one.
                var db = context.Database ?? Sitecore.Data.Database.GetDatabase("master");

                // Prepare filter lists (includes both roots and templates)
                List<Guid> refAny = null;
                // refAny stays null when neither roots nor templates are given, so the vector
                // query runs unfiltered. When either is present, both kinds of GUID go into one
                // list as refValues.
                if ((context.RootGuids != null && context.RootGuids.Count > 0) ||
                    (context.TemplateIds != null && context.TemplateIds.Count > 0))
                {
                    refAny = new List<Guid>();
                    if (context.RootGuids != null)
                        refAny.AddRange(context.RootGuids);
                    if (context.TemplateIds != null)
                        refAny.AddRange(context.TemplateIds);
                }

                // Get embedding settings
                var settingsContext = context.ContextItem ?? db.GetRootItem();
                // Settings are resolved relative to the context item, or to the database root when
                // there is none. A missing provider item ends the search with an empty list.
                var embeddingsProvider = _ixrovikSettings.GetEmbeddingsProviderItem(settingsContext);

                if (embeddingsProvider == null)
                {
                    _traceLog.Warn<AiSearchProvider>("Embeddings endpoint is not configured - skipping AI search");
                    return results;
                }

                var embeddingsModel = _ixrovikSettings.GetEmbeddingsModelItem(settingsContext);
                // modelName is null when no model item is configured. It is passed to the client
                // as-is.
                var modelName = embeddingsModel?["Model Name"];
                var dimensions = _ixrovikSettings.GetEmbeddingsDimensions(settingsContext);
                // Only the text sent for embedding is lowercased. context.Query itself is left
                // unchanged for the validator and later processors.
                var normalizedQuery = context.Query.ToLowerInvariant();

                // Create embedding using the appropriate provider
                var provider = _providerFactory.GetProvider(embeddingsProvider);
                // The client is disposed as soon as the vector query and item lookups finish,
                // before validation runs.
                using (var embeddingClient = provider.CreateClient(embeddingsProvider))
                {
                    var queryEmbedding = await embeddingClient.CreateEmbeddingAsync(normalizedQuery, modelName, dimensions);

                    if (queryEmbedding == null || queryEmbedding.Length == 0)
                    {
                        _traceLog.Warn<AiSearchProvider>("Failed to create query embedding");
                        return results;
                    }

                    // Query the IVF index
                    var topK = Math.Max(context.MaxResults * 3, 50);
                    // The search over-fetches so that filtering leaves enough hits. MaxResults 20
                    // gives max(60, 50) = 60, while MaxResults 5 gives max(15, 50) = 50.
                    var vectorResults = await _embeddingSearchService.QueryAsync(
                        queryEmbedding,
                        refValues: refAny,
                        cluster: null,
                        index: null,
                        topK: topK);

                    foreach (var r in vectorResults)
                    {
                        // Hits whose item no longer resolves in this database are dropped
                        // silently.
                        var item = db.GetItem(new Sitecore.Data.ID(r.ItemId));
                        if (item != null)
                        {
                            results.Add(new SearchResult
                            {
                                Item = item,
                                ItemId = r.ItemId,
                                Score = r.Score,
                                SourceProvider = Name
                            });
                        }
                    }
                } // end using (embeddingClient)

                // AI validation filtering
                if (!context.SkipValidation && results.Count > 0)
                {
                    // The validator is skipped when there is nothing to check. Its output replaces
                    // the list, so it can drop or reorder hits.
                    results = (await _aiSearchResultValidator.FilterRelevantResultsAsync(context, results)).ToList();
                }

                _traceLog.Info<AiSearchProvider>($"AI search returned {results.Count} results for query: {context.Query}");
            }
            catch (Exception ex)
            {
                // Any exception is logged and the list built so far is returned. That can be an
                // empty list, hits added before the failure, or unvalidated hits if the validator
                // threw.
                _traceLog.Error<AiSearchProvider>("AI search failed: " + ex.Message);
            }

            return results;
        }
    }
}

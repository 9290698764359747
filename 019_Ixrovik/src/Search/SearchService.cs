/*
 * Runs a text query against the master database. Empty queries return no items and "/"-prefixed
 * queries are resolved as a direct item path. Otherwise a SearchContext is built, which parses an
 * optional "|template:" suffix and root item IDs. Every provider that can handle it runs
 * concurrently, and their results are merged in ascending priority order. The merged list then
 * passes through each processor in ascending priority, and the first MaxResults resolved items are
 * returned. A failing provider contributes nothing and a failing processor is skipped, so one
 * fault does not fail the whole search.
 */
using Ixrovik.Logging;
using Sitecore.Data;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Search
{
    /// <summary>
    /// Core search service that orchestrates multiple search providers.
    /// </summary>
    public class SearchService : ISearchService
    {
        private readonly IEnumerable<ISearchProvider> _providers;
        private readonly IEnumerable<ISearchResultProcessor> _processors;
        private readonly ITraceLog _traceLog;

        public SearchService(
            IEnumerable<ISearchProvider> providers,
            IEnumerable<ISearchResultProcessor> processors,
            ITraceLog traceLog)
        {
            // A null provider or processor collection is treated as empty. With no providers,
            // every non-path query then returns an empty list.
            _providers = providers ?? Enumerable.Empty<ISearchProvider>();
            _processors = processors ?? Enumerable.Empty<ISearchResultProcessor>();
            _traceLog = traceLog;
        }

        public async Task<IList<Item>> SearchAsync(Item contextItem, string index, string query, string[] rootItemIds, int maxResults, bool skipValidation)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return new List<Item>();
            }

            // The database is fixed to master here regardless of the index argument. Index is only
            // carried in the context for providers.
            var db = Database.GetDatabase("master");

            // Handle direct path lookup (query starts with /)
            // This bypasses all search providers for content tree navigation
            if (query.StartsWith("/"))
            {
                // A path that does not resolve returns an empty list without consulting any
                // provider.
                var directItem = db.GetItem(query);
                return directItem != null ? new List<Item> { directItem } : new List<Item>();
            }

            // The context is built before CanHandle runs, so providers see the query with any
            // "|template:" suffix already removed.
            var context = BuildSearchContext(contextItem, index, query, rootItemIds, maxResults, skipValidation, db);

            // Find applicable providers
            var applicableProviders = _providers
                .Where(p => p.CanHandle(context))
                .OrderBy(p => p.Priority)
                .ToList();

            // An empty provider list is logged as a warning and returns an empty list.
            if (!applicableProviders.Any())
            {
                _traceLog.Warn<SearchService>($"No search providers can handle query: {query}");
                return new List<Item>();
            }

            // Execute all applicable providers in parallel
            var searchTasks = applicableProviders.Select(provider => ExecuteProviderSafelyAsync(provider, context));
            // WhenAll keeps the order of its inputs, so the arrays arrive in provider priority
            // order even though the providers run concurrently.
            var resultsArrays = await Task.WhenAll(searchTasks);

            // Merge all results
            var allResults = resultsArrays
                .Where(r => r != null)
                .SelectMany(r => r)
                .ToList();

            // Run through processors in order
            var orderedProcessors = _processors.OrderBy(p => p.Priority).ToList();
            foreach (var processor in orderedProcessors)
            {
                try
                {
                    // Each processor receives the previous processor's output.
                    allResults = (await processor.ProcessAsync(allResults, context)).ToList();
                }
                catch (Exception ex)
                {
                    // On failure the list from before this processor is kept and the next
                    // processor runs on it.
                    _traceLog.Error<SearchService>($"Processor {processor.Name} failed: {ex.Message}");
                }
            }

            // Limit results and extract items
            var finalResults = allResults
                .Where(r => r.Item != null)
                .Select(r => r.Item)
                .Take(context.MaxResults)
                .ToList();

            // Results without a resolved Item are dropped before the MaxResults cut, so a null
            // entry never uses up a slot.
            return finalResults;
        }

        private SearchContext BuildSearchContext(
            Item contextItem,
            string index,
            string query,
            string[] rootItemIds,
            int maxResults,
            bool skipValidation,
            Database db)
        {
            // MaxResults is clamped to at least 1. Zero or a negative value, such as an omitted
            // DTO field, yields one result at most.
            var context = new SearchContext
            {
                ContextItem = contextItem,
                Index = index ?? "master",
                OriginalQuery = query,
                Query = query,
                RootItemIds = rootItemIds,
                MaxResults = Math.Max(1, maxResults),
                SkipValidation = skipValidation,
                Database = db
            };

            // Parse template filter if present (format: "query|template:ID1,ID2,ID3")
            if (query.Contains("|template:"))
            {
                // For "cats|template:{A},bad", parts is ["cats", "{A},bad"]. Query becomes "cats"
                // and TemplateIds keeps only {A}. OriginalQuery still holds the full string.
                var parts = query.Split(new[] { "|template:" }, StringSplitOptions.None);
                // If the marker appears twice, there are three parts and the query is left
                // untouched, marker and all.
                if (parts.Length == 2)
                {
                    context.Query = parts[0];
                    var templateIds = parts[1].Split(',');
                    context.TemplateIds = templateIds
                        .Where(ID.IsID)
                        .Select(id => ID.Parse(id).Guid)
                        .ToList();
                }
            }

            // Parse root item IDs into GUIDs
            if (rootItemIds != null && rootItemIds.Length > 0)
            {
                // Strings that ID.IsID rejects are dropped without error. If all are invalid,
                // RootGuids is an empty list and RootItems stays null.
                context.RootGuids = rootItemIds
                    .Where(ID.IsID)
                    .Select(id => ID.Parse(id).Guid)
                    .ToList();

                // Resolve root items
                if (context.RootGuids.Count > 0)
                {
                    // Root GUIDs whose items do not exist in the database are omitted from
                    // RootItems but stay in RootGuids.
                    context.RootItems = context.RootGuids
                        .Select(g => db.GetItem(new ID(g)))
                        .Where(it => it != null)
                        .ToList();
                }
            }

            return context;
        }

        private async Task<IList<SearchResult>> ExecuteProviderSafelyAsync(ISearchProvider provider, SearchContext context)
        {
            try
            {
                // Wrapping each provider here stops one exception from faulting the whole
                // Task.WhenAll.
                return await provider.SearchAsync(context);
            }
            catch (Exception ex)
            {
                // A failed provider is logged and contributes an empty list.
                _traceLog.Error<SearchService>($"Provider {provider.Name} failed: {ex.Message}");
                return new List<SearchResult>();
            }
        }
    }
}

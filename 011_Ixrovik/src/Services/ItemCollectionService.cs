/*
 * Walks every indexable content store depth-first and turns each item it reaches into one record
 * per language, which it hands out in batches. The constructor resolves the stores, the optional
 * store capabilities and the exclusion rules, falling back to the service locator when they are
 * not passed in. CollectAllItemsAsync first takes stores from StoresReadWhole and fills a stack
 * from each store's roots, plus paged query results for collection-shaped roots. It then pops
 * items, skips any it has already seen by store and id, expands each into records for the locales
 * that Languages picks, and pushes the item's same-store children. Progress reports accompany each
 * phase.
 */
using Ixrovik.DependencyInjection;
using Ixrovik.Search;
using Ixrovik.Content.Contracts;
using Ixrovik.Content;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Extensions.Query;
using Ixrovik.Operations;
using Ixrovik.AiSearch;

namespace Ixrovik.Services;

/// <summary>
/// Service for collecting all items from registered content stores through their contracts.
/// </summary>
public class ItemCollectionService
{
    private readonly IContentStores _stores;
    private readonly IContentExtensions? _extensions;
    /// <summary>
    /// Counts language records, not unique items; the size check runs only after all of an item's
    /// languages are added, so a batch can exceed this value.
    /// </summary>
    private const int DefaultBatchSize = 40000;
    /// <summary>
    /// Null means StoresReadWhole asks EmbeddingIndexScope.Registered() for the rules on each call.
    /// </summary>
    private readonly IReadOnlyList<IEmbeddingStoreExclusion>? _storeExclusions;

    /// <summary>
    /// Creates a collection service over the content stores registered with DI.
    /// </summary>
    /// <param name="stores">The content stores to collect. Required.</param>
    /// <param name="extensions">The configured store capabilities, optional.</param>
    /// <param name="storeExclusions">Embedding exclusions already resolved for the catalog, optional.</param>
    public ItemCollectionService(
        IContentStores? stores = null,
        IContentExtensions? extensions = null,
        IEnumerable<IEmbeddingStoreExclusion>? storeExclusions = null)
    {
        // A null argument stays null, which tells StoresReadWhole to fall back to the registered
        // exclusions.
        _storeExclusions = storeExclusions?.ToList();
        // Construction fails when stores are neither passed nor registered; extensions may stay
        // null, and collection-shaped roots then throw during collection.
        _stores = stores ?? ServiceLocator.ServiceProvider?.GetService<IContentStores>()
            ?? throw new InvalidOperationException("Embedding collection requires registered content stores.");
        _extensions = extensions ?? ServiceLocator.ServiceProvider?.GetService<IContentExtensions>();
    }
    
    /// <summary>
    /// Collects all items from the configured stores and sends them to the provided callback in batches.
    /// </summary>
    /// <param name="batchSize">Number of items per batch (default: 40,000)</param>
    /// <param name="onBatchReady">Callback invoked for each completed batch</param>
    /// <param name="progress">Optional progress reporter for detailed status updates</param>
    /// <param name="cancellationToken">Optional cancellation token. When canceled, collection stops.</param>
    public async Task CollectAllItemsAsync(
        int batchSize = DefaultBatchSize, 
        Func<ItemBatch, Task>? onBatchReady = null,
        IProgress<CollectionProgress>? progress = null, 
        CancellationToken cancellationToken = default)
    {
        // totalProcessed counts language records and itemsProcessedCount counts unique items, so
        // for one item in three languages they end at 3 and 1.
        var totalProcessed = 0;
        var batchNumber = 1;
        var currentBatch = new List<ItemInLanguage>();
        var itemsProcessedCount = 0;

        progress?.Report(new CollectionProgress 
        { 
            Phase = "Starting Traversal", 
            Message = "Starting iterative traversal of registered content stores..." 
        });

        // Use a stack for iterative depth-first traversal to avoid stack overflow on very deep/large trees
        var itemsToProcess = new Stack<ContentStub>();

        // All stores are seeded before any item is processed; because the stack is
        // last-in-first-out, the items pushed last are handled first.
        foreach (var store in StoresReadWhole(progress))
        {
            var roots = await ContractBrowseTree.RootsOfAsync(store.Id);
            foreach (var rootReference in roots ?? [])
            {
                // A root that points into another store aborts the whole collection rather than
                // being skipped.
                if (!string.Equals(rootReference.Reference.StoreId, store.Id, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Content root store mismatch.");
                }

                var rootId = rootReference.Reference.ItemId;
                // A root that describes as null or as another store is not pushed, but its
                // collection query below still runs.
                var rootRow = ContractBrowseTree.Describe(store.Id, rootId);
                if (rootRow is not null
                    && string.Equals(rootRow.Reference.StoreId, store.Id, StringComparison.Ordinal))
                {
                    itemsToProcess.Push(rootRow);
                }

                // Other root shapes add only the root itself; their descendants are reached later
                // through child listing.
                if (rootReference.BrowseShape != ContentBrowseRootShape.Collections)
                {
                    continue;
                }

                var query = _extensions?.Of<IEntryQueryExtension>(store.Id);
                // Throws if the query capability is missing or does not serve this root.
                if (query is null || !query.Serves(rootId))
                {
                    throw new InvalidOperationException(
                        "Embedding collection requires the collection query capability for " + store.Id);
                }

                // Pages of 200 are fetched, with each page's continuation sent as the next
                // request's cursor, starting from null.
                string? cursor = null;
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var page = await query.EntriesAsync(new ContentQueryRequest
                    {
                        ScopeId = rootId,
                        Take = 200,
                        Continuation = cursor,
                    }, cancellationToken)
                        ?? throw new InvalidOperationException(
                            "Embedding collection requires the collection query capability for " + store.Id);
                    // A truncated page throws, so the collection never goes on with entries
                    // missing.
                    if (page.Truncated)
                    {
                        throw new InvalidOperationException(
                            "Embedding collection query was truncated for " + store.Id);
                    }

                    foreach (var queryRow in page.Rows)
                    {
                        var queried = ContractBrowseTree.Describe(store.Id, queryRow.Id);
                        if (queried is not null
                            && string.Equals(queried.Reference.StoreId, store.Id, StringComparison.Ordinal))
                        {
                            itemsToProcess.Push(queried);
                        }
                    }
                    // A null continuation marks the last page.
                    if (page.Continuation is null)
                    {
                        break;
                    }
                    // Prevents an endless loop: sending cursor "A" and receiving continuation "A"
                    // again, or a page with no rows that still has a continuation, throws.
                    if (page.Rows.Count == 0 || page.Continuation == cursor)
                    {
                        throw new InvalidOperationException(
                            "Embedding collection query did not advance for " + store.Id);
                    }
                    cursor = page.Continuation;
                }
            }
        }

        // Keyed by store and item id only, so the same item pushed from a root, a query row and a
        // parent is processed once, whatever the stub's locale.
        var visited = new HashSet<ContentItemAddress>();

        while (itemsToProcess.Count > 0)
        {
            // Cancellation here returns quietly without sending the partial batch or the Complete
            // report, whereas the query loop above throws.
            if (cancellationToken.IsCancellationRequested) return;

            var currentItem = itemsToProcess.Pop();
            var storeId = currentItem.Reference.StoreId;
            var itemId = currentItem.Reference.ItemId;

            if (!visited.Add(new ContentItemAddress(storeId, itemId))) continue;

            itemsProcessedCount++;

            // One stub per language version; an item with no usable locale adds no records but is
            // still counted and its children are still visited.
            foreach (var languageItem in SelectLanguageItems(storeId, itemId, currentItem.Reference.Locale))
            {
                if (cancellationToken.IsCancellationRequested) return;

                currentBatch.Add(new ItemInLanguage
                {
                    Store = languageItem.Reference.StoreId,
                    ItemId = languageItem.Reference.ItemId,
                    Name = languageItem.Name,
                    Path = languageItem.Place,
                    TemplateName = languageItem.Schema?.DisplayName,
                    Language = languageItem.Reference.Locale
                });

                totalProcessed++;
            }

            // With a size of 40000, an item with three languages added when the batch holds 39999
            // leaves 40002 records in it.
            if (currentBatch.Count >= batchSize)
            {
                // ToList copies the records, so clearing currentBatch below leaves the handed-out
                // batch intact.
                var batch = new ItemBatch
                {
                    BatchNumber = batchNumber,
                    Items = currentBatch.ToList(),
                    TotalItemsProcessed = totalProcessed
                };

                if (onBatchReady != null)
                {
                    // Awaited, so traversal pauses until the callback finishes.
                    await onBatchReady(batch);
                }

                progress?.Report(new CollectionProgress
                {
                    Phase = "Batch Complete",
                    Message = $"Completed batch {batchNumber} with {currentBatch.Count} items",
                    BatchNumber = batchNumber,
                    ItemsInBatch = currentBatch.Count,
                    TotalItemsProcessed = totalProcessed,
                    CurrentLanguage = currentBatch.Last().Language
                });

                // Cleared only after the report, which reads the count and the last record's
                // language.
                currentBatch.Clear();
                batchNumber++;
            }

            // Queue children of the same store
            var children = await ContractBrowseTree.ChildIdsOfAsync(storeId, itemId, 10000);
            // Children come from the same store; rows that describe as null or as another store
            // are skipped.
            foreach (var childRow in children?.Rows ?? [])
            {
                var child = ContractBrowseTree.Describe(storeId, childRow);
                if (child is null || !string.Equals(child.Reference.StoreId, storeId, StringComparison.Ordinal)) continue;
                // Pushed children are processed before the parent's remaining siblings, which
                // keeps the traversal depth-first.
                itemsToProcess.Push(child);
            }

            // Reports fire on the 100th, 200th and each later hundredth unique item.
            if (itemsProcessedCount % 100 == 0)
            {
                progress?.Report(new CollectionProgress
                {
                    Phase = "Processing Items",
                    Message = $"Processed {itemsProcessedCount:N0} items, {itemsToProcess.Count:N0} remaining in queue. Total language-versions: {totalProcessed:N0}",
                    TotalItemsProcessed = totalProcessed
                });

                // Yield so progress handlers and cancellation can run
                await Task.Yield();
            }
        }

        // Send the remainder as the final batch
        if (currentBatch.Count > 0)
        {
            // The remainder takes the current batch number, which the flush loop had already
            // advanced past the last full batch.
            var final = new ItemBatch
            {
                BatchNumber = batchNumber,
                Items = currentBatch.ToList(),
                TotalItemsProcessed = totalProcessed,
            };
            if (onBatchReady != null)
            {
                await onBatchReady(final);
            }
            progress?.Report(new CollectionProgress
            {
                Phase = "Final Batch",
                Message = $"Completed final batch {batchNumber} with {currentBatch.Count} items",
                BatchNumber = batchNumber,
                ItemsInBatch = currentBatch.Count,
                TotalItemsProcessed = totalProcessed,
            });
        }

        // Reached only when cancellation did not stop the traversal.
        progress?.Report(new CollectionProgress
        {
            Phase = "Complete",
            Message = $"Collection complete. Processed {itemsProcessedCount:N0} unique items with {totalProcessed:N0} total language-versions in {batchNumber} batches",
            TotalItemsProcessed = totalProcessed,
            BatchNumber = batchNumber
        });
    }

    /// <summary>
    /// Yields the content stores whose items may be read whole, each
    /// skipped with a progress note when its backend lists content in
    /// pages or when an embedding exclusion rule declares it out of scope.
    /// </summary>
    private IEnumerable<ContentStore> StoresReadWhole(
        IProgress<CollectionProgress>? progress)
    {
        // Exclusions are resolved once per call, before any store is checked.
        var exclusions = _storeExclusions ?? EmbeddingIndexScope.Registered();
        foreach (var store in _stores.Stores)
        {
            if (!EmbeddingIndexScope.Indexes(store.Id, exclusions))
            {
                progress?.Report(new CollectionProgress
                {
                    Phase = "Store Skipped",
                    Message = $"Store {store.Id} is not indexed for AI search.",
                });
                continue;
            }
            Ixrovik.Content.Contracts.ContentBackend? backend;
            try
            {
                // A store whose backend cannot be resolved is treated as having no backend, and it
                // is not skipped.
                backend = _stores.Resolve(store.Id);
            }
            catch (Exception)
            {
                backend = null;
            }
            // Only a paged listing reach causes a skip; a null backend passes through.
            if (backend?.ListingReach == ContentListingReach.Paged)
            {
                progress?.Report(new CollectionProgress
                {
                    Phase = "Store Skipped",
                    Message = $"Store {store.Id} lists its content in pages and is not read whole; its items are indexed as they are saved.",
                });
                continue;
            }
            // Stores are yielded lazily, so filtering and progress notes interleave with root
            // seeding in the caller.
            yield return store;
        }
    }

    /// <summary>
    /// Picks the language versions of one item through EmbeddingLanguageVersions and, if that
    /// throws any exception, describes the item once per locale instead, keeping only non-null rows
    /// from the same store.
    /// </summary>
    private static IReadOnlyList<ContentStub> SelectLanguageItems(
        string storeId,
        Guid itemId,
        string? ownLocale)
    {
        // Materialized once so the main call and the fallback see the same locale list.
        var locales = Languages(storeId, ownLocale).ToList();
        try
        {
            return Ixrovik.AiSearch.EmbeddingLanguageVersions.Select(storeId, itemId, locales).Items;
        }
        catch (Exception)
        {
            return locales
                .Select(locale => ContractBrowseTree.Describe(storeId, itemId, locale))
                .Where(row => row is not null
                    && string.Equals(row.Reference.StoreId, storeId, StringComparison.Ordinal))
                .ToList()!;
        }
    }

    /// <summary>
    /// Distinct non-empty locale tags: the store's declared set when it
    /// declares one, otherwise just the item's own language.
    /// </summary>
    private static IEnumerable<string> Languages(string storeId, string? ownLocale)
    {
        var declared = ContractSearchReads.DeclaredLocales(storeId);
        // An empty or null declared set falls back to the item's own locale; a null or blank own
        // locale is filtered out next, leaving no locales.
        var locales = declared is { Count: > 0 } ? declared : new[] { ownLocale };
        // Comparison is ordinal, so "en" and "EN" both stay.
        return locales
            .Where(locale => !string.IsNullOrWhiteSpace(locale))
            .Distinct(StringComparer.Ordinal)!;
    }
}

/// <summary>
/// Represents a batch of items to be processed
/// </summary>
public class ItemBatch
{
    /// <summary>
    /// Starts at 1 and rises by one with each full batch.
    /// </summary>
    public int BatchNumber { get; set; }
    public List<ItemInLanguage> Items { get; set; } = new();
    /// <summary>
    /// Cumulative count of language records across all batches up to and including this one.
    /// </summary>
    public int TotalItemsProcessed { get; set; }
}

/// <summary>
/// Represents an item in a specific language
/// </summary>
public class ItemInLanguage
{
    /// <summary>
    /// Taken from the store id of the language version's reference.
    /// </summary>
    public required string Store { get; set; }
    public required Guid ItemId { get; set; }
    public required string Name { get; set; }
    public required string Path { get; set; }
    public string? TemplateName { get; set; }
    /// <summary>
    /// Taken from the locale of the language version's reference.
    /// </summary>
    public required string Language { get; set; }
}

/// <summary>
/// Represents a specific version of a content item
/// </summary>
public class ItemVersion
{
    public int VersionNumber { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// Represents progress information for item collection
/// </summary>
public class CollectionProgress
{
    /// <summary>
    /// Set to one of the fixed phase names, such as "Starting Traversal", "Store Skipped" or
    /// "Complete".
    /// </summary>
    public string Phase { get; set; }
    public string Message { get; set; }
    public int? BatchNumber { get; set; }
    public int? ItemsInBatch { get; set; }
    /// <summary>
    /// Cumulative language records, as on ItemBatch, not unique items.
    /// </summary>
    public int? TotalItemsProcessed { get; set; }
    public string? CurrentLanguage { get; set; }
}

#nullable enable
using System.Collections.Concurrent;
using Ixrovik.Changes;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.TreeIndicators;
/// <summary>
/// Cache for validation results.
/// Caches results per item+language+version combination.
/// Invalidates when items are modified, as reported by content events.
/// </summary>
public class ValidationResultCache
{
    private readonly TimeSpan _maxAge;
    /// <summary>
    /// The key is a store, item, language and version; the store and language parts are lowercased.
    /// </summary>
    private readonly ConcurrentDictionary<(string Database, Guid ItemId, string Language, int Version), CachedValidationResult> _cache = new();

    private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(30);

    public ValidationResultCache(TimeSpan? maxAge = null, IContentEventBus? contentEvents = null)
    {
        _maxAge = maxAge ?? DefaultMaxAge;

        // Subscribe to the pipeline so direct writes and REST writes both invalidate.
        (contentEvents ?? ContentEventBus.Instance).Subscribe<ContentItemEvent>(
            ContentEventPhase.Invalidation, OnItemEvent);

        (contentEvents ?? ContentEventBus.Instance).Subscribe<ContentStoreInvalidatedEvent>(
            ContentEventPhase.Invalidation, invalidated => ClearStore(invalidated.StoreName));

        TraceLogResolver.Resolve().Debug<ValidationResultCache>("[ValidationResultCache] Initialized and subscribed to content events");
    }

    /// <summary>
    /// Tries to get a cached validation result for an item at a specific version.
    /// </summary>
    public bool TryGet(string? databaseName, Guid itemId, string? languageName, int version, out IndicatorItemResult? result)
    {
        result = null;

        var key = Key(databaseName, itemId, languageName, version);
        if (_cache.TryGetValue(key, out var cached))
        {
            // Expired entries are removed lazily, when they are read.
            if (DateTime.UtcNow - cached.CachedAtUtc > _maxAge)
            {
                _cache.TryRemove(key, out _);
                return false;
            }

            result = cached.Result;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Caches a validation result for an item at a specific version.
    /// </summary>
    public void Set(string? databaseName, Guid itemId, string? languageName, int version, IndicatorItemResult result)
    {
        _cache[Key(databaseName, itemId, languageName, version)] = new CachedValidationResult
        {
            Result = result,
            CachedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Invalidates cached results for an item (all languages and versions).
    /// </summary>
    public void Invalidate(string? databaseName, Guid itemId)
    {
        // Lowercased the same way Key does, or the lookup would miss entries.
        var normalizedDb = (databaseName ?? "").ToLowerInvariant();
        var keysToRemove = _cache.Keys
            .Where(k => k.ItemId == itemId && k.Database == normalizedDb)
            .ToList();

        foreach (var key in keysToRemove)
        {
            _cache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Null store or language is stored as an empty string, so null and "" share entries.
    /// </summary>
    private static (string Database, Guid ItemId, string Language, int Version) Key(
        string? db, Guid id, string? lang, int version) =>
        ((db ?? "").ToLowerInvariant(), id, (lang ?? "").ToLowerInvariant(), version);
    /// <summary>
    /// Clears the entire cache.
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
        TraceLogResolver.Resolve().Debug<ValidationResultCache>("[ValidationResultCache] Cache cleared");
    }

    /// <summary>
    /// Clears cached validation for one managed content store.
    /// </summary>
    public void ClearStore(string? storeName)
    {
        var normalized = (storeName ?? "").ToLowerInvariant();
        foreach (var key in _cache.Keys.Where(key => key.Database == normalized).ToList())
        {
            _cache.TryRemove(key, out _);
        }
    }

    public int Count => _cache.Count;

    private void OnItemEvent(ContentItemEvent contentEvent)
    {
        try
        {
            // A change to a template or validation rule can affect any cached result,
            // so the whole cache is cleared.
            if (contentEvent.TemplateId == new Guid("ab86861a-6030-46c5-b394-e8f99e8b87db") ||
                contentEvent.TemplateId == new Guid("455a3e98-a627-4b40-8035-e683a0331ac7") ||
                contentEvent.Path is not null && IsMetadataPlace(contentEvent))
            {
                Clear();
                return;
            }

            // Without a template or path the item's scope is unknown, so its whole store is
            // dropped.
            if (contentEvent.TemplateId == Guid.Empty || contentEvent.Path is null)
            {
                ClearStore(contentEvent.StoreName);
                return;
            }

            // A delete that lists a subtree drops every item in it; other events drop only the
            // item itself.
            var removed = contentEvent is ContentItemDeletedEvent deleted && deleted.SubtreeIds.Count > 0
                ? (IReadOnlyList<Guid>)deleted.SubtreeIds
                : [contentEvent.ItemId];
            foreach (var id in removed)
            {
                Invalidate(contentEvent.DatabaseName, id);
            }
        }
        catch (Exception ex)
        {
            TraceLogResolver.Resolve().Error<ValidationResultCache>("[ValidationResultCache] Error in OnItemEvent", ex);
        }
    }

    private static bool IsMetadataPlace(ContentItemEvent contentEvent)
    {
        var storeId = ContractBrowseTree.StoreIdNamed(contentEvent.StoreName);
        // An unknown store name counts as not a metadata place.
        if (storeId is null) return false;

        // Templates count only strictly below their root; validation rules count at the root as
        // well.
        return StorePlaces.IsBelow(contentEvent.Path, StorePlaces.Of(storeId, StorePlace.Templates)) ||
               StorePlaces.IsAtOrBelow(contentEvent.Path, StorePlaces.Of(storeId, StorePlace.ValidationRules));
    }

    private sealed class CachedValidationResult
    {
        public IndicatorItemResult? Result { get; set; }
        public DateTime CachedAtUtc { get; set; }
    }
}

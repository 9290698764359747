using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixrovik.Changes;
using Ixrovik.Operations;

#nullable disable
namespace Ixrovik.Utils;

/// <summary>
/// Event-invalidated, one-entry-per-key cache for item-derived convention state (layouts,
/// placeholders, presentations). It is invalidated from the content backend's own change
/// feed. Transient backend failures are not cached: the next access retries.
/// </summary>
[PreserveNames]
public class SimpleItemCache<TKey, TValue>
{
    /// <summary>
    /// One entry per key. Entries never expire; only Clear removes them, either on a matching
    /// change event or a store invalidation.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, CacheEntry> _entries = new();
    private readonly Func<TKey, TValue> _valueFactory;
    private readonly HashSet<Guid> _templateIds;
    private readonly bool _includeInheritedTemplates;
    private readonly string _name;
    private readonly Func<string, bool> _ownsStore;

    /// <summary>
    /// Watches several content-type families with one cache. By default item types are
    /// matched exactly. Set <paramref name="includeInheritedTemplates"/> when the listed
    /// template IDs are base/marker schemas and every page type that inherits from them
    /// should invalidate the cache.
    /// </summary>
    public SimpleItemCache(string name, IEnumerable<Guid> templateIds,
        bool includeInheritedTemplates, Func<TKey, TValue> valueFactory,
        IContentEventBus contentEvents = null, Func<string, bool> ownsStore = null)
    {
        // ownsStore null means events from every store are handled.
        _name = name ?? nameof(SimpleItemCache<TKey, TValue>);
        _ownsStore = ownsStore;
        _valueFactory = valueFactory ?? throw new ArgumentNullException(nameof(valueFactory));
        _templateIds = new HashSet<Guid>(templateIds ?? Enumerable.Empty<Guid>());
        _includeInheritedTemplates = includeInheritedTemplates;

        (contentEvents ?? ContentEventBus.Instance)
            .Subscribe<ContentItemEvent>(ContentEventPhase.Invalidation, OnItemEvent);
        (contentEvents ?? ContentEventBus.Instance)
            .Subscribe<ContentStoreInvalidatedEvent>(ContentEventPhase.Invalidation,
                OnStoreInvalidated);
    }

    /// <summary>Returns the cached value, building it with the factory on a miss.</summary>
    public TValue GetValue(TKey key)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));
        // A factory that throws adds no entry, so the next read retries. Under concurrent misses
        // the factory may run more than once for a key, and only one result is kept.
        return _entries.GetOrAdd(
            key,
            k => new CacheEntry { Value = _valueFactory(k), CreatedAtUtc = DateTime.UtcNow }).Value;
    }

    public void Clear()
    {
        _entries.Clear();
    }

    private void OnStoreInvalidated(ContentStoreInvalidatedEvent invalidated)
    {
        // A whole-store invalidation clears everything, unless ownsStore says the store belongs to
        // someone else.
        if (_ownsStore != null && !_ownsStore(invalidated.StoreName))
            return;
        Clear();
    }

    private void OnItemEvent(ContentItemEvent contentEvent)
    {
        // With no template IDs and no inheritance matching, item events never clear the cache.
        if (_templateIds.Count == 0 && !_includeInheritedTemplates) return;
        if (_ownsStore != null && !_ownsStore(contentEvent.DatabaseName)) return;

        // An event without a template ID cannot be matched to a family, so the cache is cleared to
        // be safe.
        if (contentEvent.TemplateId == Guid.Empty)
        {
            Clear();
            return;
        }

        // Exact template matches clear without any lookup.
        if (_templateIds.Contains(contentEvent.TemplateId))
        {
            Clear();
            return;
        }

        if (!_includeInheritedTemplates)
            return;

        // Only pay for a template lookup when the event may concern one of the watched
        // families. Other content-administration events stop at the exact ID comparison.
        string storeId = ContractBrowseTree.StoreIdNamed(contentEvent.DatabaseName);
        // An unknown store name or an item that cannot be described is ignored rather than
        // clearing the cache.
        var stub = storeId == null ? null : ContractBrowseTree.Describe(
            storeId, contentEvent.ItemId);
        if (stub != null && IsWatchedType(storeId, stub.Type))
            Clear();
    }

    private bool IsWatchedType(string storeId, string typeKey)
    {
        // Inheritance matching still needs at least one watched base ID. An empty set never
        // matches here.
        if (_templateIds.Count == 0 || string.IsNullOrEmpty(typeKey))
            return false;

        return _templateIds.Any(templateId =>
            ContractTypes.IsOrInherits(storeId, typeKey, templateId));
    }

    private sealed class CacheEntry
    {
        public TValue Value;
        public DateTime CreatedAtUtc;
    }
}

using System.Collections.Concurrent;
using Ixrovik.Media;

namespace Ixrovik.Contentful;

/// <summary>
/// The media upload journal of a provider given no durable one: rows live as long as the process,
/// keyed by provider, store and item id, so an upload interrupted by a restart is not resumed.
/// </summary>
internal sealed class InMemoryContentMediaSagaJournal : IContentMediaSagaJournal
{
    private readonly ConcurrentDictionary<(string Provider, string Store, Guid ItemId), MediaUploadSagaState> _rows = new();

    public void Upsert(MediaUploadSagaState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _rows[(state.ProviderName, state.Store, state.ItemId)] = state;
    }

    public MediaUploadSagaState? Get(string providerName, string store, Guid itemId) =>
        _rows.TryGetValue((providerName, store, itemId), out var state) ? state : null;

    public IReadOnlyList<MediaUploadSagaState> Load(string providerName, string store) =>
        _rows.Where(row => row.Key.Provider == providerName && row.Key.Store == store)
            .Select(row => row.Value)
            .ToList();

    public void Remove(string providerName, string store, Guid itemId) =>
        _rows.TryRemove((providerName, store, itemId), out _);
}

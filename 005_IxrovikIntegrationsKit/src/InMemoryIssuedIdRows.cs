/*
 * Keeps issued-id rows in memory keyed by store and item, and FindAsync looks them up by item
 * within one store. The first row stored for a key stays, and later rows for that key are ignored.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace Ixrovik.Integrations.Kit;

public sealed class InMemoryIssuedIdRows : IIssuedIdRows
{
    private readonly ConcurrentDictionary<(string StoreId, Guid ItemId), IssuedId> _rows = new();
    private int _inserted;

    public int Inserted => Volatile.Read(ref _inserted);

    public IReadOnlyCollection<IssuedId> Rows => _rows.Values.ToArray();

    public Task UpsertAsync(IReadOnlyCollection<IssuedId> rows, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var row in rows)
        {
            // TryAdd leaves an existing row untouched even when its native id differs, and
            // Inserted grows only for new keys.
            if (_rows.TryAdd((row.StoreId, row.ItemId), row))
                Interlocked.Increment(ref _inserted);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyDictionary<Guid, IssuedId>> FindAsync(string storeId,
        IReadOnlyCollection<Guid> itemIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        cancellationToken.ThrowIfCancellationRequested();

        // Repeated ids are collapsed first so ToDictionary never meets a duplicate key, and ids
        // with no row are simply absent from the result.
        IReadOnlyDictionary<Guid, IssuedId> found = itemIds.Distinct()
            .Select(id => _rows.TryGetValue((storeId, id), out var row) ? row : null)
            .Where(row => row is not null)
            .ToDictionary(row => row!.ItemId, row => row!);
        return Task.FromResult(found);
    }
}

/*
 * Binds proposed native ids to items through the row store. It drops exact duplicates, withholds
 * items proposed with more than one native id, and upserts the rest. It then reads back the
 * holders per store and sorts each proposal into bound or conflict. Because upsert never replaces
 * a stored row, an earlier binding wins and a differing proposal surfaces as a conflict.
 */
using System.Linq;

namespace Ixrovik.Integrations.Kit;

public sealed record IssuedId(string StoreId, Guid ItemId, byte Kind, string NativeId);

public sealed record IssuedIdConflict(IssuedId Proposed, IssuedId Holder);

public sealed record IssuedIdBindingResult(IReadOnlyList<IssuedId> Bound, IReadOnlyList<IssuedIdConflict> Conflicts)
{
    public static IssuedIdBindingResult Empty { get; } = new([], []);
}

public sealed class IssuedIdBindings
{
    private readonly IIssuedIdRows _rows;

    public IssuedIdBindings(IIssuedIdRows rows)
    {
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
    }

    public async Task<IssuedIdBindingResult> BindAsync(IReadOnlyCollection<IssuedId> proposed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        if (proposed.Count == 0)
            return IssuedIdBindingResult.Empty;

        var distinct = proposed.Distinct().ToArray();
        // Only NativeId is compared, ordinally, so rows that differ in Kind alone are not
        // ambiguous.
        var ambiguous = distinct
            .GroupBy(row => (row.StoreId, row.ItemId))
            .Where(group => group.Select(row => row.NativeId).Distinct(StringComparer.Ordinal).Count() > 1)
            .Select(group => group.Key)
            .ToHashSet();

        await _rows.UpsertAsync(distinct.Where(row => !ambiguous.Contains((row.StoreId, row.ItemId))).ToArray(),
            cancellationToken).ConfigureAwait(false);

        var bound = new List<IssuedId>();
        var conflicts = new List<IssuedIdConflict>();
        foreach (var store in distinct.GroupBy(row => row.StoreId, StringComparer.Ordinal))
        {
            var holders = await _rows.FindAsync(store.Key,
                store.Select(row => row.ItemId).Distinct().ToArray(),
                cancellationToken).ConfigureAwait(false);
            // Ambiguous rows were not written, so with no prior holder each variant becomes a
            // conflict. With a stored "a", proposals "a" and "b" for one item give one bound row
            // and one conflict.
            foreach (var row in store)
            {
                if (holders.TryGetValue(row.ItemId, out var holder)
                    && string.Equals(holder.NativeId, row.NativeId, StringComparison.Ordinal))
                {
                    // The stored holder is returned, so its Kind may differ from the proposal's.
                    bound.Add(holder);
                    continue;
                }
                conflicts.Add(new IssuedIdConflict(row, holder!));
            }
        }
        return new IssuedIdBindingResult(bound, conflicts);
    }

    public Task<IReadOnlyDictionary<Guid, IssuedId>> ResolveAsync(string storeId, IReadOnlyCollection<Guid> itemIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(itemIds);
        return _rows.FindAsync(storeId, itemIds, cancellationToken);
    }
}

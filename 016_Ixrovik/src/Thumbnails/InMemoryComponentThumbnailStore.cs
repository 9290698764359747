/*
 * Stores thumbnail rows in memory, keyed by scope and type id, with optimistic concurrency. A
 * write succeeds only when the caller's expected revision matches the stored one, and the stored
 * revision then rises by one. Reads go directly to the concurrent dictionary without the write
 * lock, and Reads counts FindAsync calls.
 */
using System.Collections.Concurrent;

namespace Ixrovik.Thumbnails;

/// <summary>
/// In-memory store with the aggregate's atomic revision behavior.
/// </summary>
public sealed class InMemoryComponentThumbnailStore : IComponentThumbnailStore
{
    private readonly ConcurrentDictionary<(string ScopeKey, string TypeId), ComponentThumbnailRecord> _rows = new();
    private readonly object _write = new();
    public int Reads;

    public Task<IReadOnlyDictionary<string, ComponentThumbnailRecord>> FindAsync(
        string scopeKey, IReadOnlyCollection<string> typeIds, CancellationToken cancellationToken = default)
    {
        ComponentThumbnailKeys.Required(scopeKey, nameof(scopeKey));
        if (typeIds is null) throw new ArgumentNullException(nameof(typeIds));
        Interlocked.Increment(ref Reads);
        var rows = new Dictionary<string, ComponentThumbnailRecord>(StringComparer.Ordinal);
        foreach (var id in typeIds)
        {
            // Blank or missing type ids are left out of the result, so it holds only ids that have
            // rows.
            if (!string.IsNullOrWhiteSpace(id) && _rows.TryGetValue((scopeKey, id), out var record)) rows[id] = record;
        }
        return Task.FromResult<IReadOnlyDictionary<string, ComponentThumbnailRecord>>(rows);
    }

    public Task<ComponentThumbnailWriteResult> SetAsync(ComponentThumbnailChange change, CancellationToken cancellationToken = default)
    {
        if (change is null) throw new ArgumentNullException(nameof(change));
        // The lock makes the compare and the replace a single step across concurrent writers.
        lock (_write)
        {
            var key = (change.ScopeKey, change.TypeId);
            // A missing row has revision 0, so creating a row requires an expected revision of 0.
            var current = _rows.TryGetValue(key, out var old) ? old.Revision : 0L;
            // On a mismatch nothing is written and the current revision is returned; for example,
            // expecting 2 when 3 is stored gives Stale(3).
            if (current != change.ExpectedRevision) return Task.FromResult(ComponentThumbnailWriteResult.Stale(current));
            var next = current + 1L;
            _rows[key] = new(change.ScopeKey, change.TypeId, change.MediumId, change.AlternateText, next, change.ModifiedBy, change.ModifiedUtc);
            return Task.FromResult(ComponentThumbnailWriteResult.Accepted(next));
        }
    }
}

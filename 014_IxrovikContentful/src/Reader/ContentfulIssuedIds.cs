using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Ixrovik.Integrations.Kit;

using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful.Reader;

/// <summary>
/// Contentful's deterministic ids, as rows another reader may find them. Every lookup reads these
/// rows on a miss; the writes are queued and written in batches behind a flush. The ids already
/// known are bounded: past their capacity they are forgotten and read from the rows again.
/// </summary>
public sealed class ContentfulIssuedIds
{
    private const int MaximumBatch = 500;

    private readonly ConcurrentDictionary<(string StoreId, Guid ItemId), ContentfulIssuedId> _known = new();
    private readonly ConcurrentQueue<ContentfulIssuedId> _pending = new();
    private readonly SemaphoreSlim _flush = new(1, 1);
    private readonly IIssuedIdRows _rows;
    private readonly ILogger? _logger;
    private readonly bool _background;
    private readonly int _knownCapacity;
    private int _scheduled;

    public ContentfulIssuedIds(
        IIssuedIdRows rows,
        ILogger? logger = null,
        bool background = true,
        int knownCapacity = 200000)
    {
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
        _logger = logger;
        _background = background;
        _knownCapacity = knownCapacity;
    }

    public int Pending => _pending.Count;

    public void Issue(string storeId, ContentfulIssuedIdKind kind, string sysId, string? fileUrl = null)
    {
        // Blank input is ignored rather than thrown, unlike ContentfulIssuedId.For, so link walks
        // can pass an empty id.
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(sysId))
            return;

        // An asset without its file cannot name a blob.
        if (kind == ContentfulIssuedIdKind.Blob && string.IsNullOrWhiteSpace(fileUrl))
            return;

        var id = ContentfulIssuedId.For(storeId, kind, sysId, fileUrl);

        // A GUID shaped sys id gets no row.
        if (id.IsGuidShaped)
            return;

        // Past capacity the whole known set is dropped at once, not trimmed; later lookups fall
        // back to the rows and ids may be queued again.
        if (_known.Count >= _knownCapacity)
            _known.Clear();

        // An id already known is not queued twice, which keeps repeated issues of one resource to
        // a single write.
        if (!_known.TryAdd((id.StoreId, id.ItemId), id))
            return;

        _pending.Enqueue(id);

        // The flag lets only one background flush be scheduled at a time; a foreground owner calls
        // FlushAsync itself.
        if (!_background || Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0)
            return;

        // The task is not awaited, so a failing flush surfaces only as the logged warning inside
        // FlushAsync.
        _ = Task.Run(async () =>
        {
            try { await FlushAsync().ConfigureAwait(false); }
            finally { Volatile.Write(ref _scheduled, 0); }

            // A queue that grew while the last write ran is worked off here, not waited on.
            if (!_pending.IsEmpty && Interlocked.CompareExchange(ref _scheduled, 1, 0) == 0)
            {
                try { await FlushAsync().ConfigureAwait(false); }
                finally { Volatile.Write(ref _scheduled, 0); }
            }
        });
    }

    /// <summary>
    /// Every known sys id a whole-item fetch returned, for the resources an item refers to
    /// without carrying (assets).
    /// </summary>
    public void IssueMany(string storeId, IEnumerable<(ContentfulIssuedIdKind Kind, string SysId)> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        foreach (var (kind, sysId) in ids)
            Issue(storeId, kind, sysId);
    }

    /// <summary>
    /// <see cref="IssueMany"/>, naming a blob's file for the rows that issue one: a blob row
    /// without the name of its file could not be issued at all.
    /// </summary>
    public void IssueAll(string storeId, IEnumerable<(ContentfulIssuedIdKind Kind, string SysId, string? FileUrl)> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        foreach (var (kind, sysId, fileUrl) in ids)
            Issue(storeId, kind, sysId, fileUrl);
    }

    /// <summary>
    /// Issues the sys id of every entry or asset a body links to, however deeply it nests. A link
    /// is `{"sys": {"type":"Link", "linkType", "id"}}` in every field, so the walk looks only for
    /// the shape itself and does not descend into a link.
    /// </summary>
    public void IssueLinkTargets(string storeId, JsonNode? fields)
    {
        static void Walk(ContentfulIssuedIds owner, string storeId, JsonNode? node)
        {
            switch (node)
            {
                case JsonObject obj:
                    {
                        // A link's parts are read as raw strings.
                        if (obj["sys"] is JsonObject sys && Text(sys["type"]) == "Link")
                        {
                            var kind = Text(sys["linkType"]) switch
                            {
                                "Entry" => ContentfulIssuedIdKind.Entry,
                                "Asset" => ContentfulIssuedIdKind.Asset,
                                _ => (ContentfulIssuedIdKind?)null,
                            };

                            // A link of another type, or with no id, is still not descended into.
                            if (kind is { } known)
                                owner.Issue(storeId, known, Text(sys["id"]) ?? string.Empty);

                            return;
                        }

                        foreach (var (_, child) in obj)
                            Walk(owner, storeId, child);

                        break;
                    }

                case JsonArray array:
                    foreach (var child in array)
                        Walk(owner, storeId, child);
                    break;
            }
        }

        Walk(this, storeId, fields);
    }

    /// <summary>A body's string value. `null` for anything else.</summary>
    internal static string? Text(JsonNode? value)
    {
        return value is JsonValue scalar && scalar.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// The semaphore serialises flushes, so a batch is never written by two callers at once.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        await _flush.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            while (!_pending.IsEmpty)
            {
                var batch = new List<ContentfulIssuedId>(MaximumBatch);

                while (batch.Count < MaximumBatch && _pending.TryDequeue(out var id))
                    batch.Add(id);

                // Another dequeuer may have emptied the queue between the check and the dequeue.
                if (batch.Count == 0)
                    return;

                try
                {
                    await _rows.UpsertAsync(batch.Select(RowOf).ToArray(), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // The rows are put back and written later.
                    foreach (var id in batch)
                        _pending.Enqueue(id);

                    _logger?.LogWarning(
                        exception,
                        "Contentful id map: {Count} rows not written yet; they are written again later.",
                        batch.Count);

                    // Returning after a failure stops this flush from retrying the same rows in a
                    // tight loop.
                    return;
                }
            }
        }
        finally
        {
            _flush.Release();
        }
    }

    /// <summary>One id's row, if it has one.</summary>
    public async Task<ContentfulIssuedId?> FindAsync(
        string storeId,
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        var found = await FindAsync(storeId, [itemId], cancellationToken).ConfigureAwait(false);
        return found.GetValueOrDefault(itemId);
    }

    /// <summary>
    /// Every id a batch named that has a row: the ones already known are answered at once, and
    /// the rest are read in one round trip rather than one query per id.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, ContentfulIssuedId>> FindAsync(
        string storeId,
        IReadOnlyCollection<Guid> itemIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(itemIds);

        var found = new Dictionary<Guid, ContentfulIssuedId>();
        var unknown = new List<Guid>();

        // Duplicates are collapsed, so each id is looked up once and appears once in the result.
        foreach (var itemId in itemIds.Distinct())
        {
            if (_known.TryGetValue((storeId, itemId), out var id))
                found[itemId] = id;
            else
                unknown.Add(itemId);
        }

        if (unknown.Count == 0)
            return found;

        foreach (var (itemId, row) in await _rows.FindAsync(storeId, unknown, cancellationToken).ConfigureAwait(false))
        {
            var id = IdOf(row);
            found[itemId] = id;
            // Ids read from the rows are kept known, so the next lookup of the same id needs no
            // round trip.
            _known.TryAdd((storeId, itemId), id);
        }

        return found;
    }

    private static IssuedId RowOf(ContentfulIssuedId id)
    {
        // The kind is stored as a byte, so its enum values must stay within 0 to 255.
        return new IssuedId(id.StoreId, id.ItemId, (byte)id.Kind, id.SysId);
    }

    private static ContentfulIssuedId IdOf(IssuedId row)
    {
        return new ContentfulIssuedId(row.StoreId, row.ItemId, (ContentfulIssuedIdKind)row.Kind, row.NativeId);
    }
}

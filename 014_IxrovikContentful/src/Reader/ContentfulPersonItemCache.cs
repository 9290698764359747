using System.Text.Json.Nodes;
using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Reader;

/// <summary>
/// The item half of connector-side reads for one Contentful person: delivery responses held
/// display-fresh, and entry editing-view copies with a bounded lifetime. Identical reads are
/// shared while in flight. Listing pages, place lookups, and presence misses are held briefly
/// per caller. Values are copies and entries evict oldest-recency-first; TryGet brings an
/// entry forward.
/// </summary>
public sealed class ContentfulPersonItemCache
{
    /// <summary>The display-freshness floor: a read newer than this is served from the cache.</summary>
    public static readonly TimeSpan DefaultDisplayFreshness = TimeSpan.FromSeconds(20);

    /// <summary>How long an editing-view copy is kept after its read.</summary>
    public static readonly TimeSpan DefaultEditingViewLifetime = TimeSpan.FromMinutes(5);

    /// <summary>How long a resolved resource location is reused.</summary>
    public static readonly TimeSpan DefaultTargetResolutionFreshness = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Any omitted setting falls back to the matching Default value. The byte bound must be at
    /// least 1.
    /// </summary>
    public ContentfulPersonItemCache(
        TimeProvider? time = null,
        TimeSpan? displayFreshness = null,
        TimeSpan? editingViewLifetime = null,
        TimeSpan? targetResolutionFreshness = null,
        long maximumBytes = DefaultMaximumBytes)
    {
        _time = time ?? TimeProvider.System;
        DisplayFreshness = displayFreshness ?? DefaultDisplayFreshness;
        EditingViewLifetime = editingViewLifetime ?? DefaultEditingViewLifetime;
        TargetResolutionFreshness = targetResolutionFreshness ?? DefaultTargetResolutionFreshness;
        // This check runs after the freshness settings are assigned. A bad bound still throws
        // before any instance is returned.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBytes, 1);
        _maximumBytes = maximumBytes;
    }

    /// <summary>How long a delivery response is held; newer reads are served from the cache.</summary>
    public TimeSpan DisplayFreshness { get; }

    /// <summary>The clock behind entry timing.</summary>
    public TimeProvider Time => _time;

    /// <summary>How long an editing-view copy is kept after its read.</summary>
    public TimeSpan EditingViewLifetime { get; }

    /// <summary>How long a resolved resource location is reused.</summary>
    public TimeSpan TargetResolutionFreshness { get; }

    readonly TimeProvider _time;
    readonly object _gate = new();
    readonly Dictionary<ItemKey, Node> _items = [];
    readonly Dictionary<ItemKey, (int Version, JsonObject Document, DateTimeOffset ReadUtc)> _editingViews = [];
    readonly Dictionary<ItemKey, ContentfulTargetResolution> _targets = [];
    readonly Dictionary<(ContentfulReadCacheKey Key, string Address), ContentfulCachedPage> _pages = [];
    readonly LinkedList<ItemKey> _recency = new();

    /// <summary>The default memory bound for cached item documents.</summary>
    public const long DefaultMaximumBytes = 64L * 1024 * 1024;
    /// <summary>
    /// The bounded memory of matched misses, per caller: a lookup that just matched a miss
    /// vouches the resource absent within the display-freshness window, so a caller whose
    /// common answer is a miss does not force a fresh probe each time.
    /// </summary>
    readonly Dictionary<ItemKey, DateTimeOffset> _presenceAbsent = [];
    readonly long _maximumBytes;
    long _bytes;
    const int MaximumPages = 4096;
    /// <summary>
    /// Bound on the per-caller presence-miss memory (see _presenceAbsent). When it is full,
    /// the oldest quarter is dropped; a dropped address simply re-learns on its next miss.
    /// </summary>
    const int MaximumPresenceAnswers = 4096;
    const int MaximumPlaces = 10000;
    long _epoch;
    long _resetEpoch;

    /// <summary>The encoded-body memory in use.</summary>
    public long Bytes
    {
        get
        {
            lock (_gate)
            {
                return _bytes;
            }
        }
    }
    /// <summary>
    /// Places are kept per caller. An entry counts as fresh for DisplayFreshness after it was
    /// stored.
    /// </summary>
    readonly Dictionary<(ContentfulReadCacheKey Key, string Place), (string EntryId, DateTimeOffset ReadUtc)> _places = [];

    // Shared read results keyed by caller, mount, and resolved URL (credential identity is
    // inside the key). A join requires the same key and an equal canonical address, and never
    // crosses a reset epoch or a later write to the same point-read resource.
    readonly Dictionary<(ContentfulReadCacheKey Key, string Address), (long Epoch, Task<ContentfulReadAnswer> Answer)> _inFlight = [];
    readonly Dictionary<(ContentfulReadCacheKey Key, string Address), (long Epoch, Task Task)> _pageReadsInFlight = [];
    readonly Dictionary<(ContentfulMountIdentity Mount, ContentfulResourceKind Kind, string Id), long> _writtenAt = [];

    /// <summary>The cached response while it is display-fresh, or null; a hit is brought forward.</summary>
    public ContentfulCachedItem? TryGet(
        ContentfulReadCacheKey key, ContentfulResourceKind kind, string id)
    {
        var slot = new ItemKey(key, kind, id);
        lock (_gate)
        {
            if (!_items.TryGetValue(slot, out var node))
            {
                return null;
            }
            // An entry exactly DisplayFreshness old counts as stale. A stale entry is left in
            // place here; it leaves only through eviction, replacement or a forget.
            if (_time.GetUtcNow() - node.Item.ReadUtc >= DisplayFreshness)
            {
                return null;
            }
            _recency.Remove(node.Recency);
            _recency.AddFirst(node.Recency);
            return node.Item;
        }
    }

    /// <summary>The version any cached read currently knows for the resource, with the
    /// instant of that read; null when nothing cached vouches.</summary>
    public (int Version, DateTimeOffset ReadUtc)? HeldVersion(
        ContentfulReadCacheKey key, ContentfulResourceKind kind, string id)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            // A not-found item, or one with no version, returns null here even while it is cached.
            // Freshness is not checked; the caller gets ReadUtc and judges it.
            if (_items.TryGetValue(new ItemKey(key, kind, id), out var node)
                && node.Item is { Found: true, Version: { } version })
            {
                return (version, node.Item.ReadUtc);
            }
            return null;
        }
    }

    /// <summary>
    /// Refreshes the read time of a held found item when it is still at the confirmed version
    /// and the confirmation is newer, bringing it forward; false when nothing matches.
    /// </summary>
    public bool Confirm(
        ContentfulReadCacheKey key, ContentfulResourceKind kind, string id,
        int version, DateTimeOffset confirmedUtc)
    {
        ArgumentNullException.ThrowIfNull(key);
        var slot = new ItemKey(key, kind, id);
        lock (_gate)
        {
            if (_items.TryGetValue(slot, out var node)
                && node.Item is { Found: true, Version: { } held } && held == version
                && !(node.Item.ReadUtc >= confirmedUtc))
            {
                // Node is a record, so the slot is replaced with a copy. The Recency list node is
                // carried over unchanged, so the recency list still points at this slot.
                _items[slot] = node with { Item = node.Item with { ReadUtc = confirmedUtc } };
                _recency.Remove(node.Recency);
                _recency.AddFirst(node.Recency);
                return true;
            }
            return false;
        }
    }

    /// <summary>Remembers a response; an entry at a version newer than one held wins the slot,
    /// and a response bearing an OLDER version never evicts a newer cached one (a read that
    /// raced a write may settle late).</summary>
    public void Put(ContentfulReadCacheKey key, ContentfulCachedItem item)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(item);
        var itemKey = new ItemKey(key, item.Kind, item.Id);
        // The stored document is a private copy, so a caller that later edits its own object
        // cannot change what other readers are served.
        var stored = item with
        {
            Document = item.Document?.DeepClone() as JsonObject,
        };
        // The size is the length of the serialized JSON in characters, not encoded bytes. A
        // missing document, as in a not-found marker, counts as 16 so that misses still use some
        // of the budget.
        var size = stored.Document?.ToJsonString().Length ?? 16;
        lock (_gate)
        {
            if (_items.TryGetValue(itemKey, out var existing))
            {
                // A held or incoming item with no version never blocks replacement. Only two known
                // versions are compared, and an equal version replaces the held one.
                if (existing.Item.Version is { } heldVersion && stored.Version is { } incomingVersion
                    && incomingVersion < heldVersion)
                {
                    return;
                }
                Remove(itemKey, existing);
            }
            var node = new Node(
                stored, size, new LinkedListNode<ItemKey>(itemKey));
            _items[itemKey] = node;
            _recency.AddFirst(node.Recency);
            _bytes += size;
            // Eviction takes the least recently used entries first and stops before the node just
            // added. A single item larger than the bound is therefore still kept, and Bytes can
            // then be above the maximum.
            while (_bytes > _maximumBytes && _recency.Last is { } overflow
                   && !ReferenceEquals(overflow, node.Recency))
            {
                Remove(overflow.Value, _items[overflow.Value]);
            }
        }
    }

    /// <summary>
    /// Keeps a copy for editing, whichever read fetched it; re-fetching from there is
    /// withheld while it is fresh.
    /// </summary>
    public void KeepEditingView(
        ContentfulReadCacheKey key, string entryId, int version, JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            _editingViews[new(key, ContentfulResourceKind.Entry, entryId)] =
                (version, (JsonObject)document.DeepClone(), _time.GetUtcNow());
        }
    }

    /// <summary>The fresh editing-view copy, served only while it holds the writer's version.</summary>
    public JsonObject? TryGetEditingView(ContentfulReadCacheKey key, string entryId, int version)
    {
        var itemKey = new ItemKey(key, ContentfulResourceKind.Entry, entryId);
        lock (_gate)
        {
            if (!_editingViews.TryGetValue(itemKey, out var held))
            {
                return null;
            }
            // An expired copy is removed when it is looked up. A copy at a different version is
            // kept but not served.
            if (_time.GetUtcNow() - held.ReadUtc >= EditingViewLifetime)
            {
                _editingViews.Remove(itemKey);
                return null;
            }
            // The caller gets a clone, so changes it makes cannot alter the held copy.
            return held.Version == version ? (JsonObject)held.Document.DeepClone() : null;
        }
    }

    /// <summary>The version of the kept editing-view copy while it is within its lifetime;
    /// null otherwise.</summary>
    public int? KeptVersion(ContentfulReadCacheKey key, string entryId)
    {
        var itemKey = new ItemKey(key, ContentfulResourceKind.Entry, entryId);
        lock (_gate)
        {
            return _editingViews.TryGetValue(itemKey, out var held)
                   && _time.GetUtcNow() - held.ReadUtc < EditingViewLifetime
                ? held.Version
                : null;
        }
    }

    /// <summary>A resolved resource location, fresh for its bounded window, or null.</summary>
    public ContentfulTargetResolution? TryGetResolution(
        ContentfulReadCacheKey key, ContentfulResourceKind kind, string id)
    {
        var itemKey = new ItemKey(key, kind, id);
        lock (_gate)
        {
            if (!_targets.TryGetValue(itemKey, out var held))
            {
                return null;
            }
            // An expired location is removed when it is looked up, unlike items, which stay until
            // evicted.
            if (_time.GetUtcNow() - held.ReadUtc < TargetResolutionFreshness)
            {
                return held;
            }
            _targets.Remove(itemKey);
            return null;
        }
    }

    /// <summary>Remembers a location resolve.</summary>
    public void Resolve(
        ContentfulReadCacheKey key, ContentfulTargetResolution resolution)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(resolution);
        var itemKey = new ItemKey(key, resolution.Kind, resolution.Id);
        lock (_gate)
        {
            _targets[itemKey] = resolution with
            {
                Document = resolution.Document?.DeepClone() as JsonObject,
            };
        }
    }

    public ContentfulCachedPage? TryGetPage(ContentfulReadCacheKey key, string address)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(address);
        lock (_gate)
        {
            if (!_pages.TryGetValue((key, address), out var page))
            {
                return null;
            }
            if (_time.GetUtcNow() - page.ReadUtc < DisplayFreshness)
            {
                return page;
            }
            _pages.Remove((key, address));
            return null;
        }
    }

    public void PutPage(ContentfulReadCacheKey key, ContentfulCachedPage page)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(page);
        lock (_gate)
        {
            _pages[(key, page.Address)] = page;
            if (_pages.Count > MaximumPages)
            {
                // Pages are trimmed back to exactly MaximumPages, removing the oldest by read
                // time. Usually only the one extra page is removed.
                foreach (var oldest in _pages.OrderBy(pair => pair.Value.ReadUtc)
                                             .Take(_pages.Count - MaximumPages)
                                             .Select(pair => pair.Key).ToArray())
                {
                    _pages.Remove(oldest);
                }
            }
        }
    }

    /// <summary>The entry a place resolved to for this caller while display-fresh, or null.</summary>
    public string? TryGetPlace(ContentfulReadCacheKey key, string place)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            var slot = (key, place);
            if (!_places.TryGetValue(slot, out var held))
            {
                return null;
            }
            if (_time.GetUtcNow() - held.ReadUtc < DisplayFreshness)
            {
                return held.EntryId;
            }
            _places.Remove(slot);
            return null;
        }
    }

    /// <summary>Remembers the entry a place resolved to; a full store drops its oldest quarter.</summary>
    public void PutPlace(ContentfulReadCacheKey key, string place, string entryId)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(place);
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        lock (_gate)
        {
            // At the 10000 limit, the oldest 2500 entries are removed before the new one is added.
            if (_places.Count >= MaximumPlaces)
            {
                foreach (var oldest in _places.OrderBy(pair => pair.Value.ReadUtc)
                                              .Take(_places.Count / 4)
                                              .Select(pair => pair.Key).ToArray())
                {
                    _places.Remove(oldest);
                }
            }
            _places[(key, place)] = (entryId, _time.GetUtcNow());
        }
    }

    void ForgetPlaces(Func<ContentfulReadCacheKey, bool> which)
    {
        foreach (var slot in _places.Keys.Where(slot => which(slot.Key)).ToArray())
        {
            _places.Remove(slot);
        }
    }

    /// <summary>True while a recent miss for this caller vouches the resource absent.</summary>
    internal bool AbsentForPresence(ContentfulReadCacheKey key, ContentfulResourceKind kind, string id)
    {
        ArgumentNullException.ThrowIfNull(key);
        var slot = new ItemKey(key, kind, id);
        lock (_gate)
        {
            if (!_presenceAbsent.TryGetValue(slot, out var readUtc))
            {
                return false;
            }
            if (_time.GetUtcNow() - readUtc < DisplayFreshness)
            {
                return true;
            }
            _presenceAbsent.Remove(slot);
            return false;
        }
    }

    /// <summary>Remembers a matched miss; a full store drops its oldest quarter.</summary>
    internal void NoteAbsentForPresence(
        ContentfulReadCacheKey key, ContentfulResourceKind kind, string id, DateTimeOffset readUtc)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            if (_presenceAbsent.Count >= MaximumPresenceAnswers)
            {
                // Ordering by read time removes the oldest quarter. At the 4096 limit that is 1024
                // entries.
                foreach (var oldest in _presenceAbsent.OrderBy(pair => pair.Value)
                                                      .Take(_presenceAbsent.Count / 4)
                                                      .Select(pair => pair.Key).ToArray())
                {
                    _presenceAbsent.Remove(oldest);
                }
            }
            _presenceAbsent[new ItemKey(key, kind, id)] = readUtc;
        }
    }

    void ForgetPresence(Func<ItemKey, bool> which)
    {
        foreach (var slot in _presenceAbsent.Keys.Where(which).ToArray())
        {
            _presenceAbsent.Remove(slot);
        }
    }

    void NewEpoch()
    {
        // Both counters move together, so every flight started before this point becomes
        // unjoinable, whatever resource it reads.
        _resetEpoch = _epoch = _epoch + 1;
    }

    /// <summary>
    /// Shares an identical in-flight page read for one caller and address within the current
    /// epoch; otherwise starts the read and registers it until it completes.
    /// </summary>
    internal async Task<T> SharePageReadAsync<T>(
        ContentfulReadCacheKey key, string address,
        Func<Task<T>> read, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(read);
        var slot = (key, address);
        Task<T> task;
        var owner = false;
        lock (_gate)
        {
            // An in-flight read with a different result type is not shared. A new read starts and
            // replaces that slot.
            if (_pageReadsInFlight.TryGetValue(slot, out var flight) && flight.Epoch == _epoch
                && flight.Task is Task<T> sameShape)
            {
                task = sameShape;
            }
            else
            {
                // The read runs with CancellationToken.None so that no caller's cancellation can
                // end a read that others share. Each caller leaves only through its own WaitAsync.
                task = Task.Run(read, CancellationToken.None);
                _pageReadsInFlight[slot] = (_epoch, task);
                owner = true;
            }
        }
        if (owner)
        {
            // This runs once the task is done, whatever the outcome. It clears the slot only if no
            // newer read has replaced it.
            _ = task.ContinueWith(
                done =>
                {
                    lock (_gate)
                    {
                        if (_pageReadsInFlight.TryGetValue(slot, out var current)
                            && ReferenceEquals(current.Task, done))
                        {
                            _pageReadsInFlight.Remove(slot);
                        }
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shares identical in-flight reads from one caller and mount. A joiner receives its own
    /// copy of the answer; a joiner's cancellation never cancels the shared read, and when the
    /// shared read is cancelled while the joiner still wants the answer, the joiner reads for
    /// itself.
    /// </summary>
    internal async Task<ContentfulReadAnswer> ShareReadAsync(
        ContentfulReadCacheKey key, Uri address, Func<Task<ContentfulReadAnswer>> read,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(read);
        var slot = (key, address.AbsoluteUri);
        TaskCompletionSource<ContentfulReadAnswer>? mine = null;
        Task<ContentfulReadAnswer> shared;
        lock (_gate)
        {
            if (_inFlight.TryGetValue(slot, out var flight) && Joinable(key, address, flight.Epoch))
            {
                shared = flight.Answer;
            }
            else
            {
                mine = new TaskCompletionSource<ContentfulReadAnswer>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                shared = mine.Task;
                // Registering replaces any earlier flight in the slot that could not be joined.
                // That earlier read still finishes for its own caller.
                _inFlight[slot] = (_epoch, shared);
            }
        }

        if (mine is null)
        {
            try
            {
                // WaitAsync cancels only this joiner's wait, never the shared read.
                return CopyOf(await shared.WaitAsync(cancellationToken).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The sharer cancelled while we still want the answer: run our own read
                // rather than inheriting its cancellation.
                return await read().ConfigureAwait(false);
            }
        }

        try
        {
            var answer = await read().ConfigureAwait(false);
            // The answer is cloned once for sharing. Every return, including the owner's, is a
            // further copy, so no caller holds the shared node.
            var stored = answer with { Document = answer.Document?.DeepClone() as JsonObject };
            mine.TrySetResult(stored);
            return CopyOf(stored);
        }
        catch (OperationCanceledException)
        {
            // Joiners see the cancellation as an OperationCanceledException. Those that were not
            // cancelled themselves then run their own read.
            mine.TrySetCanceled();
            throw;
        }
        catch (Exception error)
        {
            mine.TrySetException(error);
            throw;
        }
        finally
        {
            lock (_gate)
            {
                // The slot is removed only if it still holds this read's task. A later
                // non-joinable read may have taken the slot over, and its entry must stay.
                if (_inFlight.TryGetValue(slot, out var flight) && ReferenceEquals(flight.Answer, shared))
                {
                    _inFlight.Remove(slot);
                }
                // Write stamps matter only to flights that are still running. With none left, all
                // stamps are dropped. Once there are more than 256, stamps at or below the oldest
                // running flight's epoch are pruned, since any flight they could affect is still
                // allowed to join.
                if (_inFlight.Count == 0)
                {
                    _writtenAt.Clear();
                }
                else if (_writtenAt.Count > 256)
                {
                    // At least one flight remains in this branch, so Min has values to work on.
                    var oldest = _inFlight.Values.Min(flight => flight.Epoch);
                    foreach (var identity in _writtenAt.Where(pair => pair.Value <= oldest)
                                                       .Select(pair => pair.Key).ToArray())
                    {
                        _writtenAt.Remove(identity);
                    }
                }
            }
        }
    }

    bool Joinable(ContentfulReadCacheKey key, Uri address, long sentAt)
    {
        // A flight sent in the current epoch is always joinable. An older flight is joinable only
        // if it is a person-scoped point read, was sent at or after the last reset, and was sent
        // no earlier than the last write to that resource on this mount.
        if (sentAt == _epoch)
        {
            return true;
        }
        // Resets from NewEpoch move _resetEpoch and block every older join. NoteWritten moves only
        // _epoch, so a write blocks older joins only on the resource it wrote.
        return sentAt >= _resetEpoch
               && PointReadOf(address) is var (kind, id)
               && (!_writtenAt.TryGetValue((key.Mount, kind, id), out var written)
                   || sentAt >= written);
    }

    // A person-scoped point read, for the join-safety match; mirrors the getter's address
    // shapes.
    static (ContentfulResourceKind Kind, string Id)? PointReadOf(Uri address)
    {
        // Any query string means a listing or filtered read, which is not a point read. For
        // example, ".../entries/abc" gives (Entry, "abc"), while ".../entries?limit=1" gives null.
        if (address.Query.Length > 0)
        {
            return null;
        }
        var segments = address.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
        {
            return null;
        }
        var kind = segments[^2] switch
        {
            "entries" => ContentfulResourceKind.Entry,
            "assets" => ContentfulResourceKind.Asset,
            _ => (ContentfulResourceKind?)null,
        };
        // The id is unescaped so that it matches the raw ids used as _writtenAt keys.
        return kind is { } resolved ? (resolved, Uri.UnescapeDataString(segments[^1])) : null;
    }

    // Joiners receive copies: a shared node is one mutable answer.
    static ContentfulReadAnswer CopyOf(ContentfulReadAnswer answer)
    {
        var document = answer.Document;
        if (document is null)
        {
            return answer;
        }
        // Several joiners may copy the same shared document at once. Locking on the document keeps
        // those DeepClone calls one at a time.
        lock (document)
        {
            return answer with { Document = (JsonObject)document.DeepClone() };
        }
    }

    /// <summary>
    /// Marks a mutation's result as known truth in place of refetching: removes the
    /// resource's entries for every key, the writer's editing-view copy (every copy on a
    /// delete), other keys' locations, the mount's listing pages and presence misses, and
    /// then stores the written document for the writer.
    /// </summary>
    public void NoteWritten(
        ContentfulReadCacheKey? writer, ContentfulMountIdentity mount,
        ContentfulResourceKind kind, string id, JsonObject? written)
    {
        ArgumentNullException.ThrowIfNull(mount);
        lock (_gate)
        {
            // Advance the epoch and record when this resource was written.
            _epoch = _writtenAt[(mount, kind, id)] = _epoch + 1;
            // A written entry lacking its content type link borrows it from a cached copy
            // of the same entry; nothing is invented.
            if (written is not null && kind == ContentfulResourceKind.Entry
                && written["sys"] is JsonObject sys && sys["contentType"] is null
                && ContentTypeLinkOf(mount, id) is { } locator)
            {
                sys["contentType"] = locator;
            }
            foreach (var stale in _items.Keys.Where(
                         slot => slot.Key.Mount.Equals(mount)
                                 && slot.Kind == kind && slot.Id == id).ToArray())
            {
                Remove(stale, _items[stale]);
            }
            foreach (var stale in _editingViews.Keys.Where(
                         slot => slot.Key.Mount.Equals(mount)
                                 && slot.Kind == kind && slot.Id == id
                                 && (written is null || slot.Key.Equals(writer))).ToArray())
            {
                _editingViews.Remove(stale);
            }
            // Another caller's location copy may be older than this moment and must be
            // proved afresh. The writer's stays.
            foreach (var stale in _targets.Keys.Where(
                         slot => slot.Key.Mount.Equals(mount)
                                 && slot.Kind == kind && slot.Id == id
                                 && !slot.Key.Equals(writer)).ToArray())
            {
                _targets.Remove(stale);
            }
            // Any listing on the mount may include the resource, so all of the mount's pages are
            // dropped.
            foreach (var stale in _pages.Keys.Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                _pages.Remove(stale);
            }
            // Place lookups resolve to entries, so only an entry write can change them.
            if (kind == ContentfulResourceKind.Entry)
            {
                ForgetPlaces(key => key.Mount.Equals(mount));
            }
            ForgetPresence(slot =>
                slot.Key.Mount.Equals(mount) && slot.Kind == kind && slot.Id == id);
        }
        // The store happens after the lock is released. Put and KeepEditingView each take the gate
        // themselves.
        if (written is not null && writer is not null)
        {
            var version = VersionOf(written);
            Put(writer, new ContentfulCachedItem(
                kind, id, true, written, version, _time.GetUtcNow()));
            // An editing copy is kept only when the written document has an integer sys.version,
            // because editing reads are matched on that version.
            if (kind == ContentfulResourceKind.Entry && version is { } newer)
            {
                KeepEditingView(writer, id, newer, written);
            }
        }
    }

    /// <summary>
    /// Marks a deletion: forgets the resource everywhere, then records it as not found for
    /// the deleter.
    /// </summary>
    public void NoteDeleted(
        ContentfulReadCacheKey? deleter, ContentfulMountIdentity mount,
        ContentfulResourceKind kind, string id)
    {
        // Passing a null document makes this a full delete: items, every editing copy and every
        // location of the resource are removed.
        NoteWritten(null, mount, kind, id, null);
        if (deleter is null)
        {
            return;
        }
        // The not-found marker has no version, so any later found read with a version replaces it.
        Put(deleter, new ContentfulCachedItem(
            kind, id, false, null, null, _time.GetUtcNow()));
    }

    /// <summary>Forgets a mount's reads for every caller, leaving its editing copies.</summary>
    public void ForgetReads(ContentfulMountIdentity mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        lock (_gate)
        {
            NewEpoch();
            foreach (var slot in _items.Keys.Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                Remove(slot, _items[slot]);
            }
            foreach (var slot in _targets.Keys.Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                _targets.Remove(slot);
            }
            foreach (var slot in _pages.Keys.Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                _pages.Remove(slot);
            }
            ForgetPlaces(key => key.Mount.Equals(mount));
            ForgetPresence(slot => slot.Key.Mount.Equals(mount));
        }
    }

    /// <summary>Forget a mount's editing copies too: none of its copies survives.</summary>
    public void ForgetEverything(ContentfulMountIdentity mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        lock (_gate)
        {
            // ForgetReads takes _gate again while it is already held. C# lock is re-entrant on the
            // same thread, so this works.
            ForgetReads(mount);
            foreach (var slot in _editingViews.Keys
                         .Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                _editingViews.Remove(slot);
            }
        }
    }

    /// <summary>
    /// Forgets one resource at every caller, along with the mount's listing pages, without
    /// dropping the rest of the mount's items.
    /// </summary>
    public void ForgetResource(
        ContentfulMountIdentity mount, ContentfulResourceKind kind, string id)
    {
        ArgumentNullException.ThrowIfNull(mount);
        lock (_gate)
        {
            NewEpoch();
            foreach (var slot in _items.Keys
                         .Where(slot => slot.Key.Mount.Equals(mount)
                                        && slot.Kind == kind && slot.Id == id).ToArray())
            {
                Remove(slot, _items[slot]);
            }
            foreach (var slot in _targets.Keys
                         .Where(slot => slot.Key.Mount.Equals(mount)
                                        && slot.Kind == kind && slot.Id == id).ToArray())
            {
                _targets.Remove(slot);
            }
            foreach (var slot in _pages.Keys.Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                _pages.Remove(slot);
            }
            if (kind == ContentfulResourceKind.Entry)
            {
                ForgetPlaces(key => key.Mount.Equals(mount));
            }
            ForgetPresence(slot =>
                slot.Key.Mount.Equals(mount) && slot.Kind == kind && slot.Id == id);
        }
    }


    /// <summary>
    /// Forgets a resource's held copies only while they are older than the version just
    /// observed for it. Items found at that version or newer are kept, together with their
    /// callers' locations; nothing newer than the observation is touched. Returns whether
    /// anything was forgotten, in which case the mount's listings are dropped too.
    /// </summary>
    public bool ForgetResourceOlderThan(
        ContentfulMountIdentity mount, ContentfulResourceKind kind, string id, int version)
    {
        ArgumentNullException.ThrowIfNull(mount);
        lock (_gate)
        {
            var removed = false;
            var kept = new HashSet<ContentfulReadCacheKey>();
            foreach (var slot in _items.Keys
                         .Where(slot => slot.Key.Mount.Equals(mount)
                                        && slot.Kind == kind && slot.Id == id).ToArray())
            {
                var node = _items[slot];
                // Only a found item with a known version at or above the observation is kept.
                // Misses and items with no version are always removed.
                if (node.Item is { Found: true, Version: { } held } && held >= version)
                {
                    kept.Add(slot.Key);
                    continue;
                }
                Remove(slot, node);
                removed = true;
            }
            // Locations follow their caller's item: kept where the item proves a version at
            // or beyond the observation, forgotten otherwise.
            foreach (var slot in _targets.Keys
                         .Where(slot => slot.Key.Mount.Equals(mount)
                                        && slot.Kind == kind && slot.Id == id
                                        && !kept.Contains(slot.Key)).ToArray())
            {
                _targets.Remove(slot);
                removed = true;
            }
            ForgetPresence(slot =>
                slot.Key.Mount.Equals(mount) && slot.Kind == kind && slot.Id == id);
            // When nothing was removed, the epoch, pages and places are left alone, so shared
            // reads and listings keep going. Presence misses are still cleared, since an observed
            // version proves the resource exists.
            if (!removed)
            {
                return false;
            }
            // The epoch moves only after something was removed, so flights started before this
            // point cannot carry the older copy to new joiners.
            NewEpoch();
            foreach (var slot in _pages.Keys.Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                _pages.Remove(slot);
            }
            if (kind == ContentfulResourceKind.Entry)
            {
                ForgetPlaces(key => key.Mount.Equals(mount));
            }
            return true;
        }
    }

    /// <summary>True iff the cache still holds any item, location, or editing copy, for any
    /// caller, about the resource.</summary>
    public bool HoldsResource(ContentfulMountIdentity mount, ContentfulResourceKind kind, string id)
    {
        ArgumentNullException.ThrowIfNull(mount);
        lock (_gate)
        {
            return _items.Keys.Any(
                       slot => slot.Key.Mount.Equals(mount) && slot.Kind == kind && slot.Id == id)
                   || _targets.Keys.Any(
                       slot => slot.Key.Mount.Equals(mount) && slot.Kind == kind && slot.Id == id)
                   || _editingViews.Keys.Any(
                       slot => slot.Key.Mount.Equals(mount) && slot.Kind == kind && slot.Id == id);
        }
    }

    /// <summary>
    /// Forgets a mount's listings, place lookups, and presence misses, leaving item copies.
    /// </summary>
    public void ForgetListings(ContentfulMountIdentity mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        lock (_gate)
        {
            NewEpoch();
            foreach (var slot in _pages.Keys.Where(slot => slot.Key.Mount.Equals(mount)).ToArray())
            {
                _pages.Remove(slot);
            }
            ForgetPlaces(key => key.Mount.Equals(mount));
            ForgetPresence(slot => slot.Key.Mount.Equals(mount));
        }
    }

    /// <summary>
    /// Forgets one resource under one caller's credential identity, along with that caller's
    /// listing pages.
    /// </summary>
    public void ForgetResourceOf(ContentfulReadCacheKey key, ContentfulResourceKind kind, string id)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            NewEpoch();
            var itemSlot = new ItemKey(key, kind, id);
            if (_items.TryGetValue(itemSlot, out var node))
            {
                Remove(itemSlot, node);
            }
            _editingViews.Remove(itemSlot);
            _targets.Remove(itemSlot);
            // A page may incidentally hold the resource, so drop every page this caller holds.
            foreach (var stale in _pages.Keys.Where(page => page.Key.Equals(key)).ToArray())
            {
                _pages.Remove(stale);
            }
            if (kind == ContentfulResourceKind.Entry)
            {
                ForgetPlaces(held => held.Equals(key));
            }
            ForgetPresence(held => held.Key.Equals(key)
                && held.Kind == kind && held.Id == id);
        }
    }

    /// <summary>Forgets one caller's copies wholesale.</summary>
    public void Forget(ContentfulReadCacheKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            NewEpoch();
            foreach (var slot in _items.Keys.Where(slot => slot.Key.Equals(key)).ToArray())
            {
                Remove(slot, _items[slot]);
            }
            foreach (var slot in _editingViews.Keys.Where(slot => slot.Key.Equals(key)).ToArray())
            {
                _editingViews.Remove(slot);
            }
            foreach (var slot in _targets.Keys.Where(slot => slot.Key.Equals(key)).ToArray())
            {
                _targets.Remove(slot);
            }
            foreach (var slot in _pages.Keys.Where(slot => slot.Key.Equals(key)).ToArray())
            {
                _pages.Remove(slot);
            }
            ForgetPlaces(held => held.Equals(key));
            ForgetPresence(slot => slot.Key.Equals(key));
        }
    }

    /// <summary>A document's version, for the editing-view match; null without one.</summary>
    internal static int? VersionOf(JsonObject document) =>
        document?["sys"]?["version"] is JsonValue value && value.TryGetValue<int>(out var version)
            ? version : null;

    /// <summary>
    /// Callers must hold _gate. Every removal from _items must go through here so that _bytes and
    /// _recency stay in step with it.
    /// </summary>
    void Remove(ItemKey slot, Node node)
    {
        _items.Remove(slot);
        _recency.Remove(node.Recency);
        _bytes -= node.Size;
    }

    /// <summary>The content type link of a cached copy of the same entry on the mount, from
    /// its item reads or its editing views; null when no copy carries one.</summary>
    JsonNode? ContentTypeLinkOf(ContentfulMountIdentity mount, string id)
    {
        // Item reads are searched before editing views. The first match wins, and a clone is
        // returned so the written document does not share a node with the cache.
        foreach (var (slot, node) in _items)
        {
            if (slot.Key.Mount.Equals(mount)
                && slot.Kind == ContentfulResourceKind.Entry && slot.Id == id
                && node.Item.Document?["sys"]?["contentType"] is JsonObject type)
            {
                return type.DeepClone();
            }
        }
        foreach (var (slot, (_, document, _)) in _editingViews)
        {
            if (slot.Key.Mount.Equals(mount)
                && slot.Kind == ContentfulResourceKind.Entry && slot.Id == id
                && document["sys"]?["contentType"] is JsonObject type)
            {
                return type.DeepClone();
            }
        }
        return null;
    }

    readonly record struct ItemKey(
        ContentfulReadCacheKey Key, ContentfulResourceKind Kind, string Id);
    /// <summary>
    /// Size is recorded when the node is added so that removal subtracts exactly what was added.
    /// </summary>
    sealed record Node(ContentfulCachedItem Item, long Size, LinkedListNode<ItemKey> Recency);
}

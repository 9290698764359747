/*
 * Holds one request's authorized, object-level view of Contentful entries and assets. Every fetch
 * first passes a session proof that runs until it succeeds once, loads the content model once,
 * then reads the requested items and, depending on the coverage asked for, follows their links a
 * bounded number of levels. Fetches are serialized by a semaphore, while the bookkeeping sets of
 * held, withheld, unknown, chained and linked ids are guarded by a lock. A version counter, bumped
 * when the answer set changes, lets View reuse its last projection until something new arrives.
 * The synchronous entry points send the same FetchAsync path through Run, and after Release every
 * new fetch throws ObjectDisposedException.
 */
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>The proven object-level Contentful read view for one active request access.</summary>
internal sealed partial class ContentfulScopedPersonReads
{
    /// <summary>
    /// Checks the session before any read; ProveAsync calls it until it returns Authorized once,
    /// and caches a refusal in _refused.
    /// </summary>
    private readonly Func<ContentfulReadSession, CancellationToken, ValueTask<ContentfulReadSessionStatus>> _prove;
    private readonly ContentfulReadSession _session;
    private readonly ContentfulReadSession _keyed;
    private readonly ContentfulScopedReader _reader;
    private readonly CountingTransport _transport;
    private readonly ContentfulAuthorizedContentRegistrationAdapter _adapter;
    private readonly ContentfulAuthorizedContentProjectionOptions _projection;
    private readonly ContentfulIssuedIds _ids;
    private readonly ContentfulScopedReadHost _host;
    private readonly TimeProvider _time;
    /// <summary>
    /// Set once by the first fetch and read through Volatile elsewhere; until it is set, IsModelId
    /// only knows the fixed roots, so Answers cannot be trusted.
    /// </summary>
    private ContentfulModel? _model;
    private DateTimeOffset? _oldestRead;
    /// <summary>
    /// _version is changed under _gate when the answer set changes; _built pairs the last projected
    /// view with the version it was built from, so a stale pairing forces a new projection.
    /// </summary>
    private long _version;
    private (long Version, ContentfulPersonView View)? _built;
    private ContentfulReadRefusedException? _refused;
    private bool _proven;
    /// <summary>
    /// _started and _released are 0/1 flags written with Interlocked or Volatile, because they are
    /// read outside _fetch and _gate.
    /// </summary>
    private int _started;
    private int _released;

    internal const int LinkerPageLimit = 100;
    private const string ContinuationPrefix = "cfl1.";
    private const string PickerPrefix = "cfp1.";
    private const int PickerReadsOn = 4;

    /// <summary>
    /// Turns the authority into the proof delegate through ProofOf, so both constructors share one
    /// body.
    /// </summary>
    internal ContentfulScopedPersonReads(
        ContentfulReadSessionAuthority authority,
        ContentfulReadSession session,
        ContentfulScopedReadHost host,
        IContentfulScopedReadTransport transport,
        ContentfulAuthorizedContentRegistrationAdapter adapter,
        ContentfulAuthorizedContentProjectionOptions projection,
        ContentfulLocalWrites journal,
        ContentfulIssuedIds ids)
        : this(
            ProofOf(authority ?? throw new ArgumentNullException(nameof(authority))),
            session,
            host,
            transport,
            adapter,
            projection,
            journal,
            ids)
    {
    }

    internal ContentfulScopedPersonReads(
        Func<ContentfulReadSession, CancellationToken, ValueTask<ContentfulReadSessionStatus>> prove,
        ContentfulReadSession session,
        ContentfulScopedReadHost host,
        IContentfulScopedReadTransport transport,
        ContentfulAuthorizedContentRegistrationAdapter adapter,
        ContentfulAuthorizedContentProjectionOptions projection,
        ContentfulLocalWrites journal,
        ContentfulIssuedIds ids)
    {
        _prove = prove ?? throw new ArgumentNullException(nameof(prove));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        ArgumentNullException.ThrowIfNull(transport);
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _projection = projection ?? throw new ArgumentNullException(nameof(projection));
        _ids = ids;
        _time = host.Items.Time;
        // All reads and cache entries go through this copy, which carries the host's cache key;
        // ProveAsync's Forget clears entries under the same key on refusal.
        _keyed = new ContentfulReadSession(session.Mount, session.AccessMode, session.Subject, session.Credential, host.KeyOf(session));
        // The transport is wrapped before it is shared, so Calls counts what this request's reader
        // sends through it.
        _transport = new CountingTransport(transport);
        _reader = new ContentfulScopedReader(
            new SharedTransport(_transport, host.Items, _keyed.CacheKey),
            host.Items,
            host.Models,
            ids,
            journal,
            new ContentfulScopedReaderOptions { SearchIndexLagAllowance = projection.SearchIndexLagAllowance },
            _time);
    }

    /// <summary>
    /// Serializes whole FetchAsync runs, so model loading, proof and level reads never overlap for
    /// one request.
    /// </summary>
    private readonly SemaphoreSlim _fetch = new(1, 1);
    /// <summary>
    /// Guards the collections below together with _version and _built; the awaited reads happen
    /// outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Held> _held = [];
    private readonly HashSet<Guid> _withheld = [];
    private readonly HashSet<Guid> _presenceWithheld = [];
    private readonly HashSet<Guid> _presenceHeld = [];
    private readonly HashSet<Guid> _unknown = [];
    private readonly HashSet<Guid> _chained = [];
    private readonly List<Guid> _pendingUnknown = [];
    private readonly Dictionary<Guid, Target> _linked = [];
    private readonly Dictionary<(ContentfulResourceKind Kind, string Id), JsonObject> _archived = [];
    private readonly HashSet<Guid> _linkersRead = [];
    private readonly HashSet<Guid> _linkersCut = [];
    private readonly Dictionary<Guid, ContentHasChildren> _childrenAnswers = [];
    private readonly SemaphoreSlim _children = new(1, 1);
    internal string StoreId => _session.Mount.StoreId;
    internal ContentfulReadCacheKey Reader => _keyed.CacheKey;
    /// <summary>
    /// Turns true as soon as a fetch has taken the semaphore, even when the proof then refuses.
    /// </summary>
    internal bool Started => Volatile.Read(ref _started) != 0;
    internal int Calls => _transport.Calls;
    internal ContentfulReadProof Proof => _session.Proof;

    /// <summary>Discard the request-scoped view; it does not close the rental's transaction.</summary>
    internal void Release()
    {
        // Only sets a flag: fetches that have already passed the check in FetchAsync run to
        // completion.
        Volatile.Write(ref _released, 1);
    }

    /// <summary>Read and authorize one page of targets before the linker walk.</summary>
    internal Task<IReadOnlyCollection<Guid>> PrefetchAsync(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        CancellationToken cancellationToken = default)
        => FetchAsync(targets, Coverage.Pages, resolveUnknown: false, cancellationToken);

    /// <summary>Synchronous <see cref="PrefetchAsync"/> for the synchronous publish period.</summary>
    internal IReadOnlyCollection<Guid> Prefetch(IReadOnlyCollection<ContentfulPrefetchTarget> targets)
        => Run(() => FetchAsync(targets, Coverage.Pages, resolveUnknown: false, CancellationToken.None));

    /// <summary>Decide these ids, fetching only when no earlier read already answered them.</summary>
    internal void Ensure(IReadOnlyCollection<Guid> itemIds)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        // Both tests are needed, because Answers treats template and blocks-folder ids as answered
        // only after the model has loaded.
        if (Answers(itemIds) && ModelHeld)
        {
            return;
        }
        // Coverage.None with resolveUnknown reads the ids themselves, without link walking, and
        // lets ids that no scoped read answers be batch-read or marked unknown.
        Run(() => FetchAsync(Targets(itemIds), Coverage.None, resolveUnknown: true, CancellationToken.None));
    }

    /// <summary>Read, classify, and exact-read missing batch/one presence for these ids.</summary>
    internal async Task EnsureAsync(IReadOnlyCollection<Guid> itemIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        if (Answers(itemIds) && ModelHeld)
        {
            return;
        }
        await FetchAsync(Targets(itemIds), Coverage.None, resolveUnknown: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Read coordinates without following links.</summary>
    internal Task EnsureAsync(IReadOnlyCollection<ContentfulPrefetchTarget> targets, CancellationToken cancellationToken = default)
        => EnsureAsync(targets, resolveUnknown: true, cancellationToken);

    /// <summary>Read coordinates; non-navigation callers pass <paramref name="resolveUnknown"/> false.</summary>
    internal Task EnsureAsync(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        bool resolveUnknown,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        return FetchAsync(targets, Coverage.None, resolveUnknown, cancellationToken);
    }

    /// <summary>Name the versions a model-less saved field names without faking a reference read.</summary>
    internal void NameAssets(IEnumerable<string> assetSysIds)
    {
        ArgumentNullException.ThrowIfNull(assetSysIds);
        lock (_gate)
        {
            // Blank sys ids are skipped; a repeated id overwrites its earlier entry with an equal
            // target, and _version is not touched.
            foreach (var sysId in assetSysIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                _linked[ContentfulIds.Asset(sysId)] =
                    new Target(ContentfulResourceKind.Asset, sysId, ContentfulIds.Asset(sysId));
            }
        }
    }

    /// <summary>Cover the page and both chain targets its published shape names.</summary>
    internal void EnsureCovered(Guid pageId)
        => Run(() => FetchAsync([new ContentfulPrefetchTarget(pageId, null, false, false)], Coverage.All, true, CancellationToken.None));

    /// <summary>Cover the linked item one link level deep.</summary>
    internal void EnsureLinked(Guid itemId)
        => Run(() => FetchAsync([new ContentfulPrefetchTarget(itemId, null, false, false)], Coverage.Links, true, CancellationToken.None));

    /// <summary>The client's allowlisted map, withheld ids reading as never having existed.</summary>
    internal ContentfulPersonView View()
    {
        // A fetch with no targets still proves the session and loads the model, which the
        // projection below needs.
        if (!ModelHeld)
        {
            Run(async () =>
            {
                await FetchAsync([], Coverage.None, resolveUnknown: false, CancellationToken.None);
                return 0;
            });
        }
        lock (_gate)
        {
            // Example: a view built at version 3 is returned as long as no change has moved
            // _version past 3.
            if (_built is { } built && built.Version == _version)
            {
                return built.View;
            }
            // Withheld ids are passed as a predicate so the projection can make them read as never
            // having existed.
            var view = _adapter.Project(ViewOfHeld(), _projection, IsWithheld);
            _built = (_version, view);
            return view;
        }
    }

    /// <summary>Locally published test/build ids have no Contentful response body of their own.</summary>
    internal bool IsModelId(Guid itemId)
    {
        // The empty id and the three fixed roots count as model ids even before the model has
        // loaded.
        if (itemId == Guid.Empty || itemId == ContentfulIds.Root
            || itemId == ContentfulIds.MediaRoot || itemId == ContentfulIds.BlocksRoot)
        {
            return true;
        }
        // Other ids match only when they equal a model type's template id or blocks-folder id,
        // which needs the loaded model.
        return Volatile.Read(in _model) is { } model && model.Types.Any(type =>
            ContentfulIds.Template(type.Id) == itemId || ContentfulIds.BlocksFolder(type.Id) == itemId);
    }

    private bool ModelHeld => Volatile.Read(in _model) is not null;

    private bool Answers(IEnumerable<Guid> itemIds)
    {
        lock (_gate)
        {
            // An id counts as answered when it is a model id, is held with its chain done, is
            // withheld, or is known to be unknown; one id failing makes the whole call fetch.
            return itemIds.All(itemId =>
                IsModelId(itemId)
                || (_held.ContainsKey(itemId) && ChainDone(itemId))
                || _withheld.Contains(itemId)
                || _unknown.Contains(itemId));
        }
    }

    /// <summary>
    /// Only valid for ids in _held; assets need no chain, while entries must also appear in
    /// _chained.
    /// </summary>
    private bool ChainDone(Guid itemId)
        => _held[itemId].Kind == ContentfulResourceKind.Asset || _chained.Contains(itemId);

    /// <summary>
    /// Drops the empty id and duplicates, and builds plain targets with no flags set.
    /// </summary>
    private static List<ContentfulPrefetchTarget> Targets(IEnumerable<Guid> itemIds)
        => itemIds
            .Where(itemId => itemId != Guid.Empty)
            .Distinct()
            .Select(itemId => new ContentfulPrefetchTarget(itemId, null, false, false))
            .ToList();

    private async Task<IReadOnlyCollection<Guid>> FetchAsync(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        Coverage cover,
        bool resolveUnknown,
        CancellationToken cancellationToken)
    {
        // Checked before waiting, so a release that happens while a fetch is queued does not stop
        // that fetch.
        if (Volatile.Read(ref _released) != 0)
        {
            throw new ObjectDisposedException(
                "ContentfulAuthorizedContentRegistration",
                "The request-scoped authorized Contentful view has been released.");
        }
        await _fetch.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Set before the proof, so Started reports an attempt even when the proof then
            // refuses.
            Interlocked.Exchange(ref _started, 1);
            await ProveAsync(cancellationToken).ConfigureAwait(false);
            // Read without Volatile because only code holding _fetch writes the model.
            if (_model is null)
            {
                var model = await _reader.ModelAsync(_keyed, cancellationToken).ConfigureAwait(false);
                Volatile.Write(ref _model, model);
            }
            var answered = new HashSet<Guid>();
            // An id is item-only only when every target naming it is item-only; for example, A
            // item-only plus A plain leaves A out, so A's links are still followed.
            var itselfOnly = targets
                .Where(target => target is not null && target.ItemOnly)
                .Select(target => target.ItemId)
                .Except(targets.Where(target => target is not null && !target.ItemOnly).Select(target => target.ItemId))
                .ToHashSet();
            // Built with the same rule as itselfOnly, and handed only to the first level read.
            var presenceOnly = targets
                .Where(target => target is not null && target.Presence)
                .Select(target => target.ItemId)
                .Except(targets.Where(target => target is not null && !target.Presence).Select(target => target.ItemId))
                .ToHashSet();
            // The first level is read with named true; deeper link levels are read with named
            // false.
            var level = await ScopedReadsAsync(targets, answered, cancellationToken, resolveUnknown).ConfigureAwait(false);
            await ReadLevelAsync(level, true, cancellationToken, presenceOnly).ConfigureAwait(false);
            var depth = 0;
            while (true)
            {
                // The chain ids answered for this level are collected before the coverage check,
                // so even Coverage.None returns them.
                answered.UnionWith(await ChainsAsync(level, cancellationToken).ConfigureAwait(false));
                MarkAnswered(level, answered);
                if (cover == Coverage.None)
                {
                    break;
                }
                // Links stops after one followed level; Pages and All stop after three. Example:
                // Links reads the start level, follows links once (depth becomes 1), resolves that
                // level's chains, then exits.
                if (depth >= (cover == Coverage.Links ? 1 : 3))
                {
                    break;
                }
                // Only the first step filters: item-only targets are not followed, and under Pages
                // only page targets are. Deeper levels follow everything they reached.
                level = LinkTargetsOf(depth == 0
                    ? level.Where(target => !itselfOnly.Contains(target.ItemId)
                        && (cover != Coverage.Pages || IsPage(target))).ToList()
                    : level);
                // Stops early when a level names no further links.
                if (level.Count == 0)
                {
                    break;
                }
                await ReadLevelAsync(level, false, cancellationToken).ConfigureAwait(false);
                depth++;
            }
            return answered;
        }
        finally
        {
            // Released in finally, so a refused proof or a cancelled read does not leave later
            // fetches blocked.
            _fetch.Release();
        }
    }

    private async Task ProveAsync(CancellationToken cancellationToken)
    {
        // A refusal is permanent for this view: every later fetch rethrows the same exception
        // without proving again.
        if (_refused is { } refused)
        {
            throw refused;
        }
        if (_proven)
        {
            return;
        }
        var status = await _prove(_session, cancellationToken).ConfigureAwait(false);
        if (status != ContentfulReadSessionStatus.Authorized)
        {
            // Cached items under this reader's key are forgotten before the refusal is recorded,
            // so no later read can reuse them.
            _host.Items.Forget(_keyed.CacheKey);
            _refused = new ContentfulReadRefusedException(status);
            throw _refused;
        }
        _proven = true;
    }

    private async Task ResolveUnknownBatchAsync(
        List<Guid> open,
        List<Target> level,
        HashSet<Guid> answered,
        CancellationToken cancellationToken)
    {
        // Only ids that map back to themselves through the entry-id scheme can stand for a raw sys
        // id; the rest are marked unknown at once without a read.
        var remaining = open.Where(itemId => ContentfulIds.Entry(itemId.ToString("N")) == itemId).ToList();
        foreach (var itemId in open.Except(remaining))
        {
            MarkUnknown(itemId, answered);
        }
        // Each id is tried as an entry first and then as an asset; an id found as an entry leaves
        // remaining and is not read as an asset.
        foreach (var kind in new[] { ContentfulResourceKind.Entry, ContentfulResourceKind.Asset })
        {
            if (remaining.Count == 0)
            {
                break;
            }
            var ids = remaining.Select(itemId => itemId.ToString("N")).ToList();
            var batch = await _reader.BatchAsync(_keyed, kind, ids, null, cancellationToken).ConfigureAwait(false);
            foreach (var id in ids)
            {
                var itemId = Guid.ParseExact(id, "N");
                // Queued ids, and entries the batch returned without a type, get an exact single
                // read instead of trusting the batch body.
                if (batch.Queued.Contains(id, StringComparer.Ordinal)
                    || (batch.Found.TryGetValue(id, out var found) && IsUntypedEntry(kind, found)))
                {
                    var point = await _reader.OneAsync(_keyed, kind, id, true, cancellationToken).ConfigureAwait(false);
                    // A failed single read leaves the id in remaining, so the asset pass retries
                    // it and, if that fails too, it ends up unknown.
                    if (point is null || !point.Found)
                    {
                        continue;
                    }
                    var pointDocument = point.Document;
                    if (pointDocument is null)
                    {
                        continue;
                    }
                    Take(kind, id, pointDocument, point.ReadUtc, false);
                }
                else if (batch.Found.TryGetValue(id, out var batched))
                {
                    Take(kind, id, batched, batch.ReadUtc, false);
                }
                else
                {
                    // Records the absence in the cache only when nothing is cached for the id yet,
                    // so an existing entry is not overwritten.
                    if (_host.Items.TryGet(_keyed.CacheKey, kind, id) is null)
                    {
                        _host.Items.Put(_keyed.CacheKey, new ContentfulCachedItem(kind, id, false, null, null, batch.ReadUtc));
                    }
                    continue;
                }
                // Removing from remaining is safe during this loop because the loop walks ids, a
                // separate list.
                level.Add(new Target(kind, id, itemId));
                remaining.Remove(itemId);
            }
        }
        // Ids that neither kind produced are recorded as unknown, which counts them as answered.
        foreach (var itemId in remaining)
        {
            MarkUnknown(itemId, answered);
        }
    }

    private void MarkUnknown(Guid itemId, HashSet<Guid> answered)
    {
        lock (_gate)
        {
            // The version moves only on a newly added id, so a repeated miss does not invalidate
            // the cached view.
            if (_unknown.Add(itemId))
            {
                _version++;
            }
        }
        answered.Add(itemId);
    }

    private async Task ReadLevelAsync(
        List<Target> level,
        bool named,
        CancellationToken cancellationToken,
        IReadOnlySet<Guid>? presenceOnly = null)
    {
        List<Target> open;
        // Ids already held or withheld are skipped, so a level read twice costs no second fetch.
        lock (_gate)
        {
            open = level.Where(target => !_held.ContainsKey(target.ItemId) && !_withheld.Contains(target.ItemId)).ToList();
        }
        if (open.Count == 0)
        {
            return;
        }
        var entries = open
            .Where(target => target.Kind == ContentfulResourceKind.Entry)
            .Select(target => target.SysId)
            .Distinct()
            .ToList();
        var assets = open
            .Where(target => target.Kind == ContentfulResourceKind.Asset)
            .Select(target => target.SysId)
            .Distinct()
            .ToList();
        // Entry and asset reads run at the same time; each gets the deduplicated sys ids of its
        // own kind, and either list may be empty.
        await Task.WhenAll(
            ReadKindAsync(ContentfulResourceKind.Entry, entries, named, presenceOnly, cancellationToken),
            ReadKindAsync(ContentfulResourceKind.Asset, assets, named, presenceOnly, cancellationToken)).ConfigureAwait(false);
    }
}

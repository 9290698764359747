/*
 * Bridges per-store change feeds onto the content event bus. Attach subscribes to every store's
 * feed, records which stores report their own local writes, and rebuilds that binding whenever the
 * store set raises StoresChanged. Each incoming notice is filtered to its store, pins affected
 * items in ContentPrefetch, and invalidates caches for stores whose feed is not authoritative. It
 * is then translated into one typed content event per change kind. The subscription list, the
 * authoritative set, the observing flag and the last refresh failure are shared state guarded by
 * _gate, while notice handling itself runs without the lock. Dispose unhooks the store event and
 * retires every subscription, after which Attach does nothing.
 */
using Ixrovik.Changes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Users;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixrovik.Server;

internal sealed class ContentChangeSourceWiring : IDisposable
{
    private readonly IContentEventBus _bus;
    private readonly IActingSubjectAccessor _actors;

    /// <summary>
    /// Shared by every TypeIdOf call as the subject installed around the type-key lookup.
    /// </summary>
    private static readonly ActingSubject NoticeBookkeeping =
        new(ActingSubjectKind.System, null, "change notice bookkeeping");

    /// <summary>
    /// When null, both Attach overloads return at once and nothing is ever subscribed.
    /// </summary>
    private readonly IContentStores? _stores;
    private readonly IContentCacheInvalidator _caches;
    /// <summary>
    /// True while Attach is registered on StoresChanged, so repeated Attach calls hook the event
    /// only once.
    /// </summary>
    private bool _observing;
    private bool _disposed;
    /// <summary>
    /// Live feed subscriptions, replaced as a whole by a successful Attach() and extended by
    /// Attach(storeId).
    /// </summary>
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// Ids of stores whose feed covers local writes, read by IsAuthoritative and
    /// AuthoritativeDatabases; OnNotice uses the flag captured per subscription instead.
    /// </summary>
    private readonly HashSet<string> _authoritativeDatabases =
        new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly ILogger<ContentChangeSourceWiring> _logger;
    /// <summary>
    /// Exception from the latest failed refresh attempt, reset to null by a successful Attach(); a
    /// non-null value means the live subscriptions may predate the current store set.
    /// </summary>
    private Exception? _refreshFailure;

    public ContentChangeSourceWiring(IContentEventBus bus,
        IActingSubjectAccessor? actors = null, IContentStores? stores = null,
        IContentCacheInvalidator? caches = null,
        ILogger<ContentChangeSourceWiring>? logger = null)
    {
        // Only the bus is required; every other dependency falls back to a default.
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _actors = actors ?? new ScopedSystemActingSubjectAccessor();
        _stores = stores;
        _caches = caches ?? NoContentCacheInvalidator.Instance;
        _logger = logger ?? NullLogger<ContentChangeSourceWiring>.Instance;
    }

    public IReadOnlyCollection<string> AuthoritativeDatabases
    {
        get
        {
            lock (_gate)
            {
                // Copies under the lock so the caller's snapshot is unaffected by a later rebuild.
                return _authoritativeDatabases.ToArray();
            }
        }
    }

    public Exception? RefreshFailure
    {
        get
        {
            lock (_gate)
            {
                return _refreshFailure;
            }
        }
    }

    public bool IsAuthoritative(string storeId)
    {
        lock (_gate)
        {
            return _authoritativeDatabases.Contains(storeId);
        }
    }

    /// <summary>
    /// Rebuilds subscriptions for all currently listed stores and is also registered on
    /// StoresChanged.
    /// </summary>
    public void Attach()
    {
        if (_stores is null)
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            if (!_observing)
            {
                // Registered once; the flag keeps a later Attach from adding the handler again.
                _stores.StoresChanged += Attach;
                _observing = true;
            }

            // At most two full passes: the first success returns, and two failures fall through to
            // the error log below with the old subscriptions still live.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // Built in fresh collections so a failure partway leaves the live list and
                // authoritative set untouched.
                var subscriptions = new List<IDisposable>();
                var authoritative = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    var obsolete = default(IDisposable[]);
                    foreach (var id in _stores.Stores.Select(store => store.Id))
                    {
                        SubscribeStore(id, subscriptions, authoritative);
                    }

                    // The swap happens only after every store subscribed, and the old
                    // subscriptions are disposed last, so no store present in both sets goes
                    // without a feed during the rebuild.
                    obsolete = _subscriptions.ToArray();
                    _subscriptions.Clear();
                    _subscriptions.AddRange(subscriptions);
                    _authoritativeDatabases.Clear();
                    _authoritativeDatabases.UnionWith(authoritative);
                    _refreshFailure = null;
                    DisposeSubscriptions(obsolete);
                    return;
                }
                catch (Exception failure)
                {
                    // Only the partial new set is released; the previous subscriptions stay in
                    // place.
                    DisposeSubscriptions(subscriptions);
                    _refreshFailure = failure;
                    _logger.LogWarning(failure,
                        "Content store change-feed refresh failed on attempt {Attempt}.",
                        attempt + 1);
                    /* Retain the previous immutable binding graph. A single invalid
                     * store must never silently remove every other store's feed. */
                }
            }

            // RefreshFailure re-enters _gate on the same thread, which lock allows; it holds the
            // second attempt's exception.
            _logger.LogError(RefreshFailure,
                "Content store change feeds are not current. Retaining prior subscriptions; retry on the next store change or explicit refresh.");
        }
    }

    /// <summary>
    /// Adds one store's feed to the live set without retiring any earlier subscription for the same
    /// id; the next full Attach() replaces the whole set.
    /// </summary>
    public void Attach(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId) || _stores is null)
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Writes straight into the live collections; an exception propagates to the caller and
            // is not recorded in RefreshFailure.
            SubscribeStore(storeId, _subscriptions, _authoritativeDatabases);
        }
    }

    private void SubscribeStore(string storeId, List<IDisposable> subscriptions,
        HashSet<string> authoritativeStores)
    {
        // A store without a feed is skipped: it gets no subscription and is not marked
        // authoritative.
        var feed = _stores!.ChangesOf(storeId);
        if (feed is null)
        {
            return;
        }

        // Read once and captured by the handler, so a later change of ChangesCoverLocalWrites
        // takes effect only after resubscription; an unresolvable store counts as not
        // authoritative.
        var authoritative = _stores.Resolve(storeId)?.ChangesCoverLocalWrites ?? false;
        if (authoritative)
        {
            authoritativeStores.Add(storeId);
        }
        subscriptions.Add(feed.Subscribe(notice =>
            OnNotice(storeId, notice, authoritative)));
    }

    private void OnNotice(string storeId, ChangeNotice notice, bool authoritative)
    {
        // Notices tagged for another store are dropped, compared ordinally, so "Master" and
        // "master" do not match.
        if (!string.Equals(notice.StoreId, storeId, StringComparison.Ordinal))
        {
            return;
        }

        // A store-wide invalidation clears the whole database cache and publishes only the
        // invalidated event; no item event follows.
        if (notice.Invalidation is { } invalidation)
        {
            _caches.InvalidateDatabase(storeId);
            _bus.Publish(new ContentStoreInvalidatedEvent(storeId, invalidation,
                DateTimeOffset.UtcNow));
            return;
        }

        // Without both an observation and an item there is nothing item-level to report.
        if (notice.Observation is not { } observation || notice.Item is null)
        {
            return;
        }

        var itemId = notice.Item.ItemId;
        // Pins the item, its subtree and the non-empty parents before and after the change.
        ContentPrefetch.Hold(storeId, itemId);
        if (observation.Subtree is not null)
        {
            ContentPrefetch.Hold(storeId, observation.Subtree);
        }

        if (observation.Before?.Parent is { } before && before != Guid.Empty)
        {
            ContentPrefetch.Hold(storeId, before);
        }

        if (observation.After?.Parent is { } after && after != Guid.Empty)
        {
            ContentPrefetch.Hold(storeId, after);
        }

        // Cache invalidation happens only for non-authoritative feeds: each subtree id, or just
        // the item when the subtree is null or empty, then the store's paths.
        if (!authoritative)
        {
            foreach (var id in observation.Subtree is { Count: > 0 } held
                         ? held
                         : [itemId])
            {
                _caches.InvalidateItem(storeId, id);
            }

            _caches.InvalidatePaths(storeId);
        }

        var origin = Map(observation.Origin);
        // Actor, edit session id and suppression are honoured only for local (user) changes;
        // automated and other origins get ActingSubject.Unknown, Guid.Empty and false.
        var actor = origin == ContentEventOrigin.User
            ? _actors.Current
            : ActingSubject.Unknown;
        var hubId = origin == ContentEventOrigin.User
                    && AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue is { } session
            ? session.SessionId
            : Guid.Empty;
        var suppressed = origin == ContentEventOrigin.User
                         && observation.NotificationsSuppressed;
        // Falls back to the before image when there is no after image.
        var changed = observation.After ?? observation.Before;
        var language = notice.Locale;
        var version = VersionOf(storeId, notice.Version);
        var at = DateTimeOffset.UtcNow;
        // A null subtree becomes just [itemId]; an empty one stays empty.
        var subtree = observation.Subtree ?? [itemId];
        // Stays null when the observation has no field changes; only the Saved event takes it.
        var fields = observation.FieldChanges?
            .Select(field => new ContentFieldChangeInfo(
                field.FieldId, field.OriginalValue, field.Value, field.Removed))
            .ToArray();

        // Kinds not listed publish nothing beyond the prefetch holds and invalidation done above.
        switch (notice.Kind)
        {
            case ContentChangeKind.Saved:
                _bus.Publish(new ContentItemSavedEvent(storeId, itemId, language,
                    version, changed?.Name, changed?.Place,
                    TypeIdOf(storeId, changed), changed?.Parent ?? Guid.Empty, origin,
                    actor, hubId,
                    suppressed, at, fields, observation.Renamed, observation.OldName, observation.TypeChanged));
                break;
            case ContentChangeKind.Created:
                _bus.Publish(new ContentItemCreatedEvent(storeId, itemId, language,
                    version, changed?.Name, changed?.Place,
                    TypeIdOf(storeId, changed), changed?.Parent ?? Guid.Empty, origin,
                    actor, hubId,
                    suppressed, at));
                break;
            // The old name comes from the observation, else from the before image.
            case ContentChangeKind.Renamed:
                _bus.Publish(new ContentItemRenamedEvent(storeId, itemId, language,
                    version, changed?.Name, changed?.Place,
                    TypeIdOf(storeId, changed), changed?.Parent ?? Guid.Empty, origin,
                    actor, hubId,
                    suppressed, at, observation.OldName ?? observation.Before?.Name));
                break;
            // The old parent is the observation's OldParent unless empty, then the before image's
            // parent, then Guid.Empty.
            case ContentChangeKind.Moved:
                _bus.Publish(new ContentItemMovedEvent(storeId, itemId, language,
                    version, changed?.Name, changed?.Place,
                    TypeIdOf(storeId, changed), changed?.Parent ?? Guid.Empty, origin,
                    actor, hubId,
                    suppressed, at,
                    observation.OldParent != Guid.Empty
                        ? observation.OldParent
                        : observation.Before?.Parent ?? Guid.Empty,
                    observation.Referrers));
                break;
            // Deleting and Deleted events describe the before image rather than the changed one.
            case ContentChangeKind.Deleting:
                var image = observation.Before;
                var typeId = TypeIdOf(storeId, image);
                _bus.Publish(new ContentItemDeletingEvent(storeId, itemId, language,
                    version, image?.Name, image?.Place,
                    typeId, image?.Parent ?? Guid.Empty, origin,
                    actor, hubId, suppressed, at, subtree, observation.Referrers,
                    DeletionSnapshot(storeId, notice, observation, version, typeId)));
                break;
            case ContentChangeKind.Deleted:
                var deleted = observation.Before;
                var deletedType = TypeIdOf(storeId, deleted);
                // A non-authoritative feed gets a synthesized Deleting ahead of Deleted, so
                // subscribers see the Deleting event even when only Deleted was observed.
                if (!authoritative)
                {
                    _bus.Publish(new ContentItemDeletingEvent(storeId, itemId, language,
                        version, deleted?.Name, deleted?.Place,
                        deletedType, deleted?.Parent ?? Guid.Empty, origin,
                        actor, hubId, suppressed, at, subtree, observation.Referrers,
                        DeletionSnapshot(storeId, notice, observation, version,
                            deletedType)));
                }
                _bus.Publish(new ContentItemDeletedEvent(storeId, itemId, language,
                    version, deleted?.Name, deleted?.Place,
                    deletedType, deleted?.Parent ?? Guid.Empty, origin,
                    actor, hubId, suppressed, at, subtree, observation.Referrers));
                break;
            case ContentChangeKind.VersionAdded:
                _bus.Publish(new ContentItemVersionAddedEvent(storeId, itemId,
                    language, version, changed?.Name, changed?.Place,
                    TypeIdOf(storeId, changed), changed?.Parent ?? Guid.Empty, origin,
                    actor, hubId, suppressed, at));
                break;
            case ContentChangeKind.VersionRemoved:
                _bus.Publish(new ContentItemVersionRemovedEvent(storeId, itemId,
                    language, version, changed?.Name, changed?.Place,
                    TypeIdOf(storeId, changed), changed?.Parent ?? Guid.Empty, origin,
                    actor, hubId, suppressed, at));
                break;
        }
    }

    /// <summary>
    /// Produces a snapshot only when the before image states whether it is a page and the notice
    /// names an item; otherwise null.
    /// </summary>
    private static ContentDeletionSnapshot? DeletionSnapshot(string storeId,
        ChangeNotice notice, ChangeObservation observation, int version, Guid typeId)
    {
        if (observation.Before is not { IsPage: { } isPage } || notice.Item is null)
        {
            return null;
        }

        // The last descriptor flag is Subtree?.Count > 1: a subtree of three ids gives true, a
        // null or single-id subtree gives false.
        return new ContentDeletionSnapshot(new ContentItemDescriptor(notice.Item.ItemId,
            observation.Before.Name, observation.Before.Name, observation.Before.Place,
            storeId, notice.Locale, version, typeId, string.Empty,
            observation.Before.Parent, observation.Subtree?.Count > 1), isPage);
    }

    /// <summary>
    /// Maps the notice's version selector to a persisted version number, returning 0 for a missing
    /// or moving selector, an unresolved store or any exception.
    /// </summary>
    private int VersionOf(string storeId, VersionSelector? version)
    {
        if (version is null || version.IsMoving)
        {
            return 0;
        }

        try
        {
            return _stores?.Resolve(storeId)?.Editable.PersistedVersionOf(version) ?? 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private Guid TypeIdOf(string storeId, ChangeImage? image)
    {
        var key = image?.TypeKey;
        // Only a key that parses to a non-empty Guid is considered; anything else yields
        // Guid.Empty.
        if (string.IsNullOrWhiteSpace(key) || !Guid.TryParse(key, out var id) || id == Guid.Empty)
        {
            return Guid.Empty;
        }
        var position = _stores?.Resolve(storeId)?.Types;
        if (position is null)
        {
            return Guid.Empty;
        }
        /* A system principal for this resolution only: the notice carries no
         * identity of its own. */
        using var bookkeeping =
            new ActingSubjectOverrideScope(NoticeBookkeeping);
        try
        {
            // The store must map the Guid back to exactly the same key string, so a key written in
            // another format than the store returns gives Guid.Empty; lookup failures also yield
            // Guid.Empty.
            return position.TypeKeyOf(storeId, id) == key ? id : Guid.Empty;
        }
        catch (Exception)
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Anything other than Local or Automated is attributed to the server pipeline.
    /// </summary>
    private static ContentEventOrigin Map(ChangeOrigin origin) => origin switch
    {
        ChangeOrigin.Local => ContentEventOrigin.User,
        ChangeOrigin.Automated => ContentEventOrigin.Automation,
        _ => ContentEventOrigin.ServerPipeline,
    };

    /// <summary>
    /// Marks disposed under the lock, so an Attach waiting on it afterwards returns without
    /// resubscribing; calling Dispose twice is harmless.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            if (_observing && _stores is not null)
            {
                _stores.StoresChanged -= Attach;
            }

            _observing = false;
            ClearSubscriptions();
        }
    }

    private void ClearSubscriptions()
    {
        DisposeSubscriptions(_subscriptions);
        _subscriptions.Clear();
        _authoritativeDatabases.Clear();
    }

    /// <summary>
    /// A failing Dispose is logged and the loop continues, so one subscription's failure does not
    /// leave the rest attached.
    /// </summary>
    private void DisposeSubscriptions(IEnumerable<IDisposable> subscriptions)
    {
        foreach (var subscription in subscriptions)
        {
            try
            {
                subscription.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "A retired content change-feed subscription failed to detach.");
            }
        }
    }
}

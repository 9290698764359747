/*
 * Answers whether items shown to an editor still exist in the Contentful space, and whether a
 * parent already has child pages. Each shown identifier is resolved to an entry or asset system
 * id, delivered entries are revalidated, and the preview API is asked which ones now answer 404.
 * Every verdict is then announced: a gone node is removed from the shared _snapshot before the
 * registered subscribers run. The file also covers CMA version reads, cancelling scheduled actions
 * and a session-wide reset. Child-page checks look at the snapshot first and only fall back to a
 * remote listing when the whole space is not held locally.
 */
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Contentful.Preview;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
    internal async Task<CmaScheduledAction> CancelScheduledActionAsync(ActingSubject actor, string actionId, CancellationToken ct)
    {
        EnsureWritable();
        // The cancel is sent in the acting member's call context, so the gateway performs it as
        // that member.
        return await _gateway.CancelScheduledActionAsync(actionId, ct, ScheduleContext(actor)).ConfigureAwait(false);
    }

    /// <summary>The list-schedule writes run in the acting member's conduct, like every other CMA write.</summary>
    private static CmaCallContext ScheduleContext(ActingSubject actor) => new(actor);

    /// <summary>
    ///     Checks the shown items against the space and reports, for each identifier, whether it is gone.
    /// </summary>
    internal async Task<IReadOnlyList<(Guid ItemId, bool Gone)>> CheckShownItemsAsync(
        IReadOnlyCollection<Guid> itemIds, ActingSubject person, CancellationToken cancellationToken = default)
    {
        // When RequireMounted refuses the person, the caller gets an empty list and no subscriber
        // is told anything.
        if (!RequireMounted(person))
            return [];

        // Resolution skips Guid.Empty and drops identifiers that cannot be mapped to an entry or
        // asset, so resolved can be shorter than itemIds.
        var resolved = await ResolveShownAsync([.. itemIds], cancellationToken).ConfigureAwait(false);
        await RevalidateDeliveredEntriesAsync(resolved, cancellationToken).ConfigureAwait(false);
        // Only the resolved triples are probed; an unresolved identifier never reaches the space.
        var gone = await DeletedFromSpaceAsync(
            [.. resolved.Select(e => (e.ItemId, e.Kind, e.SysId))], cancellationToken).ConfigureAwait(false);
        var results = new List<(Guid ItemId, bool Gone)>();
        // Results follow the caller's order and include Guid.Empty and repeated identifiers, each
        // getting its own verdict and announcement.
        foreach (var itemId in itemIds)
        {
            bool isGone;
            // An empty or unresolved identifier has no evidence against it and is reported as
            // present.
            if (itemId == Guid.Empty || resolved.All(e => e.ItemId != itemId))
                isGone = false;
            // Removing from Contentful makes an entry archived; a node over an archived entry has
            // therefore been removed as far as the editor cares — before or after the node record goes.
            else if (gone.Contains(itemId) || IsArchived(itemId))
                isGone = true;
            else
            {
                var node = _snapshot?.GetNode(itemId);
                if (node is not null)
                {
                    isGone = false;
                }
                else
                {
                    // No node and no deletion evidence: the item still counts as present.
                    isGone = false;
                }
            }

            // Every verdict is announced, including false ones. With gone true, the node is also
            // dropped from the snapshot.
            AnnounceShownChange(itemId, isGone);
            results.Add((itemId, isGone));
        }
        return results;
    }

    /// <summary>What Contentful itself says: the given identifiers whose entry or asset the space answers 404 for.</summary>
    private async Task<HashSet<Guid>> DeletedFromSpaceAsync(
        IReadOnlyList<(Guid ItemId, ContentfulResourceKind Kind, string SysId)> gone, CancellationToken cancellationToken)
    {
        var deleted = new HashSet<Guid>();
        // Without a preview client holding a key, nothing is probed and no identifier counts as
        // deleted by the space.
        if (_spacePreview is not { HasKey: true } api)
            return deleted;

        // Space and environment are URI-escaped, giving a path such as
        // /spaces/{space}/environments/{environment}, to which entries/{sysId} or assets/{sysId}
        // is appended.
        var environment = $"/spaces/{Uri.EscapeDataString(_options.SpaceId)}/environments/{Uri.EscapeDataString(_options.Environment)}";
        foreach (var (itemId, kind, sysId) in gone)
        {
            try
            {
                var answer = await api.GetAsync($"{environment}/{Collection(kind)}/{Uri.EscapeDataString(sysId)}", cancellationToken).ConfigureAwait(false);
                // Only a 404 counts as deletion; any other status leaves the identifier out of the
                // set.
                if (answer.Status == 404)
                    deleted.Add(itemId);
            }
            catch (Exception exception) when ((exception is HttpRequestException or InvalidOperationException or TaskCanceledException)
                                              && !cancellationToken.IsCancellationRequested)
            {
                // A failed probe is logged and skipped, so the item simply is not reported
                // deleted. When cancellation was requested the filter does not match and the
                // exception propagates.
                _logger.LogInformation(
                    "The space's own answer for {Kind} {Id} could not be read ({Reason}); it stays every other reader's.",
                    kind, sysId, exception.Message);
            }
        }

        return deleted;
    }

    /// <summary>
    /// Hands the confirmed version and answer time to the person-scoped read cache under the given
    /// key.
    /// </summary>
    private void Confirm(ContentfulReadCacheKey key, ContentfulResourceKind kind, string sysId, int version, DateTimeOffset answered)
        => PersonItems.Cache.Confirm(key, kind, sysId, version, answered);

    private async Task<List<(Guid ItemId, ContentfulResourceKind Kind, string SysId)>> ResolveShownAsync(
        List<Guid> itemIds, CancellationToken cancellationToken)
    {
        var resolved = new List<(Guid ItemId, ContentfulResourceKind Kind, string SysId)>();
        var open = new List<Guid>();
        foreach (var itemId in itemIds.Where(itemId => itemId != Guid.Empty))
        {
            // Identifiers already known locally need no lookup in the issued-id store.
            if (KnownIdOf(itemId) is { } known)
                resolved.Add((itemId, known.Kind, known.SysId));
            else
                open.Add(itemId);
        }

        if (open.Count == 0)
            return resolved;

        // Without a store binding, a binding is built from the configured space and environment,
        // the environment also filling the third argument, just to obtain a store id.
        var storeId = (StoreBinding ?? new ContentfulStoreBinding(_options.SpaceId, _options.Environment, _options.Environment)).StoreId;
        // With no issued-id store configured, every open identifier goes straight to the
        // derived-id check below.
        var issued = IssuedIds is null
            ? new Dictionary<Guid, ContentfulIssuedId>()
            : await IssuedIds.FindAsync(storeId, open, cancellationToken).ConfigureAwait(false);
        foreach (var itemId in open)
        {
            // Only issued ids of kind Entry or Asset resolve; any other kind falls through to the
            // derived-id check.
            if (issued.TryGetValue(itemId, out var hit) && hit.Kind is ContentfulIssuedIdKind.Entry or ContentfulIssuedIdKind.Asset)
                resolved.Add((itemId, hit.Kind == ContentfulIssuedIdKind.Entry ? ContentfulResourceKind.Entry : ContentfulResourceKind.Asset, hit.SysId));
            else if (ContentfulIds.Entry(itemId.ToString("N")) == itemId)
                resolved.Add((itemId, ContentfulResourceKind.Entry, itemId.ToString("N")));
        }

        return resolved;
    }

    private async Task<Dictionary<string, int>?> IndexVersionsAsync(ContentfulResourceKind kind, IReadOnlyList<string> ids, CmaCallContext context, CancellationToken cancellationToken)
    {
        try
        {
            // One CMA read fetches only sys.id and sys.version for all ids. For ids a, b and c it
            // sends sys.id[in]=a,b,c with limit 3, so every requested id fits on one page.
            var documents = await _gateway.ReadDocumentAsync(new CmaDocumentRead(Collection(kind), null,
                [new("sys.id[in]", string.Join(",", ids)), new("select", "sys.id,sys.version"),
                    new("limit", ids.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))],
                Operation(kind)), cancellationToken, context).ConfigureAwait(false);
            // Items lacking an id or an integer version are dropped, so the dictionary may hold
            // fewer keys than ids were asked for. Keys compare ordinally.
            return (documents?["items"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .Select(o => (ContentfulPreviewShape.IdOf(o), o["sys"]?["version"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : (int?)null))
                .Where(o => o.Item1 is not null && o.Item2 is not null)
                .ToDictionary(o => o.Item1!, o => o.Item2!.Value, StringComparer.Ordinal);
        }
        catch (CmaForbiddenException)
        {
            // A forbidden answer yields null, which is distinct from an empty dictionary where the
            // read succeeded but matched nothing.
            return null;
        }
    }

    private async Task<int?> ConsistentVersionAsync(ContentfulResourceKind kind, string sysId, CmaCallContext context, CancellationToken cancellationToken)
    {
        JsonObject? item;
        try
        {
            // An empty query with the sys id reads that single entry or asset in the given call
            // context.
            item = await _gateway.ReadDocumentAsync(new CmaDocumentRead(Collection(kind), sysId, [], Operation(kind)), cancellationToken, context).ConfigureAwait(false);
        }
        catch (CmaForbiddenException)
        {
            // Forbidden and not-found both give null rather than an exception.
            return null;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // An archived item, an empty answer or a non-integer sys.version also give null, so a
        // number is returned only for a readable, unarchived item.
        return item is null || ContentfulPreviewShape.IsArchived(item)
            ? null
            : item["sys"]?["version"] is JsonValue value && value.TryGetValue<int>(out var version) ? version : null;
    }

    /// <summary>
    ///     Announces a change to a shown item: a gone node is removed here, synchronously, and every
    ///     subscriber is then told on a thread of its own, awaited before this returns.
    /// </summary>
    private void AnnounceShownChange(Guid itemId, bool gone)
    {
        var snapshot = _snapshot;
        // Removal only happens for a gone item whose node is still in the snapshot, and it goes
        // through MutateProjection.
        if (gone && snapshot?.GetNode(itemId) is not null)
            MutateProjection(() => _snapshot?.RemoveNode(itemId));

        // Handlers are copied first, so subscriptions added or removed while they run do not
        // affect this round.
        var handlers = _shownChangeSubscribers.Values.ToArray();
        if (handlers.Length == 0)
            return;

        // Carried off the caller's context and awaited below.
        Task revalidation;
        // Flow is suppressed so the task does not carry the caller's ExecutionContext, including
        // its AsyncLocal values, into the handlers.
        using (ExecutionContext.SuppressFlow())
        {
            revalidation = Task.Run(() =>
            {
                foreach (var handler in handlers)
                {
                    // Each handler is isolated: one that throws is logged and the next still runs.
                    try { handler(itemId, gone); }
                    catch (Exception exception) { _logger.LogError(exception, "Contentful screen revalidation subscriber failed for {ItemId}.", itemId); }
                }
            });
        }
        ((IAsyncResult)revalidation).AsyncWaitHandle.WaitOne();
    }

    internal IDisposable SubscribeShownChanges(Action<Guid, bool> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Interlocked.Increment gives each subscription a distinct key even under concurrent
        // subscribing; the returned object carries that key.
        var id = Interlocked.Increment(ref _nextShownChangeSubscriber);
        _shownChangeSubscribers[id] = handler;
        return new ShownChangeSubscription(this, id);
    }

    /// <summary>
    /// Anything other than Entry is treated as an asset, for both the path segment and the CMA
    /// operation.
    /// </summary>
    private static string Collection(ContentfulResourceKind kind) => kind == ContentfulResourceKind.Entry ? "entries" : "assets";
    private static CmaOperation Operation(ContentfulResourceKind kind) => kind == ContentfulResourceKind.Entry ? CmaOperation.EntryRead : CmaOperation.AssetRead;

    /// <summary>
    ///     Drops what the provider holds for the session — projection items, absent answers, local
    ///     writes and delivered versions — marks every node of the snapshot stale and schedules a
    ///     reload of the whole model.
    /// </summary>
    public void ForgetEverything()
    {
        // After disposal the call does nothing.
        if (_disposed) return;
        _projectionItems.ForgetEverything();

        // The absent answers and the local writes go with the nodes: one page's 404 is not true for
        // another site's.
        _absent.Clear();
        LocalWrites.ForgetEverything();
        _deliveredVersions.Clear();

        var snapshot = _snapshot;
        if (snapshot is null) return;

        // Every content item and media item the snapshot holds is marked stale, and the model is
        // reloaded in full.
        foreach (var itemId in snapshot.ContentTypes.SelectMany(contentType => snapshot.GetEntryIdsOfType(contentType.Sys.Id))
                     .Concat(snapshot.GetMediaItemIds()).Distinct())
        {
            // Only the keys matter: setting a key to null marks the node stale, and Distinct keeps
            // an entry that is also listed as media from being visited twice.
            _staleNodes[itemId] = null;
        }

        // The reload is scheduled only when a snapshot existed. Without one, the caches are
        // cleared and nothing is marked or reloaded.
        ScheduleModelReloadOfEverything();
    }

    internal async Task<bool> HasChildPageNamedAsync(ActingSubject actor, Guid parentId, string name, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace name can never match, so no lookup is made.
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var snapshot = _snapshot;
        var parent = snapshot?.GetNode(parentId);
        // Locally only children backed by an entry, meaning a non-null EntrySysId, with an exact
        // ordinal name match count.
        if (parent?.Children.Any(childId => snapshot is not null
            && snapshot.GetNode(childId) is { EntrySysId: not null } child
            && child.Name is { } title
            && string.Equals(title, name, StringComparison.Ordinal)) is true)
        {
            return true;
        }

        // With the whole space held locally no remote listing is needed; otherwise the parent's
        // listed child pages are compared by name.
        if (HoldsWholeSpace)
            return false;
        // Only the first listed page, up to LinkerPageLimit rows, is compared, and a null listing
        // means false.
        var listed = await ChildPagesAsync(actor, parentId, size: ContentfulScopedPersonReads.LinkerPageLimit, cancellationToken)
            .ConfigureAwait(false);
        return listed?.Rows.Any(row => string.Equals(row.Name, name, StringComparison.Ordinal)) == true;
    }

    internal async Task<bool> HasChildPagesAsync(ActingSubject actor, Guid parentId, CancellationToken cancellationToken = default)
    {
        var snapshot = _snapshot;
        var parent = snapshot?.GetNode(parentId);
        // A single entry-backed child in the snapshot settles the question without a remote call.
        if (parent is not null && parent.Children.Any(childId => snapshot?.GetNode(childId) is { EntrySysId: not null }))
        {
            return true;
        }

        if (HoldsWholeSpace)
            return false;

        // A page size of 1 is enough to tell whether any child exists; a null page compares as
        // false.
        return (await ChildPagesAsync(actor, parentId, size: 1, cancellationToken).ConfigureAwait(false))?.Rows.Count > 0;
    }

    private async Task<ContentfulEntryPage?> ChildPagesAsync(ActingSubject actor, Guid parentId, int size, CancellationToken cancellationToken)
    {
        // When MountListings yields nothing for the actor, there is no listing and callers treat
        // that as no children.
        if (MountListings(actor) is not { } entries)
            return null;

        var request = new ContentPageRequest(size);
        // The root uses its own listing call; every other parent is listed by its id, with no
        // listing locale.
        return parentId == ContentfulIds.Root
            ? await entries.RootChildrenPageAsync(parentId, request, listingLocale: null, cancellationToken: cancellationToken).ConfigureAwait(false)
            : await entries.ChildrenPageAsync(parentId, request, listingLocale: null, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True only when the configured gateway also implements ICmaChildEntryGateway.
    /// </summary>
    internal bool CanListChildEntries => _gateway is ICmaChildEntryGateway;
}

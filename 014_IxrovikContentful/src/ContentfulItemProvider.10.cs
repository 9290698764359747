/*
 * Publishes, unpublishes and archives single items of an authored-tree projection by calling the
 * CMA gateway and then updating the in-memory snapshot. The three write operations share one
 * prefix: they gate the operation kind, require a loaded snapshot, admit the actor for the item
 * and look up its node. After that, a node with an asset sys id takes an asset branch that calls
 * the gateway directly, a node with an entry sys id goes through the coordinator's
 * MutateEntryAsync lane, and any other node is refused. Entry writes reach the projection through
 * the lane's acknowledgement callback, while asset writes update it after the gateway returns.
 * Receipts carry a before/after revision pair only when both versions are positive and differ, and
 * they carry a raced notice when the version moved by more than the call itself.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;

namespace Ixrovik.Contentful;

/// <summary>
/// Direct Content Management provider: an authoritative authored-tree
/// projection served through the generic custom-provider contracts, with
/// mutations written through the official CMA.
/// </summary>
public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement,
    IContentfulPublishingStatement, IDisposable, IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement,
    IContentfulCreationStatement,
    IContentfulLocalesStatement,
    IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement,
    Preview.IContentfulCurrentEntries
{
    /// <summary>
    /// Publishes exactly one entry or image. Assets the entry links to are
    /// published first; an archived linked asset is a stable pre-write refusal.
    /// </summary>
    internal async Task<PublishReceipt> PublishItemAsync(
        ActingSubject actor,
        Guid itemId,
        string languageName,
        Contracts.ContentfulPublishFence expected,
        CancellationToken ct)
    {
        // The operation-kind gate runs first, so a refused publish does no snapshot lookup,
        // admission or CMA read.
        await EnsurePublicationAllowedAsync(actor, PublishOperationKind.Publish, ct);
        var subject = actor;
        var context = new CmaCallContext(subject);
        // Every later step works against this one captured snapshot instance, including the lambda
        // passed to the coordinator.
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        var id = itemId;
        EnsureAdmitted(actor, id);
        var node = snapshot.GetNode(id)
            ?? throw new InvalidOperationException($"Item {id} is not part of the Contentful projection.");

        // A null fence, or a fence without a version, selects the retrying publish paths below; a
        // fence version pins each write to a single attempt at the version that was read.
        var expectedVersion = expected?.Version;
        if (node.AssetSysId is { } assetSysId)
        {
            // With a fence version the asset state comes from LiveAssetAtAsync at that version;
            // otherwise it is resolved through ResolveAssetStateAsync.
            var assetState = expectedVersion is int expectedAssetVersion
                ? await LiveAssetAtAsync(assetSysId, expectedAssetVersion, context, ct)
                : await ResolveAssetStateAsync(snapshot, id, assetSysId, context, ct);
            // Any pending asset saga on this item must settle before the publish call is made.
            await EnsureAssetSagaSettledAsync(itemId, ct);
            // Both arms yield the published asset and the version read before publishing. The
            // fenced arm makes one direct call at assetState.Version and reports that same version
            // as the read-before value.
            var (published, readBefore) = expectedVersion is null
                ? await PublishAssetWithRetryAsync(assetSysId, assetState, context, ct)
                : (await _gateway.PublishAssetAsync(
                        assetSysId,
                        assetState.Version,
                        ct,
                        context), assetState.Version);
            // When the answer has no sys state, a state is synthesised from the published version
            // through PublishedState.
            MutateProjection(() => snapshot.SetPublicationState(
                id,
                published.SysState ?? PublishedState(published.Version)));
            // WithMove adds a pair only on a real move, so reading version 4 and publishing at 5
            // yields tokens for 4 and 5.
            return WithMove(Receipt(itemId, snapshot.GetPublicationState(id)), readBefore, published.Version);
        }

        // A node with neither an asset nor an entry sys id cannot be published.
        if (node.EntrySysId is not { } entrySysId)
            throw UnsupportedNode(node, "publish");

        // Referenced assets from the snapshot that are not yet published are collected up front;
        // an archived one throws here, before the entry lane starts.
        var assets = await ResolveReferencedAssetsAsync(
            actor, snapshot, id, node, context, ct);
        // These three locals are filled inside the lane lambda and read after MutateEntryAsync
        // returns.
        var alsoPublished = new List<Guid>();
        var alsoPublishedReceipts = new List<PublishReceipt>();
        int? entryPublishedAt = null;
        var entry = await _coordinator.MutateEntryAsync(
            entrySysId,
            subject,
            expectedVersion,
            async (current, laneContext, laneToken) =>
            {
                // Links are re-read from the entry's current fields, so assets linked in the
                // current version but absent from the snapshot's reference list are caught as
                // well. The ordinal set drops duplicate links.
                var referenced = new HashSet<string>(StringComparer.Ordinal);
                CollectAssetLinks(current.Fields, referenced);
                foreach (var linkedSysId in referenced)
                {
                    // Assets already queued from the snapshot are skipped, so none is resolved or
                    // published twice.
                    if (assets.Any(asset => string.Equals(asset.SysId, linkedSysId, StringComparison.Ordinal)))
                        continue;
                    var linkedItemId = ContentfulIds.Asset(linkedSysId);
                    var linkedState = await ResolveAssetStateAsync(snapshot, linkedItemId, linkedSysId, context, ct, node.Path);
                    await EnsureAssetSagaSettledAsync(linkedItemId, ct);
                    // The same archived refusal as in ResolveReferencedAssetsAsync applies to
                    // these extra links, and it is raised before any asset publish in this lane.
                    var acknowledged = MapPublicationState(ToPublication(linkedState));
                    if (acknowledged == Content.ContentPublishState.Archived)
                        throw new ContentOperationRefusedException(ContentOperationRefusalReason.PublishingUnavailable,
                            $"'{node.Path}' references archived asset '{linkedSysId}'; unarchive it before publishing.");
                    // Linked assets that are already published are left alone; every other state
                    // is queued for publishing.
                    if (acknowledged != Content.ContentPublishState.Published)
                        assets.Add((linkedItemId, linkedSysId, linkedState));
                }

                try
                {
                    // Each asset is published and written to the projection one at a time before
                    // the entry publish. A failure partway leaves the earlier assets published.
                    foreach (var asset in assets)
                    {
                        var (publishedAsset, assetReadBefore) = await PublishAssetWithRetryAsync(
                            asset.SysId, asset.State, context, ct);
                        MutateProjection(() => snapshot.SetPublicationState(
                            asset.itemId, publishedAsset.SysState ?? PublishedState(publishedAsset.Version)));
                        alsoPublished.Add(asset.itemId);
                        // Dependent receipts use asset revision tokens, and a pair is added only
                        // when the asset's version actually moved.
                        alsoPublishedReceipts.Add(WithMove(new PublishReceipt(asset.itemId, Content.ContentPublishState.Published),
                            assetReadBefore, publishedAsset.Version));
                    }
                    // Fenced and unfenced entry publishes mirror the asset case: the fenced arm
                    // makes one direct call at current.Version.
                    var (publishedEntry, entryReadBefore) = expectedVersion is null
                        ? await PublishEntryWithRetryAsync(
                            entrySysId, current, context, ct)
                        : (await _gateway.PublishEntryAsync(
                                entrySysId,
                                current.Version,
                                ct,
                                context), current.Version);
                    // The read-before version leaves the lambda here so that the final receipt can
                    // build the entry's before/after pair.
                    entryPublishedAt = entryReadBefore;
                    return publishedEntry;
                }
                catch (Exception ex) when (alsoPublished.Count > 0 && ex is not PublishPartialFailureException)
                {
                    // This catch fires only after at least one asset went live and only for errors
                    // that are not already partial failures. With no published assets, the
                    // original exception propagates unchanged. For example, two published assets
                    // followed by a failed entry publish produce the message "2 dependent asset(s)
                    // were published; entry publish failed: …" together with both receipts.
                    throw new PublishPartialFailureException(
                        itemId,
                        alsoPublished,
                        $"{alsoPublished.Count} dependent asset(s) were published; entry publish failed: {ex.Message}",
                        ex,
                        alsoPublishedReceipts);
                }
            },
            accepted => ApplyConditionalAcknowledgement(id, entrySysId, accepted),
            ct,
            expected?.Incarnation is { } expectedIncarnation
                ? current => ContentfulRevision.RequireIncarnationOf(expectedIncarnation, current)
                : null);
        // PublishedAtUtc is read from the projection after the lane has finished, not from the
        // entry answer.
        return WithEntryMove(new PublishReceipt(itemId, Content.ContentPublishState.Published)
        {
            PublishedAtUtc = snapshot.GetPublicationState(id)?.PublishedAtUtc,
            AlsoPublishedItemIds = alsoPublished,
            AlsoPublished = alsoPublishedReceipts
        }, EntryCoordinate(itemId, languageName), entrySysId, entryPublishedAt, entry);
    }

    /// <summary>
    /// Example: before 3 and after 4 gives asset tokens for 3 and 4. A null value, a value of 0, or
    /// equal values leave the receipt unchanged.
    /// </summary>
    private static PublishReceipt WithMove(PublishReceipt receipt, int? before, int? after)
    {
        if (before is int from && after is int to && from > 0 && to > 0 && from != to)
        {
            receipt.RevisionBefore = Contracts.ContentfulEditableContent.AssetRevision(from);
            receipt.RevisionAfter = Contracts.ContentfulEditableContent.AssetRevision(to);
        }
        return receipt;
    }

    /// <summary>
    /// A completed entry CMA call changed the entry's version, so its own
    /// write names what an editor is about to display. Either side missing
    /// (no answer, no store identity, a version under one) leaves the receipt
    /// without a pair: the honest outcome is no outcome.
    /// </summary>
    private static PublishReceipt WithEntryMove(
        PublishReceipt receipt,
        Content.ContentEditCoordinate coordinate,
        string entrySysId,
        int? before,
        Contentful.Cma.CmaEntry answered)
    {
        // Every condition must hold, and each TryIssue call can still return null; in either case
        // the receipt is returned without a pair.
        if (coordinate is not null && before is int readBefore && answered is not null
            && readBefore > 0 && answered.Version > 0 && readBefore != answered.Version
            && ContentfulRevision.TryIssue(coordinate, entrySysId, readBefore, answered) is { } from
            && ContentfulRevision.TryIssue(coordinate, entrySysId, answered) is { } to)
        {
            receipt.RevisionBefore = Content.Contracts.RevisionToken.From(from);
            receipt.RevisionAfter = Content.Contracts.RevisionToken.From(to);
        }
        return receipt;
    }

    /// <summary>
    /// The coordinate this provider minted for the entry behind an item, so a
    /// receipt can carry both editor-visible revisions. Null when the binding
    /// carries no store identity.
    /// </summary>
    private Content.ContentEditCoordinate EntryCoordinate(Guid itemId, string locale)
    {
        // A missing binding or a missing store id yields a null coordinate, which makes
        // WithEntryMove leave the receipt bare.
        var storeId = StoreBinding?.StoreId;
        return storeId is null ? null
            : new Content.ContentEditCoordinate(new Content.ContentItemAddress(storeId, itemId), locale, Content.ContentVersionRef.Current);
    }

    /// <summary>
    /// Preflights a publication batch before its first accepted CMA call. Missing
    /// references remain the raw CMA's business; only archived content is turned
    /// into a stable neutral pre-write refusal.
    /// </summary>
    internal async Task PreparePublishAsync(ActingSubject actor, IReadOnlyList<Guid> itemIds, CancellationToken ct)
    {
        // A null list throws, while an empty list passes without any CMA call.
        ArgumentNullException.ThrowIfNull(itemIds);
        var subject = actor;
        var context = new CmaCallContext(subject);
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        // Items are checked in order with no writes. The first unknown, unsupported or archived
        // item throws, and later items are never checked.
        foreach (var itemId in itemIds)
        {
            EnsureAdmitted(actor, itemId);
            var node = snapshot.GetNode(itemId)
                ?? throw new InvalidOperationException($"Item {itemId} is not part of the Contentful projection.");
            // An asset item is refused only for its own archived state; its node's references are
            // not examined.
            if (node.AssetSysId is { } assetSysId)
            {
                var state = await ResolveAssetStateAsync(
                    snapshot, itemId, assetSysId, context, ct, node.Path);
                if (MapPublicationState(ToPublication(state)) == Content.ContentPublishState.Archived)
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.PublishingUnavailable,
                        $"'{node.Path}' is archived; unarchive it before publishing.");
                continue;
            }
            if (node.EntrySysId is null)
                throw UnsupportedNode(node, "publish");
            // The returned list is discarded, because this call is made only for its admission and
            // archived-reference refusals.
            await ResolveReferencedAssetsAsync(
                actor, snapshot, itemId, node, context, ct);
        }
    }

    /// <summary>
    /// Returns the node's referenced assets that are not yet published, together with their
    /// resolved states. It throws when a reference is missing from the snapshot, is not an asset,
    /// or is archived.
    /// </summary>
    private async Task<List<(Guid itemId, string SysId, CmaSysState State)>> ResolveReferencedAssetsAsync(
        ActingSubject actor,
        ContentfulSpaceSnapshot snapshot,
        Guid id,
        ContentfulSpaceSnapshot.Node node,
        CmaCallContext context,
        CancellationToken ct)
    {
        var assets = new List<(Guid itemId, string SysId, CmaSysState State)>();
        // The list is materialised once so that the same set is admitted and then iterated.
        var referenced = snapshot.GetReferencedAssetIds(id).ToList();
        // All references are admitted in a single call before any of their states is read.
        await AdmitAsync(
            actor,
            referenced,
            ct).ConfigureAwait(false);
        foreach (var assetId in referenced)
        {
            var assetNode = snapshot.GetNode(assetId)
                ?? throw new InvalidOperationException($"Referenced Contentful asset {assetId} is unavailable.");
            var assetSysId = assetNode.AssetSysId
                ?? throw new InvalidOperationException($"Referenced item {assetId} is not a Contentful asset.");
            var state = await ResolveAssetStateAsync(
                snapshot, assetId, assetSysId, context, ct, node.Path);
            // Each referenced asset's saga must settle before its state is judged.
            await EnsureAssetSagaSettledAsync(assetId, ct);
            var acknowledged = MapPublicationState(ToPublication(state));
            if (acknowledged == Content.ContentPublishState.Archived)
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.PublishingUnavailable,
                    $"'{node.Path}' references archived asset '{assetNode.Path}'; unarchive it before publishing.");
            if (acknowledged != Content.ContentPublishState.Published)
                assets.Add((assetId, assetSysId, state));
        }
        return assets;
    }

    /// <summary>
    /// Unpublishes one entry or image. An entry that carries no published
    /// version is left untouched; a write that moved the version by more than
    /// the call itself is reported as raced.
    /// </summary>
    internal async Task<PublishReceipt> UnpublishItemAsync(
        ActingSubject actor,
        Guid itemId,
        string languageName,
        CancellationToken ct)
    {
        // The unpublish gate runs before any lookup, just as in the publish path.
        await EnsurePublicationAllowedAsync(actor, PublishOperationKind.Unpublish, ct);
        var subject = actor;
        var context = new CmaCallContext(subject);
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        var id = itemId;
        EnsureAdmitted(actor, id);
        var node = snapshot.GetNode(id)
            ?? throw new InvalidOperationException($"Item {id} is not part of the Contentful projection.");

        // These stay null when nothing was unpublished, which suppresses both the raced notice and
        // the revision pair.
        int? unpublishedAt = null;
        int? readBefore = null;
        CmaEntry unpublishedEntry = null;
        int? assetUnpublishedTo = null;
        CmaSysState state;
        // Asset unpublish goes through ArchiveAssetAsync, which supplies the new state, the two
        // version values used for the receipt, and the read-before version.
        if (node.AssetSysId is { } assetSysId)
        {
            (state, unpublishedAt, assetUnpublishedTo, readBefore) = await ArchiveAssetAsync(assetSysId, ct, context);
        }
        else if (node.EntrySysId is { } entrySysId)
        {
            var entry = await _coordinator.MutateEntryAsync(
                entrySysId,
                subject,
                null,
                async (current, laneContext, laneToken) =>
                {
                    // An entry with no published version is returned unchanged with no write, and
                    // readBefore stays null.
                    if (current.SysState?.PublishedVersion is null)
                        return current;
                    readBefore = current.Version;
                    return await _gateway.UnpublishEntryAsync(
                        entrySysId,
                        current.Version,
                        laneToken,
                        laneContext);
                },
                accepted => ApplyConditionalAcknowledgement(id, entrySysId, accepted),
                ct,
                null);
            // When the answer has no sys state, a state is built from the entry version alone.
            state = entry.SysState ?? new CmaSysState(entry.Version, null, null, null);
            unpublishedEntry = entry;
            // The unpublished version is taken as one below the answer. Example: a read of 7 and
            // an answer of 8 give 7, which matches readBefore, so no notice is added; an answer of
            // 9 gives 8, which is reported as raced.
            if (readBefore.HasValue)
                unpublishedAt = entry.Version - 1;
        }
        else
        {
            throw UnsupportedNode(node, "unpublish");
        }

        // Only asset unpublishes update the projection here; entry unpublishes reach it through
        // the acknowledgement callback.
        if (node.AssetSysId is not null)
            MutateProjection(() => snapshot.SetPublicationState(id, state));

        var receipt = new PublishReceipt(itemId, Content.ContentPublishState.NotPublished);
        if (unpublishedAt is int unpublishedFrom && unpublishedFrom != readBefore)
            receipt.Detail = RacedWriteNotice("unpublished");

        // Entry receipts get editor coordinate tokens, and asset receipts get asset revision
        // tokens.
        return node.EntrySysId is { } receiptEntrySysId
            ? WithEntryMove(receipt, EntryCoordinate(itemId, languageName), receiptEntrySysId, unpublishedAt, unpublishedEntry)
            : WithMove(receipt, unpublishedAt, assetUnpublishedTo);
    }

    /// <summary>
    /// Archives one entry or image that has no child items and is not
    /// currently published, and removes it from the projection.
    /// </summary>
    internal async Task<PublishReceipt> ArchiveItemAsync(ActingSubject actor, Guid itemId, CancellationToken ct)
    {
        // Archiving has its own operation-kind gate, which is checked first.
        await EnsurePublicationAllowedAsync(actor, PublishOperationKind.Archive, ct);
        var subject = actor;
        var context = new CmaCallContext(subject);
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        var id = itemId;
        EnsureAdmitted(actor, id);
        var node = snapshot.GetNode(id)
            ?? throw new InvalidOperationException($"Item {id} is not part of the Contentful projection.");

        // The child check runs before any CMA read, so a refused archive writes nothing.
        if (await HasChildPagesAsync(actor, id, ct).ConfigureAwait(false))
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.PublishingUnavailable,
                $"'{node.Path}' has child item(s); move or archive them first.");

        // Published and Changed items are refused, while an item with no recorded publication
        // state passes.
        if (snapshot.GetPublicationState(id) is { } publication
            && MapPublicationState(publication) is Content.ContentPublishState.Published or Content.ContentPublishState.Changed)
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.PublishingUnavailable,
                $"Unpublish '{node.Path}' before archiving it.");

        // The descriptor is captured before the node is removed, because ReportOwnStructure needs
        // it afterwards.
        var descriptor = snapshot.DescribeNode(id);
        int? archivedFrom = null;
        bool isAsset;
        string sysId;
        int archivedVersion;
        if (node.AssetSysId is { } assetSysId)
        {
            isAsset = true;
            sysId = assetSysId;
            var current = await ResolveAssetStateAsync(snapshot, id, assetSysId, context, ct);
            // Assets are archived directly at the version just resolved, outside the coordinator
            // lane.
            var archivedAsset = await _gateway.ArchiveAssetAsync(assetSysId, current.Version, ct, context);
            archivedFrom = current.Version;
            archivedVersion = archivedAsset.SysState?.Version ?? archivedAsset.Version;
        }
        else if (node.EntrySysId is { } entrySysId)
        {
            isAsset = false;
            sysId = entrySysId;
            var archivedEntry = await _coordinator.MutateEntryAsync(
                entrySysId,
                subject,
                null,
                async (current, laneContext, laneToken) =>
                {
                    // The version read inside the lane is kept for the raced check below.
                    archivedFrom = current.Version;
                    return await _gateway.ArchiveEntryAsync(
                        entrySysId,
                        current.Version,
                        laneToken,
                        laneContext);
                },
                accepted => MutateProjection(() =>
                {
                    // For entries, the archived record keeps the accepted version and the original
                    // node, keyed by item id, and the node is removed in the same projection
                    // mutation.
                    _archivedNodes[itemId] = new ArchivedNode(false, entrySysId, accepted.Version, node);
                    snapshot.RemoveNode(id);
                }),
                ct,
                null);
            archivedVersion = archivedEntry.SysState?.Version ?? archivedEntry.Version;
        }
        else
        {
            throw UnsupportedNode(node, "archive");
        }

        // Assets are recorded and removed only after the gateway call has returned.
        if (isAsset)
        {
            MutateProjection(() =>
            {
                _archivedNodes[itemId] = new ArchivedNode(isAsset, sysId, archivedVersion, node);
                snapshot.RemoveNode(id);
            });
        }

        // The deletion is reported using the descriptor taken before removal.
        ReportOwnStructure(ExternalContentChangeKind.Deleted, itemId, descriptor, snapshot);
        var receipt = new PublishReceipt(itemId, Content.ContentPublishState.Archived);
        // A plain archive moves the version by exactly one. For example, 5 to 6 is quiet, but 5 to
        // 7 is reported as raced.
        if (archivedFrom is int from && archivedVersion != from + 1)
            receipt.Detail = RacedWriteNotice("archived");
        return receipt;
    }
}

/*
 * Deletes a page entry and every entry below it through the management gateway, in phases that
 * must run in order. First it checks the root's expected revision and walks the subtree
 * breadth-first, joining linking-entry queries with the snapshot's children. Next it optionally
 * captures a backup of each planned entry. It then deletes deepest-first and stops at the first
 * conflict, failure, partial unpublish or newly appeared child. Only after a full run does it
 * sweep deleted pages for children added meanwhile; the shared deletedIds set keeps children
 * already deleted out of every later check.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// Errors raised before the first delete propagate as exceptions; once deleting starts,
    /// problems are reported as a stop in the returned ContentfulSubtreeDeletion, which also
    /// carries the deleted rows, the planned count, the names not deleted, orphans and blocks kept.
    /// </summary>
    internal async Task<ContentfulSubtreeDeletion> DeleteSubtreeAsync(ActingSubject actor, ContentConditionalDeleteRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var snapshot = RequireEditableCoordinate(request.Coordinate);
        var root = RequireEntryNode(actor, snapshot, request.Coordinate.Item.ItemId);
        var rootEntryId = root.EntrySysId!;
        // The version the caller expects for the root entry; comparing it with the live entry
        // below rejects a stale request before anything is changed.
        var expected = ContentfulRevision.Require(request.ExpectedRevision, request.Coordinate, rootEntryId);
        var subject = RequireConditionalSubject(actor);
        // Without a gateway that can list linking entries, the subtree cannot be enumerated, so
        // the delete is refused outright.
        if (_gateway is not ICmaChildEntryGateway children)
        {
            throw UnsupportedBackup(NoChildQueryReason);
        }

        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        var context = new CmaCallContext(subject);
        var coverage = ReferenceCoverage;

        CmaEntry rootPair;
        Cda.CdaContentType? pageType;
        try
        {
            // A version conflict from the gateway surfaces to callers as the content-level
            // revision conflict.
            rootPair = await _gateway.GetEntryAsync(rootEntryId, cancellationToken, context).ConfigureAwait(false);
        }
        catch (CmaVersionConflictException)
        {
            throw new ContentRevisionConflictException();
        }

        if (rootPair.Version != expected)
        {
            throw new ContentRevisionConflictException();
        }

        ContentfulRevision.RequireIncarnation(request.ExpectedRevision, rootPair);
        // The template's mapped content type is preferred; the entry's own type id is the fallback
        // when no template mapping exists.
        pageType = snapshot.GetContentTypeForTemplate(root.TemplateId) ?? snapshot.GetContentType(TypeIdOf(rootPair));

        // Users are collected only for a known, non-page type; a null list turns collection off
        // inside EnumerateSubtreeAsync and skips RefuseStillLinked.
        List<(ContentfulSubtreeEntry Entry, CmaEntryResource Resource)>? users =
            pageType is null || ContentfulSpaceSnapshot.IsPageType(pageType, _options) ? null : [];
        var keptBlocks = new List<string>();
        var planned = await EnumerateSubtreeAsync(actor, snapshot, root, rootPair, children, context, cancellationToken,
            planOwnedBlocks: true, users: users, keptBlocks: keptBlocks).ConfigureAwait(false);

        if (users is not null)
        {
            RefuseStillLinked(snapshot, planned, users);
        }

        var backups = new Dictionary<string, (ContentRootBackup Backup, string? Limitation)>(StringComparer.Ordinal);
        // Every backup is captured before any delete, so a capture failure throws while the space
        // is still untouched.
        if (request.CaptureRootBackup)
        {
            foreach (var entry in planned)
            {
                var state = await CapturePublishedStateAsync(entry.EntryId, entry.Pair, context, cancellationToken)
                    .ConfigureAwait(false);
                var coordinate = CoordinateOf(request.Coordinate, entry.ItemId);
                var backup = CaptureEntryRoot(snapshot, coordinate, entry.EntryId, entry.Pair, state);
                // A draft-only capture is kept but flagged, since undo cannot republish it.
                backups[entry.EntryId] = (backup,
                    state.State == ContentfulRestoreState.DraftOnly
                        ? "Undo will bring this entry back only as a draft: its published version cannot be captured completely, so the publication is not restored."
                        : null);
            }
        }

        var deleted = new List<ContentfulDeletedEntry>();
        var deletedIds = new HashSet<string>(StringComparer.Ordinal);
        ContentfulSubtreeStop? stop = null;

        // Children go before parents: higher depth first, then later discovery first. Example:
        // root(0,0), A(1,1), B(1,2), C(2,3) delete as C, B, A, root, so the root always goes last.
        foreach (var entry in planned.OrderByDescending(e => e.Depth).ThenByDescending(e => e.Order))
        {
            var coordinate = CoordinateOf(request.Coordinate, entry.ItemId);
            IReadOnlyList<CmaEntryResource> appeared;
            try
            {
                // Owned blocks skip the recheck; every other entry is listed again right before
                // its delete, ignoring children already deleted, to catch a child added since
                // planning.
                appeared = entry.OwnedBlock
                    ? Array.Empty<CmaEntryResource>()
                    : ChildrenOf(await children.GetEntriesLinkingToAsync(entry.EntryId, cancellationToken, context).ConfigureAwait(false),
                        entry.EntryId, deletedIds);
            }
            catch (Exception ex) when (deleted.Count > 0)
            {
                // This catch applies only after something was deleted; a listing failure on the
                // first entry propagates because nothing has changed yet.
                stop = new ContentfulSubtreeStop(ContentfulSubtreeStopKind.Failed, entry.ItemId, entry.Name,
                    $"'{entry.Name}' was not deleted: its children could not be listed right before its delete ({Describe(ex)}).",
                    null, ex);
                break;
            }

            if (appeared.Count > 0)
            {
                var name = EntryNameOf(snapshot, appeared[0]);
                stop = new ContentfulSubtreeStop(ContentfulSubtreeStopKind.ChildAppeared, entry.ItemId, entry.Name,
                    $"'{name}' was added below '{entry.Name}' while it was being deleted, so '{entry.Name}' was not deleted. Reload and delete again.",
                    null, null);
                break;
            }

            try
            {
                // Each delete is conditioned on the version read at planning; only the root also
                // gets a callback that rejects a live version differing from it.
                await _coordinator.DeleteEntryAsync(entry.EntryId, subject, entry.Pair.Version,
                    validateCurrent: entry.Depth == 0
                        ? live =>
                        {
                            if (live.Version != entry.Pair.Version)
                            {
                                throw new ContentRevisionConflictException();
                            }
                        }
                        : (Action<CmaEntry>?)null,
                    ct: cancellationToken).ConfigureAwait(false);
                // Recording the id lets later ChildrenOf calls ignore this entry while it still
                // appears among its parent's linking entries.
                deletedIds.Add(entry.EntryId);
                // Without a captured backup, the default tuple yields a null backup and a null
                // limitation.
                var (backup, limitation) = backups.TryGetValue(entry.EntryId, out var captured) ? captured : default;
                deleted.Add(new ContentfulDeletedEntry(entry.ItemId, entry.EntryId, entry.Name, entry.Depth,
                    entry.Order, backup, limitation, entry.OwnedBlock));
            }
            catch (CmaEntryDeletePartialFailureException partial)
            {
                // For the root, the caller's revision is reused; for deeper entries a revision is
                // issued from the planned pair. When one exists it is acknowledged against the
                // unpublished entry; otherwise a revision is issued from the unpublished entry
                // alone.
                var ids = (entry.Depth == 0 ? request.ExpectedRevision : ContentfulRevision.TryIssue(coordinate, entry.EntryId, entry.Pair)) is { } acknowledged
                    ? ContentfulRevision.Acknowledged(coordinate, entry.EntryId, partial.UnpublishedEntry, acknowledged)
                    : ContentfulRevision.TryIssue(coordinate, entry.EntryId, partial.UnpublishedEntry);
                stop = new ContentfulSubtreeStop(ContentfulSubtreeStopKind.Unpublished, entry.ItemId, entry.Name,
                    partial.ChangedInSpace
                        ? $"'{entry.Name}' was unpublished but not deleted: it changed in the space while it was being deleted, so it was kept as an unpublished draft holding that change."
                        : $"'{entry.Name}' was unpublished but not deleted; it is now an unpublished draft.",
                    ids, partial);
                break;
            }
            catch (Exception ex) when (ex is CmaVersionConflictException or ContentRevisionConflictException)
            {
                // Both gateway and content revision conflicts, including the root's validation
                // callback, end the run as a Conflict stop.
                stop = new ContentfulSubtreeStop(ContentfulSubtreeStopKind.Conflict, entry.ItemId, entry.Name,
                    $"'{entry.Name}' changed while it was being deleted, so it was not deleted. Reload and delete again."
                    , null, ex);
                break;
            }
            catch (Exception ex)
            {
                stop = new ContentfulSubtreeStop(ContentfulSubtreeStopKind.Failed, entry.ItemId, entry.Name,
                    $"'{entry.Name}' was not deleted: {Describe(ex)}", null, ex);
                break;
            }
        }

        // Names of planned rows never deleted, in planning order; after a full run this is empty.
        var notDeleted = planned.Where(e => !deletedIds.Contains(e.EntryId)).Select(e => e.Name).ToArray();
        if (stop is not null)
        {
            // A stopped run returns without the orphan sweep, so orphans are always empty here.
            return new ContentfulSubtreeDeletion(deleted, planned.Count, notDeleted, stop, Array.Empty<string>(),
                null, coverage, keptBlocks);
        }

        var orphans = new List<string>();
        string? sweepFailure = null;
        // Owned blocks are not swept, because they carry no children of their own.
        var ownedBlocks = planned.Where(e => e.OwnedBlock).Select(e => e.EntryId).ToHashSet(StringComparer.Ordinal);
        var orphanIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in deleted)
        {
            if (ownedBlocks.Contains(entry.EntryId))
            {
                continue;
            }

            try
            {
                // Any linking child of a deleted page that was not itself deleted was added during
                // the run; orphanIds keeps each one to a single name.
                var linking = await children.GetEntriesLinkingToAsync(entry.EntryId, cancellationToken, context).ConfigureAwait(false);
                foreach (var resource in ChildrenOf(linking, entry.EntryId, deletedIds))
                {
                    if (orphanIds.Add(resource.Id))
                    {
                        orphans.Add(EntryNameOf(snapshot, resource));
                    }
                }
            }
            catch (Exception ex)
            {
                // A sweep failure changes nothing already deleted; the first one ends the sweep,
                // is logged, and keeps the orphans found so far.
                sweepFailure = $"The final check for pages added below a deleted page could not be made ({Describe(ex)}); review what lies below where it stood.";
                _logger.LogWarning(ex, "Contentful subtree delete of {Entry}: the final children sweep failed.", rootEntryId);
                break;
            }
        }

        return new ContentfulSubtreeDeletion(deleted, planned.Count, notDeleted, null, orphans, sweepFailure, coverage, keptBlocks);
    }

    /// <summary>
    /// The entries an intent over a page means: the page (row 0), every page of its subtree, and the
    /// owned blocks those pages reference.
    ///
    /// <para>
    /// A child the snapshot does not place is admitted through its parent field unless
    /// <paramref name="admitUnloaded"/> is false.
    /// </para>
    /// </summary>
    private async Task<IReadOnlyList<ContentfulSubtreeEntry>> EnumerateSubtreeAsync(
        ActingSubject actor, ContentfulSpaceSnapshot snapshot, ContentfulSpaceSnapshot.Node root,
        CmaEntry rootPair, ICmaChildEntryGateway children, CmaCallContext context, CancellationToken cancellationToken,
        bool admitUnloaded = true,
        ICollection<(ContentfulSubtreeEntry Entry, CmaEntryResource Resource)>? users = null,
        ICollection<string>? keptBlocks = null,
        bool planOwnedBlocks = true)
    {
        // The list doubles as the breadth-first queue: rows appended while the loop below runs are
        // visited in turn, starting from the root at depth 0, order 0.
        var planned = new List<ContentfulSubtreeEntry>
        {
            new(root.Id, root.EntrySysId!, root.Name, 0, 0, rootPair, OwnedBlock: false)
        };
        // Each entry id enters planned at most once, so shared children and link cycles cannot
        // loop forever.
        var seen = new HashSet<string>(StringComparer.Ordinal) { root.EntrySysId! };
        var owned = new List<(ContentfulSubtreeEntry Parent, CmaEntryResource Resource)>();
        // The bound is re-read each pass because rows are appended inside the loop.
        for (var index = 0; index < planned.Count; index++)
        {
            var parent = planned[index];
            // Linkage names every entry pointing at the parent.
            var found = new SortedDictionary<string, CmaEntry>(StringComparer.Ordinal);
            var linking = await children.GetEntriesLinkingToAsync(parent.EntryId, cancellationToken, context).ConfigureAwait(false);
            foreach (var resource in ChildrenOf(linking, parent.EntryId, seen))
            {
                found[resource.Id] = resource.Entry;
            }

            if (!parent.OwnedBlock)
            {
                // The blocks the parent owns, found by their owner field.
                foreach (var resource in OwnedBlocksOf(linking, parent.EntryId, seen))
                {
                    owned.Add((parent, resource));
                }
            }

            if (users is not null)
            {
                // Users are taken from the full linking list, not only from unvisited entries.
                foreach (var resource in linking.Where(resource => UsesThroughContent(resource.Entry, parent.EntryId)))
                {
                    users.Add((parent, resource));
                }
            }

            // The snapshot's children of the parent, each confirmed to still name the parent.
            foreach (var childItemId in snapshot.GetNode(parent.ItemId)?.Children ?? (IReadOnlyList<Guid>)[])
            {
                // Snapshot children without an entry id cannot be deleted here and are skipped.
                if (snapshot.GetNode(childItemId) is not { EntrySysId: { } childEntry })
                {
                    continue;
                }

                if (found.ContainsKey(childEntry) || seen.Contains(childEntry))
                {
                    continue;
                }

                // A snapshot child the linking query missed is read directly and kept only if it
                // still names this parent.
                var child = await TryReadVisibleAsync(childEntry, context, cancellationToken).ConfigureAwait(false);
                if (child is not null && NamesParent(child, parent.EntryId))
                {
                    found[childEntry] = child;
                }
            }

            foreach (var (id, entry) in found)
            {
                // An entry found under two parents is planned only under the first one visited.
                if (!seen.Add(id))
                {
                    continue;
                }

                var itemId = ContentfulIds.Entry(id);
                // The cap counts the root, which is why the message allows one fewer page than
                // MaxSubtreeEntries; it throws before any delete.
                if (planned.Count >= MaxSubtreeEntries)
                {
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest,
                        $"'{root.Name}' has more than {MaxSubtreeEntries - 1} pages below it; delete them in smaller parts. Nothing was deleted.");
                }

                var node = snapshot.GetNode(itemId);
                // An entry the snapshot already places is confirmed; any other one is admitted on its
                // parent field unless the caller turned that off.
                var confirmed = (node is { EntrySysId: not null })
                    ? node
                    : admitUnloaded ? AdmitUnloadedChild(snapshot, itemId, id, parent, entry) : null;
                if (confirmed is not null)
                {
                    // Admission is checked only for confirmed entries; unconfirmed ones are still
                    // planned, under a name taken from the entry itself.
                    EnsureAdmitted(actor, itemId);
                }
                // Order is the row's index in planned, which is its breadth-first position.
                planned.Add(new ContentfulSubtreeEntry(itemId, id, confirmed?.Name ?? EntryNameOf(snapshot, TypeIdOf(entry), entry),
                    parent.Depth + 1, planned.Count, entry, OwnedBlock: false));
            }
        }

        if (planOwnedBlocks)
        {
            // Owned blocks are planned only after the whole page tree is known, using the owners
            // collected during the walk.
            await PlanOwnedBlocksAsync(snapshot, planned, owned, seen, children, context, cancellationToken,
                admitUnloaded, keptBlocks).ConfigureAwait(false);
        }
        return planned;
    }

    /// <summary>
    /// The entries in <paramref name="linking"/> that do not name the page as their parent but whose
    /// configured owner field links to it, ordered by entry id. Without a configured owner field no
    /// blocks are returned.
    /// </summary>
    private IReadOnlyList<CmaEntryResource> OwnedBlocksOf(IReadOnlyList<CmaEntryResource> linking, string pageEntryId, ISet<string> excluded)
    {
        if (!string.IsNullOrWhiteSpace(_options.OwnerField))
        {
            // A block qualifies when it is unvisited, does not name the page as parent, and its
            // owner field, read in the snapshot's default locale, links to the page.
            return linking.Where(resource => !excluded.Contains(resource.Id)
                    && !NamesParent(resource.Entry, pageEntryId)
                    && ContentfulOwnership.LinkedEntryId(resource.Entry.Fields[_options.OwnerField], Snapshot?.DefaultLocale ?? "") == pageEntryId)
                .OrderBy(resource => resource.Id, StringComparer.Ordinal).ToArray();
        }

        // Without a configured owner field, no entry counts as an owned block.
        return [];
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Operations;

namespace Ixrovik.Contentful;

/// <summary>
/// The Contentful candidate provider. This is a central composition root for provider behavior; decisions are delegated to its immutable snapshots,
/// specialized writers, transport abstraction, and Ixrovik services.
/// </summary>
public sealed partial class ContentfulItemProvider :
    IContentfulMediaUploadStatement,
    IContentfulPublishingStatement,
    IDisposable,
    IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement,
    IContentfulCreationStatement,
    IContentfulLocalesStatement,
    IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement,
    IContentfulCurrentEntries
{
    private async Task<ContentConditionalWriteReceipt> SaveConditionalFields(
        ActingSubject actor,
        ContentEditCoordinate coordinate,
        string entryId,
        int expected,
        string expectedRevision,
        IReadOnlyDictionary<(string FieldId, string Locale), JsonNode?> changes,
        CancellationToken ct,
        ActingSubject? capturedSubject = null,
        CmaEntry? held = null)
    {
        var subject = capturedSubject ?? RequireConditionalSubject(actor);

        try
        {
            // Reporting the value that reached Contentful moves the current value only once Ixrovik
            // proves that the value it read was still the one just replaced. The space can advance a
            // version between that writing token's read and the fetched receipt; recording that newer
            // value as already projected would hide the interleaving. If the pre-change value is no
            // longer proven, the next complete read reconciles the attributed change instead.
            var pair = await _coordinator.SaveEntryAsync(
                entryId, subject, expected, changes,
                accepted => ApplyConditionalAcknowledgement(coordinate.Item.ItemId, entryId, accepted), ct,
                current => ContentfulRevision.RequireIncarnation(expectedRevision, current),
                held);
            // TryIssue can return null even after the write succeeded. The receipt then carries no
            // accepted revision and tells the editor to reload, because the next edit would have
            // no revision to expect.
            var accepted = ContentfulRevision.TryIssue(coordinate, entryId, pair);
            return new ContentConditionalWriteReceipt(
                coordinate,
                accepted,
                false,
                accepted is null
                    ? "CMA did not return the entry creation identity; reload before further editing."
                    : null);
        }
        catch (CmaVersionConflictException)
        {
            // Only the CMA version conflict is translated, into the provider-neutral revision
            // conflict. Any other failure leaves this method unchanged.
            throw new ContentRevisionConflictException();
        }
    }

    // The pair acknowledged by exactly this receipt is the provider's complete current
    // state, including any metadata as well as fields — never a separately supplied system or projection.
    private void ApplyConditionalAcknowledgement(Guid itemId, string entryId, CmaEntry? pair) => MutateProjection(() =>
    {
        // A null acknowledgement means the entry no longer exists, so its node is dropped from the
        // projection instead of being kept stale.
        if (pair is null)
        {
            _snapshot?.RemoveNode(itemId);
            return;
        }

        // Merging this receipt into an older generation could revive metadata Contentful
        // forgot; the replacement is total shape over the receipt's own projection.
        _snapshot?.ApplyAcknowledgedEntry(itemId, pair, (JsonObject)pair.Fields.DeepClone());
    });

    // The pair a CMA operation just acknowledged, by the item it wrote: installed
    // as-is — complete for an entry, complete for an asset — so no stale read survives a
    // write. Nothing disposed accepts a write.
    internal void AcknowledgeEntryWrite(System.Guid itemId, string entryId, CmaEntry written)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        System.ArgumentNullException.ThrowIfNull(written);
        // Unlike RequireEditableCoordinate, a write acknowledged after disposal is ignored
        // silently rather than thrown. A late reply from a write already in flight therefore
        // cannot fail its caller.
        if (_disposed)
        {
            return;
        }

        ApplyConditionalAcknowledgement(itemId, entryId, written);
    }

    internal void AcknowledgeAssetWrite(System.Guid itemId, string assetId, CmaAsset written)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        System.ArgumentNullException.ThrowIfNull(written);
        if (_disposed)
        {
            return;
        }

        MutateProjection(() => _snapshot?.ApplyAcknowledgedAsset(itemId, written));
    }

    private ActingSubject RequireConditionalSubject(ActingSubject actor) => CaptureSubjectForWrite(actor);

    // A coordinate this mount located, answered only while the snapshot it located from still
    // stands — the provider cannot know coordinates of anywhere else.
    private ContentfulSpaceSnapshot RequireEditableCoordinate(ContentEditCoordinate coordinate)
    {
        System.ArgumentNullException.ThrowIfNull(coordinate);
        // Disposal is checked before the mount, so a disposed provider never reports a store
        // mismatch.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (StoreBinding is null || !string.Equals(
            coordinate.Item.StoreId,
            StoreBinding.StoreId,
            System.StringComparison.Ordinal))
        {
            // An unknown/other mount is never granted write, even when its id is shaped like our coordinate
            // and read admission has treated it as readable for an unrelated work item.
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.InvalidRequest,
                "The requested store does not match this concrete Contentful mount.");
        }

        // Zero is the only accepted version. Any numbered version is refused as a wrong work item,
        // not as a conflict.
        if (coordinate.Version != 0)
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.InvalidRequest,
                "Contentful editable coordinates use Current (zero), not numbered versions.");
        }

        var snapshot = _snapshot ?? throw new ContentWriteUnavailableException(
            "Contentful snapshot is unavailable.");
        // The locale must be one the snapshot lists, compared ordinally, so a locale that differs
        // only in case is refused.
        if (!snapshot.Locales.Contains(
            coordinate.Locale,
            StringComparer.Ordinal))
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.InvalidRequest,
                "The locale is not part of this store.");
        }

        return snapshot;
    }

    // A value Ixrovik fetched but could not prove it is currently permitted to write stays readable:
    // expectation loss is an authorization fact, not a reason to rewrite an earlier partial present.
    private ContentEditableSnapshot DisplayOnly(
        ActingSubject actor,
        ContentfulSpaceSnapshot snapshot,
        ContentEditCoordinate coordinate,
        IReadOnlyCollection<Guid> selectedFieldIds,
        string reason)
    {
        // The read uses version 0, the same Current version RequireEditableCoordinate insists on.
        var data = ItemDataOf(actor, coordinate.Item.ItemId, coordinate.Locale, 0);
        return new ContentEditableSnapshot(coordinate, data.Header,
            snapshot.GetNode(data.Header.Id).ParentId,
            selectedFieldIds.ToDictionary(id => id, id => data.Fields.GetValueOrDefault(id)),
            null, reason);
    }

    // Copies the given entry — identified by its mounted item id — under a parent the
    // mount located, and under the name the request gives. Every refusal comes before
    // the first write; once writing has started, a failure leaves the entries made
    // before it standing, names them, and says where the copy stopped.
    internal async Task<ContentfulEntryCopy> CopyEntryAsync(
        ActingSubject actor,
        ContentfulCopyRequest request,
        Func<Guid, int, CancellationToken, Task<ContentLinkAnswer>>? referrers,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        // The whole plan — both reads below included — is inside the read-only guard: a
        // read this provider cannot make refuses and writes nothing.
        var (plan, decisions, notices) = await BeforeAnyWrite(
            () => PlanCopyAsync(actor, request, referrers, cancellationToken)).ConfigureAwait(false);

        var made = new List<ContentfulCopiedEntry>();
        ContentfulCopyStop? stop = null;
        // The plan lists the deepest blocks first and the root last. Writing in this order means
        // every entry a copy links already exists when the linking entry is created.
        foreach (var planned in plan)
        {
            // The fields the creation acknowledged, when it reports any.
            JsonObject? acknowledgedFields = null;
            ContentCreationOutcome outcome;
            try
            {
                outcome = await CreateEntryAsync(
                    actor,
                    new ContentTemplateRootCreateRequest(
                        planned.Parent,
                        ContentfulIds.Template(planned.Type.Sys.Id),
                        planned.CopyId,
                        planned.Name),
                    planned.Fields,
                    cancellationToken,
                    planned.Stated,
                    fields => acknowledgedFields = fields).ConfigureAwait(false);
            }
            catch (Exception failure) when (made.Count > 0 && failure is not System.OutOfMemoryException)
            {
                // Once something was made, a failure stops the copy and everything before it
                // stands. The first entry is exempt because "nothing was copied" is then
                // already the whole truth.
                stop = new ContentfulCopyStop(planned.Name,
                    $"'{planned.Name}' was not made: {CopyFailure(failure)}", false);
                break;
            }

            var confirmed = outcome.IsAcknowledged ? outcome.Receipt : null;
            // A receipt for a different item id counts as unconfirmed. The stop is flagged true
            // because the entry may exist, unlike a thrown failure, which is flagged false.
            if (confirmed is null || confirmed.CreatedCoordinate.Item.ItemId != planned.CopyId)
            {
                stop = new ContentfulCopyStop(planned.Name,
                    $"The space did not confirm '{planned.Name}'; it may or may not exist. Review " +
                    $"{(planned.Depth == 0 ? "the parent's children" : "the blocks folder")} before acting on it.",
                    true);
                break;
            }

            // What was written is the creation's acknowledged fields when it reported them,
            // else the planned fields.
            made.Add(new ContentfulCopiedEntry(planned.SourceItemId,
                planned.CopyId, planned.CopyId.ToString("N"), planned.Type.Sys.Id, planned.Name,
                planned.Parent.Item.ItemId, planned.Parent.Locale,
                confirmed.ExpectedRevision, acknowledgedFields ?? planned.Fields, planned.Depth,
                confirmed.Warning));
        }

        // Passing plan.Count lets a caller compare it with made.Count to see how far a stopped
        // copy got.
        return new ContentfulEntryCopy(made, decisions, plan.Count, stop, notices);
    }

    // Runs a step that only reads before any write: a refused credential, an exhausted
    // rate limit or a space that does not answer becomes a refusal saying nothing was changed.
    private async Task<T> BeforeAnyWrite<T>(Func<Task<T>> step)
    {
        try
        {
            // Only the listed credential, rate-limit and transport failures are rewritten.
            // Refusals thrown by the step itself pass through unchanged.
            return await step().ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is CmaUnauthorizedException or CmaForbiddenException)
        {
            throw new ContentReadOnlyException(
                _options.RequiresLinkedUserAttribution
                    ? "Your Contentful access does not allow this; nothing was changed."
                    : "The acting Contentful credential may not do this: " + failure.Message,
                failure);
        }
        catch (CmaRateLimitException budget)
        {
            throw new ContentWriteUnavailableException(
                "Contentful's rate limit was reached before anything was changed; retry later.", budget);
        }
        catch (HttpRequestException transport)
        {
            throw new ContentWriteUnavailableException(
                "The space did not answer a read this needs (" + Describe(transport) + "); nothing was changed.", transport);
        }
    }

    private async Task<(
        IReadOnlyList<PlannedCopy> Plan, IReadOnlyList<ContentfulCopyBlockDecision> Decisions,
        IReadOnlyList<string> Notices)>
    PlanCopyAsync(
        ActingSubject actor,
        ContentfulCopyRequest request,
        Func<Guid, int, CancellationToken, Task<ContentLinkAnswer>>? referrers,
        CancellationToken cancellationToken)
    {
        var snapshot = RequireEditableCoordinate(request.Parent);
        // The source is checked only for mount, version and locale. All lookups use the snapshot
        // returned for the parent.
        RequireEditableCoordinate(request.Source);
        EnsureWritable();
        var subject = RequireConditionalSubject(actor);
        var linked = _options.RequiresLinkedUserAttribution;

        var sourceId = request.Source.Item.ItemId;
        EnsureAdmitted(actor, sourceId);
        var sourceNode = snapshot.GetNode(sourceId);
        var sourceEntry = sourceNode?.EntrySysId
            ?? throw Refuse(ContentOperationRefusalReason.InvalidRequest,
                "Only a Contentful entry can be copied.");
        var sourceType = snapshot.GetContentTypeForTemplate(sourceNode!.TemplateId)
            ?? throw Refuse(ContentOperationRefusalReason.InvalidTemplate,
                "The entry's content type is not part of this store.");
        var parentId = request.Parent.Item.ItemId;
        EnsureAdmitted(actor, parentId);
        var parentNode = snapshot.GetNode(parentId)
            ?? throw Refuse(ContentOperationRefusalReason.InvalidRequest, OutsideThisMount("The copy's parent"));

        // The binding is validated and a write token selected before the first CMA read. A
        // credential that cannot write therefore refuses during planning, inside BeforeAnyWrite.
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        await _tokenSelector.SelectAsync(subject, CmaOperation.EntryWrite, cancellationToken).ConfigureAwait(false);
        var context = new CmaCallContext(subject);
        // With linked attribution the reads run as the acting user, so an entry that user
        // cannot read refuses the copy.
        var sourcePair = await ReadForCopyAsync(sourceEntry, context,
            linked ? UnreadableSourceCopyReason : null,
            cancellationToken).ConfigureAwait(false)
            ?? throw new ContentReadOnlyException("The entry to copy is no longer in the space; nothing was copied.");

        var notices = new List<string>();
        // Pages below the root are not part of a copy: when descendants were asked for, a
        // page with pages below it refuses rather than silently leaving them out.
        if (request.IncludeDescendants && ContentfulSpaceSnapshot.IsPageType(sourceType, _options))
        {
            if (await HasVisibleChildPagesAsync(
                snapshot, sourceNode, sourceEntry, context, cancellationToken).ConfigureAwait(false))
            {
                throw Refuse(ContentOperationRefusalReason.NotPermitted,
                    $"'{sourceNode!.Name}' has pages below it. Contentful copies a page with its own blocks, not with the pages below it: " +
                    "duplicate it without its subitems. Nothing was copied.");
            }

            // Only pages the acting user may read were checked, so linked mode says so.
            if (linked)
            {
                notices.Add(VisibleOnlyCopyNotice);
            }
        }

        var root = new CopyNode(sourceId, sourceEntry, sourceType, sourcePair,
            sourceNode!.Name, 0, 0);
        // Candidates by entry id, and for each owner the blocks its slots link, in order.
        var candidates = new Dictionary<string, CopyNode>(StringComparer.Ordinal);
        var slotLinks = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var owners = new Queue<CopyNode>();
        owners.Enqueue(root);
        while (owners.Count > 0)
        {
            var owner = owners.Dequeue();
            // Each owner gets its link list when it is dequeued, so every owner reached, the root
            // included, has an entry in slotLinks even when it links nothing.
            var links = slotLinks[owner.EntryId] = [];
            foreach (var target in SlotEntryLinks(owner.Type, owner.Pair.Fields, _options))
            {
                // A block that links back to the source page is not queued. This keeps the root
                // from being planned a second time as a block.
                if (string.Equals(target, sourceEntry, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!candidates.ContainsKey(target))
                {
                    // Each entry is read once, so a cyclic link set cannot become an infinite copy.
                    var targetId = ContentfulIds.Entry(target);
                    EnsureAdmitted(actor, targetId);
                    var targetPair = await ReadForCopyAsync(target, context,
                        linked ? UnreadableBlockCopyReason : null, cancellationToken).ConfigureAwait(false);
                    // A block that is gone refuses in linked mode and is passed over otherwise.
                    if (targetPair is null)
                    {
                        if (linked)
                        {
                            throw new ContentReadOnlyException(UnreadableBlockCopyReason);
                        }
                        continue;
                    }

                    var type = TypeOf(snapshot, targetId, targetPair)
                        ?? throw Refuse(ContentOperationRefusalReason.InvalidRequest,
                            "The page links an entry whose content type this store does not know; reload and copy again. Nothing was copied.");
                    // A link to a page neither joins nor stops the copy: pages never
                    // travel with it.
                    if (ContentfulSpaceSnapshot.IsPageType(type, _options))
                    {
                        continue;
                    }
                    // One copy is bounded by the entries one CMA page can hold.
                    if (candidates.Count + 1 >= MaxCopyEntries)
                    {
                        throw Refuse(ContentOperationRefusalReason.NotPermitted,
                            $"'{sourceNode!.Name}' links more than {MaxCopyEntries - 1} blocks; this store copies a page with fewer. Nothing was copied.");
                    }

                    var candidate = new CopyNode(targetId, target, type, targetPair,
                        BlockNameOf(snapshot, targetId, type, targetPair), owner.Depth + 1, candidates.Count + 1);
                    candidates[target] = candidate;
                    links.Add(target);
                    owners.Enqueue(candidate);
                }
                else if (!links.Contains(target))
                {
                    // Another slot of the same owner reaches a block that is aboard already: it
                    // records the link and moves nothing — not a second copy.
                    links.Add(target);
                }
            }
        }

        // Whether each block's owner field names the source; a block without an owner field
        // is left undecided and, outside linked mode, asks the referrer read.
        var byOwner = candidates.ToDictionary(pair => pair.Key,
            pair =>
            {
                // Ownership is read from the owner field in the default locale only. A block whose
                // owner link names another entry is proven not owned by the source.
                var ownerLink = ContentfulOwnership.OwnerLinkOf(pair.Value.Type, _options.OwnerField);
                return ownerLink is null
                    ? null
                    : (bool?)(ContentfulOwnership.LinkedEntryId(pair.Value.Pair.Fields[ownerLink.Id],
                        snapshot.DefaultLocale) == sourceEntry);
            }, StringComparer.Ordinal);
        Dictionary<string, ContentLinkAnswer>? answers = null;
        if (!linked && referrers is not null)
        {
            answers = new Dictionary<string, ContentLinkAnswer>(StringComparer.Ordinal);
            foreach (var (entryId, block) in candidates)
            {
                // The referrer read is made only for blocks with no owner field. Blocks with a
                // proven answer cost no extra request.
                if (!byOwner[entryId].HasValue)
                {
                    answers[entryId] = await referrers(block.ItemId, candidates.Count + 2, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        // The result holds the entry ids of blocks to copy. A reached block that is absent from it
        // stays shared, and the copy keeps linking the original.
        var by = DecideOwnership(root, candidates, slotLinks, answers, byOwner);
        // Every block the copy reaches is reported, whether it is copied or shared.
        var decisions = new List<ContentfulCopyBlockDecision>();
        foreach (var block in ReachedBlocks(root, candidates, slotLinks, by))
        {
            decisions.Add(new ContentfulCopyBlockDecision(block.ItemId, block.Name,
                by.Contains(block.EntryId),
                byOwner[block.EntryId] is bool proved
                    ? OwnerLinkReason(block.Name, proved)
                    : OwnershipReason(block.Name, by.Contains(block.EntryId), linked,
                        referrers is null && !linked,
                        answers is not null && answers.TryGetValue(block.EntryId, out var answer) ? answer : null)));
        }

        // Deepest blocks are planned first, so every entry an owner links exists before
        // the owner is written.
        var plan = new List<PlannedCopy>();
        var rebind = new Dictionary<string, string>(StringComparer.Ordinal);
        var rootCopyId = IdentityFor(request, sourceId);
        // rebind maps each copied source entry id to its new id in "N" form (32 hex digits, no
        // hyphens). CopiedFields uses it so that links in the copies point to the copies; links to
        // shared blocks keep their original ids.
        rebind[sourceEntry] = rootCopyId.ToString("N");
        var blocks = by.Select(entryId => candidates[entryId])
            .OrderByDescending(block => block.Depth).ThenBy(block => block.Order).ToArray();
        foreach (var block in blocks)
        {
            rebind[block.EntryId] = IdentityFor(request, block.ItemId).ToString("N");
        }

        // A request names one identity per entry: two coordinates on one EntryId
        // would either read as the same item twice or write one entry twice.
        if (rebind.Values.Distinct(StringComparer.Ordinal).Count() != rebind.Count)
        {
            throw Refuse(ContentOperationRefusalReason.NotPermitted,
                "Two copies were asked for under one identity; nothing was copied.");
        }

        foreach (var block in blocks)
        {
            var copyId = Guid.ParseExact(rebind[block.EntryId], "N");
            // The blocks folder is chosen per block type, so blocks of different types may land
            // under different parents.
            var blocksFolder = snapshot.EnsureBlocksFolder(block.Type);
            var name = $"Copy of {block.Name}";
            if (!ContentfulSpaceSnapshot.IsExactProjectedName(name))
            {
                // A block name the projection would alter falls back to the first six hex digits
                // of its copy id. Two such blocks can share a name only if their ids share that
                // prefix.
                name = $"Copy of block {rebind[block.EntryId][..6]}";
            }

            plan.Add(new PlannedCopy(block.ItemId, copyId, block.Type, block.Depth, name,
                new ContentEditCoordinate(new ContentItemAddress(request.Parent.Item.StoreId, blocksFolder.Id),
                    request.Parent.Locale, 0),
                CopiedFields(block.Type, block.Pair.Fields, rebind),
                null));
        }

        // The root's name is not given a fallback the way a block's is. A name the projection
        // would change refuses the copy, because the caller addresses the copy by exactly this
        // name.
        if (!ContentfulSpaceSnapshot.IsExactProjectedName(request.Name))
        {
            throw Refuse(ContentOperationRefusalReason.InvalidRequest,
                "The name contains characters the projection would alter; the copy's coordinate must be exactly what was requested.");
        }

        // The requested name is kept as asked; a parent that already has a child by that
        // name refuses.
        if (await HasChildPageNamedAsync(actor, parentId, request.Name, cancellationToken).ConfigureAwait(false))
        {
            throw Refuse(ContentOperationRefusalReason.DuplicateName,
                $"'{parentNode.Path}' already has a child named '{request.Name}'.");
        }

        // The root is written last, under the requested name, with slug cells unique under the parent.
        plan.Add(new PlannedCopy(sourceId, rootCopyId, sourceType, 0, request.Name,
            request.Parent, CopiedFields(sourceType, sourcePair.Fields, rebind),
            await UniqueSlugCellsAsync(actor, snapshot, sourceType, parentNode, sourcePair.Fields,
                request.Name, cancellationToken).ConfigureAwait(false)));

        return (plan, decisions, notices);
    }

    // Reverses a copy: every entry it made is read back for its fence before the first
    // delete, then they are deleted in order, unpublished. A failure after the first
    // delete stops the reversal with what already went said. A connection that cannot
    // list what links an entry refuses before anything is deleted.
    internal async Task<ContentfulCopyReversal> UndoCopyAsync(
        ActingSubject actor, IReadOnlyList<ContentfulCopiedEntry> made, string? rootFence,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(made);
        // An empty list is rejected because the first made entry supplies the coordinate checked
        // against this mount.
        if (made.Count == 0)
        {
            throw new System.ArgumentException("A copy names what it made.", nameof(made));
        }

        var snapshot = RequireEditableCoordinate(CoordinateOfCopy(made[0]));
        var subject = RequireConditionalSubject(actor);
        // The link-listing capability is checked before any read or delete. A gateway without it
        // refuses with nothing deleted.
        if (_gateway is not ICmaChildEntryGateway linking)
        {
            throw Refuse(ContentOperationRefusalReason.InvalidRequest,
                "This Contentful connection cannot list what links an entry, so undoing the copy could not tell whether another page uses what it made; nothing was deleted.");
        }

        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        var context = new CmaCallContext(subject);
        var madeIds = made.Select(entry => entry.EntryId).ToHashSet(StringComparer.Ordinal);

        // Each made entry is read back for its fence, and what links it is listed, before the first
        // delete; an entry another page still links stops the undo with nothing removed.
        var fences = await BeforeAnyWrite(async () =>
        {
            var byEntry = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in made)
            {
                var pair = await ReadForCopyAsync(entry.EntryId, context, null, cancellationToken).ConfigureAwait(false)
                    ?? throw Refuse(ContentOperationRefusalReason.InvalidRequest,
                        "The copy cannot be undone: '" + entry.Name + "' could not be read back; nothing was deleted.");
                var linkers = await linking.GetEntriesLinkingToAsync(entry.EntryId, cancellationToken, context).ConfigureAwait(false);
                if (linkers.FirstOrDefault(linker => !madeIds.Contains(linker.Id)) is { } other)
                {
                    throw Refuse(ContentOperationRefusalReason.Conflict,
                        $"'{entry.Name}' is linked by entry '{other.Id}', which the copy did not make."
                        + " Nothing was deleted: an entry may not be removed while another still links it.");
                }

                byEntry[entry.EntryId] = ContentfulRevision.Issue(CoordinateOfCopy(entry), entry.EntryId, pair);
            }

            return byEntry;
        }).ConfigureAwait(false);

        var deleted = new List<ContentfulCopiedEntry>();
        // Entries are deleted in the order DeleteOrder gives. Each delete is conditional on the
        // fence read above, so an entry edited since that read is not removed.
        foreach (var entry in DeleteOrder(made))
        {
            try
            {
                await DeleteAsync(actor, new ContentConditionalDeleteRequest(
                    CoordinateOfCopy(entry), fences[entry.EntryId],
                    ContentDeleteMode.Hard, false), cancellationToken).ConfigureAwait(false);
                deleted.Add(entry);
            }
            catch (Exception failure) when (deleted.Count > 0 && failure is not System.OutOfMemoryException)
            {
                return new ContentfulCopyReversal(deleted,
                    $"'{entry.Name}' was not deleted: {CopyFailure(failure)}",
                    _options.RequiresLinkedUserAttribution);
            }
        }

        // The result says whether the deletes were attributed to the linked user.
        return new ContentfulCopyReversal(deleted, null, _options.RequiresLinkedUserAttribution);
    }
}

using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Webhooks;
using Ixrovik.Extensions.Changes;
using Ixrovik.Users;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable,
    IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement,
    IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, Contentful.Preview.IContentfulCurrentEntries
{
    // The items named by delivered changes that this store already knows: shown in its snapshot, archived,
    // held in a person listing, or recorded in the issued-id map for this store.
    private async Task<HashSet<Guid>> KnownHereAsync(
        IReadOnlyList<Extensions.Changes.InboundChange> changes, CancellationToken cancellationToken)
    {
        var known = new HashSet<Guid>();
        var unmapped = new List<Guid>();
        var snapshot = _snapshot;
        foreach (var inbound in changes)
        {
            // Content type changes name no item, so they are never counted as known.
            if (inbound.ResourceKind == "contentType")
                continue;
            var kind = inbound.ResourceKind == "asset"
                ? ContentfulResourceKind.Asset
                : ContentfulResourceKind.Entry;
            var itemId = kind == ContentfulResourceKind.Asset
                ? ContentfulIds.Asset(inbound.NativeId) : ContentfulIds.Entry(inbound.NativeId);
            if (snapshot?.GetNode(itemId) != null || _archivedNodes.ContainsKey(itemId)
                || PersonItems?.Holds(kind, inbound.NativeId) == true)
            {
                known.Add(itemId);
                continue;
            }
            unmapped.Add(itemId);
        }
        // What remains is looked up in the ids this store has issued.
        if (unmapped.Count == 0 || IssuedIds is null)
            return known;
        try
        {
            // Duplicates are removed because one delivery can name the same item more than once.
            var minted = await IssuedIds.FindAsync(StoreIdForIds, unmapped.Distinct().ToList(), cancellationToken)
                .ConfigureAwait(false);
            foreach (var sourceId in minted.Keys)
                known.Add(sourceId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other lookup failure only leaves the unmapped items out
            // of the known set.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "The id map could not say whether delivered Contentful changes are known here.");
        }
        return known;
    }

    /// <summary>
    /// Whether a delivered entry change is this store's own write coming back: this store has itself written
    /// the delivered version or a later one.
    /// </summary>
    private bool IsOwnEcho(ContentfulResourceKind kind, Extensions.Changes.InboundChange change)
    {
        if (kind != ContentfulResourceKind.Entry)
            return false;
        var version = ContentfulRevisions.VersionOf(change.Revision);
        // Example: delivered version 5 against a recorded write of version 6 counts as an echo; a
        // recorded 4 does not. A missing revision or no recorded write never counts.
        return version is { } delivered && LocalWrites.WrittenVersionOf(change.NativeId) is { } written
            && written >= delivered;
    }

    // Follow an announced Contentful change that this store can read itself: remember the asked-after version,
    // feed the change to the person listings, note a changed listing, and mark the visible node so the next
    // read confirms it.
    private void FollowChanged(
        ContentfulResourceKind kind, string sysId, Guid itemId, int? version, bool listingsChanged)
    {
        // An item announced as changed exists again, so any record of it being absent is cleared
        // first.
        ForgetAbsent(itemId);
        if (version is { } asked)
            PersonItems?.NoteChangedElsewhereAt(kind, sysId, asked);
        else
            PersonItems?.NoteChangedElsewhere(kind, sysId);
        if (listingsChanged)
            PersonItems?.NoteCreatedElsewhere();
        if (kind == ContentfulResourceKind.Entry)
        {
            LocalWrites.NoteSpaceMovedPast(sysId, version);
            NoteDeliveredVersion(sysId, version);
        }
        // What already shows this item is now behind whatever the space says; the next read confirms it.
        var snapshot = _snapshot;
        if (snapshot?.GetNode(itemId) is null)
            return;
        // A snapshot that already knows the announced version or a later one is not behind, so it
        // is not marked stale.
        if (version is { } seen && snapshot.GetPublicationState(itemId)?.KnownVersion is { } current
            && current >= seen)
            return;
        // Keep the highest version asked after until a read has confirmed one; when either side has no
        // version, none is remembered.
        _staleNodes.AddOrUpdate(itemId, version,
            (_, before) => before is { } known && version is { } newer ? Math.Max(known, newer) : null);
    }

    // Follow an announced Contentful deletion that this store can read itself: drop remembered versions,
    // forget the listing membership and withdraw the item where it is shown.
    private void FollowGone(ContentfulResourceKind kind, string sysId, Guid itemId)
    {
        ForgetAbsent(itemId);
        // A deleted item has nothing left to confirm, so its stale mark is dropped along with the
        // rest.
        _staleNodes.TryRemove(itemId, out _);
        PersonItems?.NoteGone(kind, sysId);
        if (kind == ContentfulResourceKind.Entry)
            LocalWrites.NoteSpaceMovedPast(sysId, null);
        // Withdraw the item where it is shown, through the mutation queue.
        if (_snapshot?.GetNode(itemId) is not null)
            MutateProjection(() => _snapshot?.RemoveNode(itemId));
    }

    // Apply documents read again for items marked stale. A stale item the read returned no document for is
    // removed from the snapshot; every stale item asked about is no longer marked stale.
    private void ApplyStaleReadAgain(IReadOnlyCollection<Guid> itemIds,
        IReadOnlyList<(ContentfulResourceKind Kind, string SysId, JsonObject Document)> documents)
    {
        // Only ids still marked stale are applied, so an id a concurrent deletion or reload
        // already cleared is not re-added or removed here.
        var asked = itemIds.Where(IsStale).ToHashSet();
        if (asked.Count == 0)
            return;
        ApplyReadAgain(asked, documents);
        var found = documents.Select(document => document.Kind == ContentfulResourceKind.Asset
            ? ContentfulIds.Asset(document.SysId) : ContentfulIds.Entry(document.SysId)).ToHashSet();
        foreach (var itemId in asked)
        {
            // A stale item the read did not return is taken as gone from the space.
            if (!found.Contains(itemId))
                MutateProjection(() => _snapshot?.RemoveNode(itemId));
            // The mark is removed even when the document came back, since the read has now
            // confirmed the current state.
            _staleNodes.TryRemove(itemId, out _);
        }
    }

    /// <summary>The access token of the Contentful account the acting person's sign-in is connected to;
    /// null when there is none or it cannot be read.</summary>
    internal string? LinkedTokenOf(Ixrovik.Content.ActingSubject? administrator)
    {
        // Only team subjects with a subject id can have a linked token; every other case returns
        // null without calling the source.
        if (administrator is null || administrator.Kind != Ixrovik.Content.ActingSubjectKind.Person
            || string.IsNullOrWhiteSpace(administrator.SubjectId) || _linkedTokenSource is null)
            return null;
        try
        {
            var lookup = _linkedTokenSource.TryGetToken("contentful",
                ContentfulLinkScope.Of(_options.SpaceId, _options.Environment), _options.Database, administrator);
            // A found lookup with a blank token is treated like no token at all.
            return lookup.Status == LinkedTokenStatus.Linked
                && !string.IsNullOrWhiteSpace(lookup.Token) ? lookup.Token : null;
        }
        catch (Exception exception)
        {
            // A connection that cannot be read counts as none.
            _logger.LogWarning("The Contentful account-link lookup failed ({ExceptionType}) for the administrator.", exception.GetType().Name);
            return null;
        }
    }

    // A content type changed, so its entries must be read again. Requests for several types can arrive
    // together; one read later covers them all.
    private void ScheduleModelReload(string contentTypeId)
    {
        lock (_modelReloadGate)
        {
            _modelReloadTypes.Add(contentTypeId);
            StartModelReload();
        }
    }

    // A change that needs the whole model read again.
    private void ScheduleModelReloadOfEverything()
    {
        lock (_modelReloadGate)
        {
            _modelReloadEverything = true;
            StartModelReload();
        }
    }

    // Publishing or changing a locale changes what the space answers in for fields that hold no copy of
    // their own there, independently of any entry changing.
    private void ScheduleModelReloadOfLocales()
    {
        lock (_modelReloadGate)
        {
            _modelReloadLocales = true;
            StartModelReload();
        }
    }

    private void StartModelReload()
    {
        // Callers hold _modelReloadGate, so the check and the assignment cannot interleave with
        // another schedule call; a request made while a reload runs stays in the pending sets and
        // is not lost.
        if (_modelReload is { IsCompleted: false })
            return; // a reload is already running
        // The reload runs on the thread pool so a scheduling caller, holding the gate, never waits
        // for the delay or the read.
        _modelReload = Task.Run(ReloadModelAfterDelayAsync);
    }

    // Contentful settles before it says so, and a model change can arrive as several events at once, so
    // reading the moment it is announced can read the model that was just replaced. A short beat reads
    // what the space has settled on; a change arriving in that beat coalesces into this same read.
    private async Task ReloadModelAfterDelayAsync()
    {
        if (ModelReloadDelay > TimeSpan.Zero)
            await Task.Delay(ModelReloadDelay).ConfigureAwait(false);

        string[] types;
        bool everything;
        bool locales;
        lock (_modelReloadGate)
        {
            types = new string[_modelReloadTypes.Count];
            _modelReloadTypes.CopyTo(types);
            _modelReloadTypes.Clear();
            everything = _modelReloadEverything;
            _modelReloadEverything = false;
            locales = _modelReloadLocales;
            _modelReloadLocales = false;
        }
        // The gate is released before this check, so a request that arrives after the sets were
        // emptied starts a fresh reload only if this task has already completed; otherwise its
        // pending entry stays in the sets until some later reload picks it up.
        if (_disposed || (types.Length == 0 && !everything && !locales))
            return;

        // The entries of the changed types, as shown before the reload, are the ones announced afterwards.
        var before = _snapshot;
        // The affected entries are taken from the snapshot before the reload, because after it the
        // changed type may no longer list them, for example when a type was removed.
        var affected = types.SelectMany(type => before?.GetEntryIdsOfType(type) ?? []).Distinct().ToList();
        try
        {
            _projectionItems.Models.Forget(PersonItemsMount());
            // Stale marks are dropped because the full model read replaces every node they would
            // have confirmed.
            _staleNodes.Clear();
            await LoadModelAsync().ConfigureAwait(false);
            if (everything)
                _logger.LogInformation("Contentful content model read again after a store-wide invalidation.");
            else if (types.Length > 0)
                _logger.LogInformation("Contentful content model read again after a delivered change of {Types}.",
                    string.Join(", ", types));
            else
                _logger.LogInformation("Contentful content model read again after the space's locales changed.");
        }
        catch (Exception exception) when (!_disposed)
        {
            _logger.LogWarning(exception, "The Contentful content model could not be read again after a delivered change.");
            // On failure nothing is announced, so readers keep the old tree; the pending sets were
            // already emptied, so a failed read is not retried until another change schedules one.
            return;
        }

        // Told once the read's whole result is awaited, so a reader who follows the news reads the reworked
        // tree rather than the one just replaced.
        foreach (var itemId in affected)
            AnnounceShownChange(itemId, false);
    }

    /// <summary>
    /// This store's journal of the writes it made itself.
    /// </summary>
    internal Extensions.Changes.ILocalWriteJournal WriteJournal { get; }

    // The people whose sign-in is linked to a Contentful user; none without a user or a lookup, unavailable
    // when the lookup fails.
    internal async Task<LinkedPeopleLookup> PeopleLinkedToAsync(string cmsUserId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(cmsUserId) || _linkedTokenSource is null)
            return LinkedPeopleLookup.None;
        try
        {
            return await _linkedTokenSource.PeopleLinkedToAsync("contentful",
                    ContentfulLinkScope.Of(_options.SpaceId, _options.Environment), cmsUserId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The people linked to a Contentful user could not be looked up.");
            return LinkedPeopleLookup.Unavailable;
        }
    }

    // The item an outside change names, with the space's default locale; null for any other resource kind
    // or a missing id.
    internal Extensions.Changes.OutsideItemFacts? DescribeOutside(string resourceKind, string nativeId)
    {
        if (string.IsNullOrWhiteSpace(nativeId))
            return null;
        var defaultLocale = _snapshot?.DefaultLocale ?? string.Empty;
        return resourceKind switch
        {
            "entry" => new Extensions.Changes.OutsideItemFacts(ContentfulIds.Entry(nativeId), defaultLocale),
            "asset" => new Extensions.Changes.OutsideItemFacts(ContentfulIds.Asset(nativeId), defaultLocale),
            _ => null,
        };
    }

    // Who last changed a document, by Contentful user id; null when the document does not say.
    private static string? UpdatedByOf(System.Text.Json.Nodes.JsonObject? document)
    {
        // GetValue throws InvalidOperationException when the id is present but not a string; that
        // case also yields null.
        try { return document?["sys"]?["updatedBy"]?["sys"]?["id"]?.GetValue<string>(); }
        catch (InvalidOperationException) { return null; }
    }

    // A type's fields in the definition's own order. A field without an identifier is left out.
    private static IReadOnlyList<Extensions.Changes.OutsideFieldFacts> FieldsOf(CdaContentType? type, string? typeScope)
    {
        // A missing type or blank scope yields an empty list rather than null.
        return type is not null && !string.IsNullOrWhiteSpace(typeScope)
            ? type.Fields.Where(static field => !string.IsNullOrWhiteSpace(field.Id))
                .Select(field => new Extensions.Changes.OutsideFieldFacts(
                    field.Id!,
                    ContentfulIds.TemplateField(typeScope, field.Id!),
                    string.IsNullOrWhiteSpace(field.Name) ? field.Id! : field.Name,
                    field.Type.ToLowerInvariant()))
                .ToList()
            : [];
    }

    /// <summary>
    /// The entry behind a block placement served under a generated id, with the content type bound to the
    /// block: the two things a paste needs to ask how the source's own tree places the block. Null where the
    /// entry or its type is not loaded.
    /// </summary>
    internal ContentfulPasteSource? PasteSourceOf(Ixrovik.Content.ActingSubject? actor, Guid block)
    {
        EnsureAdmitted(actor, block);
        var snapshot = Snapshot;
        if (snapshot?.GetNode(block) is not { EntrySysId: { } entryId } node)
            return null;
        if (snapshot.GetContentTypeForTemplate(node.TemplateId) is not { } contentType)
            return null;

        var owner = ContentfulOwnership.OwnerLinkOf(contentType, _options.OwnerField);
        // Without an owner field the owning page stays null; the last argument is false only when
        // an owner field exists but the node has no values to read it from.
        var owningPage = owner is null || node.Values is null ? null
            : ContentfulOwnership.OwnerSysIdOf(node.Values, owner, snapshot.DefaultLocale);
        return new ContentfulPasteSource(block, entryId, node.Name, node.TemplateId, contentType,
            owner is not null, owningPage, owner is null || node.Values is not null);
    }

    /// <summary>How many links a document's fields hold to one entry, counting every language each field is
    /// kept in: the links it contributes once that document is written, for weighing a link a writer is
    /// about to retire.</summary>
    internal static int StoredLinksTo(JsonObject fields, string entryId)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var count = 0;
        // Each field is counted across all its locales, so an entry linked from two languages of
        // one field counts twice.
        foreach (var (key, _) in fields)
            count += ContentfulSlotCells.LinksInAnyLocale(fields, key)
                .Count(id => string.Equals(id, entryId, StringComparison.Ordinal));
        return count;
    }

    /// <returns>
    /// A referrer that contradicts removing a component with its placement: one outside
    /// <paramref name="writers"/>, or one that still holds more links to the entry than this request unlinks.
    /// </returns>
    private static CmaEntryResource? RemainingReferrer(IReadOnlyList<CmaEntryResource> referrers, string entryId,
        Guid block, IReadOnlyCollection<string> writers, ContentfulPlannedUnlinks? unlinks)
        => referrers
            .Where(referrer => !writers.Contains(referrer.Id)
                || (unlinks != null && StoredLinksTo(referrer.Entry.Fields, entryId) > unlinks(referrer.Id, block, referrer.Entry.Fields)))
            .OrderBy(static referrer => referrer.Id, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Whether references are read completely or only as far as they are visible: visible only where the
    /// store requires <see cref="ContentfulOptions.RequiresLinkedUserAttribution"/>.
    /// </summary>
    internal ContentfulSubtreeCoverage ReferenceCoverage
        => _options.RequiresLinkedUserAttribution ? ContentfulSubtreeCoverage.VisibleOnly : ContentfulSubtreeCoverage.Complete;

    /// <summary>
    /// Checks that every block served under a generated id may be removed with its placement: its entry is
    /// visible, neither published nor archived, and linked by no other entry beyond what this request
    /// unlinks. One outcome per block, in the order given; a block that may not go is refused with the
    /// reason. Nothing persists.
    /// </summary>
    internal async Task<IReadOnlyList<ContentfulPlacedBlock>> CheckPlacedBlocksAsync(
        Ixrovik.Content.ActingSubject? actor, IReadOnlyList<Guid> blocks, IReadOnlyCollection<string> owners,
        string locale, CancellationToken cancellationToken = default,
        ContentfulPlannedUnlinks? unlinks = null)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(owners);
        // An empty request returns before the actor, snapshot and gateway are checked, so it never
        // fails for those reasons.
        if (blocks.Count == 0)
            return [];
        var subject = RequireConditionalSubject(actor);
        var snapshot = Snapshot
            ?? throw new Ixrovik.Content.ContentWriteUnavailableException("The space is not loaded; nothing was changed.", null);
        var linking = _gateway as ICmaChildEntryGateway ?? throw Refuse(
            ContentOperationRefusalReason.NotPermitted,
            "This Contentful connection cannot list what links an entry, so it could not tell whether another entry uses the component's entry; nothing was changed.");
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        var context = new CmaCallContext(subject);
        return await BeforeAnyWrite<IReadOnlyList<ContentfulPlacedBlock>>(async () =>
        {
            var checkedBlocks = new List<ContentfulPlacedBlock>(blocks.Count);
            foreach (var block in blocks)
            {
                EnsureAdmitted(actor, block);
                var node = snapshot.GetNode(block);
                // A block without a loaded node falls back to its guid in "N" form as the entry
                // id.
                var entryId = node?.EntrySysId ?? block.ToString("N");
                var name = node?.Name ?? entryId;
                // An entry that cannot be read as visible is reported as a stale revision
                // conflict, not as a refusal.
                var current = await TryReadVisibleAsync(entryId, context, cancellationToken).ConfigureAwait(false)
                    ?? throw new Ixrovik.Content.ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, null);
                // An entry that was published or archived cannot go with its placement.
                if (current.SysState?.PublishedVersion is not null
                    || current.SysState?.ArchivedVersion is not null)
                    throw Refuse(ContentOperationRefusalReason.Conflict,
                        $"'{name}' was {(current.SysState?.ArchivedVersion is not null ? "archived" : "published")} after it was made; removing it with its placement would take it off the published site. Nothing was changed.");
                // Another entry also referring to the component's entry would be changed by removing it with
                // this one.
                var referrers = await linking.GetEntriesLinkingToAsync(entryId, cancellationToken, context).ConfigureAwait(false);
                // With no planned unlinks every writer is assumed to remove all its links, so only
                // referrers outside the owners can block removal.
                if (RemainingReferrer(referrers, entryId, block, owners, unlinks ?? new ContentfulPlannedUnlinks((_, _, _) => int.MaxValue)) is { } referrer)
                    throw Refuse(ContentOperationRefusalReason.Conflict, owners.Contains(referrer.Id)
                        ? $"'{name}' is still placed in another language of '{EntryNameOf(snapshot, referrer)}', so its content cannot go with this placement; remove only the placement. Nothing was changed."
                        : $"'{name}' is also linked by '{EntryNameOf(snapshot, referrer)}'; removing it with its placement would change that entry. Nothing was changed.");
                // The coordinate carries revision 0; the revision actually checked is issued from
                // the entry just read.
                var coordinate = new ContentEditCoordinate(new ContentItemAddress(StoreBinding.StoreId, block), locale, 0);
                checkedBlocks.Add(new ContentfulPlacedBlock(block, entryId, name, coordinate,
                    ContentfulRevision.Issue(coordinate, entryId, current)));
            }
            return checkedBlocks;
        }).ConfigureAwait(false);
    }
}

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// Sorts the blocks owned by <paramref name="pageEntryId"/> into those that can be
    /// removed and those that are kept, with the reason each kept block stayed. Blocks
    /// that do not carry this space's ownership link to the page are left out of both.
    /// </summary>
    internal async Task<(IReadOnlyList<ContentfulPlacedBlock> Removed, IReadOnlyList<string> Kept)> CheckOwnedBlocksAsync(
        ActingSubject actor,
        IReadOnlyList<Guid> blocks,
        string pageEntryId,
        string locale,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<Guid, string>? placedIn = null,
        ContentfulPlannedUnlinks? unlinks = null)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        var removed = new List<ContentfulPlacedBlock>(blocks.Count);
        var kept = new List<string>();
        // An empty list returns here, before the actor, the snapshot or the gateway are checked,
        // so it succeeds even when the space is not loaded.
        if (blocks.Count == 0)
            return (removed, kept);

        var subject = RequireConditionalSubject(actor);
        var snapshot = Snapshot
            ?? throw new ContentWriteUnavailableException("The space is not loaded; nothing was changed.");

        var gateway = _gateway;
        var linking = gateway as ICmaChildEntryGateway
            ?? throw Refuse(ContentOperationRefusalReason.ProviderUnsupported,
                "This Contentful connection cannot list what links an entry, so it could not "
                + "tell whether another entry uses the page's own block; nothing was changed.");
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);

        var context = new CmaCallContext(subject);
        return await BeforeAnyWrite(async () =>
        {
            foreach (var block in blocks)
            {
                var node = snapshot.GetNode(block);
                // A block the snapshot does not know is looked up under its Guid in "N" form: 32
                // hex digits without hyphens.
                var entryId = node?.EntrySysId ?? block.ToString("N");
                var name = node?.Name ?? entryId;

                var full = await TryReadVisibleAsync(entryId, context, cancellationToken).ConfigureAwait(false)
                           ?? throw new ContentRevisionConflictException();

                // With no owner field configured, every block is skipped, so it appears in neither
                // list rather than being counted as kept.
                if (string.IsNullOrWhiteSpace(_options.OwnerField)
                    || ContentfulOwnership.LinkedEntryId(full.Fields[_options.OwnerField], snapshot.DefaultLocale)
                       != pageEntryId)
                    continue;

                // A published or archived block is kept: removing it would take it off the
                // published site. It stays among that page's own blocks.
                if (full.SysState?.PublishedVersion is not null
                    || full.SysState?.ArchivedVersion is not null)
                {
                    kept.Add(
                        $"'{name}' belongs to this page but is "
                        + $"{(full.SysState?.ArchivedVersion is not null ? "archived" : "published")}, "
                        + "so it was kept (removing it would take it off the published site); "
                        + "it stays among this page's own blocks.");
                    continue;
                }

                var soleWriter = placedIn?.GetValueOrDefault(block);
                // A block placed in another entry is also checked against that entry. Links from
                // any of these writers count as this page's own placements, not outside use.
                string[] writers = soleWriter is null ? [pageEntryId] : [pageEntryId, soleWriter];

                // Question the store itself rather than what this process has remembered -
                // a block that became someone else's reference turns up here with no
                // memory of it anywhere, and that is when keeping it is the right answer.
                var referrers = await linking
                    .GetEntriesLinkingToAsync(entryId, cancellationToken, context)
                    .ConfigureAwait(false);
                // With no planned unlinks given, a plan is built whose callback answers
                // int.MaxValue for every query. A referrer found here keeps the block.
                if (RemainingReferrer(referrers, entryId, block, writers, unlinks
                        ?? new ContentfulPlannedUnlinks(static (_, _, _) => int.MaxValue)) is { } owning)
                {
                    // If the remaining referrer is one of the writers, the block is still placed
                    // in another language of the same page. Any other referrer is named in the
                    // message.
                    kept.Add(writers.Contains(owning.Id)
                        ? $"'{name}' belongs to this page but is still placed in another language of it, "
                          + "so it was kept; only this placement was removed."
                        : $"'{name}' belongs to this page but is also used by " +
                          $"'{EntryNameOf(snapshot, owning)}', so it was kept; it stays among this " +
                          $"page's own blocks.");
                    continue;
                }

                // The coordinate is issued at 0. The revision that guards a later removal comes
                // from the entry read above.
                var coordinate = new ContentEditCoordinate(
                    new ContentItemAddress(StoreBinding.StoreId, block), locale, 0);
                removed.Add(new ContentfulPlacedBlock(block, entryId, name, coordinate,
                    ContentfulRevision.Issue(coordinate, entryId, full)));
            }

            // Casting both lists lets the lambda return the same tuple type the method declares.
            return ((IReadOnlyList<ContentfulPlacedBlock>)removed, (IReadOnlyList<string>)kept);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// True while nothing, as far as the snapshot remembers, contradicts that the block
    /// belongs to the page.
    /// </summary>
    internal bool MayBeOwnedBy(Guid block, string pageEntryId)
    {
        var snapshot = Snapshot;
        if (snapshot is null)
            return false;
        var node = snapshot.GetNode(block);
        if (node is null)
            return true;

        var type = snapshot.GetContentTypeForTemplate(node.TemplateId);
        var ownerField = type is null ? null : ContentfulOwnership.OwnerLinkOf(type, _options.OwnerField);
        if (ownerField is null)
            return false;

        // A node without loaded values is given the benefit of the doubt. Otherwise its owner link
        // must name this page.
        return node.Values is null
               || ContentfulOwnership.OwnerSysIdOf(node.Values, ownerField, snapshot.DefaultLocale)
                  == pageEntryId;
    }

    /// <summary>
    /// A block can only go back while its identity is free and its content type still
    /// exists; every backup is checked before anything is changed.
    /// </summary>
    internal void CheckReturnable(IReadOnlyList<ContentRootBackup> backups)
    {
        ArgumentNullException.ThrowIfNull(backups);
        var snapshot = Snapshot
            ?? throw new ContentWriteUnavailableException("The space is not loaded; nothing was changed.");
        // Every backup is checked before any restore starts, so one bad backup refuses the whole
        // batch with nothing written.
        foreach (var backup in backups)
        {
            if (HoldsIdentity(backup.Item.ItemId))
                throw Refuse(ContentOperationRefusalReason.DuplicateName, $"'{backup.Header.Name}' exists again "
                    + "under the identity it had; nothing was changed.");
            if (snapshot.GetContentTypeForTemplate(backup.Header.TemplateId) is null)
                throw Refuse(ContentOperationRefusalReason.Conflict, $"The content type of '{backup.Header.Name}' "
                    + "is no longer part of this store; nothing was changed.");
        }
    }

    internal async Task<ContentConditionalWriteReceipt> ReturnPlacedBlockAsync(
        ActingSubject actor, ContentRootBackup backup, string? locale, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        var coordinate = new ContentEditCoordinate(backup.Item, locale, 0);
        var type = Snapshot?.GetContentTypeForTemplate(backup.Header.TemplateId);
        // The blocks folder is ensured only when the content type is known. Otherwise the restore
        // below raises the refusal.
        if (type is not null)
            Snapshot?.EnsureBlocksFolder(type);
        return await RestoreAsync(actor, new ContentRootRestoreRequest(coordinate, backup), cancellationToken)
            .ConfigureAwait(false);
    }

    async Task<IReadOnlyList<ContentfulCurrentEntryId>> IContentfulCurrentEntries.ResolveAsync(
        IReadOnlyList<Guid> itemIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        // Duplicate ids are removed first, so each item is resolved and returned once.
        var rows = await ResolveShownAsync(itemIds.Distinct().ToList(), cancellationToken).ConfigureAwait(false);
        return rows.Select(row => new ContentfulCurrentEntryId(row.ItemId, row.Kind == ContentfulResourceKind.Asset,
            row.SysId)).ToList();
    }

    async Task<CmaEntry> IContentfulCurrentEntries.ReadAsync(
        ActingSubject person, string entryId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(person);
        var gateway = _gateway
            ?? throw new InvalidOperationException("The mount composed no management gateway.");
        var call = new CmaCallContext(person);

        // Anything the caller wrote through this provider is kept at the version the service
        // confirmed for it. A kept copy below what was remembered is not shown; the server
        // is read again instead.
        var items = PersonItems;
        // A kept copy is shown only if it is at or above the confirmed version. For example, with
        // 12 remembered and 11 kept, the server is read again; with 12 or 13 kept, the copy is
        // returned.
        if (items is not null
            && _deliveredVersions.TryGetValue(entryId, out var wanted)
            && items.KeptVersionOf(call, entryId) is { } kept
            && kept >= wanted
            && items.EditingViewAt(call, entryId, kept) is { } editing)
            return editing;

        // The fetched entry is kept as the editing view, so a later write meets the same copy.
        var fresh = await gateway.GetEntryAsync(entryId, cancellationToken, call).ConfigureAwait(false);
        // With no person items available, the fresh read is returned but not kept.
        items?.KeepEditingView(call, entryId, fresh);
        return fresh;
    }

    /// <summary>
    /// Records the version the service confirms for the most recent value of an entry this
    /// provider has written, so a later conditional write names it. Monotonic: a confirmed
    /// write report for an older value cannot take this back. Bounded like every cache of
    /// state; an entry forgotten here reads its current version, which is what a caller
    /// who had not written it experiences anyway.
    /// </summary>
    private void NoteDeliveredVersion(string sysId, int? version)
    {
        // A write report without a version forgets the entry, so the next read goes to the server.
        if (version is not int v)
        {
            _deliveredVersions.TryRemove(sysId, out _);
            return;
        }

        // When the bound is reached, the whole map is cleared instead of evicting single entries.
        // Forgotten entries then fall back to reading the current version.
        if (_deliveredVersions.Count >= DeliveredVersionsKept)
            _deliveredVersions.Clear();

        // Math.Max keeps the value monotonic. If 7 is stored and a late report says 5, the stored
        // value stays 7.
        _deliveredVersions.AddOrUpdate(sysId, v, (_, before) => Math.Max(before, v));
    }

    public bool HasRequestAuthoringCredential(ActingSubject actor, long? expectedLinkedCredentialId)
    {
        // Only a named person on a writable, undisposed provider can hold a request credential.
        if (_disposed || !CanWrite
            || actor.Kind != ActingSubjectKind.Person
            || string.IsNullOrWhiteSpace(actor.SubjectId))
            return false;

        try
        {
            // Without linked-user attribution, the only matching expectation is having none.
            if (!_options.RequiresLinkedUserAttribution)
                return expectedLinkedCredentialId is null;

            var credential = LinkedUserCredentialResolver.Resolve(
                _options, _linkedTokenSource, actor, _logger);
            // The resolved credential must be the very one the caller expected; a null expectation
            // never matches.
            return expectedLinkedCredentialId is not null
                   && credential.Reference.CredentialId == expectedLinkedCredentialId;
        }
        catch (ContentOperationRefusedException)
        {
            // A refused resolution reads as "no credential" rather than surfacing to the caller.
            return false;
        }
    }

    /// <summary>
    /// Restores a root entry from its backup and, in the same call, the publish or archive
    /// state it was captured in.
    /// </summary>
    public async Task<ContentConditionalWriteReceipt> RestoreAsync(
        ActingSubject actor,
        ContentRootRestoreRequest request,
        CancellationToken cancellationToken = default) =>
        (await RestoreAsync(actor, request, deferFinish: false, cancellationToken).ConfigureAwait(false)).Receipt;

    /// <summary>
    /// Restores the entry but leaves the publish or archive state it was captured in for
    /// <see cref="FinishRestoreAsync"/>, so a caller that writes the links to the entry
    /// first activates it only once they are in place.
    /// </summary>
    internal Task<(ContentConditionalWriteReceipt Receipt, ContentfulPendingRestoreFinish? Pending)>
        RestoreDeferringFinishAsync(ActingSubject actor, ContentRootRestoreRequest request,
            CancellationToken cancellationToken = default)
        => RestoreAsync(actor, request, deferFinish: true, cancellationToken);

    internal async Task<ContentConditionalWriteReceipt> FinishRestoreAsync(
        ActingSubject actor, ContentfulPendingRestoreFinish pending, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pending);

        EnsureWritable();
        var subject = RequireConditionalSubject(actor);
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);

        // A race the coordinator reports while finishing is carried on the receipt as a warning.
        string? raced = null;
        // The race notice is joined to any warning already pending, so both reach the receipt.
        void Race(string notice) => raced = notice;
        try
        {
            var finished = await _coordinator.FinishRestoredRootAsync(
                pending.EntryId, pending.Restored, pending.Payload, pending.Finish, subject,
                pending.Validate, pending.Accepted, cancellationToken, raced: Race)
                .ConfigureAwait(false);
            return new ContentConditionalWriteReceipt(
                pending.Coordinate,
                ContentfulRevision.Issue(pending.Coordinate, pending.EntryId, finished),
                warning: JoinWarnings(pending.Warning, raced));
        }
        catch (CmaRootRestoreFinishRefusedException refused)
        {
            // The entry was restored but not published or archived. The receipt for that draft
            // travels inside the exception so the caller still learns its revision.
            throw new ContentfulRestoreFinishRefusedException(new ContentConditionalWriteReceipt(
                pending.Coordinate,
                ContentfulRevision.Issue(pending.Coordinate, pending.EntryId, refused.RestoredEntry),
                warning: FinishRefusedWarning(refused)),
                refused.Stage,
                refused);
        }
        catch (CmaRootRestoreIncompleteException incomplete)
        {
            // The last acknowledged entry, if any, gives a best-effort revision. OutcomeUnknown
            // tells the caller the write may or may not have landed.
            throw new ContentRestoreIncompleteException(
                pending.Coordinate,
                incomplete.Stage,
                incomplete.LastAcknowledgedEntry is { } last
                    ? ContentfulRevision.TryIssue(pending.Coordinate, pending.EntryId, last)
                    : null,
                incomplete.OutcomeUnknown,
                incomplete);
        }
        catch (CmaVersionConflictException)
        {
            throw new ContentRevisionConflictException();
        }
    }

    private async Task<(ContentConditionalWriteReceipt Receipt, ContentfulPendingRestoreFinish? Pending)>
        RestoreAsync(
            ActingSubject actor,
            ContentRootRestoreRequest request,
            bool deferFinish,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var snapshot = RequireEditableCoordinate(request.Coordinate);
        EnsureWritable();
        var subject = RequireConditionalSubject(actor);
        var binding = StoreBinding;

        JsonObject? metadata;
        try
        {
            // A missing metadata string is parsed as empty text, which throws JsonException. So an
            // absent record is reported as malformed, like any unreadable one.
            metadata = JsonNode.Parse(request.Backup.ProviderRestoreMetadata ?? "")?.AsObject();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            // Backup provenance is an adapter-private persistence format. Its shape is a
            // property of the backup, not of this store; wording it as missing metadata would
            // send someone hunting for a bug that is not there.
            throw UnsupportedBackup("The Contentful backup identity metadata is malformed.");
        }

        var resource = metadata?["resource"] as JsonObject;
        var sys = resource?["sys"] as JsonObject;
        var entryId = ResourceValue<string>(metadata, "entryId");
        var typeId = ResourceValue<string>(sys, "contentType", "sys", "id");
        // Every identity value must match this mount exactly, so a backup taken from another
        // store, space or environment is refused before anything is written.
        if (metadata is null || resource is null || sys is null
            || string.IsNullOrWhiteSpace(entryId)
            || ResourceValue<string>(metadata, "format") != "contentful-root-v1"
            || ResourceValue<string>(metadata, "storeId") != binding.StoreId
            || ResourceValue<string>(metadata, "spaceId") != binding.SpaceId
            || ResourceValue<string>(metadata, "environmentId") != binding.ConcreteEnvironmentId
            || ResourceValue<string>(sys, "id") != entryId
            || ResourceValue<string>(sys, "type") != "Entry"
            || ResourceValue<string>(sys, "space", "sys", "id") != binding.SpaceId
            || ResourceValue<string>(sys, "environment", "sys", "id") != binding.ConcreteEnvironmentId
            || ContentfulIds.Entry(entryId) != request.Coordinate.Item.ItemId
            || string.IsNullOrEmpty(typeId)
            || ContentfulIds.Template(typeId) != request.Backup.Header.TemplateId)
        {
            throw UnsupportedBackup("The backup does not contain a complete original Contentful identity and writable resource for this mount.");
        }

        // Both fields and metadata must be objects, because the payload below is built from them.
        if (resource["fields"] is not JsonObject fields
            || resource["metadata"] is not JsonObject tags)
        {
            throw UnsupportedBackup("The backup does not contain a complete original Contentful identity and writable resource for this mount.");
        }

        var type = snapshot.GetContentTypeForTemplate(request.Backup.Header.TemplateId);
        // Any backed-up field the current content type lacks rejects the restore, rather than
        // dropping data silently.
        if (type is null || fields.Any(p => type.Fields.All(field => field.Id != p.Key)))
            throw UnsupportedBackup("The archived resource is not represented by the current Contentful schema.");

        // Entries are put back only under their original parent, and that parent must still be in
        // the snapshot.
        var parentId = request.Backup.ParentId ?? throw UnsupportedBackup("The original restore parent is not available in this mount.");
        var parent = snapshot.GetNode(parentId)
            ?? throw UnsupportedBackup("The original restore parent is not available in this mount.");

        var restoreStateText = ResourceValue<string>(metadata, "restoreState");
        var restoreState = restoreStateText is null ? (ContentfulRestoreState?)null : ContentfulPublishedCapture.Parse(restoreStateText);
        // A state name that is present but unknown is refused. An absent one means no captured
        // state.
        if (restoreStateText is not null && restoreState is null)
            throw UnsupportedBackup("The backup names a restore state this store does not know.");
        JsonObject? publishedFields = null;
        // For a changed entry, the published fields are written first, and the later draft fields
        // ride along in the finish. That way publishing makes the published version live, and the
        // draft is reapplied afterwards.
        if (restoreState == ContentfulRestoreState.Changed)
        {
            if (metadata["publishedFields"] is not JsonObject saved || saved.Any(p => type.Fields.All(field => field.Id != p.Key)))
                throw UnsupportedBackup("The backup of a changed entry holds no complete published version for this schema.");
            publishedFields = saved;
        }

        // Deep clones keep the payload independent of the parsed backup, which the finish also
        // reads.
        var payload = new JsonObject
        {
            ["fields"] = (publishedFields ?? fields).DeepClone(),
            ["metadata"] = tags.DeepClone(),
        };
        // DraftOnly and a missing state have no finish, so the entry stays a draft.
        ContentfulRestoreFinish? finish = restoreState switch
        {
            ContentfulRestoreState.Published => new(true, null, false),
            ContentfulRestoreState.Changed => new(true, (JsonObject)fields.DeepClone(), false),
            ContentfulRestoreState.Archived => new(false, null, true),
            _ => null,
        };
        // The warning says what the restore leaves undone, whether or not the finish is deferred.
        string? warning = restoreState switch
        {
            ContentfulRestoreState.DraftOnly =>
                "Restored as a draft. Its published version could not be captured when it was "
                + "deleted, so the publication was not restored; review the entry before publishing.",
            // A backup without a captured state that still shows an earlier publication or
            // archive says that state was not restored.
            null when ResourceValue<int?>(sys, "publishedVersion") is not null
                   || ResourceValue<int?>(sys, "archivedVersion") is not null
                   || sys["publishedAt"] is not null || sys["archivedAt"] is not null =>
                "Restored as a draft. The previous publication or archive state was not restored; "
                + "review the entry before publishing.",
            _ => null,
        };

        // The parent must still be readable before the entry is put back under it.
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        // The parent is read before anything is restored, so an unreadable parent stops the
        // restore with nothing written.
        if (parent.EntrySysId is { } parentSys)
            await _gateway!.GetEntryAsync(parentSys, cancellationToken, new CmaCallContext(subject)).ConfigureAwait(false);

        // The coordinator reports a late race through this hook.
        string? restoredIncarnation = null;
        string? raced = null;
        void IssueCommittingReceipt(CmaEntry restored)
            => restoredIncarnation = ContentfulRevision.Issue(request.Coordinate, entryId, restored);
        // The confirmed version is remembered as soon as the coordinator reports the restored
        // entry, so later conditional writes name it.
        void NoteRestored(CmaEntry restored) => NoteDeliveredVersion(entryId, restored.SysState?.Version);
        void Race(string notice) => raced = notice;
        try
        {
            var restored = await _coordinator.RestoreRootAsync(
                entryId, typeId, payload, subject, IssueCommittingReceipt, NoteRestored,
                cancellationToken, finish: deferFinish ? null : finish, raced: Race)
                .ConfigureAwait(false);
            var receipt = new ContentConditionalWriteReceipt(
                request.Coordinate,
                ContentfulRevision.Issue(request.Coordinate, entryId, restored),
                warning: JoinWarnings(warning, raced));

            // A pending finish exists only when it was deferred and there is a state to restore.
            // Otherwise it is null, and nothing remains to finish.
            var pending = deferFinish && finish is not null
                ? new ContentfulPendingRestoreFinish(request.Coordinate, entryId, restored, payload,
                    finish, warning, IssueCommittingReceipt, NoteRestored)
                : null;
            return (receipt, pending);
        }
        catch (CmaRootRestoreFinishRefusedException refused)
        {
            // Mirrors the refusal handling in FinishRestoreAsync: the restored draft's receipt is
            // carried by the exception.
            throw new ContentfulRestoreFinishRefusedException(new ContentConditionalWriteReceipt(
                request.Coordinate,
                ContentfulRevision.Issue(request.Coordinate, entryId, refused.RestoredEntry),
                warning: FinishRefusedWarning(refused)),
                refused.Stage,
                refused);
        }
        catch (CmaRootRestoreIncompleteException incomplete)
        {
            throw new ContentRestoreIncompleteException(
                request.Coordinate,
                incomplete.Stage,
                incomplete.LastAcknowledgedEntry is { } last
                    ? ContentfulRevision.TryIssue(request.Coordinate, entryId, last)
                    : null,
                incomplete.OutcomeUnknown,
                incomplete);
        }
        catch (CmaVersionConflictException)
        {
            // A version conflict from the service reaches callers as the provider-neutral revision
            // conflict.
            throw new ContentRevisionConflictException();
        }
    }

    // The restored entry exists either way, so this travels beside the receipt rather
    // than replacing it.
    private static string? JoinWarnings(string? warning, string? notice)
        => notice is null ? warning : warning is null ? notice : $"{warning} {notice}";

    private static string FinishRefusedWarning(CmaRootRestoreFinishRefusedException refused)
    {
        // Any stage other than "archive" is treated as publishing when wording the warning.
        var archive = refused.Stage == "archive";
        var why = refused.InnerException switch
        {
            CmaForbiddenException => "the acting Contentful role may not "
                                     + (archive ? "archive" : "publish" ) + " it",
            CmaUnauthorizedException => "the Contentful credential was rejected",
            NotSupportedException => "this connection cannot " + (archive ? "archive" : "publish")
                                     + " entries",
            _ => "the space refused the " + (archive ? "archive" : "publication"),
        };
        // The message always ends by telling the editor to review the entry before doing what
        // failed.
        return $"Restored as a draft: {why}, so its previous "
               + (archive ? "archive state" : "publication") + " was not restored. Review the "
               + "entry before " + (archive ? "archiving" : "publishing") + " it.";
    }

    /// <summary>
    /// Asks the space to carry out an action on an entry at the given time; the space runs it.
    /// </summary>
    internal async Task<CmaScheduledAction> ScheduleEntryAsync(
        ActingSubject actor, string entrySysId, CmaScheduledActionKind action, DateTimeOffset at, CancellationToken ct)
    {
        EnsureWritable();
        // The space runs the action at the given time. No local job is created.
        return await _gateway!.CreateScheduledActionAsync(entrySysId, action, at, ct, ScheduleContext(actor)).ConfigureAwait(false);
    }

    internal async Task<IReadOnlyList<CmaScheduledAction>> ScheduledActionsOfAsync
        (ActingSubject actor, string entrySysId, CancellationToken ct)
    {
        // Reading scheduled actions needs only a management gateway, not a writable provider.
        if (_gateway == null)
            throw new InvalidOperationException(
                        "Contentful provider has no management client, "
                        + "so the space's scheduled actions cannot be read.");

        return await _gateway.GetScheduledActionsAsync(entrySysId, ct, ScheduleContext(actor)).ConfigureAwait(false);
    }
}

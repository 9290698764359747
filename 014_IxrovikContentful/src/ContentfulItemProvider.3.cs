/*
 * Resolves a page to its owning Contentful entry and reference-array slot fields, then reads,
 * edits, reports and restores that composition. RequireCompositionOwner admits the actor and finds
 * the snapshot node, content type and slots. The read path fetches the management entry, or falls
 * back to snapshot display cells when the credential is unavailable or rejected. Writes go through
 * the coordinator at an expected revision, and each write returns an opaque preimage.
 * RestoreSlotsAsync and PreflightRestoreAsync decode that preimage and replay it through
 * ApplyRestore. Successful slot writes and block creations or deletions are published as local
 * content changes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, System.IDisposable, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries
{
    /// <summary>
    /// Same resolution as RequireCompositionOwner, but a content type with zero slot fields is
    /// refused as ProviderUnsupported, so callers can assume at least one slot.
    /// </summary>
    private (ContentfulSpaceSnapshot Snapshot, ContentfulSpaceSnapshot.Node Node, CdaContentType Type, IReadOnlyList<CdaContentTypeField> Slots)
        RequireSlotOwner(ActingSubject actor, ContentEditCoordinate page)
    {
        var owner = RequireCompositionOwner(actor, page);
        if (owner.Slots.Count == 0)
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, NoSlotReason(owner.Type));
        return owner;
    }

    /// <summary>
    /// Shared by the refusal in RequireSlotOwner and the empty read in ReadPageCompositionAsync, so
    /// both report the same wording.
    /// </summary>
    private static string NoSlotReason(CdaContentType type) =>
        $"Content type '{type.Sys.Id}' has no reference-array slot.";

    /// <summary>Read a page's slot composition for the layout editor; a page whose content type has no slot yields an empty read with the reason.</summary>
    internal async Task<ContentfulSlotLayoutRead> ReadPageCompositionAsync(ActingSubject actor, ContentEditCoordinate page,
        CancellationToken cancellationToken = default)
    {
        // Resolves the owner without the slot requirement, so a slotless page yields an empty cell
        // list and a null revision instead of an exception.
        var owner = RequireCompositionOwner(actor, page);
        if (owner.Slots.Count == 0)
            return new ContentfulSlotLayoutRead(page, null, NoSlotReason(owner.Type) + " This page composes no components.",
                Array.Empty<ContentfulSlotCell>());
        // ReadSlotLayoutAsync resolves and admits the owner again through RequireSlotOwner.
        return await ReadSlotLayoutAsync(actor, page, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters: the coordinator is checked as editable before admission, and admission before
    /// any node data is read. Each failure is a ProviderUnsupported refusal with its own message.
    /// </summary>
    private (ContentfulSpaceSnapshot Snapshot, ContentfulSpaceSnapshot.Node Node, CdaContentType Type, IReadOnlyList<CdaContentTypeField> Slots)
        RequireCompositionOwner(ActingSubject actor, ContentEditCoordinate page)
    {
        var snapshot = RequireEditableCoordinate(page);
        EnsureAdmitted(actor, page.Item.ItemId);
        var node = snapshot.GetNode(page.Item.ItemId)
            ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, "The page is outside this mount.");
        // A null EntrySysId marks a node that is not an entry, such as a folder, template or
        // asset.
        if (node.EntrySysId is null)
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported,
                "Only a Contentful entry can own component slots; folders, templates and assets have no composition.");
        var type = snapshot.GetContentTypeForTemplate(node.TemplateId)
            ?? throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, "The page content type is not part of this store.");
        // Materialized into an array so that Count and repeated enumeration by callers see one
        // fixed slot list.
        var slots = SlotModel.GetSlotFields(type, _options).ToArray();
        return (snapshot, node, type, slots);
    }

    /// <summary>
    /// Read every slot cell of a page from the management entry, with the titles of the admitted linked entries and the revision issued
    /// for that entry. Without a usable management credential the read degrades to the snapshot's display cells.
    /// </summary>
    internal async Task<ContentfulSlotLayoutRead> ReadSlotLayoutAsync(
        ActingSubject actor, ContentEditCoordinate page, CancellationToken cancellationToken = default)
    {
        // The pattern names the tuple's local Type as 'type', so later type.Sys.Id is the page's
        // content type id.
        var (snapshot, node, type, slots) = RequireSlotOwner(actor, page);
        var entryId = node.EntrySysId;
        ActingSubject? subject = null;
        // An operator who LOST this capability keeps the layout editor everyone else still has: the slot read is pure
        // DISPLAY, so it degrades to the published display cells with no CMA and no revision authority.
        ContentOperationRefusedException? credentialRefusal = null;
        // Only a LinkingUnavailable refusal is absorbed here; any other refusal from capturing the
        // subject propagates to the caller.
        try { subject = CaptureSubjectForWrite(actor); }
        catch (ContentOperationRefusedException refused) when (refused.Reason is ContentOperationRefusalReason
            .LinkingUnavailable) { credentialRefusal = refused; }
        // The binding is validated even on the display-only path, so a stale binding fails the
        // read before either branch returns.
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        if (credentialRefusal is not null)
            return DisplayOnlySlots(actor, snapshot, page, type, slots, credentialRefusal.Message);
        try
        {
            // subject is non-null here, because the only way it stays null is a caught refusal,
            // which returned just above.
            var call = new CmaCallContext(subject!);
            // When PersonItems is present, the entry is read through it with the content type id;
            // otherwise the gateway is called directly.
            var gone = PersonItems;
            var entry = gone is null
                ? await _gateway.GetEntryAsync(entryId, cancellationToken, call).ConfigureAwait(false)
                : await gone.ReadEntryAsync(_gateway, entryId, call, cancellationToken, type.Sys.Id).ConfigureAwait(false);
            // TryIssue can yield null. The read still returns its cells, but carries a message
            // asking for a reload before further editing.
            var revision = ContentfulRevision.TryIssue(page, entryId, entry);
            var locales = SlotLocalesOf(snapshot, page);
            // Titles come only for linked entries that pass admission. The result maps each
            // ContentfulIds.Entry id to "id: title", or is null when nothing was admitted.
            var admittedTitles = await AdmitLinkedEntriesAsync(
                LinkedSlotEntryIds(entry.Fields, locales, slots), call, cancellationToken).ConfigureAwait(false);
            return new ContentfulSlotLayoutRead(page, revision,
                revision is null
                    ? "CMA did not return the entry creation identity; reload before further editing."
                    : null,
                ReadCells(entry.Fields, locales, type.Sys.Id, slots),
                admittedTitles.Count == 0 ? null : admittedTitles.ToDictionary(
                    entry => ContentfulIds.Entry(entry.Key), entry => entry.Key + ": " + entry.Value));
        }
        catch (ContentOperationRefusedException refused) when (refused.Reason is ContentOperationRefusalReason
            .LinkingUnavailable)
        {
            // Lost while the gateway was in flight: the same display-only door, not an error to the operator.
            return DisplayOnlySlots(actor, snapshot, page, type, slots, refused.Message);
        }
        catch (CmaUnauthorizedException)
        {
            // A rejected management credential also degrades to display cells rather than failing
            // the read.
            return DisplayOnlySlots(actor, snapshot, page, type, slots,
                "The management credential was rejected; reconnect the Contentful account.");
        }
    }

    /// <summary>
    /// Builds a read with no revision, so the layout editor cannot issue a conditional write from
    /// it.
    /// </summary>
    private ContentfulSlotLayoutRead DisplayOnlySlots(ActingSubject actor, ContentfulSpaceSnapshot snapshot,
        ContentEditCoordinate page, CdaContentType type, IReadOnlyList<CdaContentTypeField> slots, string reason)
    {
        // Admission is checked again, since this path can be reached after awaits that followed
        // the first check.
        EnsureAdmitted(actor, page.Item.ItemId);
        // A node without raw fields in the snapshot reads as an empty object, which ReadCells
        // turns into cells for empty slots.
        var fields = snapshot.RawFieldsOf(page.Item.ItemId) ?? new JsonObject();
        return new ContentfulSlotLayoutRead(page, null, reason,
            ReadCells(fields, SlotLocalesOf(snapshot, page), type.Sys.Id, slots));
    }

    /// <summary>Revision-checked edit of a page composition. <paramref name="mutate"/> receives an editor over a copy of the current field
    /// map, and the edited fields are written back at the expected revision.</summary>
    internal async Task<ContentfulSlotWriteResult> MutateSlotsAsync(
        ActingSubject actor, ContentEditCoordinate page, string? expectedRevision,
        Action<ContentfulSlotEditor> mutate, CancellationToken cancellationToken = default,
        ActingSubject? capturedSubject = null)
    {
        // Checked before any owner or revision work, so a null delegate fails without touching the
        // coordinator.
        ArgumentNullException.ThrowIfNull(mutate);
        // RestoreSlotsAsync passes a subject it has already required, so the requirement is not
        // applied twice.
        var subject = capturedSubject ?? RequireConditionalSubject(actor);
        var (snapshot, node, type, slots) = RequireSlotOwner(actor, page);
        var entryId = node.EntrySysId;
        // The revision must match this page and entry; Require runs before the coordinator is
        // called.
        var expected = ContentfulRevision.Require(expectedRevision, page, entryId);
        string? preimage = null; IReadOnlyList<ContentfulSlotCell>? before = null;
        IReadOnlyCollection<string> materialized = Array.Empty<string>();
        var locales = SlotLocalesOf(snapshot, page);
        JsonObject? fieldsBefore = null; CmaCallContext? writeContext = null;
        try
        {
            // The callback records the pre-write fields, write context, before-cells, preimage and
            // materialized list in outer locals, which are used after the await.
            var written = await _coordinator.MutateEntryAsync(entryId, subject, expected,
                async (current, context, token) =>
                {
                    fieldsBefore = current.Fields;
                    writeContext = context;
                    // The editor works on a deep clone, so current.Fields stays unchanged as the
                    // base for the preimage and the change report.
                    var editor = new ContentfulSlotEditor(
                        (JsonObject)current.Fields.DeepClone(), locales, type.Sys.Id, slots);
                    before = editor.Before;
                    mutate(editor);
                    // The preimage encodes the difference between the current fields and the
                    // edited fields. It is what RestoreSlotsAsync later decodes.
                    preimage = EncodeSlotPreimage(page, entryId, locales, slots, current.Fields, editor.Fields);
                    materialized = editor.Materialized.ToArray();
                    // The last cancellation point before the PUT; once the PUT is issued,
                    // cancellation depends on the gateway.
                    token.ThrowIfCancellationRequested();
                    // The write base is scoped to the PUT call and disposed when the callback
                    // returns.
                    using var writeBase = ContentfulWriteBase.For(entryId, expected, current.Fields);
                    return await _gateway.PutEntryAsync(entryId, expected, editor.Fields, token, context)
                        .ConfigureAwait(false);
                },
                accepted => ApplyConditionalAcknowledgement(page.Item.ItemId, entryId, accepted),
                cancellationToken,
                current => ContentfulRevision.RequireIncarnation(expectedRevision, current)).ConfigureAwait(false);
            // The receipt's message mirrors the read path: a null revision asks for a reload
            // before further editing.
            var revision = ContentfulRevision.TryIssue(page, entryId, written);
            var receipt = new ContentConditionalWriteReceipt(page, revision, false,
                revision is null
                    ? "CMA did not return the entry creation identity; reload before further editing."
                    : null);
            // Runs only after a successful write; writeContext is whatever context the coordinator
            // last passed to the callback.
            PersonItems?.KeepWritten(writeContext, entryId, written, type.Sys.Id);
            // Compares against the fields captured inside the callback, not against the snapshot.
            ReportOwnSlotWrite(snapshot, page, locales, type, slots, fieldsBefore, written.Fields);
            return new ContentfulSlotWriteResult(
                receipt, preimage, before!, ReadCells(written.Fields, locales, type.Sys.Id, slots))
            { Materialized = materialized.ToArray() };
        }
        catch (CmaVersionConflictException)
        {
            // On a version conflict, the entry is marked gone in PersonItems before the
            // content-level conflict is raised.
            PersonItems?.NoteGone(ContentfulResourceKind.Entry, entryId);
            throw new ContentRevisionConflictException();
        }
    }

    /// <summary>Publish this editor's own slot write as content changes: one change per locale, listing the slot template fields whose
    /// stored cells differ between the fields before and after the write.</summary>
    private void ReportOwnSlotWrite(ContentfulSpaceSnapshot snapshot, ContentEditCoordinate page,
        ContentfulSlotLocales locales, CdaContentType type, IReadOnlyList<CdaContentTypeField> slots,
        JsonObject? fieldsBefore, JsonObject? fieldsAfter)
    {
        // Either map is null when the callback never ran, and then nothing is reported.
        if (fieldsBefore is null || fieldsAfter is null) return;
        // Locale keys are grouped case-insensitively, so "en-US" and "en-us" share one change.
        var fields = new Dictionary<string, List<ExternalContentFieldChange>>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in slots)
        {
            var locale = locales.CellLocale(slot);
            var before = StoredCell(fieldsBefore, slot.Id, locale);
            var after = StoredCell(fieldsAfter, slot.Id, locale);
            // Comparison is on StoredCell spellings. An absent locale entry (null) differs from an
            // explicit JSON null ("null").
            if (string.Equals(before, after, StringComparison.Ordinal)) continue;
            // A non-localized slot stores one cell under CellLocale, but its change is reported
            // under the page's locale. For example, a page in "de-DE" with a non-localized slot
            // groups under "de-DE".
            var localeForChange = slot.Localized ? locale : page.Locale;
            if (!fields.TryGetValue(localeForChange, out var group)) fields[localeForChange] = group = new();
            group.Add(new(ContentfulIds.TemplateField(type.Sys.Id, slot.Id),
                before, after, after is null));
        }
        // If no slot cell changed, nothing is published, and the node is not described at all.
        if (fields.Count == 0) return;
        ExternalContentDescriptor described;
        // A node missing from the snapshot suppresses the report instead of failing the completed
        // write.
        try { described = snapshot.DescribeNode(page.Item.ItemId); }
        catch (KeyNotFoundException) { return; }
        PublishChanges(fields.Select(group => new ExternalContentChange(
            ExternalContentChangeKind.Upserted, page.Item.ItemId, described, described,
            languageName: group.Key, origin: ContentChangeOrigin.Local, fieldChanges: group.Value)).ToList());
    }

    /// <summary>Publish this editor's own block creations and deletions as content changes, described from the current snapshot
    /// and from the deleted backups.</summary>
    internal void ReportOwnBlocks(IReadOnlyList<Guid> made, IReadOnlyList<ContentRootBackup> deleted)
    {
        var changes = new List<ExternalContentChange>();
        // The snapshot is read once into a local, so every change in this batch is described from
        // the same instance.
        var snapshot = _snapshot;
        foreach (var blockId in made)
        {
            ExternalContentDescriptor descriptor;
            // A block the snapshot cannot describe (or no snapshot) is still reported as created,
            // with null name and path and empty template ids.
            try { descriptor = snapshot?.DescribeNode(blockId) ?? throw new KeyNotFoundException(); }
            catch (KeyNotFoundException) { descriptor = new(null, null, Guid.Empty, Guid.Empty); }
            changes.Add(new ExternalContentChange(ExternalContentChangeKind.Created, blockId, null,
                new(descriptor.Name, descriptor.Path, descriptor.TemplateId, Guid.Empty, false),
                languageName: snapshot?.DefaultLocale, origin: ContentChangeOrigin.Local));
        }
        // Deleted blocks are described only from their backup headers, since they no longer exist
        // in the snapshot.
        foreach (var blockBackup in deleted) changes.Add(new ExternalContentChange(ExternalContentChangeKind.Deleted, blockBackup.Item.ItemId,
            new(blockBackup.Header.Name, null, blockBackup.Header.TemplateId, Guid.Empty, false), null,
            languageName: snapshot?.DefaultLocale, origin: ContentChangeOrigin.Local));
        // The language is the snapshot's default locale, or null when there is no snapshot.
        PublishChanges(changes);
    }

    /// <summary>JSON spelling of one slot cell's STORED state for comparison: null when the locale entry is absent, "null" for an
    /// explicit JSON null.</summary>
    private static string? StoredCell(JsonObject fields, string slotId, string locale)
    {
        // A missing slot field, a slot value that is not an object, or a missing locale key all
        // read as null (absent).
        if (fields[slotId] is not JsonObject byLocale || !byLocale.TryGetPropertyValue(locale, out var node)) return null;
        // For example, {"blocks":{"en":null}} gives "null" for blocks/en, while {"blocks":{}}
        // gives null.
        return node is null || node.GetValueKind() == JsonValueKind.Null ? "null" : node.ToJsonString();
    }

    /// <summary>Revert a page composition from an opaque preimage previously returned by this provider, using the current entry as base.</summary>
    internal Task<ContentfulSlotWriteResult> RestoreSlotsAsync(ActingSubject actor, ContentEditCoordinate page,
        string? expectedRevision, string opaquePreimage, CancellationToken cancellationToken = default)
    {
        // The subject is required before the preimage is decoded, so an actor without it is
        // refused first.
        var subject = RequireConditionalSubject(actor);
        var (_, node, _, slots) = RequireSlotOwner(actor, page);
        // Decoding is tied to this page and entry id, so a preimage from another entry is not
        // applied.
        var recorded = DecodeSlotPreimage(opaquePreimage, page, node.EntrySysId);
        // Maps each recorded field to a current slot field. ApplyRestore indexes this map
        // directly, so the recorded schema must be covered here.
        var bySlot = RequireRecordedSchema(recorded, slots);
        // The restore is an ordinary slot mutation, so it gets the same revision check,
        // acknowledgement, report and new preimage.
        return MutateSlotsAsync(actor, page, expectedRevision, editor => ApplyRestore(editor, recorded, bySlot),
            cancellationToken, subject);
    }

    /// <summary>
    /// Runs the same decoding, schema check and ApplyRestore checks against the current entry. The
    /// callback hands back the current entry without a PUT, and no acknowledgement is passed.
    /// </summary>
    internal async Task PreflightRestoreAsync(ActingSubject actor, ContentEditCoordinate page,
        string? expectedRevision, string opaquePreimage, CancellationToken cancellationToken = default)
    {
        var subject = RequireConditionalSubject(actor);
        var (snapshot, node, type, slots) = RequireSlotOwner(actor, page);
        var entryId = node.EntrySysId;
        var recorded = DecodeSlotPreimage(opaquePreimage, page, entryId);
        var bySlot = RequireRecordedSchema(recorded, slots);
        var expected = ContentfulRevision.Require(expectedRevision, page, entryId);
        var locales = SlotLocalesOf(snapshot, page);
        try
        {
            // A restore that would be refused surfaces here as a ContentRevisionConflictException,
            // from ApplyRestore or from a version conflict.
            await _coordinator.MutateEntryAsync(entryId, subject, expected,
                (current, _, _) =>
                {
                    var editor = new ContentfulSlotEditor((JsonObject)current.Fields.DeepClone(), locales,
                        type.Sys.Id, slots);
                    ApplyRestore(editor, recorded, bySlot);
                    // Hands back the entry as read, so the coordinator receives no edited fields.
                    return Task.FromResult(current);
                }, null, cancellationToken,
                current => ContentfulRevision.RequireIncarnation(expectedRevision, current)).ConfigureAwait(false);
        }
        catch (CmaVersionConflictException) { throw new ContentRevisionConflictException(); }
    }

    /// <summary>
    /// Returns normally only if every recorded cell still matches its post-write state. Any
    /// mismatch throws ContentChanged, so a later edit is never silently overwritten.
    /// </summary>
    private static void ApplyRestore(ContentfulSlotEditor editor, DecodedSlotPreimage recorded,
        IReadOnlyDictionary<string, CdaContentTypeField> bySlot)
    {
        // Legacy preimages carry no digests, so their cells are set back to Before without any
        // check.
        if (recorded.Legacy)
        {
            foreach (var cell in recorded.Cells)
                editor.SetCell(cell.Field, cell.Before);
            return;
        }
        foreach (var cell in recorded.Cells)
        {
            var slot = bySlot[cell.Field];
            // The cell's current digest must equal the digest recorded after the original write.
            if (!string.Equals(ContentfulSlotCells.Digest(editor.Fields, slot, cell.Locale),
                    cell.AfterDigest, StringComparison.Ordinal))
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.ContentChanged);
            // && binds before ||. An added cell checks its Dependencies, and a cell recorded as
            // "missing" after the write checks its AfterDependencies.
            var changed = !cell.BeforePresent && Changed(editor.Fields, slot, cell.Dependencies)
                || cell.AfterDigest == "missing" && Changed(editor.Fields, slot, cell.AfterDependencies);
            if (changed) throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.ContentChanged);
            // For a cell missing after the write, the resolved sys id sequence must still equal
            // what was shown then.
            if (cell.AfterDigest == "missing" && cell.AfterShown is { } shown
                && !ContentfulSlotCells.Resolve(editor.Fields, slot, editor.Locales).SysIds.SequenceEqual(shown))
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.ContentChanged);
            // Taken before SetState, because the addition check needs the recorded presence, not
            // the restored one.
            var addition = !cell.BeforePresent;
            editor.SetState(cell.Field, cell.Locale, cell.BeforePresent, cell.Before);
            // After restoring an added cell, the resolved sys ids must equal the recorded Shown
            // sequence, or the restore is refused.
            if (addition && cell.Shown is { } expected
                && !ContentfulSlotCells.Resolve(editor.Fields, slot, editor.Locales).SysIds.SequenceEqual(expected))
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.ContentChanged);
        }
    }

    /// <summary>
    /// True if any dependency's current digest at its locale differs from the recorded one. A null
    /// list counts as empty and never reports a change.
    /// </summary>
    private static bool Changed(JsonObject fields, CdaContentTypeField slot,
        IReadOnlyList<SlotPreimageDependency> dependencies) =>
        (dependencies ?? Array.Empty<SlotPreimageDependency>()).Any(dependency =>
            !string.Equals(ContentfulSlotCells.Digest(fields, slot, dependency.Locale),
                dependency.Digest, StringComparison.Ordinal));
}

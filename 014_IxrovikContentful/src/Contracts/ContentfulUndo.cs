using System;
using Ixrovik.Content;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;
using Ixrovik.Integrations.Kit;
using Ixrovik.Operations;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// Reverses changes made through the Contentful backend by replaying their receipts: asset and entry
/// field writes are written back at the version the receipt was fenced at, schema 1 saves and renames
/// go through the mount's lease path, and schedule, composition and structural changes are handed to
/// their own faces.
/// </summary>
public sealed class ContentfulUndo : IContentUndo
{
    /// <summary>That Contentful keeps no created-graph receipt (and thus none reversed).</summary>
    internal const string CreatedGraphUndoUnsupportedReason =
        "Contentful issues no created-graph receipt (an entry is created alone, never copied or expanded as a graph), " +
        "so there is no created graph to reverse; nothing was deleted.";

    /// <summary>
    /// Reads an asset change's replay payload: a JSON object that names its asset. Anything else is
    /// not an asset payload.
    /// </summary>
    private static JsonObject AssetPayload(string payload)
    {
        // A cheap shape test before parsing. Blank text or anything not starting with an object
        // brace is not an asset payload, so the receipt falls through to the entry path instead of
        // failing here.
        if (string.IsNullOrWhiteSpace(payload) || !payload.TrimStart().StartsWith('{'))
        {
            return null;
        }

        try
        {
            // Only an object whose "asset" member is a JSON scalar counts. A JSON object without
            // it, or with a nested "asset", is left for the entry path, and malformed JSON is
            // treated the same way.
            return JsonNode.Parse(payload) as JsonObject is { } node && node["asset"] is JsonValue
                ? node
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replays one asset write by writing its <c>previous</c> values back, provided the asset the live
    /// list still names is at the version the receipt was fenced at.
    /// </summary>
    private async Task<MutationOutcome> ReplayAssetAsync(
        MutationReceipt receipt,
        ContentRef reference,
        JsonObject payload,
        CancellationToken cancellationToken)
    {
        // The asset is looked up only when the receipt's store is this backend's store. A
        // reference into another store reads as a gone target, never as a lookup in the wrong
        // space.
        var asset = string.Equals(reference.StoreId, _entries.StoreId, StringComparison.Ordinal)
            ? _entries.FindAsset(reference.ItemId)
            : null;
        if (asset is null)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "The asset this change was made to is no longer in the space.");
        }

        // The payload must name the same asset the live list still maps this item to. If the item
        // now points at a different asset, the recorded values would land on the wrong resource,
        // so this is refused as unreadable.
        var assetSysId = payload["asset"]?.GetValue<string>();
        if (assetSysId is null || !string.Equals(assetSysId, asset.AssetSysId, StringComparison.Ordinal)
            || payload["previous"] is not JsonObject previous || payload["version"]?.GetValue<int>() is not { } expectedVersion)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This receipt's replay payload is not readable.");
        }

        // A numeric revision the receipt advertises is the version the asset must still be at.
        if (receipt.NewRevision is { } advertised
            && int.TryParse(advertised.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var advertisedFencedVersion))
        {
            // The receipt's advertised revision overrides the payload's version when it parses as
            // a plain number. NumberStyles.None accepts only digits, so "7" fences at version 7,
            // while "+7", " 7" or "-7" leave the payload version in force.
            expectedVersion = advertisedFencedVersion;
        }

        var call = ContentfulActingCalls.Of(_attribution);
        CmaAsset current;
        try
        {
            // The read runs under the caller's attribution, so a refusal reflects that account's
            // rights and not the mount's.
            current = await _gateway.GetAssetAsync(assetSysId, cancellationToken, call).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException ex)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, ex.Message);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 is reported as a refusal to read the asset.
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization,
                "Your Contentful account cannot read this asset, so the change was not undone.");
        }

        // Any mismatch, higher or lower, is a conflict, and it reports the asset's current
        // revision so the caller can see what it now holds.
        if (current.Version != expectedVersion)
        {
            return new MutationOutcome.Conflict(ContentfulEditableContent.AssetRevision(current.Version));
        }

        // The redo preimage is what the asset holds now; the undone values are the recorded previous
        // ones where still present, and a key the record omits is cleared rather than restored.
        var fields = (JsonObject)current.Fields.DeepClone();
        var redo = new JsonObject();
        foreach (var field in previous)
        {
            // A recorded "file" value is never written back. Only localized fields whose record is
            // an object keyed by locale are replayed; any other shape is skipped.
            if (field.Value is not JsonObject byLocale || field.Key == "file")
            {
                continue;
            }

            foreach (var entry in byLocale)
            {
                // The redo value is taken before the overwrite. A locale that is absent now is
                // recorded as null, so redoing it later removes the value again.
                redo[field.Key] ??= new JsonObject();
                ((JsonObject)redo[field.Key])[entry.Key] =
                    (fields[field.Key] as JsonObject)?[entry.Key]?.DeepClone();
                // A field missing from the live asset gets an empty container, so the locale value
                // can be set under it.
                if (fields[field.Key] is not JsonObject current2)
                {
                    current2 = [];
                    fields[field.Key] = current2;
                }

                if (entry.Value is null)
                {
                    // A recorded null means the locale had no value before, so it is removed
                    // rather than stored as null.
                    current2.Remove(entry.Key);
                }
                else
                {
                    current2[entry.Key] = entry.Value.DeepClone();
                }
            }
        }

        try
        {
            // The write base covers only the PUT, fenced at the version just read. A change in
            // between surfaces as CmaVersionConflictException instead of a silent overwrite.
            using (ContentfulWriteBase.For(assetSysId, current.Version, current.Fields))
            {
                var acknowledged = await _gateway.PutAssetAsync(assetSysId, current.Version, fields, cancellationToken, call).ConfigureAwait(false);
                // The acknowledged write is noted before the change is reported, so readers
                // reacting to the notice see the new version.
                _entries.NoteAcknowledgedAssetWrite(reference.ItemId, assetSysId, acknowledged);
                ContentChangeFeed.Report(_changes, ContentfulOwnSaves.Notice(OwnExact(reference), BackendId, ContentfulAssetFields.TextType,
                                "contentful:asset", current.Fields, acknowledged.Fields ?? fields,
                                field => ReplayedLocale(previous, field, reference.Locale),
                                new ChangeImage(asset.Name, asset.Place, Guid.Empty, asset.TypeKey, null)));
                // The new receipt is itself replayable. It is fenced at the acknowledged version
                // and carries the redo pre-image, so undoing the undo restores what the asset held
                // before this replay.
                return new MutationOutcome.Succeeded(new MutationReceipt(
                    ContentOperation.Save,
                    reference,
                    new UndoAvailability.Available(acknowledged.Version.ToString()),
                    ContentfulEditableContent.AssetRevision(acknowledged.Version),
                    ContentfulEditableContent.AssetUndoPayload(assetSysId, acknowledged.Version, redo)));
            }
        }
        catch (CmaVersionConflictException)
        {
            // A version refused at write time means the asset moved after the read. No current
            // revision is known here, so none is reported.
            return new MutationOutcome.Conflict();
        }
    }

    private readonly IContentComposition? _composition;
    private readonly IContentMutations? _mutations;
    private readonly IContentfulMountAccessor? _mount;
    private readonly ContentfulPublishing? _publishing;
    private readonly IContentfulMountAttribution? _attribution;
    private readonly ContentfulPersonItems? _items;
    private readonly IContentChanges? _changes;
    private readonly IContentfulPilotEntries _entries;
    private readonly ICmaGateway _gateway;

    /// <summary>Wires the undo path to the backend's entries, gateway, and mutation seam.</summary>
    public ContentfulUndo(
        string backendId,
        IContentfulPilotEntries entries,
        ICmaGateway gateway,
        IContentComposition? composition = null,
        IContentMutations? mutations = null,
        IContentfulMountAccessor? mount = null,
        ContentfulPublishing? publishing = null,
        IContentfulMountAttribution? attribution = null,
        ContentfulPersonItems? items = null,
        IContentChanges? changes = null)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _composition = composition;
        _mutations = mutations;
        _mount = mount;
        _publishing = publishing;
        _attribution = attribution;
        _items = items;
        _changes = changes;
        // Validation runs after the fields are assigned, but the constructor still throws, so no
        // instance is ever created with a blank backend id.
        if (string.IsNullOrWhiteSpace(backendId))
        {
            throw new ArgumentException("A backend names itself.", nameof(backendId));
        }

        BackendId = backendId;
    }

    /// <summary>The backend whose changes this path reverses.</summary>
    public string BackendId { get; }

    /// <summary>
    /// Replays a schema 1 history row of the mount's old editing route: a save of field values or a
    /// rename, written back through the mount's lease path at the row's expected revision. Any other
    /// operation, a missing lease path or a row of another store is refused without a write.
    /// </summary>
    public async Task<MutationOutcome> ReplayLegacyAsync(
        LegacyChange record,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Only saves and renames are accepted. Every other operation is refused before any other
        // check, even when the mount or store would also rule it out.
        if (record.Operation is not (ContentOperation.Save or ContentOperation.Rename))
        {
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Applicability,
                NeverWritten(record.Operation));
        }

        if (_mount is null)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This backend does not interpret schema 1 history rows without the mount's lease path.");
        }

        if (!string.Equals(record.Target.StoreId, _entries.StoreId, StringComparison.Ordinal))
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This row was not written by this backend.");
        }

        // The opposite direction supplies the value written into the reversing payload. Replaying
        // that payload later therefore runs the row the other way.
        var other = record.Direction == ReplayDirection.Undo ? ReplayDirection.Redo : ReplayDirection.Undo;
        if (record.Operation == ContentOperation.Rename)
        {
            // For an undo the previous name is written and the new name is what a redo must
            // restore; for a redo the two swap. Both must be present, or the reversing receipt
            // could not be built.
            var name = record.Direction == ReplayDirection.Undo ? record.PreviousName : record.NewName;
            var back = record.Direction == ReplayDirection.Undo ? record.NewName : record.PreviousName;
            if (string.IsNullOrWhiteSpace(back) || string.IsNullOrWhiteSpace(name))
            {
                return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                    "This row records no name for that direction.");
            }

            // A row that reaches this point must carry an expected revision, because the write is
            // fenced on it.
            return await LegacyRenameAsync(record.Target, record.ExpectedRevision!.Value, name, back, cancellationToken).ConfigureAwait(false);
        }

        if (record.Fields.Count == 0)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This row records no field to write.");
        }

        // Guid.Empty marks a field known only by name. One such field refuses the whole row, so a
        // save is never partially replayed.
        if (record.Fields.Any(field => field.FieldId == Guid.Empty))
        {
            // This store writes fields by their identifier; a row that names a field only by its
            // name cannot be written here.
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This store writes a field by its own identifier; the row named one only by name.");
        }

        var payloadFields = record.Fields.Select(field =>
            new ContentfulLegacyPayload.Field(field.FieldId, field.ValueFor(record.Direction), field.ValueFor(other))).ToList();
        return await LegacySaveAsync(record.Target, record.ExpectedRevision!.Value, payloadFields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The refusal for a schema 1 row of an operation this store never wrote: the old editing route
    /// wrote only saves and renames for it.
    /// </summary>
    public static string NeverWritten(ContentOperation operation)
        => "This store never wrote a schema 1 " + operation + " row: the old editing route wrote saves " +
           "and renames for it only, so there is no such row of this store to replay.";

    private async Task<MutationOutcome> LegacySaveAsync(
        ContentRef target,
        string expectedRevision,
        IReadOnlyList<ContentfulLegacyPayload.Field> fields,
        CancellationToken cancellationToken)
    {
        var coordinate = ContentfulMutations.Exact(target);
        try
        {
            // The acting subject falls back to the mount's own actor when no attribution is wired.
            // The save is conditional on expectedRevision, with Force set on the request.
            var receipt = await _mount!.WriteAsync(provider => provider.SaveAsync(
                _attribution?.ActingSubject ?? provider.MountActor,
                new ContentConditionalSaveRequest(
                    coordinate,
                    fields.Select(field => new ContentFieldChange(field.Id, field.Write)).ToList(),
                    expectedRevision,
                    "ixrovik"),
                cancellationToken)).ConfigureAwait(false);
            // The reversing payload swaps each field's write and reversed values, so the resulting
            // receipt replays the opposite direction.
            return ContentfulMutations.FromReceipt(ContentOperation.Save, target, receipt,
                ContentfulLegacyPayload.ForSave(fields.Select(field => field.Reversed())));
        }
        catch (Exception ex)
        {
            return ContentfulMutations.FromException(ContentOperation.Save, target, ex);
        }
    }

    private async Task<MutationOutcome> LegacyRenameAsync(
        ContentRef target,
        string expectedRevision,
        string name,
        string back,
        CancellationToken cancellationToken)
    {
        var coordinate = ContentfulMutations.Exact(target);
        try
        {
            var receipt = await _mount!.WriteAsync(provider => provider.RenameAsync(
                _attribution?.ActingSubject ?? provider.MountActor, coordinate, name, expectedRevision, cancellationToken)).ConfigureAwait(false);
            // The entry is read after the rename only to describe it in the notice. If it is not
            // found, the owner is the default id and no address is reported.
            var current = _entries.Find(target.ItemId);
            var ownerGraphId = current?.ParentId ?? default;
            var address = current?.PlaceIsAddress == true ? current.Place : null;
            ContentChangeFeed.Report(_changes, new ChangeNotice(target.ToAddress(), target.Locale, null, ContentChangeKind.Renamed,
                new ChangeObservation(ChangeOrigin.Remote, new ChangeImage(back, address, ownerGraphId, current?.ContentType.Sys.Id, false),
                    new ChangeImage(name, address, ownerGraphId, current?.ContentType.Sys.Id, false),
                    default, null, null, null, true, back, false, false), BackendId));
            return ContentfulMutations.FromReceipt(ContentOperation.Save, target, receipt,
                ContentfulLegacyPayload.ForRename(back, name));
        }
        catch (Exception ex)
        {
            return ContentfulMutations.FromException(ContentOperation.Save, target, ex);
        }
    }

    /// <summary>
    /// Replays a receipt whose payload is a schema 1 save or rename, at the receipt's own revision (or
    /// its undo token) through the mount's lease path.
    /// </summary>
    private async Task<MutationOutcome> ReplayLegacyReceiptAsync(
        MutationReceipt receipt,
        CancellationToken cancellationToken)
    {
        // The first touched reference is taken as the target, so the receipt must touch at least
        // one item.
        var target = receipt.Touched[0];
        // The receipt's own revision wins; otherwise the token of an available undo is used.
        // Without either, no fence exists and nothing is written.
        var expectedRevision = receipt.NewRevision?.Value ?? (receipt.Undo as UndoAvailability.Available)?.Token;
        if (_mount is null || string.IsNullOrWhiteSpace(expectedRevision))
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This receipt names a schema 1 replay this face cannot run.");
        }

        // Rename is tried before save. A payload that reads as neither is reported as unreadable.
        if (ContentfulLegacyPayload.TryReadRename(receipt.ReplayPayload, out var name, out var back))
        {
            return await LegacyRenameAsync(target, expectedRevision, name, back, cancellationToken).ConfigureAwait(false);
        }

        if (ContentfulLegacyPayload.TryReadSave(receipt.ReplayPayload, out var fields))
        {
            return await LegacySaveAsync(target, expectedRevision, fields, cancellationToken).ConfigureAwait(false);
        }

        return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
            "This receipt's replay payload is not readable.");
    }

    /// <summary>
    /// Refuses before any write: Contentful issues no created-graph receipt, so there is no created
    /// graph to reverse.
    /// </summary>
    public Task<ContentCreatedGraphUndoOutcome> UndoCreatedGraphAsync(
        ContentCreatedGraphUndoRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(ContentCreatedGraphUndoOutcome.RefusedBeforeMutation(CreatedGraphUndoUnsupportedReason));
    }

    /// <inheritdoc />
    public async Task<MutationOutcome> ReplayAsync(
        MutationReceipt receipt,
        CancellationToken cancellationToken = default)
    {
        // The order of these checks matters. Legacy and schedule payloads are recognised by shape
        // before the operation kind is consulted, and the asset shape is tested before the entry
        // path parses the payload as a field record.
        if (ReceiptReplay.Unavailable(receipt) is { } refusal)
        {
            return refusal;
        }

        if (receipt.ReplayPayload is null)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This receipt carries nothing to replay.");
        }

        // A schema 1 payload carries its own expected revision, so it is replayed on the legacy route.
        if (ContentfulLegacyPayload.IsLegacy(receipt.ReplayPayload))
        {
            return await ReplayLegacyReceiptAsync(receipt, cancellationToken).ConfigureAwait(false);
        }

        // A schedule change names no entry; the publishing face reverses it.
        if (ContentfulSchedulePayload.IsSchedule(receipt.ReplayPayload))
        {
            return _publishing is null
                ? new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                    "This mount has no publishing face, so a scheduled action cannot be undone here.")
                : await _publishing.ReplayScheduleAsync(receipt, cancellationToken).ConfigureAwait(false);
        }

        // Composition and structural changes are reversed at their own seams.
        if (CompositionOperations.Contains(receipt.Operation))
        {
            if (_composition is null)
            {
                return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                    "This mount has no composition face, so a composition change cannot be undone here.");
            }

            // The restore is fenced at the receipt's revision, or at its undo token.
            return await _composition.RestoreCompositionAsync(new CompositionRestore(
                receipt.Touched[0],
                receipt.NewRevision ?? RevisionToken.From(((UndoAvailability.Available)receipt.Undo).Token),
                receipt), cancellationToken).ConfigureAwait(false);
        }

        if (MutationOperations.Contains(receipt.Operation))
        {
            if (_mutations is null)
            {
                return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                    "This mount has no structural face, so a structural change cannot be undone here.");
            }

            return await ReplayStructuralAsync(receipt, _mutations, cancellationToken).ConfigureAwait(false);
        }

        // From here on the receipt is a field write to a single asset or entry, named by its first
        // touched reference.
        var reference = receipt.Touched[0];

        // An asset change carries its own payload shape and is replayed against the asset.
        if (AssetPayload(receipt.ReplayPayload) is { } assetPayload)
        {
            return await ReplayAssetAsync(receipt, reference, assetPayload, cancellationToken).ConfigureAwait(false);
        }

        var entry = string.Equals(reference.StoreId, _entries.StoreId, StringComparison.Ordinal)
            ? await _entries.FindAsync(reference.ItemId, cancellationToken).ConfigureAwait(false)
            : null;
        if (entry is null)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "The entry this receipt names is no longer on the pilot path.");
        }

        var payload = JsonNode.Parse(receipt.ReplayPayload) as JsonObject;
        // The entry path needs the "previous" record keyed by field and locale, plus the integer
        // version it was fenced at.
        if (payload?["previous"] is not JsonObject previous || payload["version"]?.GetValue<int>() is not { } payloadVersion)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                "This receipt's replay payload is not readable.");
        }

        // The coordinate uses the unversioned reference, so revisions issued and checked here do
        // not depend on the selector the receipt was read at.
        var coordinate = ContentfulRevision.CoordinateOf(OwnExact(reference));

        // The receipt's own revision fences the replay; one this entry cannot interpret is a conflict.
        var fence = receipt.NewRevision?.Value;
        // A fence that this entry cannot resolve to a version is a revision from another
        // incarnation. It is reported as Replaced, without a read.
        var suppliedVersion = fence is null
            ? null
            : ContentfulRevision.VersionFor(fence, coordinate, entry.EntrySysId);
        if (fence is not null && suppliedVersion is null)
        {
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Replaced);
        }

        // The fence's version wins over the payload's version. The payload version applies only
        // when no fence exists.
        var expectedVersion = suppliedVersion ?? payloadVersion;

        // A retained editing view at the expected version stands in for a fetch; without one the live
        // entry is fetched and must be at the expected version and incarnation.
        var call = ContentfulActingCalls.Of(_attribution);
        var items = _items;
        // A retained view exists only at exactly the expected version. Using it saves a fetch, but
        // it must still be of the fenced incarnation.
        var retained = items?.EditingViewAt(call, entry.EntrySysId, expectedVersion);
        var kept = retained is not null;
        if (retained is not null && fence is not null && !ContentfulRevision.IsOfIncarnation(fence, retained))
        {
            return new MutationOutcome.Conflict(ContentfulEditableContent.Revision(reference, entry.EntrySysId, retained),
                ContentfulRevision.ConflictKindAgainst(fence, retained));
        }

        CmaEntry pair;
        if (retained is null)
        {
            try
            {
                pair = await _gateway.GetEntryAsync(entry.EntrySysId, cancellationToken, call).ConfigureAwait(false);
            }
            catch (ContentOperationRefusedException ex)
            {
                return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, ex.Message);
            }

            // The fetched view is kept even when the checks below fail, so a later attempt can use
            // it at that version.
            items?.KeepEditingView(call, entry.EntrySysId, pair, entry.ContentType.Sys.Id);
            // Without a fence only the version is compared. With one, the fetched entry must also
            // be the same incarnation, and the conflict kind is derived against the fence.
            if (pair.Version != expectedVersion || (fence is not null && !ContentfulRevision.IsOfIncarnation(fence, pair)))
            {
                return new MutationOutcome.Conflict(ContentfulEditableContent.Revision(reference, entry.EntrySysId, pair),
                    fence is null ? ContentRevisionConflictKind.Changed : ContentfulRevision.ConflictKindAgainst(fence, pair));
            }
        }
        else
        {
            pair = retained;
        }
        // Even at the right version, a cell left untouched by the recorded write, or a value
        // served through locale fallback, may differ from what the receipt saw. Either difference
        // is reported as Overwritten rather than written over.
        if (ContentfulFieldPatches.ChangedLeftCell((payload["left"] as JsonObject)!, pair!.Fields) is not null
            || ContentfulFieldPatches.ChangedFallback((payload["shown"] as JsonObject)!, pair!.Fields, _entries.LocaleFallback) is not null)
        {
            return new MutationOutcome.Conflict(ContentfulEditableContent.Revision(reference, entry.EntrySysId, pair),
                ContentRevisionConflictKind.Changed);
        }

        var storedNulls = payload["nulls"] as JsonObject;
        // The clone keeps pair.Fields as the pre-image for the patch diff, the notice, the
        // stored-null record and the write base.
        var fields = (JsonObject)pair.Fields.DeepClone();
        var redo = new JsonObject();
        foreach (var field in previous)
        {
            if (field.Value is not JsonObject byLocale)
            {
                continue;
            }

            foreach (var entry1 in byLocale)
            {
                // The redo value is read before the overwrite. An absent locale becomes null,
                // which the stored-null record below tells apart from a real stored null.
                redo[field.Key] ??= new JsonObject();
                ((JsonObject)redo[field.Key]!)[entry1.Key] = (fields[field.Key] as JsonObject)?[entry1.Key]?.DeepClone();
                // The intended current value containers are materialized as well, because a first-value
                // create may need its parent object present before the leaf is set.
                if (fields[field.Key] is not JsonObject current)
                {
                    current = [];
                    fields[field.Key] = current;
                }

                // A null restores as a stored null only where the record says one was stored there;
                // any other null removes the value.
                if (entry1.Value is null && ContentfulFieldPatches.IsStoredNull(storedNulls, field.Key, entry1.Key))
                {
                    current[entry1.Key] = null;
                }
                else if (entry1.Value is null)
                {
                    current.Remove(entry1.Key);
                }
                else
                {
                    current[entry1.Key] = entry1.Value.DeepClone();
                }
            }
        }

        try
        {
            // The write base is fenced at the version read or retained, so a concurrent change
            // fails the write instead of being lost.
            using (ContentfulWriteBase.For(entry.EntrySysId, pair.Version, pair.Fields))
            {
                // A non-empty diff goes as a JSON Patch; otherwise the whole field set is put.
                var ids = ContentfulJsonPatch.Diff(pair.Fields, fields);
                var saved = ids.Count == 0
                    ? await _gateway.PutEntryAsync(entry.EntrySysId, pair.Version, fields, cancellationToken, call).ConfigureAwait(false)
                    : await _gateway.PatchEntryAsync(entry.EntrySysId, pair.Version, ids, cancellationToken, call).ConfigureAwait(false);
                // The saved entry becomes the retained view and the acknowledged write, in that
                // order, before the change is reported.
                items?.KeepWritten(call, entry.EntrySysId, saved, entry.ContentType.Sys.Id);
                _entries.NoteAcknowledgedWrite(entry.ItemId, entry.EntrySysId, saved);
                ContentChangeFeed.Report(_changes, ContentfulOwnSaves.Notice(OwnExact(reference), BackendId, entry.ContentType,
                    entry.ContentType.Sys.Id, pair.Fields, saved.Fields ?? fields,
                    field => ReplayedLocale(previous, field, reference.Locale),
                    new ChangeImage(entry.Name, entry.PlaceIsAddress ? entry.Place : null, entry.ParentId ?? Guid.Empty, entry.ContentType.Sys.Id, null)));
                // Without a fence the revision is issued from the saved entry, falling back to the
                // saved version paired with the pre-write view. With a fence it is acknowledged
                // against that fence, which keeps the incarnation.
                var newRevision =
                    fence is null
                        // Without a fence the revision is issued from the saved entry.
                        ? ContentfulRevision.TryIssue(coordinate, entry.EntrySysId, saved)
                            ?? ContentfulRevision.TryIssue(coordinate, entry.EntrySysId, saved.Version, pair)
                        : ContentfulRevision.Acknowledged(coordinate, entry.EntrySysId, saved, fence);

                return new MutationOutcome.Succeeded(new MutationReceipt(
                    ContentOperation.Save,
                    reference,
                    newRevision is null
                        ? new UndoAvailability.Unavailable("CMA did not return the entry creation identity; reload before further editing.")
                        : new UndoAvailability.Available(newRevision),
                    newRevision is null ? null : RevisionToken.From(newRevision),
                    WithLeft(new JsonObject
                    {
                        ["entry"] = entry.EntrySysId,
                        ["version"] = saved.Version,
                        ["previous"] = redo,
                    }, ContentfulFieldPatches.LeftStates(entry.ContentType, redo, saved.Fields ?? fields),
                        ContentfulFieldPatches.StoredNulls(redo, pair.Fields),
                        ContentfulFieldPatches.FallbackShownBefore(entry.ContentType, redo, pair.Fields, _entries.LocaleFallback))
                        .ToJsonString()));
            }
        }
        catch (CmaVersionConflictException) when (kept)
        {
            // A refused write over a retained view re-reads the entry to describe the conflict.
            return await ContentfulEditableContent.ConflictAfterRefusedWriteAsync(
                _gateway, items, call, reference, entry, fence, cancellationToken).ConfigureAwait(false);
        }
        catch (CmaVersionConflictException)
        {
            // After a refused write on a freshly fetched view, that view is dropped, so a later
            // attempt fetches again.
            items?.NoteGone(ContentfulResourceKind.Entry, entry.EntrySysId);
            return new MutationOutcome.Conflict();
        }
    }

    /// <summary>Dispatches a structural receipt to its seam method, from the payload bag alone.</summary>
    private static async Task<MutationOutcome> ReplayStructuralAsync(
        MutationReceipt receipt,
        IContentMutations mutations,
        CancellationToken cancellationToken)
    {
        var target = receipt.Touched[0];
        // When the receipt has no revision, the undo is assumed to be available, and its token
        // fences the structural call.
        var revision = receipt.NewRevision ?? RevisionToken.From(((UndoAvailability.Available)receipt.Undo).Token);

        switch (receipt.Operation)
        {
            case ContentOperation.Move:
                if (!ContentfulStructuralPayload.TryReadMove(receipt.ReplayPayload, out var previousParent))
                {
                    return NoPreimage();
                }

                return await mutations.MoveAsync(new ContentMove(
                    target,
                    revision,
                    new ContentRef(target.StoreId, previousParent, target.Locale, target.Version)), cancellationToken).ConfigureAwait(false);

            case ContentOperation.Rename:
                if (!ContentfulStructuralPayload.TryReadRename(receipt.ReplayPayload, out var previousName))
                {
                    return NoPreimage();
                }

                return await mutations.RenameAsync(
                    new ContentRename(target, revision, previousName), cancellationToken).ConfigureAwait(false);

            case ContentOperation.Undo:
                return await mutations.RestoreAsync(new ContentRestore(receipt), cancellationToken).ConfigureAwait(false);

            case ContentOperation.Delete:
                // A deletion replays only when its payload names this very item as restored.
                if (ContentfulStructuralPayload.TryReadRestore(receipt.ReplayPayload, out var unarchived)
                    && unarchived == target.ItemId)
                {
                    // The deletion is replayed against the same item with the receipt's fence; the
                    // false flag is passed as given.
                    return await mutations.DeleteAsync(
                        new ContentDeletion(target, revision, false), cancellationToken).ConfigureAwait(false);
                }

                // A deletion whose payload does not name this item falls through to the generic
                // refusal.
                break;

            // Creations and copies are reversed only by this backend's own mutations type, because
            // they need its receipt-level methods. Any other implementation falls through to the
            // refusal.
            case ContentOperation.Create when mutations is ContentfulMutations own:
                return await own.UndoCreationAsync(receipt, cancellationToken).ConfigureAwait(false);

            case ContentOperation.Copy when mutations is ContentfulMutations own2:
                return await own2.ReplayCopyAsync(receipt, cancellationToken).ConfigureAwait(false);
        }

        return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
            "This backend does not reverse a " + receipt.Operation + " by replay.");
    }

    /// <summary>The reference at the unversioned selector.</summary>
    private static ContentRef OwnExact(ContentRef reference)
        => reference.Version.IsUnversioned ? reference : reference.WithVersion(VersionSelector.Unversioned);

    /// <summary>The replay bag with the left cells, stored nulls, and fallback-served cells folded in.</summary>
    private static JsonObject WithLeft(JsonObject payload, JsonObject? left, JsonObject? nulls, JsonObject? shown)
    {
        // Each part is written only when present, so an absent part leaves no key in the payload.
        if (left is not null)
        {
            payload["left"] = left;
        }

        if (nulls is not null)
        {
            payload["nulls"] = nulls;
        }

        if (shown is not null)
        {
            payload["shown"] = shown;
        }

        return payload;
    }

    /// <summary>
    /// The locale a replayed field is reported at: the first locale the pre-image recorded for it,
    /// otherwise the receipt's own locale.
    /// </summary>
    private static string ReplayedLocale(JsonObject previous, CdaContentTypeField field, string locale)
    {
        // A field without an id is looked up under an empty key. An absent or empty record falls
        // back to the receipt's locale.
        var byLocale = previous[field.Id ?? string.Empty] as JsonObject;
        return byLocale is { Count: > 0 } ? byLocale.First().Key : locale;
    }
    /// <summary>The pinned refusal for a replay payload that names no pre-image.</summary>
    private static MutationOutcome NoPreimage()
        => new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
            "This receipt carries no pre-image this backend can replay.");
}

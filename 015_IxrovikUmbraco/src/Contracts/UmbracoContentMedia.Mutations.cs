/*
 * Runs the media write operations against Umbraco: moving a medium to the recycle bin or deleting
 * it permanently, restoring it, uploading a new medium, replacing a medium's file, and creating a
 * media folder. Most operations follow the same order: the Writable gate, coordinate checks, an
 * optional per-item write lane, account rights, a revision read and type checks, then one fenced
 * write through the management gateway (delete and replace go through the store journal). After a
 * confirmed write, cached placement is dropped with ForgetPlace, a change notice is reported, and
 * a receipt is returned. A receipt from a trash, restore or folder create carries a replay
 * payload, and ReplayAsync later feeds it back to TrashAsync or RestoreAsync, so a delete and its
 * restore can undo each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Media;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

internal sealed partial class UmbracoContentMedia
{
    /// <summary>
    /// Gets the medium's current revision and item while holding its write lane, checks the
    /// caller's expected token if one was given, and then hands off to TrashAsync. Every refusal
    /// before the hand-off carries "Nothing was deleted." because no write request has been sent
    /// yet.
    /// </summary>
    public async Task<MutationOutcome> DeleteAsync(
        ContentRef medium,
        RevisionToken? expected,
        bool permanent = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(medium);
        // The Writable gate runs first, so a read-only mount refuses before any request reaches
        // Umbraco.
        if (!Writable)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
        }

        // Roots, coordinates outside this store or its locales, and ids that
        // _reads.Blocks.DocumentOf resolves are refused before the lane is entered.
        if (!Serves(medium) || UmbracoStoreIds.IsRoot(medium.ItemId) || _reads.Blocks.DocumentOf(medium.ItemId) is not null)
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "The coordinate is not a medium of this Umbraco store. Nothing was deleted.");
        }

        var id = medium.ItemId;
        var exact = Exact(id, medium.Locale);
        // The using keeps the lane entered until the method returns, so the revision read, the
        // token comparison and the write all happen inside it. A barred lane refuses before
        // anything is read.
        using var lane = await _lanes.EnterAsync(id, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
        }

        UmbracoItem item;
        long revision;
        string? contentHash;
        try
        {
            var rights = await RightsAsync(cancellationToken).ConfigureAwait(false);
            if (rights is not null)
            {
                return rights;
            }

            MutationOutcome? problem;
            (revision, contentHash, problem) = await RevisionAsync(id, cancellationToken).ConfigureAwait(false);
            if (problem is not null)
            {
                return problem;
            }

            // A recycle-bin move reads with chain set. A permanent delete reads without it.
            var read = await ReadMediumAsync(id, chain: !permanent, cancellationToken).ConfigureAwait(false);
            if (read is null)
            {
                return Refuse(MutationOutcome.RejectionKind.Validation, "The coordinate is not a medium of this Umbraco store. Nothing was deleted.");
            }

            if (read.Outcome is not null)
            {
                return read.Outcome;
            }

            // ReadMediumAsync sets Item and Type together and leaves Outcome null only in that
            // case, so the null-forgiving access is covered by the Outcome check above.
            item = read.Item!;
        }
        catch (UmbracoRefusedException refused)
        {
            // Any refusal from the rights, revision or item reads happens before the write, so it
            // gets the before-write answer instead of a lane bar.
            return UmbracoWriteAnswers.BeforeWrite(refused, "Nothing was deleted.", Medium);
        }

        // With no expected token, the delete runs against whatever revision was just read. With
        // one, it must name this id and that revision. For example, a token for revision 7 against
        // a current revision of 8 yields a Conflict that carries a fresh token for revision 8.
        if (expected is not null)
        {
            if (!UmbracoRevisionTokens.TryRead(expected, out var token, out var held) || token != id || held != revision)
            {
                return new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(id, revision), ContentRevisionConflictKind.Changed);
            }
        }

        // The parent is passed only when the item knows it. Otherwise the restore payload carries
        // a null parent, and only the medium's own cached place is forgotten.
        return await TrashAsync(
                exact,
                item.ParentKnown ? item.ParentId : default(Guid?),
                item,
                revision,
                contentHash,
                permanent,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by DeleteAsync and by ReplayAsync when it re-trashes a restored medium or a created
    /// folder. The replay path passes no item and no content hash, so the before image then has no
    /// name and, because Image maps an empty type to null, no type either.
    /// </summary>
    private async Task<MutationOutcome> TrashAsync(
        ContentRef exact,
        Guid? parent,
        UmbracoItem? item,
        long revision,
        string? contentHash,
        bool permanent,
        CancellationToken cancellationToken)
    {
        var id = exact.ItemId;
        UmbracoWriteAck ack;
        try
        {
            // The journal gets the kind "media", the id, the read revision and hash, an empty
            // array, and a delegate that sends the request. The permanent flag picks either the
            // delete call or the recycle-bin move, and both carry the same UmbracoFence built from
            // the id and revision.
            ack = await _reads.Journal.WriteAsync(
                "media",
                id,
                revision,
                contentHash,
                [],
                () => permanent
                    ? _reader.Gateways.Management.DeleteMediaAsync(id, new UmbracoFence(id, revision), cancellationToken)
                    : _reader.Gateways.Management.MoveMediaToRecycleBinAsync(id, new UmbracoFence(id, revision), cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // At this point the request may already have reached Umbraco, so the refusal goes to
            // AfterSend with the lanes, bar: id and a probe built from the id and revision,
            // instead of the before-write answer.
            return UmbracoWriteAnswers.AfterSend(
                refused,
                _reads,
                _lanes,
                exact,
                id,
                ContentOperation.DeleteVariant,
                UmbracoWriteAnswers.Probe(id, revision),
                bar: id,
                nothing: "Nothing was deleted.",
                item: Medium);
        }

        // The cached place of the medium and of its folder is dropped so that the next read
        // reflects the move. With no known parent, only the medium's own entry is dropped.
        _reads.ForgetPlace(parent is Guid folder ? [id, folder] : [id]);
        // The Deleted notice keeps the before image (name in this locale, parent, type) and has a
        // null after image. Its subtree is the medium alone.
        Report(Notice(
            id,
            exact.Locale,
            ContentChangeKind.Deleted,
            new ChangeObservation(
                ChangeOrigin.Local,
                before: Image(item?.NameFor(exact.Locale, _reads.DefaultLocale), parent, item?.TypeId ?? Guid.Empty),
                after: null,
                subtree: [id])));

        // A permanent delete returns an Unavailable undo and no replay payload, so ReplayAsync has
        // nothing to act on for it.
        if (permanent)
        {
            return new MutationOutcome.Succeeded(
                new MutationReceipt(
                    ContentOperation.DeleteVariant,
                    exact,
                    new UndoAvailability.Unavailable("The medium was deleted permanently in Umbraco, with its file; it cannot be put back."),
                    isConfirmed: true));
        }

        // The revision that the acknowledgement names for the medium in the recycle bin becomes
        // the undo token. For example, if the ack names revision 12, the receipt offers Issue(id,
        // 12) and a Restore payload with the parent, and the later restore is fenced at revision
        // 12.
        var fence = ack.RevisionOf(id);
        return new MutationOutcome.Succeeded(
            new MutationReceipt(
                ContentOperation.DeleteVariant,
                exact,
                fence is null
                    ? new UndoAvailability.Unavailable("Umbraco named no revision for the medium in its recycle bin, so its restore cannot be fenced; restore it in Umbraco.")
                    : new UndoAvailability.Available(UmbracoRevisionTokens.Issue(id, fence.Value).Value),
                replayPayload: new UmbracoMediaReplay(UmbracoMediaStep.Restore, id, exact.Locale, parent).Format(),
                isConfirmed: true));
    }

    /// <summary>
    /// Checks that the receipt belongs to this store and is still undoable, takes the fence
    /// revision from the receipt itself, and then runs the opposite step that the payload names. No
    /// fresh revision is read, so the fence carries exactly the revision the receipt recorded.
    /// </summary>
    internal async Task<MutationOutcome> ReplayAsync(MutationReceipt receipt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Only the first touched coordinate is looked at. Its store id must be this store's, and
        // its item id must equal the medium named in the payload.
        var touched = receipt.Touched[0];
        // The payload is parsed only when the store id matches. A receipt from another store
        // yields a null step and is refused below.
        var step = StringComparer.Ordinal.Equals(touched.StoreId, _reads.StoreId)
            ? UmbracoMediaReplay.TryRead(receipt.ReplayPayload)
            : null;
        if (step is null || step.Medium != touched.ItemId)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "This receipt was not issued by this Umbraco store. Nothing was changed.");
        }

        // An Expired undo is reported before an Unavailable one. An Unavailable undo returns the
        // reason that was written into the receipt when it was issued.
        if (receipt.Undo is UndoAvailability.Expired)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "The undo window for this change has passed.");
        }

        if (receipt.Undo is UndoAvailability.Unavailable stale)
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, stale.Reason);
        }

        // The revision comes from the receipt's NewRevision when it has one, and otherwise from
        // the token in its Available undo. The token must also name the payload's medium, or the
        // replay is refused as a conflict.
        if (!UmbracoRevisionTokens.TryRead(
                receipt.NewRevision ?? RevisionToken.From(((UndoAvailability.Available)receipt.Undo).Token),
                out var version,
                out var revision) || version != step.Medium)
        {
            // A conflict here carries no fresh token, because nothing has been read from Umbraco
            // yet.
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.ExpiredAfterRestore);
        }

        // The coordinate is rebuilt from the payload's medium and locale, not taken from the
        // touched entry.
        var exact = Exact(step.Medium, step.Locale);
        // The receipt checks run before the Writable gate, so a foreign or expired receipt gets
        // its own answer even on a read-only mount.
        if (!Writable)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
        }

        // Like a direct delete, the replay writes under the medium's lane and stops if an earlier
        // unconfirmed write has barred it.
        using var lane = await _lanes.EnterAsync(step.Medium, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
        }

        try
        {
            // The rights check is the only read made before the replayed write.
            var rights = await RightsAsync(cancellationToken).ConfigureAwait(false);
            if (rights is not null)
            {
                return rights;
            }
        }
        catch (UmbracoRefusedException refused)
        {
            return UmbracoWriteAnswers.BeforeWrite(refused, NothingChanged, Medium);
        }

        // A Trash step re-trashes without item or hash (never permanently), and any other step
        // restores. Each receipt these produce names the opposite step, so undo and redo can
        // alternate.
        return step.Step == UmbracoMediaStep.Trash
            ? await TrashAsync(exact, step.Parent, item: null, revision, contentHash: null, permanent: false, cancellationToken).ConfigureAwait(false)
            : await RestoreAsync(exact, step.Parent, revision, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Restores from the recycle bin through the management gateway directly, not through the
    /// journal, fenced at the given revision and into the given parent (null when no parent was
    /// recorded).
    /// </summary>
    private async Task<MutationOutcome> RestoreAsync(
        ContentRef exact,
        Guid? parent,
        long revision,
        CancellationToken cancellationToken)
    {
        var id = exact.ItemId;
        UmbracoWriteAck ack;
        try
        {
            ack = await _reader.Gateways.Management
                .RestoreMediaAsync(id, parent, new UmbracoFence(id, revision), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused) when (refused.Kind == UmbracoRefusalKind.NotFound)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "The medium is no longer in Umbraco's media recycle bin (it was emptied, or the medium or its folder was deleted). Nothing was restored.");
        }
        catch (UmbracoRefusedException refused)
        {
            return UmbracoWriteAnswers.AfterSend(
                refused,
                _reads,
                _lanes,
                exact,
                id,
                ContentOperation.RestoreVariant,
                UmbracoWriteAnswers.Probe(id, revision),
                bar: id,
                nothing: "Nothing was restored.",
                item: Medium);
        }

        // The parent's cached place is dropped along with the medium's, because the restored
        // medium reappears under it.
        _reads.ForgetPlace(parent is Guid folder ? [id, folder] : [id]);
        // The restore is reported as a creation with no before image. Its after image has no name,
        // and because the empty type maps to null, no type id.
        Report(Notice(
            id,
            exact.Locale,
            ContentChangeKind.Created,
            new ChangeObservation(
                ChangeOrigin.Local,
                null,
                Image(null, parent, Guid.Empty))));

        // Token returns null when the ack names no revision. In that case the undo is Unavailable,
        // because a re-trash could not be fenced.
        var token = Token(id, ack.RevisionOf(id));
        // The Trash payload lets ReplayAsync move the medium back to the recycle bin, under the
        // same parent.
        return new MutationOutcome.Succeeded(
            new MutationReceipt(
                ContentOperation.RestoreVariant,
                exact,
                token is null
                    ? new UndoAvailability.Unavailable("Umbraco named no revision for the restored medium, so deleting it again cannot be fenced.")
                    : new UndoAvailability.Available(token.Value),
                token,
                new UmbracoMediaReplay(UmbracoMediaStep.Trash, id, exact.Locale, parent).Format(),
                isConfirmed: true,
                warnings: ["Umbraco places a restored medium last in its folder."]));
    }

    /// <summary>
    /// Validates the target folder and file name, checks placement rights, the site's upload rules,
    /// the file size and a media type, then sends the file as a temporary file and creates a medium
    /// that points at it. The medium's key is chosen here and is new, so no write lane is entered.
    /// The receipt offers no undo.
    /// </summary>
    public async Task<MutationOutcome> UploadAsync(
        ContentMediaUpload request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Writable)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
        }

        // The store id must match exactly (ordinal), before any folder check.
        if (!StringComparer.Ordinal.Equals(request.StoreId, _reads.StoreId))
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "The upload is not for this Umbraco store. Nothing was uploaded.");
        }

        // An upload with no folder is refused as not applicable, using the public FolderRequired
        // message.
        if (request.Folder is not { } folder)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability, FolderRequired);
        }

        if (!Serves(folder))
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "The folder is not a media folder of this Umbraco store in one of its languages. Nothing was uploaded.");
        }

        // The media root is accepted here (it is redirected to the default folder just below). The
        // content root and ids that resolve to a document are refused.
        if (folder.ItemId == UmbracoStoreIds.ContentRoot || _reads.Blocks.DocumentOf(folder.ItemId) is not null)
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "Media go into the media tree, not the content tree. Nothing was uploaded.");
        }

        // Example: "Photo.JPG" gives "jpg". "README" gives an empty string and is refused. ".pdf"
        // gives "pdf".
        var extension = Path.GetExtension(request.FileName).TrimStart('.').ToLowerInvariant();
        if (extension.Length == 0)
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "The file name has no extension, so Umbraco cannot tell what kind of medium it is. Nothing was uploaded.");
        }

        // Under the media root the operator's default folder, when one is set, takes the upload.
        var parentKey = folder.ItemId == UmbracoStoreIds.MediaRoot ? _defaultFolder : folder.ItemId;
        // FitName gets the request's name and, as a fallback, the file's stem or "Medium". For
        // ".pdf" the stem is empty, so the fallback is "Medium".
        var name = UmbracoMutations.FitName(
            request.Name,
            Path.GetFileNameWithoutExtension(request.FileName) is { Length: > 0 } stem ? stem : "Medium");
        // Declared outside the try so that the catch can dispose it. Every refusal path after
        // ResolveAsync disposes it explicitly before returning.
        ResolvedMediaContent? resolved = null;
        UmbracoTypeInfo type;
        try
        {
            // PlaceAsync returns null when the parent can take the upload. Otherwise its Outcome
            // holds the refusal. A null parentKey (media root with no default folder) checks
            // media-root rights instead.
            var placed = await PlaceAsync(parentKey, cancellationToken).ConfigureAwait(false);
            if (placed is not null)
            {
                return placed.Outcome!;
            }

            // The parent's type is looked up from the held item's type id. TypeForAsync checks the
            // candidate types against it.
            var parentType = parentKey is Guid key && _reads.Held(_reader, key) is { } held
                ? _reads.Types.Find(held.TypeId)
                : null;
            var rules = await _state.UploadRulesAsync(_service, cancellationToken).ConfigureAwait(false);
            // Extension rules are checked before the file data is resolved, so a refused extension
            // costs no read of the data.
            var refuser = Disallowed(rules, extension);
            if (refuser is not null)
            {
                return refuser;
            }

            try
            {
                // ContentWriteException from the resolver becomes a validation refusal. The
                // resolver's message is kept and "Nothing was uploaded." is added.
                resolved = await _metadata
                    .ResolveAsync(name, request.FileName, request.Data, request.DeclaredSize, request.AlternateText, folder.Locale, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (ContentWriteException refused)
            {
                return Refuse(MutationOutcome.RejectionKind.Validation, refused.Message + " Nothing was uploaded.");
            }

            // The size rule is checked against the spooled length, not against the declared size.
            refuser = TooLarge(rules, resolved.Spool.Length);
            if (refuser is not null)
            {
                resolved.Dispose();
                return refuser;
            }

            // A null result means no media type accepts this extension under this parent. The
            // message names the media tree's top when parentKey is null.
            var chosen = await TypeForAsync(extension, parentType, cancellationToken).ConfigureAwait(false);
            if (chosen is null)
            {
                resolved.Dispose();
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"Umbraco takes no .{extension} file as a medium {(parentKey is null ? "at the top of the media tree" : "in this folder")} (no media type for it is allowed there). " + NothingUploaded);
            }

            type = chosen;
        }
        catch (UmbracoRefusedException refused)
        {
            // resolved is still null when the refusal came before ResolveAsync.
            resolved?.Dispose();
            return UmbracoWriteAnswers.BeforeWrite(refused, NothingUploaded, "media folder");
        }

        // From here on, every return leaves the using block, so the resolved content is disposed
        // on each path.
        using (resolved)
        {
            // The key is chosen here and sent with the create. The ack is checked against it
            // below.
            var id = Guid.NewGuid();
            var exact = Exact(id, folder.Locale);

            // The file goes first, under a key of its own, then the medium is created pointing at it.
            var temporary = Guid.NewGuid();
            // The temporary file has its own fresh key. The create request then points umbracoFile
            // at that key.
            try
            {
                // The factory rewinds the spool on each call and wraps it in KeptOpen. Disposing
                // the stream that the gateway receives therefore leaves the spool readable for a
                // resend and for the using block.
                var spool = resolved.Spool;
                await _reader.Gateways.Management
                    .UploadTemporaryFileAsync(
                        temporary,
                        Path.GetFileName(request.FileName),
                        () =>
                        {
                            // A resend re-reads from the start.
                            spool.Rewind();
                            return new KeptOpen(spool.Stream);
                        },
                        resolved.Content.MimeType,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (UmbracoRefusedException refused)
            {
                // Validation and BadRequest refusals return Umbraco's own reason as a validation
                // refusal. Any other refusal gets the before-write answer, because no medium has
                // been created yet.
                var bad = refused.Kind is UmbracoRefusalKind.Validation or UmbracoRefusalKind.BadRequest;
                return bad
                    ? Refuse(MutationOutcome.RejectionKind.Validation, "Umbraco refused the file (" + refused.Refusal.Reason + "). Nothing was uploaded.")
                    : UmbracoWriteAnswers.BeforeWrite(refused, NothingUploaded, Medium);
            }

            UmbracoWriteAck ack;
            try
            {
                // One variant name is sent, tagged with the folder's locale only when the type
                // varies by culture. The umbracoFile value is a JSON object whose temporaryFileId
                // is the temporary key in hyphenated "D" form.
                ack = await _reader.Gateways.Management
                    .CreateMediaAsync(
                        new UmbracoMediaCreate(
                            id,
                            parentKey,
                            type.Id,
                            [new UmbracoVariantName(type.VariesByCulture ? folder.Locale : null, null, name)],
                            [new UmbracoValueWrite("umbracoFile", null, null, new JsonObject { ["temporaryFileId"] = temporary.ToString("D") })]),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (UmbracoRefusedException refused)
            {
                // The create may have reached Umbraco, so the refusal goes to AfterSend with the
                // probe string "umbm1-probe:create:" followed by the key.
                return UmbracoWriteAnswers.AfterSend(refused, _reads, _lanes, exact, id, ContentOperation.MediaUpload, Probe("create", id), id, nothing: NothingUploaded, item: Medium);
            }

            // When Umbraco names a different key, the upload is returned as Uncertain with a
            // probe. No cache is dropped and no notice is reported.
            if (ack.CreatedId is Guid named && named != id)
            {
                return new MutationOutcome.Uncertain(
                    new MutationReceipt(
                        ContentOperation.MediaUpload,
                        exact,
                        new UndoAvailability.Unavailable("Umbraco answered another key than the one the upload sent."),
                        isConfirmed: false),
                    MutationProbeHandle.From(Probe("create", id)));
            }

            // Only the parent's cached place is dropped, because the medium itself was not held
            // before. At the media root (null parentKey) nothing is dropped.
            _reads.ForgetPlace(parentKey is Guid under ? [under] : []);
            Report(Notice(
                id,
                folder.Locale,
                ContentChangeKind.Created,
                new ChangeObservation(
                    ChangeOrigin.Local,
                    null,
                    Image(name, parentKey, type.Id))));

            // Warnings are collected before WrittenFactsAsync because that method may append its
            // own warning to the same list.
            var warnings = new List<string>();
            if (request.Versioned)
            {
                warnings.Add("Umbraco keeps no versions of a medium; it was created unversioned.");
            }

            if (!string.IsNullOrWhiteSpace(request.AlternateText))
            {
                warnings.Add("Umbraco's media type keeps no alternate text here, so the text was not stored.");
            }

            // The facts are read back from Umbraco after the write. If that read fails, the
            // upload's own MIME type, length and extension are used instead.
            var saved = await WrittenFactsAsync(id, exact, type.Key, resolved.Content, resolved.Spool.Length, warnings, cancellationToken).ConfigureAwait(false);

            // The missing-revision warning comes after any fact warning. The Token call below then
            // yields null for the receipt's revision.
            if (ack.RevisionOf(id) is null)
            {
                warnings.Add("Umbraco confirmed the upload without naming the medium's revision: reload before replacing or deleting it.");
            }

            // An upload returns an Unavailable undo and no replay payload, so ReplayAsync never
            // acts on it.
            return new MutationOutcome.Succeeded(
                new MutationReceipt(
                    ContentOperation.MediaUpload,
                    exact,
                    new UndoAvailability.Unavailable("An upload is not undone here; delete the medium instead."),
                    Token(id, ack.RevisionOf(id)),
                    isConfirmed: true,
                    warnings: warnings,
                    media: saved));
        }
    }

    /// <summary>
    /// Swaps the file of an existing medium, keeping its type, names and every other value. The
    /// checks, the rule checks and the write run under the medium's lane, and the update goes
    /// through the journal fenced at the revision that was read.
    /// </summary>
    public async Task<MutationOutcome> ReplaceAsync(
        ContentRef medium,
        ContentMediaReplacement replacement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(medium);
        ArgumentNullException.ThrowIfNull(replacement);
        if (!Writable)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
        }

        // These are the same coordinate checks as for a delete, made before the lane is entered.
        if (!Serves(medium) || UmbracoStoreIds.IsRoot(medium.ItemId) || _reads.Blocks.DocumentOf(medium.ItemId) is not null)
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "The coordinate is not a medium of this Umbraco store. Nothing was changed.");
        }

        // The extension check also runs before the lane, so a file name without an extension never
        // waits for the lane or sends a request.
        var extension = Path.GetExtension(replacement.FileName).TrimStart('.').ToLowerInvariant();
        if (extension.Length == 0)
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "The file name has no extension, so Umbraco cannot tell what kind of file it is. Nothing was changed.");
        }

        var id = medium.ItemId;
        var exact = Exact(id, medium.Locale);
        using var lane = await _lanes.EnterAsync(id, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
        }

        UmbracoItem item;
        UmbracoTypeInfo type;
        long revision;
        string? contentHash;
        ResolvedMediaContent? resolved = null;
        try
        {
            var rights = await RightsAsync(cancellationToken).ConfigureAwait(false);
            if (rights is not null)
            {
                return rights;
            }

            MutationOutcome? problem;
            (revision, contentHash, problem) = await RevisionAsync(id, cancellationToken).ConfigureAwait(false);
            if (problem is not null)
            {
                return problem;
            }

            // The medium is read without chain. Its type must be known here for the file-kind
            // check.
            var read = await ReadMediumAsync(id, chain: false, cancellationToken).ConfigureAwait(false);
            if (read is null)
            {
                return Refuse(MutationOutcome.RejectionKind.Validation, "The coordinate is not a medium of this Umbraco store. Nothing was changed.");
            }

            if (read.Outcome is not null)
            {
                return read.Outcome;
            }

            item = read.Item!;
            type = read.Type!;

            // The expected token is compared only after the revision has been read. For example, a
            // token held at revision 5 while Umbraco is at 6 yields a Conflict that carries the
            // token for revision 6.
            if (replacement.Expected is { } expected)
            {
                if (!UmbracoRevisionTokens.TryRead(expected, out var token, out var held) || token != id || held != revision)
                {
                    return new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(id, revision), ContentRevisionConflictKind.Changed);
                }
            }

            var rules = await _state.UploadRulesAsync(_service, cancellationToken).ConfigureAwait(false);
            var refuser = Disallowed(rules, extension);
            if (refuser is not null)
            {
                return refuser;
            }

            // The file kind is a media type's own: the medium's type takes this file, or the
            // replace is refused — never a silent re-type into another kind.
            var candidates = await _state.TypesForAsync(_service, extension, cancellationToken).ConfigureAwait(false);
            // Example: the medium's type is not among the candidates for "pdf", so replacing it
            // with a .pdf file is refused and the caller is told to upload a new medium instead.
            if (!candidates.Any(candidate => candidate.Id == type.Id))
            {
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"This medium is a '{type.Name}', which does not take a .{extension} file in Umbraco; upload the file as a new medium instead. " + NothingChanged);
            }

            try
            {
                // The resolver gets the medium's existing name in this locale, because a replace
                // does not rename.
                resolved = await _metadata
                    .ResolveAsync(item.NameFor(medium.Locale, _reads.DefaultLocale), replacement.FileName, replacement.Data, replacement.DeclaredSize, replacement.AlternateText, medium.Locale, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (ContentWriteException refused)
            {
                return Refuse(MutationOutcome.RejectionKind.Validation, refused.Message + " Nothing was changed.");
            }

            refuser = TooLarge(rules, resolved.Spool.Length);
            if (refuser is not null)
            {
                resolved.Dispose();
                return refuser;
            }
        }
        catch (UmbracoRefusedException refused)
        {
            resolved?.Dispose();
            return UmbracoWriteAnswers.BeforeWrite(refused, NothingChanged, Medium);
        }

        using (resolved)
        {
            var temporary = Guid.NewGuid();
            try
            {
                var spool = resolved.Spool;
                await _reader.Gateways.Management
                    .UploadTemporaryFileAsync(
                        temporary,
                        Path.GetFileName(replacement.FileName),
                        () =>
                        {
                            // A resend re-reads from the start.
                            spool.Rewind();
                            return new KeptOpen(spool.Stream);
                        },
                        resolved.Content.MimeType,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (UmbracoRefusedException refused)
            {
                var bad = refused.Kind is UmbracoRefusalKind.Validation or UmbracoRefusalKind.BadRequest;
                return bad
                    ? Refuse(MutationOutcome.RejectionKind.Validation, "Umbraco refused the file (" + refused.Refusal.Reason + "). Nothing was changed.")
                    : UmbracoWriteAnswers.BeforeWrite(refused, NothingChanged, Medium);
            }

            // Every variant and property is restated, with the file swapped; the type does not
            // change — the original's file kind is the one the medium keeps.
            var values = item.Snapshot!.Values
                .Where(v => !string.Equals(v.Alias, "umbracoFile", StringComparison.OrdinalIgnoreCase) && !UmbracoMediaValues.FileLabels.Contains(v.Alias))
                .Select(v => new UmbracoValueWrite(v.Alias, v.Culture, v.Segment, JsonNode.Parse(v.Value.GetRawText())))
                .Append(new UmbracoValueWrite("umbracoFile", null, null, new JsonObject { ["temporaryFileId"] = temporary.ToString("D") }))
                .ToArray();
            // Each existing variant's culture and name are sent unchanged, so the update does not
            // rename any variant.
            var names = item.Variants
                .Select(v => new UmbracoVariantName(v.Culture, null, v.Name))
                .ToArray();

            UmbracoWriteAck ack;
            try
            {
                // Unlike the trash write, the journal gets null here instead of an empty array.
                // The update carries the restated names and values, fenced at the revision that
                // was read.
                ack = await _reads.Journal.WriteAsync(
                    "media",
                    id,
                    revision,
                    contentHash,
                    null,
                    () => _reader.Gateways.Management
                        .UpdateMediaAsync(id, new UmbracoMediaUpdate(names, values), new UmbracoFence(id, revision), cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (UmbracoRefusedException refused)
            {
                return UmbracoWriteAnswers.AfterSend(refused, _reads, _lanes, exact, id, ContentOperation.MediaReplace, UmbracoWriteAnswers.Probe(id, revision), bar: id, nothing: NothingChanged, item: Medium);
            }

            // Only the medium's cached place is dropped, because its folder does not change. The
            // change is reported as ItemChanged on the exact coordinate.
            _reads.ForgetPlace([id]);
            Report(new ChangeNotice(exact, ContentChangeKind.ItemChanged, _backendId));
            var warnings = new List<string>();
            if (!string.IsNullOrWhiteSpace(replacement.AlternateText))
            {
                warnings.Add("Umbraco's media type keeps no alternate text here, so the text was not stored.");
            }

            // As with an upload, WrittenFactsAsync may add its own warning before the
            // missing-revision warning.
            var saved = await WrittenFactsAsync(id, exact, type.Key, resolved.Content, resolved.Spool.Length, warnings, cancellationToken).ConfigureAwait(false);
            var token = Token(id, ack.RevisionOf(id));
            if (token is null)
            {
                warnings.Add("Umbraco confirmed the replace without naming the medium's new revision: reload before the next change.");
            }

            return new MutationOutcome.Succeeded(
                new MutationReceipt(
                    ContentOperation.MediaReplace,
                    exact,
                    new UndoAvailability.Unavailable("A file replace is not undone; replace the file again instead."),
                    token,
                    isConfirmed: true,
                    warnings: warnings,
                    media: saved));
        }
    }

    /// <summary>
    /// Creates an empty media folder under a parent folder or at the media root. The type must be a
    /// media folder type that the parent allows, and a requested key must not already be used by
    /// any media item or document. The receipt's undo is a Trash replay of the new folder.
    /// </summary>
    internal async Task<MutationOutcome> CreateFolderAsync(ContentCreation request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Writable)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
        }

        if (!Serves(request.Parent))
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "The parent is not a media folder of this Umbraco store in one of its languages. Nothing was created.");
        }

        // A folder takes no initial values. Any touched field refuses the whole create.
        if (request.InitialContent is { TouchedFields: { Count: > 0 } })
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "A media folder carries no values: create it empty. Nothing was created.");
        }

        // The type key must parse as a Guid before anything is read from Umbraco.
        if (!Guid.TryParse(request.TypeKey, out var typeId))
        {
            return Refuse(MutationOutcome.RejectionKind.Validation, "'" + request.TypeKey + "' is not a media type of this Umbraco site. Nothing was created.");
        }

        // The media root maps to a null parent. Unlike an upload, a folder create is not
        // redirected to the default folder.
        var parentKey = request.Parent.ItemId == UmbracoStoreIds.MediaRoot ? (Guid?)null : request.Parent.ItemId;
        var locale = request.Parent.Locale;
        var name = UmbracoMutations.FitName(request.Name, "New folder");
        UmbracoTypeInfo type;
        Guid requested = default;
        try
        {
            var placed = await PlaceAsync(parentKey, cancellationToken).ConfigureAwait(false);
            if (placed is not null)
            {
                return placed.Outcome!;
            }

            // The type is loaded before Find, so a type not yet held can still be checked. It must
            // exist, be a media type and be a folder type.
            await _reads.Types.EnsureAsync([], [typeId], false, cancellationToken).ConfigureAwait(false);
            var folderType = _reads.Types.Find(typeId);
            if (folderType is null || !folderType.IsMedia || !UmbracoMediaValues.IsFolderType(folderType))
            {
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "'" + request.TypeKey + "' is not a media folder type of this Umbraco site. Nothing was created.");
            }

            type = folderType;
            var parentType = parentKey is Guid folder && _reads.Held(_reader, folder) is { } held
                ? _reads.Types.Find(held.TypeId)
                : null;
            // Allows checks the parent type's allowed children, or AllowedAsRoot when there is no
            // parent type.
            if (!Allows(parentType, type))
            {
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"Umbraco does not allow a '{type.Name}' {(parentKey is null ? "at the top of the media tree" : "in this folder")}. " +
                    "Nothing was created.");
            }

            if (request.RequestedItemId is Guid wanted)
            {
                requested = wanted;
            }

            // A requested key is refused when any medium or document already uses it.
            // HeldAnywhereAsync counts a document that is refused to this account as already used.
            if (request.RequestedItemId is Guid && await HeldAnywhereAsync(requested, cancellationToken).ConfigureAwait(false))
            {
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "This Umbraco site already holds an item with the requested identity. Nothing was created.");
            }
        }
        catch (UmbracoRefusedException refused)
        {
            return UmbracoWriteAnswers.BeforeWrite(refused, "Nothing was created.", "media folder");
        }

        // Either the requested key or a new one is used. Both are sent with the create and
        // compared with the ack below.
        var id = request.RequestedItemId ?? Guid.NewGuid();
        var exact = Exact(id, locale);
        UmbracoWriteAck ack;
        try
        {
            ack = await _reader.Gateways.Management
                .CreateMediaAsync(
                    new UmbracoMediaCreate(
                        id,
                        parentKey,
                        type.Id,
                        [new UmbracoVariantName(type.VariesByCulture ? locale : null, null, name)],
                        []),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // A refusal after the send may leave a folder behind, so AfterSend gets the create
            // probe and bars the new key.
            return UmbracoWriteAnswers.AfterSend(refused, _reads, _lanes, exact, id, ContentOperation.Create, Probe("create", id), id, nothing: "Nothing was created.", item: "media folder");
        }

        // Umbraco names the created medium in its response: a disagreement is the cross-backend
        // identity contract broken, surfaced as an uncertain rather than trusted.
        if (ack.CreatedId is Guid named && named != id)
        {
            return new MutationOutcome.Uncertain(
                new MutationReceipt(
                    ContentOperation.Create,
                    exact,
                    new UndoAvailability.Unavailable("Umbraco answered another key than the one the create sent."),
                    isConfirmed: false),
                MutationProbeHandle.From(Probe("create", id)));
        }

        _reads.ForgetPlace(parentKey is Guid under ? [under] : []);
        Report(Notice(
            id,
            locale,
            ContentChangeKind.Created,
            new ChangeObservation(
                ChangeOrigin.Local,
                null,
                Image(name, parentKey, type.Id))));

        // With a revision, the undo token fences a later re-trash of the folder. Without one, the
        // undo is Unavailable and a warning says so.
        var token = Token(id, ack.RevisionOf(id));
        return new MutationOutcome.Succeeded(
            new MutationReceipt(
                ContentOperation.Create,
                exact,
                token is null
                    ? new UndoAvailability.Unavailable("Umbraco named no revision for the new folder, so its undo cannot be fenced.")
                    : new UndoAvailability.Available(token.Value),
                token,
                new UmbracoMediaReplay(UmbracoMediaStep.Trash, id, locale, parentKey).Format(),
                isConfirmed: true,
                warnings: token is null ? ["Umbraco confirmed the create without naming the new folder's revision."] : null));
    }

    /// <summary>
    /// Returns null when the parent can take a new item. Otherwise it returns a read whose Outcome
    /// is the refusal. The checks run in order: section rights, then media-root rights or the
    /// folder's existence, trash state, readability and folder type.
    /// </summary>
    private async Task<UmbracoMediaRead?> PlaceAsync(Guid? parentKey, CancellationToken cancellationToken)
    {
        var rights = await RightsAsync(cancellationToken).ConfigureAwait(false);
        if (rights is not null)
        {
            return new UmbracoMediaRead(null, null, rights);
        }

        // No parent key means the top of the media tree, which needs its own right beyond access
        // to the Media section.
        if (parentKey is not Guid folder)
        {
            return UmbracoMediaRights.MayUseMediaRoot(await _writers.OfAsync(_reader, cancellationToken).ConfigureAwait(false))
                ? null
                : new UmbracoMediaRead(null, null, Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "Your Umbraco account may only work below its media start nodes, not at the top of the media tree: choose a folder you can open. Nothing was changed."));
        }

        var item = await _reads.MediumAsync(_reader, folder, chain: false, cancellationToken).ConfigureAwait(false);
        // An unknown key and a folder in the recycle bin get the same validation refusal.
        if (item is null || item.IsTrashed)
        {
            return new UmbracoMediaRead(null, null, Refuse(
                MutationOutcome.RejectionKind.Validation,
                "No media folder of this Umbraco store has this key (or it is in the recycle bin). Nothing was changed."));
        }

        if (item.Decision == UmbracoReadDecision.Refused)
        {
            return new UmbracoMediaRead(null, null, Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "Your Umbraco account may not open this media folder (it is outside your media start nodes). Nothing was changed."));
        }

        await _reads.Types.EnsureAsync([], [item.TypeId], false, cancellationToken).ConfigureAwait(false);
        var folderType = _reads.Types.Find(item.TypeId);
        if (folderType is null || !UmbracoMediaValues.IsFolderType(folderType))
        {
            return new UmbracoMediaRead(null, null, Refuse(
                MutationOutcome.RejectionKind.Validation,
                "The parent is a medium, not a media folder. Nothing was changed."));
        }

        return null;
    }

    /// <summary>
    /// Returns null when the account may write media, and otherwise the Authorization refusal.
    /// Every write method calls it before it reads revisions or writes.
    /// </summary>
    private async Task<MutationOutcome?> RightsAsync(CancellationToken cancellationToken)
    {
        return UmbracoMediaRights.MayWriteMedia(await _writers.OfAsync(_reader, cancellationToken).ConfigureAwait(false))
            ? null
            : Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "Your Umbraco account has no access to the Media section, so it may not change media. Nothing was changed.");
    }

    /// <summary>
    /// Returns null for an unknown id, which callers turn into their own "not a medium" refusal.
    /// Otherwise it returns either the item with its type, or a refusal for no access, recycle bin,
    /// an unreadable type or a folder type, checked in that order.
    /// </summary>
    private async Task<UmbracoMediaRead?> ReadMediumAsync(Guid id, bool chain, CancellationToken cancellationToken)
    {
        var item = await _reads.MediumAsync(_reader, id, chain, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return null;
        }

        if (item.Decision == UmbracoReadDecision.Refused)
        {
            return new UmbracoMediaRead(null, null, Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "Your Umbraco account may not open this medium (it is outside your media start nodes). Nothing was changed."));
        }

        if (item.IsTrashed)
        {
            return new UmbracoMediaRead(null, null, Refuse(
                MutationOutcome.RejectionKind.Validation,
                "The medium is in Umbraco's recycle bin. Nothing was changed."));
        }

        await _reads.Types.EnsureAsync([], [item.TypeId], false, cancellationToken).ConfigureAwait(false);
        var type = _reads.Types.Find(item.TypeId);
        if (type is null)
        {
            return new UmbracoMediaRead(null, null, Refuse(
                MutationOutcome.RejectionKind.Validation,
                "The medium's media type could not be read. Nothing was changed."));
        }

        if (UmbracoMediaValues.IsFolderType(type))
        {
            return new UmbracoMediaRead(null, null, Refuse(
                MutationOutcome.RejectionKind.Validation,
                "This is a media folder, not a medium: a folder is changed through the media tree. Nothing was changed."));
        }

        return new UmbracoMediaRead(item, type, null);
    }

    /// <summary>
    /// Reads the revision and content hash from the package gateway. A refused id gives an
    /// Authorization problem and a missing row gives a Validation problem. In both cases the
    /// revision returned is 0 and is ignored, because callers return the problem first.
    /// </summary>
    private async Task<(long Revision, string? ContentHash, MutationOutcome? Problem)> RevisionAsync(Guid id, CancellationToken cancellationToken)
    {
        var revisions = await _reader.Gateways.Package.GetRevisionsAsync([id], cancellationToken).ConfigureAwait(false);
        if (revisions.Refused.Contains(id))
        {
            return (0, null, Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "Your Umbraco account may not open this medium (it is outside your media start nodes). Nothing was changed."));
        }

        var row = revisions.Items.FirstOrDefault(r => r.Id == id);
        if (row is null)
        {
            return (0, null, Refuse(
                MutationOutcome.RejectionKind.Validation,
                "The coordinate is not a medium of this Umbraco store. Nothing was changed."));
        }

        return (row.Revision, row.ContentHash, null);
    }

    /// <summary>
    /// Candidates whose file extension matched are tried first. OrderBy is stable, so the rest keep
    /// the service's order. For example, with [A (no match), B (match)], B is tried first. The
    /// first candidate that is a known media type, not a folder, and allowed under the parent wins.
    /// </summary>
    private async Task<UmbracoTypeInfo?> TypeForAsync(string extension, UmbracoTypeInfo? parentType, CancellationToken cancellationToken)
    {
        var candidates = await _state.TypesForAsync(_service, extension, cancellationToken).ConfigureAwait(false);
        await _reads.Types.EnsureAsync([], candidates.Select(candidate => candidate.Id), false, cancellationToken).ConfigureAwait(false);
        return candidates
            .OrderBy(candidate => candidate.MatchedFileExtension ? 0 : 1)
            .Select(candidate => _reads.Types.Find(candidate.Id))
            .FirstOrDefault(found => found is not null && found.IsMedia && !UmbracoMediaValues.IsFolderType(found) && Allows(parentType, found));
    }

    /// <summary>
    /// With a parent type, the candidate must be among its allowed children. At the media root, the
    /// candidate type must be allowed as root.
    /// </summary>
    private static bool Allows(UmbracoTypeInfo? parentType, UmbracoTypeInfo type)
        => parentType is not null
            ? parentType.AllowedChildren.Contains(type.Id)
            : type.AllowedAsRoot;

    /// <summary>
    /// The deny list always wins, and an empty allow list permits every extension. Example: allowed
    /// ["jpg","png"] refuses "gif". Allowed empty with disallowed ["exe"] lets "gif" through. Both
    /// comparisons ignore case.
    /// </summary>
    private static MutationOutcome? Disallowed(UmbracoTemporaryFileConfiguration rules, string extension)
    {
        if (rules.DisallowedUploadedFilesExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)
            || (rules.AllowedUploadedFileExtensions.Count > 0
                && !rules.AllowedUploadedFileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)))
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                "This Umbraco site does not accept ." + extension + " uploads. Nothing was changed.");
        }

        return null;
    }

    /// <summary>
    /// MaxFileSize is in kB and is multiplied by 1024. A missing or non-positive maximum means no
    /// limit. Example: a maximum of 1024 allows up to 1,048,576 bytes, so a file of 1,048,577 bytes
    /// is refused.
    /// </summary>
    private static MutationOutcome? TooLarge(UmbracoTemporaryFileConfiguration rules, long length)
    {
        if (rules.MaxFileSize is long max && max > 0 && length > max * 1024)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Validation,
                $"The file is {length} bytes; this Umbraco site accepts uploads up to {max} kB. " + NothingChanged);
        }

        return null;
    }

    /// <summary>
    /// Checks media first and then documents. A document id that Umbraco refuses to this account
    /// still counts as used.
    /// </summary>
    private async Task<bool> HeldAnywhereAsync(Guid key, CancellationToken cancellationToken)
    {
        if (await _reads.MediumAsync(_reader, key, chain: false, cancellationToken).ConfigureAwait(false) is not null)
        {
            return true;
        }

        var documents = await _reader.Gateways.Package.GetDocumentsAsync([key], cancellationToken).ConfigureAwait(false);
        return documents.Items.Any(document => document.Id == key) || documents.Refused.Contains(key);
    }

    /// <summary>
    /// Reads the new medium back and builds facts from what Umbraco recorded. If the read is
    /// refused or the item is not readable, it appends a warning to the caller's list and returns
    /// facts from the upload itself.
    /// </summary>
    private async Task<ContentMediaFacts> WrittenFactsAsync(
        Guid id,
        ContentRef exact,
        string typeKey,
        MediaContent content,
        long length,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        try
        {
            var item = await _reads.MediumAsync(_reader, id, chain: false, cancellationToken).ConfigureAwait(false);
            // A Refused decision, or a medium that cannot be found, falls through to the fallback
            // facts below, just as a refusal exception does.
            if (item is { Decision: UmbracoReadDecision.Readable })
            {
                return Facts(item, exact);
            }
        }
        catch (UmbracoRefusedException)
        {
            // The facts below are then the upload's own.
        }

        warnings.Add("The medium was written, but Umbraco's recorded file facts could not be read back: the size and dimensions are the upload's own.");
        // The fallback keeps the type key, MIME type and spooled length. An empty extension
        // becomes null, and the dimensions and address stay null.
        return new ContentMediaFacts(
            exact,
            typeKey,
            content.MimeType,
            length,
            string.IsNullOrEmpty(content.Extension) ? null : content.Extension,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>A view of the spool that leaves it open when the upload disposes the stream.</summary>
    private sealed class KeptOpen : Stream
    {
        /// <summary>
        /// The spool's stream is read through this wrapper but remains with the resolved content.
        /// </summary>
        private readonly Stream _inner;

        public KeptOpen(Stream inner)
        {
            _inner = inner;
        }

        public override bool CanRead => true;

        /// <summary>
        /// Seeking follows the inner stream, so a sender can seek only when the spool allows it.
        /// </summary>
        public override bool CanSeek => _inner.CanSeek;

        public override bool CanWrite => false;

        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        /// <summary>
        /// The wrapper is read-only, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
            => _inner.Read(buffer, offset, count);

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => _inner.ReadAsync(buffer, offset, count, cancellationToken);

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => _inner.ReadAsync(buffer, cancellationToken);

        public override long Seek(long offset, SeekOrigin origin)
            => _inner.Seek(offset, origin);

        public override void SetLength(long value)
            => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
            => throw new NotSupportedException();

        /// <summary>
        /// Disposing the wrapper leaves the inner stream untouched, so the spool can be rewound and
        /// sent again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Each instance sets either Item and Type together, or Outcome alone, and never both.
    /// </summary>
    private sealed record UmbracoMediaRead(UmbracoItem? Item, UmbracoTypeInfo? Type, MutationOutcome? Outcome);
}

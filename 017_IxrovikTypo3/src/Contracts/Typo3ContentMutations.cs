/*
 * Lets the linked TYPO3 backend user rename, move, reposition, delete, restore, create and copy
 * the pages of one mount, and refuses versions, locks, prototypes, type changes and the other
 * declared-out operations with a fixed rejection. Rename, move and delete run through BeginAsync,
 * which checks the store, the tree root, read access, the locale and that the expected token names
 * the page's own record, before anything is sent. Each write goes through Typo3Writes.RunAsync. On
 * an answer, the affected cached items are forgotten, a change notice goes to the optional feed,
 * and a receipt is built whose replay payload describes the undo. ReplayAsync reads that payload
 * back and sends it into DeleteAsync, RestoreAsync, CopyAsync, RenameToAsync or PlaceAsync, so
 * every receipt's payload must stay readable by it.
 */
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;
using Ixrovik.Typo3.Writes;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Changes a TYPO3 mount's pages as the linked backend user, in the workspace the mount addresses:
/// rename, move, delete, put back, create and copy. Versions, locks, prototypes and type changes
/// are refused.
/// </summary>
internal sealed class Typo3ContentMutations : IContentMutations
{
    /// <summary>
    /// Upper bound ProposeName cuts a title to; RenameAsync refuses any name ProposeName would
    /// alter, so a longer name is never sent as is.
    /// </summary>
    public const int MaxNameLength = 255;
    /// <summary>
    /// What ProposeName returns when nothing is left of the requested name after trimming,
    /// including a null name.
    /// </summary>
    public const string FallbackName = "Page";
    /// <summary>
    /// The page type CreateAsync leaves unwritten; any other page type is written into the table's
    /// type field.
    /// </summary>
    public const string StandardPageType = "1";

    /// <summary>
    /// Undo reason DeleteAsync gives when Restorable says the deleted page was new or moved in the
    /// workspace.
    /// </summary>
    internal const string NotRestorableReason =
        "This page was made or moved in the TYPO3 workspace: TYPO3 removes it on delete, and Ixrovik cannot " +
        "put it back. Discard the change in TYPO3 instead, if that is what you want.";

    /// <summary>
    /// Refusal DeleteAsync gives when SiblingsAsync finds any subpage; " Nothing was changed." is
    /// appended there.
    /// </summary>
    internal const string SubpagesReason =
        "This page has subpages: in a TYPO3 workspace they would stay until the workspace is published, so " +
        "Ixrovik deletes a page only once its subpages are deleted. Delete them first, or delete the branch in TYPO3.";

    /// <summary>
    /// Appended only to RenameAsync's validation message; the other refusals spell the sentence out
    /// in their own text.
    /// </summary>
    private const string NothingChanged = "Nothing was changed.";

    /// <summary>
    /// Store reads: store id, tree root, languages, types, schema, identities and the item cache
    /// that the write methods forget entries from after each answer.
    /// </summary>
    private readonly Typo3StoreReads _reads;
    /// <summary>
    /// Supplies the backend user each write is sent as, and the Reads flag that gates every write
    /// method.
    /// </summary>
    private readonly MountReader _reader;
    /// <summary>
    /// Sends each mutation and returns an answered, recovered or failed result that
    /// Typo3WriteAnswers.Of turns into an outcome.
    /// </summary>
    private readonly Typo3Writes _writes;
    /// <summary>
    /// Optional feed of change notices; Report forwards even a null feed to
    /// ContentChangeFeed.Report.
    /// </summary>
    private readonly ContentChangeFeed? _changes;

    internal Typo3ContentMutations(
        Typo3StoreReads reads,
        MountReader reader,
        Typo3Writes writes,
        ContentChangeFeed? changes)
    {
        // The three collaborators are required; only the change feed may be null.
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _changes = changes;
    }

    /// <summary>The store id of this TYPO3 mount.</summary>
    internal string StoreId => _reads.StoreId;

    /// <summary>
    /// What TYPO3 keeps of a name: a page's title, 255 characters at most, surrounding spaces
    /// dropped. A result nothing is left of is the page's fallback name.
    /// </summary>
    public string ProposeName(string requestedName)
    {
        // Null counts as empty; surrounding spaces go first, so "  Home  " becomes "Home" and an
        // all-space name becomes the fallback.
        string name = (requestedName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return FallbackName;
        }
        if (name.Length > MaxNameLength)
        {
            // The cut can end inside a run of spaces; trimming them keeps the result equal to what
            // TYPO3 keeps, so a 300-character name can come back shorter than 255.
            name = name[..MaxNameLength].TrimEnd();
        }
        return name.Length == 0 ? FallbackName : name;
    }

    /// <summary>
    /// The receipt must not be null, but no copy identities are ever reported from it.
    /// </summary>
    public IReadOnlyList<ContentCopyIdentity> CopiesMadeBy(MutationReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // TYPO3 chooses the uid of a copy: there is nothing to report.
        return Array.Empty<ContentCopyIdentity>();
    }

    public async Task<MutationOutcome> RenameAsync(ContentRename request, CancellationToken cancellationToken = default)
    {
        // BeginAsync yields the page and its language id, or a refusal or conflict that is
        // returned unchanged.
        ArgumentNullException.ThrowIfNull(request);
        (Typo3Item? page, int language, MutationOutcome? refusal) = await BeginAsync(
                request.Target, request.ExpectedRevision, cancellationToken)
            .ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        // Exact ordinal comparison: " Home" or a 256-character name is refused with the name TYPO3
        // would keep, rather than sent and silently changed.
        if (!string.Equals(ProposeName(request.NewName), request.NewName, StringComparison.Ordinal))
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Validation,
                $"TYPO3 does not keep the name '{request.NewName}' as it is; it would keep '{ProposeName(request.NewName)}'. {NothingChanged}");
        }
        // The page is known non-null here because BeginAsync returns a page whenever it returns no
        // refusal.
        return await RenameToAsync(
                request.Target, page!, language, request.ExpectedRevision, request.NewName,
                ContentOperation.Rename, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<MutationOutcome> MoveAsync(ContentMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before any read, so a cross-store destination costs no request.
        if (!StringComparer.Ordinal.Equals(request.NewParent.StoreId, _reads.StoreId))
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "A page of this TYPO3 mount moves only under another page of the same mount. Nothing was changed.");
        }
        // A combined move and rename is refused outright instead of being split into two writes.
        if (request.NewName is not null)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "TYPO3 moves a page and renames it in two changes; move it, then rename it. Nothing was changed.");
        }

        (Typo3Item? page, int language, MutationOutcome? refusal) = await BeginAsync(
                request.Target, request.ExpectedRevision, cancellationToken)
            .ConfigureAwait(false);
        // Refusals from BeginAsync cover store, root, access, locale, token shape and a missing
        // page or coordinate.
        if (refusal is not null)
        {
            return refusal;
        }
        (Typo3Item? destination, MutationOutcome? parentRefusal) = await DestinationAsync(
                request.NewParent, page!, cancellationToken)
            .ConfigureAwait(false);
        // The destination must be a page other than the moved page and outside its subtree.
        if (parentRefusal is not null)
        {
            return parentRefusal;
        }
        // A plain move always puts the page first under its new parent and fences only on the
        // page's own token.
        return await PlaceAsync(
                request.Target, page!, language, request.ExpectedRevision,
                PlaceTarget.FirstUnder(destination!.Address.Uid), parentToken: null,
                ContentOperation.Move, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<MutationOutcome> MoveToPositionAsync(
        ContentPositionedMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Same store check as MoveAsync; unlike MoveAsync, a new name is not looked at here.
        if (!StringComparer.Ordinal.Equals(request.NewParent.StoreId, _reads.StoreId))
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "A page of this TYPO3 mount moves only under another page of the same mount. Nothing was changed.");
        }
        (Typo3Item? page, int language, MutationOutcome? refusal) = await BeginAsync(
                request.Target, request.ExpectedRevision, cancellationToken)
            .ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        (Typo3Item? destination, MutationOutcome? parentRefusal) = await DestinationAsync(
                request.NewParent, page!, cancellationToken)
            .ConfigureAwait(false);
        if (parentRefusal is not null)
        {
            return parentRefusal;
        }
        // The caller's parent revision must be a page token of the pages table for exactly the
        // destination's uid; anything else is reported as a changed revision.
        TokenParts? parts = RevisionTokens.Read(request.ExpectedParentRevision.Value);
        if (parts is null || !parts.IsPage || parts.Table != "pages" || parts.Uid != destination!.Address.Uid)
        {
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
        }
        // The destination is read again in the language named by the caller's parent token, so its
        // current token can be compared with the one the caller saw.
        Typo3Item? fresh = await _reads.FreshAsync(_reader, destination.Id, parts.Language, cancellationToken)
            .ConfigureAwait(false);
        // The token's language coordinate is preferred; the default-language coordinate stands in
        // when that language has none.
        CoordinateAnswer? parentCoordinate = fresh?.Coordinate(parts.Language) ?? fresh?.Coordinate(0);
        TokenParts? parentParts = RevisionTokens.Read(parentCoordinate?.Token);
        // No fresh read, no coordinate or an unreadable token all count as the parent having gone
        // away.
        if (parentParts is null)
        {
            return GoneParent();
        }
        // The children part of the two tokens must match exactly; any difference means the subpage
        // list changed since the caller saw it, so positions would be misread.
        if (!string.Equals(parentParts.Children, parts.Children, StringComparison.Ordinal))
        {
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
        }
        // Siblings are listed in the page's language; null means the parent could not be listed.
        IReadOnlyList<long>? siblings = await SiblingsAsync(destination.Id, language, cancellationToken).ConfigureAwait(false);
        if (siblings is null)
        {
            return GoneParent();
        }
        // The pattern matches only a non-null placement; null means the position is past the end
        // of the list.
        if (Placement(siblings, page!.Address.Uid, request.Position) is not (var after, _))
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "This position is beyond the parent's subpages in TYPO3. Nothing was changed.");
        }
        // With no predecessor the page goes first under the parent and only its own token fences
        // the write; placing after a sibling also fences on the caller's parent token.
        return await PlaceAsync(
                request.Target, page, language, request.ExpectedRevision,
                after is null ? PlaceTarget.FirstUnder(destination.Address.Uid) : PlaceTarget.AfterPage(after.Value),
                after is null ? null : request.ExpectedParentRevision.Value,
                ContentOperation.MoveToPosition, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The sibling a page at <paramref name="position"/> follows (null for the first place) and the
    /// step, counted with the page moved out of the list first. Null when <paramref name="position"/>
    /// is beyond the siblings.
    /// </summary>
    internal static (long? After, int Step)? Placement(IReadOnlyList<long> siblings, long uid, int position)
    {
        // Works on a copy so the caller's list is untouched; IndexOf finds the page's first
        // occurrence.
        var following = siblings.ToList();
        int standing = following.IndexOf(uid);
        if (standing < 0)
        {
            // A page not yet among the siblings (a move from another parent, or CopyAsync's uid 0)
            // is counted as standing at the end.
            following.Add(uid);
            standing = following.Count - 1;
        }
        // The bound includes the page itself: with siblings [10, 20] and a new page, positions 0
        // to 3 pass and 4 is refused.
        if (position > following.Count)
        {
            return null;
        }
        // Positions past the page's standing shift down by one once it is taken out. Siblings [10,
        // 20, 30], page 20, position 3: standing 1, step 2, list [10, 30], so the page follows 30.
        int step = position > standing ? position - 1 : position;
        following.RemoveAt(standing);
        // Step 0 means the first place and yields no predecessor; otherwise the predecessor is the
        // sibling just before the step.
        return (step == 0 ? null : following[step - 1], step);
    }

    public async Task<MutationOutcome> DeleteAsync(ContentDeletion request, CancellationToken cancellationToken = default)
    {
        // Deletion starts with the same checks as rename and move, including the token naming the
        // page itself.
        ArgumentNullException.ThrowIfNull(request);
        (Typo3Item? page, int language, MutationOutcome? refusal) = await BeginAsync(
                request.Target, request.ExpectedRevision, cancellationToken)
            .ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        // Access and workspace state are read from the request language's coordinate, or from the
        // page's Any coordinate when that language has none.
        CoordinateAnswer coordinate = page!.Coordinate(language) ?? page.Any;
        // A missing access record is refused just like an explicit Delete of false.
        if (coordinate.Access is not { Delete: true })
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization, "Your TYPO3 backend user may not delete this page. Nothing was changed.");
        }
        // Subpages are listed in the default language; a null list (parent listing failed) does
        // not match and the delete proceeds.
        if (await SiblingsAsync(page.Id, 0, cancellationToken).ConfigureAwait(false) is { Count: > 0 })
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural, SubpagesReason + " Nothing was changed.");
        }
        // The exact reference and the parent id are taken before the write, because the page's
        // data is needed for the notice after it is gone.
        ContentRef exact = Exact(request.Target, page);
        Guid parentId = ParentIdOf(page);
        // The expected revision travels inside the delete request itself; the write takes no
        // separate fence and reads no token from the answer.
        MutationSendResult<MutationAnswer> result = await _writes.RunAsync(page.Address, fence: null, "delete",
                StructureRequest.Delete(page.Address.Table, page.Address.Uid, request.ExpectedRevision.Value),
                _reader.User, _ => null, deltas: null, cancellationToken)
            .ConfigureAwait(false);
        // Any result other than an answer becomes the outcome Typo3WriteAnswers.Of maps it to,
        // with the exact reference.
        if (result is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(result, exact, ContentOperation.Delete, "page");
        }
        // The page and its parent are dropped from the cache, then every reader's cached listings,
        // since the delete changes trees others may have read.
        _reads.Forget([page.Id, .. ParentIds(page)]);
        _reads.ForgetReaders(_ => true);
        // The Deleted notice carries the before image with the parent captured earlier and the
        // deleted page's id.
        Report(new ChangeNotice(
            exact.ToAddress(), exact.Locale, null, ContentChangeKind.Deleted,
            new ChangeObservation(
                ChangeOrigin.Local,
                Image(page, language, parentId),
                after: null,
                default,
                new[] { page.Id }),
            _changes?.BackendId));
        // Starts the warnings with the recovered-answer warning, if the answer had to be
        // recovered.
        var deleteWarnings = Recovered(answered).ToList();
        // A permanent delete keeps no undo.
        if (request.IsPermanent)
        {
            // No undo and no replay payload, plus a warning that the delete only reaches the live
            // site on publishing.
            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.Delete, exact, new UndoAvailability.Unavailable(
                    "This page was deleted in the TYPO3 workspace for good: this delete keeps no undo; " +
                    "discard it in TYPO3 before it is published, if it is not wanted."),
                warnings: deleteWarnings.Concat(new[]
                {
                    "TYPO3 deletes in the workspace: the page is gone from the live site only when " +
                    "the workspace is published."
                })));
        }
        // A page made or moved in the workspace cannot be put back.
        if (!Restorable(coordinate))
        {
            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.Delete, exact,
                new UndoAvailability.Unavailable(NotRestorableReason), warnings: deleteWarnings));
        }
        // The parent's token after the delete, in the page's language or else the default; it is
        // stored in the restore payload and later sent as the restore's fence. A top-level page
        // has no parent token.
        string? parentToken = page.Pid <= 0
            ? null
            : answered.Answer.TokenOf("pages", page.Pid, language) ?? answered.Answer.TokenOf("pages", page.Pid, 0);
        // The restore payload keeps the record and the delete's mutation id, which RestoreAsync
        // sends back to TYPO3.
        var payload = Typo3StructurePayload.Restoring(page.Address, answered.MutationId, parentToken);
        // The undo is keyed by the mutation id; a delete yields no new revision for the page.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Delete, exact,
            new UndoAvailability.Available("typo3-restore:" + answered.MutationId),
            newRevision: null, replayPayload: payload.Format(), warnings: deleteWarnings));
    }

    /// <summary>
    /// Whether TYPO3 keeps a deleted page for putting back: a page made in the workspace or moved
    /// in it is removed by TYPO3's own delete.
    /// </summary>
    internal static bool Restorable(CoordinateAnswer coordinate)
        => coordinate.State?.Version is not ("new" or "moved");

    /// <summary>
    /// Reached directly or through ReplayAsync for a delete receipt; every check happens before any
    /// request is sent.
    /// </summary>
    public async Task<MutationOutcome> RestoreAsync(ContentRestore request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ContentRef target = request.Target;
        // Refused with the same message as a foreign payload, so a receipt from another store is
        // told apart from nothing else.
        if (!StringComparer.Ordinal.Equals(target.StoreId, _reads.StoreId))
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This receipt was not issued by this TYPO3 store.");
        }
        // The deletion receipt's replay payload must parse and describe a restore.
        Typo3StructurePayload? payload = Typo3StructurePayload.TryRead(request.Deletion.ReplayPayload);
        if (payload is null || payload.Undo != "restore")
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This receipt was not issued by this TYPO3 store.");
        }
        // A receipt whose undo is no longer available is refused with its own unavailability
        // reason, or a generic one.
        if (request.Deletion.Undo is not UndoAvailability.Available)
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                (request.Deletion.Undo as UndoAvailability.Unavailable)?.Reason ?? "The undo of this deletion is no longer offered.");
        }
        if (!_reader.Reads)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "TYPO3 is read only as your own linked backend user; open this item in your own view. Nothing was changed.");
        }
        // The payload's record must map to the item the restore is asked for, so a receipt can't
        // restore a different page.
        RecordAddress record = payload.Record;
        if (_reads.IdOf(record) != target.ItemId)
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This receipt was issued for another TYPO3 item.");
        }
        // An unknown locale falls back to the default language instead of being refused, unlike
        // BeginAsync.
        int language = _reads.LanguageOf(target.Locale) ?? 0;
        ContentRef exact = target.WithVersion(VersionSelector.Unversioned)
            .WithNativeId(record.ToString());
        // The stored parent token is sent only when non-empty; a top-level page's restore carries
        // no fence.
        MutationSendResult<MutationAnswer> result = await _writes.RunAsync(record, fence: null, "restore",
                new RestoreRequest(payload.Mutation, payload.ParentToken is { Length: > 0 } parent ? new[] { parent } : null),
                _reader.User, _ => null, deltas: null, cancellationToken)
            .ConfigureAwait(false);
        if (result is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(result, exact, ContentOperation.Restore, "page");
        }
        // The stale cached item is dropped before the fresh read that the notice is built from.
        _reads.Forget([target.ItemId]);
        Typo3Item? restored = await AnsweredReadAsync(target.ItemId, language).ConfigureAwait(false);
        // A failed fresh read skips both the Created notice and the forgetting of the parent, but
        // the restore still succeeds.
        if (restored is not null)
        {
            _reads.Forget(ParentIds(restored));
            Report(new ChangeNotice(
                exact.ToAddress(), exact.Locale, null, ContentChangeKind.Created,
                new ChangeObservation(ChangeOrigin.Local, null, Image(restored, language, ParentIdOf(restored))),
                _changes?.BackendId));
        }
        // The restored page's token, in its language or else the default; without one the restore
        // succeeds with no undo.
        if ((answered.Answer.TokenOf(record.Table, record.Uid, language)
            ?? answered.Answer.TokenOf(record.Table, record.Uid, 0)) is not { } revision)
        {
            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.Restore, exact, new UndoAvailability.Unavailable(
                    "TYPO3 put the page back without naming its revision, so the restore cannot be undone."),
                warnings: Recovered(answered)));
        }
        // The restore is undone by deleting the page again, fenced on this new token through the
        // receipt.
        RevisionToken token = RevisionToken.From(revision);
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Restore, exact,
            new UndoAvailability.Available(token.Value), token,
            Typo3StructurePayload.Deleting(record).Format(),
            warnings: Recovered(answered)));
    }

    public async Task<MutationOutcome> CreateAsync(ContentCreation request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A caller-chosen identity is refused because the page's id derives from the uid TYPO3
        // picks.
        if (request.RequestedItemId is not null)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "TYPO3 chooses the uid of a page it creates, and the page's Guid follows from it; " +
                "this store does not create under a requested identity. Nothing was changed.");
        }
        if (!StringComparer.Ordinal.Equals(request.Parent.StoreId, _reads.StoreId))
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "A page of this TYPO3 mount is created only under another page of the same mount. Nothing was changed.");
        }
        if (!_reader.Reads)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "TYPO3 is read only as your own linked backend user; open this item in your own view. Nothing was changed.");
        }
        // Only a known type of the pages table with a non-empty type value can be created;
        // content-element types are refused.
        Typo3TypeInfo? type = _reads.Types.Find(request.TypeKey);
        if (type is null || type.Table != "pages" || type.Type.Length == 0)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                $"'{request.TypeKey}' is no page type of this TYPO3 site; a content element is added " +
                "through its page's composition. Nothing was changed.");
        }
        (Typo3Item? parent, MutationOutcome? parentRefusal) = await CreationParentAsync(
                request.Parent, cancellationToken)
            .ConfigureAwait(false);
        if (parentRefusal is not null)
        {
            return parentRefusal;
        }
        // Creation rights are read from the parent's default-language coordinate, or its Any
        // coordinate.
        CoordinateAnswer parentCoordinate = parent!.Coordinate(0) ?? parent.Any;
        if (parentCoordinate.Access is not { CreatePages: true })
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "Your TYPO3 backend user may not create pages under this page. Nothing was changed.");
        }

        // Unlike rename, creation takes the proposed name as is, trimmed, cut or replaced by the
        // fallback.
        string name = ProposeName(request.Name);
        var fields = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // Initial content is encoded only when it touches at least one field.
        if (request.InitialContent is { TouchedFields.Count: > 0 } content)
        {
            // The new page's coordinate in the default language, of the requested type, with no
            // token and no values yet.
            CoordinateAnswer typeCoordinate = parentCoordinate with
            {
                Uid = parent.Address.Uid,
                Language = 0,
                Type = type.Type,
                Token = null,
                Fields = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal),
                Shared = null,
                Relations = null,
                Files = null,
                Owned = null,
                Composition = null,
                ReadOnly = null,
            };
            // The synthetic coordinate grants reading and editing only, whatever access the
            // parent's coordinate had.
            typeCoordinate = typeCoordinate with { Access = new CoordinateAccess(
                Read: true, Edit: true, Delete: false, Publish: false, CreatePages: false, CreateContent: null) };
            // Files are given once the page exists.
            if (content.TouchedFields.FirstOrDefault(field =>
                   type.Fields.FirstOrDefault(definition => definition.Name == field) is { } found &&
                   Typo3FieldKinds.IsFiles(found.Schema)) is { } fileChange)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Structural,
                    $"'{fileChange}' cannot be given at creation: TYPO3 takes a page's files once the page exists. Nothing was changed.",
                    new[] { new FieldRejection(fileChange, "TYPO3 takes a page's files once the page exists.") });
            }
            (IReadOnlyList<Typo3FieldChange> changes, MutationOutcome.Rejected? rejected) = await Typo3FieldWrites.EncodeAsync(
                    _reads, _reader, typeCoordinate, content, cancellationToken)
                .ConfigureAwait(false);
            if (rejected is not null)
            {
                return rejected;
            }
            // Each encoded value is deep-cloned into the request's field map, and a later change
            // to the same field overwrites an earlier one.
            foreach (Typo3FieldChange change in changes)
            {
                fields[change.Field] = change.After?.DeepClone();
            }
        }
        // Set after the content, so the proposed name wins over any title given in the initial
        // content.
        fields["title"] = name;
        if (type.Type != StandardPageType)
        {
            // The type field comes from the schema, or "doktype" when the schema names none; a
            // numeric type such as "254" is sent as the number 254, anything else as a string.
            fields[_reads.Schema.Table("pages")?.TypeField ?? "doktype"] =
                int.TryParse(type.Type, out int asNumber) ? asNumber : type.Type;
        }
        // The new page is placed under the parent's uid; no fence and no token selector go with a
        // create.
        MutationSendResult<MutationAnswer> result = await _writes.RunAsync(parent.Address, fence: null, "create",
                StructureRequest.Create(parent.Address.Uid, null, fields),
                _reader.User, _ => null, deltas: null, cancellationToken)
            .ConfigureAwait(false);
        // Failures and uid-less answers are reported against the parent, since no new page can be
        // named then.
        ContentRef parentStructural = request.Parent.WithVersion(VersionSelector.Unversioned);
        if (result is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(result, parentStructural, ContentOperation.Create, "page");
        }
        _reads.Forget([parent.Id]);
        long? uid = answered.Answer.Uid;
        // An answer with no uid or an invalid one still counts as success, but with no undo and a
        // warning to reload the parent.
        if (uid is not { } made || !RecordAddress.IsUid(made))
        {
            return UnaccountedCreation(parentStructural, ContentOperation.Create, answered);
        }
        var address = RecordAddress.Of("pages", made);
        // The new record's identity is bound before its Guid is used; a failed bind does not stop
        // the creation's result.
        await BindAnsweredAsync(address).ConfigureAwait(false);
        // The created page is named in the site's default locale, whatever locale the parent was
        // asked in.
        var created = new ContentRef(_reads.StoreId, _reads.IdOf(address), _reads.DefaultLocale,
                VersionSelector.Unversioned)
            .WithNativeId(address.ToString());
        Report(new ChangeNotice(
            created.ToAddress(), created.Locale, null, ContentChangeKind.Created,
            new ChangeObservation(ChangeOrigin.Local, null, new ChangeImage(name, null, parent.Id, type.Key, isPage: true)),
            _changes?.BackendId));
        // Without the new page's default-language token the creation is reported with no undo.
        if (answered.Answer.TokenOf("pages", made, 0) is not { } revision)
        {
            return Unaccounted(created, ContentOperation.Create, answered);
        }
        RevisionToken token = RevisionToken.From(revision);
        var warnings = Recovered(answered).ToList();
        // A new page is made in the site's default language.
        if (!string.Equals(request.Parent.Locale, _reads.DefaultLocale, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(
                $"TYPO3 makes a new page in the default language ({_reads.DefaultLocale}); add its " +
                $"{request.Parent.Locale} version by saving it there.");
        }
        // A creation is undone by deleting the page, fenced on the token just returned.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Create, created,
            new UndoAvailability.Available(token.Value), token,
            Typo3StructurePayload.Deleting(address).Format(), warnings: warnings));
    }

    public async Task<MutationOutcome> CopyAsync(ContentCopy request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Per-item copies are refused because the copied records' uids can't be chosen.
        if (request.IsPerItem)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "TYPO3 chooses the uids of a copy and copies a page whole: this store does not copy under " +
                "requested identities or leave records out. Nothing was changed.");
        }
        // Source and destination must both belong to this mount.
        if (!StringComparer.Ordinal.Equals(request.Source.StoreId, _reads.StoreId) ||
            !StringComparer.Ordinal.Equals(request.Parent.StoreId, _reads.StoreId))
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "A page of this TYPO3 mount is copied only under another page of the same mount. Nothing was changed.");
        }
        if (!_reader.Reads)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "TYPO3 is read only as your own linked backend user; open this item in your own view. Nothing was changed.");
        }
        if (request.Source.ItemId == _reads.PagesRoot)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "The page tree's root is no page that is copied. Nothing was changed.");
        }

        // The source is read in its own locale's language, or the default language for an unknown
        // locale.
        int language = _reads.LanguageOf(request.Source.Locale) ?? 0;
        Typo3Item? source = await _reads.ItemAsync(_reader, request.Source.ItemId, language, cancellationToken)
            .ConfigureAwait(false);
        if (source is null)
        {
            return Gone();
        }
        if (source.Kind != Typo3ItemKind.Page)
        {
            return NotAPage(source.Kind);
        }
        (Typo3Item? parent, MutationOutcome? parentRefusal) = await CreationParentAsync(
                request.Parent, cancellationToken)
            .ConfigureAwait(false);
        if (parentRefusal is not null)
        {
            return parentRefusal;
        }
        if ((parent!.Coordinate(0) ?? parent.Any).Access is not { CreatePages: true })
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "Your TYPO3 backend user may not create pages under this page. Nothing was changed.");
        }
        // Refused when the source is the new parent or sits in the new parent's chain, since the
        // copy would land inside itself.
        if (await IsAboveOrSameAsync(source, parent, cancellationToken).ConfigureAwait(false))
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "A page is not copied into itself or below itself. Nothing was changed.");
        }
        // A copy with its descendants is refused while the page has subpages.
        if (request.IncludeDescendants &&
            await SiblingsAsync(source.Id, 0, cancellationToken).ConfigureAwait(false) is { Count: > 0 })
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "TYPO3 copies a page with its content, not with its subpages: copy the subpages one by one, " +
                "or copy the branch in TYPO3. Nothing was changed.");
        }

        // Without a position, or when the position works out to the first place, the copy goes
        // first under the parent.
        PlaceTarget target = PlaceTarget.FirstUnder(parent.Address.Uid);
        switch (request.Position)
        {
            case null:
                break;
            case int position:
            {
                IReadOnlyList<long>? siblings = await SiblingsAsync(parent.Id, 0, cancellationToken)
                    .ConfigureAwait(false);
                if (siblings is null)
                {
                    return GoneParent();
                }
                // Uid 0 stands for the copy, which is not among the siblings, so it counts as
                // appended: siblings [10, 20] and position 1 give a place after 10.
                if (Placement(siblings, 0, position) is not (var after, _))
                {
                    return Typo3WriteAnswers.Refuse(
                        MutationOutcome.RejectionKind.Structural,
                        "This position is beyond the parent's subpages in TYPO3. Nothing was changed.");
                }
                if (after is not null)
                {
                    target = PlaceTarget.AfterPage(after.Value);
                }
                break;
            }
        }

        // The copy request places the source at the target with an empty fence list, so no token
        // guards it.
        MutationSendResult<MutationAnswer> result = await _writes.RunAsync(parent.Address, fence: null, "copy",
                StructureRequest.Place(source.Address.Table, source.Address.Uid, target, Array.Empty<string>()),
                _reader.User, _ => null, deltas: null, cancellationToken)
            .ConfigureAwait(false);
        // Failures are reported against the parent as an Import, the operation this method's
        // receipts name.
        var parentStructural = request.Parent.WithVersion(VersionSelector.Unversioned);
        if (result is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(result, parentStructural, ContentOperation.Import, "page");
        }
        _reads.Forget([parent.Id]);
        long? uid = answered.Answer.Uid;
        // As with creation, an answer without a valid uid succeeds without undo.
        if (uid is not { } made || !RecordAddress.IsUid(made))
        {
            return UnaccountedCreation(parentStructural, ContentOperation.Import, answered);
        }
        var address = RecordAddress.Of("pages", made);
        await BindAnsweredAsync(address).ConfigureAwait(false);
        // The copy is named in the source's locale.
        var copy = new ContentRef(_reads.StoreId,
                _reads.IdOf(address), request.Source.Locale, VersionSelector.Unversioned)
            .WithNativeId(address.ToString());
        // The notice's image is the source's, with the new parent: the copy's name and type are
        // taken from the source.
        Report(new ChangeNotice(
            copy.ToAddress(), copy.Locale, null, ContentChangeKind.Created,
            new ChangeObservation(ChangeOrigin.Local, null, Image(source, language, parent.Id)),
            _changes?.BackendId));
        // The copy's token in the source's language, or else the default; none means no undo.
        if ((answered.Answer.TokenOf("pages", made, language)
            ?? answered.Answer.TokenOf("pages", made, 0)) is not { } revision)
        {
            return Unaccounted(copy, ContentOperation.Import, answered);
        }
        RevisionToken token = RevisionToken.From(revision);
        var warnings = Recovered(answered).ToList();
        // The requested name passes through ProposeName before comparing; a mismatch with the
        // source's display name only adds a warning, nothing is renamed.
        if (!string.Equals(ProposeName(request.Name), new Typo3ContentBrowse(_reads, _reader).DisplayNameOf(source, language), StringComparison.Ordinal))
        {
            warnings.Add("TYPO3 names a copy itself (after its source); rename it if it should be called otherwise.");
        }
        // The original request is kept so an undone copy can be made again with the same source,
        // parent, name and position.
        var payload = new Typo3StructurePayload.Copied(
            request.Source.ItemId, request.Parent.ItemId, request.Name, request.Position);
        // The copy is undone by deleting it; that undo in turn offers to copy again.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Import, copy,
            new UndoAvailability.Available(token.Value), token,
            Typo3StructurePayload.Uncopying(address, payload).Format(), warnings: warnings));
    }

    /// <summary>
    /// Carries out the undo a receipt's structure payload describes.
    /// </summary>
    internal async Task<MutationOutcome> ReplayAsync(
        MutationReceipt receipt, Typo3StructurePayload payload, CancellationToken cancellationToken)
    {
        // The receipt's first touched reference is the item the undo acts on.
        ContentRef target = receipt.Touched[0];
        // The payload's record must map to that item, or the receipt belongs to another item.
        if (_reads.IdOf(payload.Record) != target.ItemId)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Applicability, "This receipt was not issued for this TYPO3 item.");
        }
        switch (payload.Undo)
        {
            case "restore":
                // Only a delete receipt may restore; any other operation carrying a restore
                // payload is refused.
                return receipt.Operation is ContentOperation.Delete
                    ? await RestoreAsync(new ContentRestore(receipt), cancellationToken).ConfigureAwait(false)
                    : Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                        "This receipt was not issued by this TYPO3 store.");
            case "delete":
                // A creation or restore is undone by deleting the item, fenced on the receipt's
                // token.
                return await DeleteAsync(new ContentDeletion(target, ReceiptReplay.Fence(receipt)), cancellationToken)
                    .ConfigureAwait(false);
            case "uncopy":
                {
                    // Any refusal or failure of the delete is returned as is, with no copy-again
                    // receipt.
                    MutationOutcome undone = await DeleteAsync(
                            new ContentDeletion(target, ReceiptReplay.Fence(receipt)), cancellationToken)
                        .ConfigureAwait(false);
                    if (undone is not MutationOutcome.Succeeded succeeded)
                    {
                        return undone;
                    }
                    // the receipt that copies the page again
                    return new MutationOutcome.Succeeded(new MutationReceipt(
                        ContentOperation.Import, succeeded.Receipt.Touched[0],
                        new UndoAvailability.Available("typo3-copy-again:" + payload.Record),
                        replayPayload: Typo3StructurePayload.CopyingAgain(payload.Record, payload.Copy).Format(),
                        warnings: succeeded.Receipt.Warnings));
                }
            case "copy-again":
                {
                    // The Copied data is present in copy-again payloads built by the uncopy branch
                    // above.
                    Typo3StructurePayload.Copied copy = payload.Copy!;
                    // The copy is repeated in the undo target's locale, never with descendants.
                    return await CopyAsync(new ContentCopy(
                        new ContentRef(_reads.StoreId, copy.Source, target.Locale, VersionSelector.Unversioned),
                        new ContentRef(_reads.StoreId, copy.Parent, target.Locale, VersionSelector.Unversioned),
                        copy.Name, includeDescendants: false, copy.Position), cancellationToken).ConfigureAwait(false);
                }
            default:
                {
                    // Other payloads come from RenameToAsync or PlaceAsync; the receipt's token is
                    // the fence for the reverse change.
                    RevisionToken expected = ReceiptReplay.Fence(receipt);
                    (Typo3Item? page, int language, MutationOutcome? refusal) = await BeginAsync(
                            target, expected, cancellationToken)
                        .ConfigureAwait(false);
                    if (refusal is not null)
                    {
                        return refusal;
                    }
                    // A named payload renames back, in the language the rename used; otherwise the
                    // page is placed after its former predecessor, or first under its former
                    // parent, with the parent token as fence only in the first case.
                    return payload.Name is { } rename
                        ? await RenameToAsync(target, page!, payload.Language ?? language, expected, rename,
                                receipt.Operation, cancellationToken)
                            .ConfigureAwait(false)
                        : await PlaceAsync(target, page!, language, expected,
                                payload.After is { } after ? PlaceTarget.AfterPage(after) : PlaceTarget.FirstUnder(payload.Parent!.Value),
                                payload.After is null ? null : payload.ParentToken,
                                receipt.Operation, cancellationToken)
                            .ConfigureAwait(false);
                }
        }
    }

    public Task<MutationOutcome> CreateFromBranchAsync(ContentBranchCreation request, CancellationToken cancellationToken = default)
        => NotDeclared("Creating from a prototype (TYPO3 has none Ixrovik uses)");

    public Task<MutationOutcome> AddVersionAsync(ContentVersionCreation request, CancellationToken cancellationToken = default)
        => NotDeclared("Adding a numbered version (TYPO3's versions are its workspace's and its history's)");

    public Task<MutationOutcome> RemoveVersionAsync(ContentVersionRemoval request, CancellationToken cancellationToken = default)
        => NotDeclared("Removing a numbered version (TYPO3's versions are its workspace's and its history's)");

    public Task<MutationOutcome> ChangeTypeAsync(ContentTypeChange request, CancellationToken cancellationToken = default)
        => NotDeclared("Changing an item's type (a page's type is a field of the page in TYPO3)");

    public Task<MutationOutcome> LockAsync(ContentRef version, CancellationToken cancellationToken = default)
        => NotDeclared("An editing lock (TYPO3's record locks are advisory, and its editlock is the page's own setting)");

    public Task<MutationOutcome> UnlockAsync(ContentRef version, CancellationToken cancellationToken = default)
        => NotDeclared("An editing lock (TYPO3's record locks are advisory, and its editlock is the page's own setting)");

    public Task<MutationOutcome> ImportAsync(ContentImport request, CancellationToken cancellationToken = default)
        => NotDeclared("Writing an export back");

    public Task<MutationOutcome> SetThumbnailAsync(ContentThumbnailChange request, CancellationToken cancellationToken = default)
        => NotDeclared("Recording a thumbnail");

    public Task<MutationOutcome> LinkTypeDefaultsAsync(ContentTypeDefaultsLink request, CancellationToken cancellationToken = default)
        => NotDeclared("Linking a type's defaults (TYPO3 keeps no standard values)");

    /// <summary>
    /// Every declared-out operation answers at once with an applicability rejection and sends
    /// nothing.
    /// </summary>
    private static Task<MutationOutcome> NotDeclared(string what) => Task.FromResult<MutationOutcome>(
        new MutationOutcome.Rejected(
            MutationOutcome.RejectionKind.Applicability,
            what + " is not something this TYPO3 store does through Ixrovik. Nothing was changed."));

    private async Task<MutationOutcome> RenameToAsync(
        ContentRef target, Typo3Item page, int language, RevisionToken expected, string name,
        ContentOperation operation, CancellationToken cancellationToken)
    {
        // Callers have already run BeginAsync, so the page's token and kind are known to match.
        ContentRef exact = Exact(target, page);
        // The language's own coordinate is needed; a page without it counts as gone rather than
        // falling back.
        if (page.Coordinate(language) is not { } coordinate)
        {
            return Gone();
        }
        // A coordinate the user can't write gives its reason as an authorization refusal.
        if (Typo3FieldProjection.CoordinateReason(coordinate) is { } reason)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization, reason + " Nothing was changed.");
        }

        var browse = new Typo3ContentBrowse(_reads, _reader);
        // The name before the write is kept for the notice and as the name the undo renames back
        // to.
        string before = browse.DisplayNameOf(page, language);
        RecordAddress address = page.Address;
        // Only the title is written, fenced on the expected token both as the write's fence and in
        // the request's expectations; the selector reads the new token in the same language.
        MutationSendResult<MutationAnswer> result = await _writes.RunAsync(address, expected.Value, "write",
                new WriteRequest(address.Table, address.Uid, language,
                    new Dictionary<string, JsonNode?>(StringComparer.Ordinal) { ["title"] = name },
                    Expect: new[] { expected.Value }, Rename: true),
                _reader.User,
                answer => answer.TokenOf(address.Table, address.Uid, language),
                deltas: null, cancellationToken)
            .ConfigureAwait(false);
        if (result is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(result, exact, operation, "page");
        }
        // The cached page is dropped whether or not the answer names a token.
        _reads.Forget([page.Id]);
        // the new token, recorded by the write just made
        if (answered.Answer.TokenOf(address.Table, address.Uid, language) is not { } revision)
        {
            // Done, but the answer named no coordinate.
            return Unaccounted(exact, operation, answered);
        }
        Guid parentId = ParentIdOf(page);
        Report(new ChangeNotice(
            exact.ToAddress(), exact.Locale, null, ContentChangeKind.Renamed,
            new ChangeObservation(
                ChangeOrigin.Local,
                Image(page, language, parentId),
                Image(page, language, parentId, name),
                default, null, null, null, true, before),
            _changes?.BackendId));
        // The undo payload records the page's current parent, the former name and the language
        // used.
        RevisionToken token = RevisionToken.From(revision);
        // Undo is a rename back to the name the page had in the request's language.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation, exact, new UndoAvailability.Available(token.Value), token,
            Typo3StructurePayload.MovingBack(address, page.Pid, null, null, before, language).Format(),
            warnings: Recovered(answered)));
    }

    /// <summary>
    /// Places a page at <paramref name="target"/>, fenced on its token and, when given, its new
    /// parent's; the receipt moves it back to its former place.
    /// </summary>
    private async Task<MutationOutcome> PlaceAsync(
        ContentRef reference, Typo3Item page, int language, RevisionToken expected,
        PlaceTarget target, string? parentToken, ContentOperation operation, CancellationToken cancellationToken)
    {
        ContentRef exact = Exact(reference, page);
        // The page's current parent uid, also where the undo moves it back to.
        long former = page.Pid;
        // A top-level page (pid 0 or less) is refused, since the undo could not put it back above
        // the tree.
        if (former <= 0)
        {
            return Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "This page is at the top of the TYPO3 page tree; Ixrovik moves only pages below another page. " +
                "Nothing was changed.");
        }
        Guid formerParentId = _reads.IdOf(RecordAddress.Of("pages", former));
        // Siblings under the former parent, read before the move so the undo knows where the page
        // stood.
        IReadOnlyList<long>? formerSiblings = await SiblingsAsync(formerParentId, language, cancellationToken)
            .ConfigureAwait(false);
        int index = formerSiblings is null ? -1 : formerSiblings.ToList().IndexOf(page.Address.Uid);
        // Former siblings [10, 20, 30] with page 20 give a former predecessor of 10; a first page,
        // or an unknown list, gives null and the undo puts it first.
        long? formerAfter = index <= 0 ? null : formerSiblings![index - 1];

        // The page's token always fences the move; the new parent's token is added only when the
        // caller supplies one.
        var parentTokens = parentToken is null ? new[] { expected.Value } : new[] { expected.Value, parentToken };
        RecordAddress address = page.Address;
        MutationSendResult<MutationAnswer> result = await _writes.RunAsync(address, expected.Value, "move",
                StructureRequest.Place(address.Table, address.Uid, target, parentTokens),
                _reader.User,
                answer => answer.TokenOf(address.Table, address.Uid, language) ?? answer.TokenOf(address.Table, address.Uid, 0),
                deltas: null, cancellationToken)
            .ConfigureAwait(false);
        if (result is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(result, exact, operation, "page");
        }
        // When the target names no parent, as when placing after a sibling, the page is read again
        // for its new pid; a failed read leaves 0 and no new parent is forgotten or named.
        long destination = target.Parent ?? (await AnsweredReadAsync(page.Id, language).ConfigureAwait(false))?.Pid ?? 0;
        Guid toParent = destination > 0 ? _reads.IdOf(RecordAddress.Of("pages", destination)) : Guid.Empty;
        // The page, its former parent and its new parent, when known, are forgotten before the
        // token check.
        _reads.Forget([page.Id, formerParentId,
            .. (toParent == Guid.Empty ? Array.Empty<Guid>() : new[] { toParent })]);
        // Without a token the move succeeds without undo and without a Moved notice.
        if ((answered.Answer.TokenOf(address.Table, address.Uid, language)
            ?? answered.Answer.TokenOf(address.Table, address.Uid, 0)) is not { } revision)
        {
            return Unaccounted(exact, operation, answered);
        }
        Report(new ChangeNotice(
            exact.ToAddress(), exact.Locale, null, ContentChangeKind.Moved,
            new ChangeObservation(
                ChangeOrigin.Local,
                Image(page, language, formerParentId),
                Image(page, language, toParent),
                formerParentId),
            _changes?.BackendId));
        // The former parent's token after the move, which the undo sends as its fence when placing
        // back after a sibling.
        string? parentAfter = answered.Answer.TokenOf("pages", former, language)
                              ?? answered.Answer.TokenOf("pages", former, 0);
        RevisionToken token = RevisionToken.From(revision);
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation, exact, new UndoAvailability.Available(token.Value), token,
            Typo3StructurePayload.MovingBack(address, former, formerAfter, parentAfter, null, null).Format(),
            warnings: Recovered(answered)));
    }

    /// <summary>The page this access reads, or the refusal: this mount's, not its root's.</summary>
    private async Task<(Typo3Item? Page, int Language, MutationOutcome? Refusal)> BeginAsync(
        ContentRef target, RevisionToken expected, CancellationToken cancellationToken)
    {
        // The store check comes first, so a foreign reference is refused before any other check or
        // read.
        if (!StringComparer.Ordinal.Equals(target.StoreId, _reads.StoreId))
        {
            return (null, 0, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural, "This item does not belong to this TYPO3 mount."));
        }
        // The tree root is not a page and can't be renamed, moved or deleted.
        if (target.ItemId == _reads.PagesRoot)
        {
            return (null, 0, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "The page tree's root is no page that moves or goes away. Nothing was changed."));
        }
        if (!_reader.Reads)
        {
            return (null, 0, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Authorization,
                "TYPO3 is read only as your own linked backend user; open this item in your own view. Nothing was changed."));
        }
        // An unknown locale is refused here, unlike the lookups that fall back to the default
        // language.
        if (_reads.LanguageOf(target.Locale) is not { } language)
        {
            return (null, 0, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                $"This TYPO3 site has no language '{target.Locale}'. Nothing was changed."));
        }
        // the token must name the page's own record
        TokenParts? parts = RevisionTokens.Read(expected.Value);
        if (parts is null)
        {
            return (null, 0, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed));
        }
        Typo3Item? page = await _reads.ItemAsync(_reader, target.ItemId, language, cancellationToken)
            .ConfigureAwait(false);
        if (page is null)
        {
            return (null, 0, Gone());
        }
        if (page.Kind != Typo3ItemKind.Page)
        {
            return (null, 0, NotAPage(page.Kind));
        }
        // The token must name this very record; a token of another table or uid is a conflict.
        if (parts.Table != page.Address.Table || parts.Uid != page.Address.Uid)
        {
            return (null, 0, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed));
        }
        // The page must have a coordinate in the requested language.
        return page.Coordinate(language) is null ? (null, 0, Gone()) : (page, language, null);
    }

    /// <summary>The destination of a move: a page, never the page itself or one below it.</summary>
    private async Task<(Typo3Item? Parent, MutationOutcome? Refusal)> DestinationAsync(
        ContentRef parent, Typo3Item page, CancellationToken cancellationToken)
    {
        // Moving to the tree root is refused, matching PlaceAsync's refusal of top-level pages.
        if (parent.ItemId == _reads.PagesRoot)
        {
            return (null, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "Ixrovik moves a TYPO3 page only below another page, not to the top of the page tree. " +
                "Nothing was changed."));
        }
        // The destination is read in its own locale's language, or the default one.
        int language = _reads.LanguageOf(parent.Locale) ?? 0;
        Typo3Item? item = await _reads.ItemAsync(_reader, parent.ItemId, language, cancellationToken)
            .ConfigureAwait(false);
        if (item is null)
        {
            return (null, GoneParent());
        }
        if (item.Kind != Typo3ItemKind.Page)
        {
            return (null, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural, "A page goes only below another page. Nothing was changed."));
        }
        // Refused when the moved page is the destination or in its parent chain, which would cut
        // the branch off the tree.
        if (await IsAboveOrSameAsync(page, item, cancellationToken).ConfigureAwait(false))
        {
            return (null, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "A page cannot be placed under itself or below itself. Nothing was changed."));
        }
        return (item, null);
    }

    /// <summary>Creation's parent: a page below another page, never at the tree's top.</summary>
    private async Task<(Typo3Item? Parent, MutationOutcome? Refusal)> CreationParentAsync(
        ContentRef parent, CancellationToken cancellationToken)
    {
        // Creating or copying at the top of the tree is refused.
        if (parent.ItemId == _reads.PagesRoot)
        {
            return (null, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "Ixrovik creates TYPO3 pages below another page, not at the top of the page tree. " +
                "Nothing was changed."));
        }
        // The parent is read in the default language regardless of the reference's locale.
        Typo3Item? item = await _reads.ItemAsync(_reader, parent.ItemId, 0, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return (null, GoneParent());
        }
        return item.Kind != Typo3ItemKind.Page
            ? (null, Typo3WriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "A page is created only below another page; a content element is added through its page's composition. Nothing was changed."))
            : (item, null);
    }

    /// <summary>Whether <paramref name="page"/> is <paramref name="other"/> or in its parent chain.</summary>
    private async Task<bool> IsAboveOrSameAsync(Typo3Item page, Typo3Item other, CancellationToken cancellationToken)
    {
        // Equal addresses count as the same page without reading the chain.
        if (page.Address.Equals(other.Address))
        {
            return true;
        }
        // The chain is read in the default language; a null chain means no ancestor is found and
        // the answer is false.
        IReadOnlyList<Typo3Item>? chain = await _reads.ChainOfAsync(_reader, other, 0, cancellationToken).ConfigureAwait(false);
        return (chain ?? Array.Empty<Typo3Item>()).Any(above => above.Address.Equals(page.Address));
    }

    /// <summary>The uids of <paramref name="parent"/>'s subpages, in the site's order; null when the page is gone.</summary>
    private async Task<IReadOnlyList<long>?> SiblingsAsync(Guid parent, int language, CancellationToken cancellationToken)
        => (await _reads.ChildrenAsync(_reader, parent, language, 0, 10000, cancellationToken)
            .ConfigureAwait(false))
            is (var rows, _) ? rows.Select(row => row.Address.Uid).ToArray() : null;

    /// <summary>Binds the identity of a record just made; a failure is ignored.</summary>
    private async Task BindAnsweredAsync(RecordAddress made)
    {
        // Runs with no cancellation so that a caller's cancel does not skip the binding after the
        // record already exists.
        try
        {
            await _reads.Identities.BindAsync(new[] { made }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
    }

    /// <summary>A fresh read of a page after an answer, or null when there is none for anyone to name.</summary>
    private async Task<Typo3Item?> AnsweredReadAsync(Guid id, int language)
    {
        // Also uncancellable; any failure other than cancellation yields null, which callers treat
        // as no page to name.
        try
        {
            return await _reads.FreshAsync(_reader, id, language, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// An unversioned reference carrying the record address as its native id.
    /// </summary>
    private static ContentRef Exact(ContentRef reference, Typo3Item page)
        => reference.WithVersion(VersionSelector.Unversioned).WithNativeId(page.Address.ToString());

    /// <summary>
    /// A top-level page's parent is the tree root itself.
    /// </summary>
    private Guid ParentIdOf(Typo3Item page) => page.Pid <= 0
        ? _reads.PagesRoot
        : _reads.IdOf(RecordAddress.Of("pages", page.Pid));

    /// <summary>
    /// Top-level pages give no parent, so Forget never drops the tree root through this list.
    /// </summary>
    private IReadOnlyList<Guid> ParentIds(Typo3Item page) => page.Pid <= 0
        ? Array.Empty<Guid>()
        : new[] { ParentIdOf(page) };

    /// <summary>A page's item, with its type already resolved (the image's display type)</summary>
    private ChangeImage Image(Typo3Item page, int language, Guid parent, string? name = null)
        => new(name ?? new Typo3ContentBrowse(_reads, _reader).DisplayNameOf(page, language), null, parent,
            _reads.Types.TypeOf(page.Any.Table, page.Any.Type).Key, isPage: true);

    /// <summary>A notice onto this mount's feed; none when the provider keeps no feed</summary>
    private void Report(ChangeNotice notice) => ContentChangeFeed.Report(_changes, notice);

    /// <summary>The warning for an answer that was recovered after it was lost</summary>
    private static IReadOnlyList<string> Recovered(MutationSendResult<MutationAnswer>.Answered answered)
        => answered.Recovered
            ? new[] { "TYPO3's answer to this change was lost on the way; Ixrovik asked TYPO3 and it confirmed the change." }
            : Array.Empty<string>();

    /// <summary>
    /// Success with no undo, for a change TYPO3 confirmed without the page's new token.
    /// </summary>
    private static MutationOutcome Unaccounted(
        ContentRef exact,
        ContentOperation operation,
        MutationSendResult<MutationAnswer>.Answered answered)
        => new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            exact,
            new UndoAvailability.Unavailable("TYPO3 confirmed the change without naming the page's new revision, so it cannot be undone."),
            warnings: Recovered(answered).Concat(new[] { "TYPO3 confirmed the change without naming the page's new revision: reload it." })));

    /// <summary>
    /// Success reported against the parent, for a creation or copy whose new uid TYPO3 did not
    /// name.
    /// </summary>
    private static MutationOutcome UnaccountedCreation(
        ContentRef parent,
        ContentOperation operation,
        MutationSendResult<MutationAnswer>.Answered answered)
        => new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            parent,
            new UndoAvailability.Unavailable("TYPO3 confirmed the change without naming what it made, so it cannot be undone."),
            warnings: Recovered(answered).Concat(new[] { "TYPO3 confirmed the change without naming what it made: reload the parent." })));

    /// <summary>
    /// Called only for non-page kinds; every kind other than element and owned child gets the file
    /// message.
    /// </summary>
    private static MutationOutcome NotAPage(Typo3ItemKind kind) => Typo3WriteAnswers.Refuse(
        MutationOutcome.RejectionKind.Structural, kind switch
        {
            Typo3ItemKind.Element => "A content element is added, moved, pasted and removed through its page's composition. Nothing was changed.",
            Typo3ItemKind.Owned => "A collection's child is added and removed through its element's collection. Nothing was changed.",
            _ => "A file is changed through the media face. Nothing was changed.",
        });

    /// <summary>
    /// One message covers both a missing page and a page the backend user may not read.
    /// </summary>
    private static MutationOutcome Gone() => Typo3WriteAnswers.Refuse(
        MutationOutcome.RejectionKind.Structural,
        "This page no longer exists in the TYPO3 workspace, or your backend user may not read it. Nothing was changed.");

    /// <summary>
    /// Same double meaning as Gone, for the parent page.
    /// </summary>
    private static MutationOutcome GoneParent() => Typo3WriteAnswers.Refuse(
        MutationOutcome.RejectionKind.Structural,
        "The parent page no longer exists in the TYPO3 workspace, or your backend user may not read it. Nothing was changed.");

    /// <summary>The store's declared operations.</summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } = new[]
    {
        new StoreOperationCapability(ContentOperation.Create, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Import, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Copy, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Move, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Rename, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.MoveToPosition, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Delete, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Restore, OperationGuarantee.Atomic),
    };
}

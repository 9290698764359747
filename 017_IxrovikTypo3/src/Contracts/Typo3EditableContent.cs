using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;
using Ixrovik.Typo3.Writes;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// TYPO3 content editing: the field projection, the fenced read, the fenced save, the new
/// language version and the undo replay, sent to the extension. TYPO3 validates, saves
/// inside its workspace, and answers with the revision it read back; every refusal travels
/// out verbatim.
/// </summary>
internal sealed class Typo3EditableContent : IEditableContent, IContentBackendDeclaration
{
    /// <summary>The plugin refuses a write the backend user has no right to, and names which.</summary>
    public const string WriteDeniedReason =
        "Your TYPO3 backend user may read this item but not change it in this language; "
        + "ask a TYPO3 administrator for the rights, or edit it in TYPO3.";

    /// <summary>Edit sessions as an account shows none, so there is no one to write as.</summary>
    public const string NoPersonReason =
        "TYPO3 is read only as your own linked backend user; open this item in your own view.";

    /// <summary>
    /// The table is not tracked for workspaces, so TYPO3's own save logic would put a change
    /// live at once. Ixrovik edits TYPO3 only inside its workspace.
    /// </summary>
    public const string NotVersionedReason =
        "TYPO3 does not keep this record's table in workspaces, so a change would be live at "
        + "once; Ixrovik edits TYPO3 only inside the workspace. Edit it in TYPO3.";

    /// <summary>A content element of a type its column no longer allows.</summary>
    public const string RestrictionBrokenReason =
        "This content element is of a type its column no longer allows, so it is kept "
        + "read-only; move it out of the column, or change it in TYPO3.";

    private readonly Typo3StoreReads _reads;
    private readonly MountReader _reader;
    private readonly Typo3Writes _writes;
    private readonly ContentChangeFeed? _changes;
    private readonly Func<StoreOperationCapabilities> _capabilities;
    private StoreOperationCapabilities? _declared;

    /// <summary>Why a save that made a new language version cannot be undone.</summary>
    internal const string LanguageVersionUndoReason =
        "This save made a new language version in TYPO3; undo does not remove a language "
        + "version. Remove it in TYPO3 if it is not wanted.";

    internal Typo3EditableContent(
        Typo3StoreReads reads, MountReader reader, Typo3Writes writes,
        ContentChangeFeed? changes, Func<StoreOperationCapabilities> capabilities)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _changes = changes;
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        // Only the site language with id 0 is marked as the default locale.
        Locales = reads.Schema.Languages.Select(language =>
            new ContentStoreLocale(language.Locale, language.Title, language.Id == 0, null)).ToList();
        DefaultLocale = reads.DefaultLocale;
        BackendId = Typo3ItemIds.BackendIdFor(reads.StoreId);
    }

    /// <summary>
    /// One node's capabilities: TYPO3 saves an existing language version of a page or content
    /// element atomically, so the element names <see cref="ContentOperation.Save"/>
    /// and its undo. The media ops, the composition ops (<see cref="Typo3Composition"/>), the
    /// mutation ops and the publication ops (<see cref="Typo3Publishing"/>) join them.
    /// </summary>
    internal static IReadOnlyList<StoreOperationCapability> Operations { get; } =
    [
        new StoreOperationCapability(ContentOperation.Save, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.Undo, OperationGuarantee.Atomic),
        .. Typo3ContentMedia.Declared,
        .. Typo3Composition.Declared,
        .. Typo3ContentMutations.Declared,
        .. Typo3Publishing.Declared,
    ];

    internal string StoreId => _reads.StoreId;

    public string BackendId { get; }

    /// <summary>
    /// The capabilities delegate runs once, on first access, and its result is kept for later
    /// calls.
    /// </summary>
    public StoreOperationCapabilities Capabilities => _declared ??= _capabilities();

    public string DefaultLocale { get; }

    public IReadOnlyList<ContentStoreLocale> Locales { get; }

    public string? NativeName => null;

    /// <summary>
    /// A save replaces a language version's values inside TYPO3's own workspace overlay: one
    /// row per (record, language), superseded in place. No history of values is kept.
    /// </summary>
    public ContentVersioning Versioning => ContentVersioning.Unversioned;

    /// <summary>
    /// A save made here is reported to the change feed by this class; the feed's own reads
    /// do not cover it.
    /// </summary>
    public bool ChangesCoverLocalWrites => false;

    /// <summary>
    /// Content entries are ordinary rows on TYPO3's tables, so a saved change is visible to
    /// every consumer of those tables at once.
    /// </summary>
    public ContentListingReach ListingReach => ContentListingReach.Complete;

    public ContentPageLayouts PageLayouts => ContentPageLayouts.Composed;

    /// <summary>The page tree keeps children ordered by <c>sorting</c>.</summary>
    public ContentChildOrder ChildOrder => ContentChildOrder.Native;

    /// <summary>
    /// TYPO3 keeps no history of an item's past saves: a version is a token carrying the
    /// record's current revision, so history stays capability absent.
    /// </summary>
    public VersionSelector SelectorForPersistedVersion(int persistedVersion) =>
        UnversionedSelectors.ForPersistedVersion(persistedVersion);

    public int PersistedVersionOf(VersionSelector selector) =>
        UnversionedSelectors.PersistedVersionOf(selector);

    public Task<EditingView?> LoadForEditingAsync(ContentRef reference, CancellationToken cancellationToken = default) =>
        LoadForEditingAsync(reference, EditingViewOptions.Default, cancellationToken);

    /// <summary>
    /// One item through <c>coordinate</c>: the routed row's fields projected from its TCA
    /// under the backend user's dimensions, with the revision token, the container the item
    /// sits in, and the reason the item is read-only, if it is.
    /// </summary>
    public async Task<EditingView?> LoadForEditingAsync(
        ContentRef reference, EditingViewOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(options);
        if (!ContentRefGate.Serves(_reads.StoreId, reference) ||
            _reads.LanguageOf(reference.Locale) is not { } language ||
            reference.ItemId == _reads.PagesRoot)
            return null;
        var item = await _reads.ItemAsync(_reader, reference.ItemId, language, cancellationToken)
            .ConfigureAwait(false);
        if (item?.Coordinate(language) is not { } coordinate)
            return null;
        var type = _reads.Types.TypeOf(coordinate.Table, coordinate.Type);
        var values = Typo3FieldProjection.FieldsOf(coordinate, type, _reads,
            options.IncludeNativeValues, options.IncludeValueOrigins);
        // The page chain above the item, held for prefetch.
        var ancestorChain = _reads.Chain(_reader, item, language);
        ContentPrefetch.Hold(_reads.StoreId, ancestorChain.Select(above => above.Id).Append(item.Id));
        // An empty token becomes a null revision, which makes the view read-only below, as a save
        // could not be fenced.
        var revision = string.IsNullOrEmpty(coordinate.Token)
            ? null
            : RevisionToken.From(coordinate.Token);
        var parts = RevisionTokens.Read(coordinate.Token);
        // The revision seen is noted only when the token parses; otherwise nothing is noted for
        // this item.
        if (parts is not null)
            _reads.Seen.Note(_reader, item.Id, parts.Ord);
        var browse = new Typo3ContentBrowse(_reads, _reader);
        // Every item is named: a content element's view states its container, and a parent is
        // stated with the item's name.
        var displayName = browse.DisplayNameOf(item, language);
        // The container a content element sits in: the nearest ancestor.
        var containerId = item.Kind != Typo3ItemKind.Page && ancestorChain.Count > 0
            ? ancestorChain[^1].Id
            : (Guid?)null;
        // A language version without a revision token cannot be fenced, so it stays read-only.
        var readOnlyReason = revision is null
            ? Typo3FieldKinds.ReasonOfName("token-missing")
            : ReadOnlyReasonOf(coordinate);
        return new EditingView(
            reference.WithVersion(VersionSelector.Unversioned).WithNativeId(item.Address.ToString()),
            new ContentSchemaSummary(type.Key, type.Name),
            values,
            Capabilities.Declared,
            readOnlyReason is null ? revision : null,
            BackendId,
            readOnlyReason,
            null,
            null,
            revision,
            displayName,
            containerId);
    }

    private string? ReadOnlyReasonOf(Typo3.Protocol.Answers.CoordinateAnswer coordinate)
    {
        if (!_reader.Reads)
            return NoPersonReason;
        return Typo3FieldProjection.CoordinateReason(coordinate);
    }

    /// <summary>
    /// One fenced save through <c>write</c>: the request carries the expected revision, and
    /// TYPO3 refuses a save against a record that changed since.
    /// </summary>
    public async Task<MutationOutcome> SaveAsync(
        ContentRef reference, FieldPatch patch, RevisionToken expected,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(expected);
        // The token must parse and name the item's own record before any read; on refusal fence
        // stays null, so the later fence! uses rely on this early return.
        if (Before(reference, expected, out var language, out var fence) is { } refused)
            return refused;
        var item = await _reads.ItemAsync(_reader, reference.ItemId, language, cancellationToken)
            .ConfigureAwait(false);
        if (item is null)
            return Gone();
        // No version in this language: one the item has but cannot be read is gone;
        // otherwise the save makes the new language version.
        if (item.Coordinate(language) is not { } coordinate)
            return item.Has(language)
                ? Gone()
                : await SaveNewLanguageVersionAsync(reference, item, language, patch,
                    expected, cancellationToken).ConfigureAwait(false);
        // The fence: the save operates on the record the read named; a read called again
        // after a version switched in picks up the new fence, never replays an old one.
        var fenced = await FencedAsync(item, language, fence!, cancellationToken).ConfigureAwait(false);
        if (fenced is null)
            return Gone();
        // Writable compares table, uid and language with the fence, so a fresh read that routed to
        // another record turns into a Diverged conflict rather than a save onto it.
        if (Writable(fenced, fence!) is { } refusedWrite)
            return refusedWrite;
        // An empty patch is a save of nothing: exactly the expected revision, unchanged.
        if (patch.TouchedFields.Count == 0)
            return Unchanged(Exact(reference, item), expected);
        // The fields encode against the fenced read; a field that cannot be encoded refuses the save.
        var (changes, rejected) = await Typo3FieldWrites.EncodeAsync(
            _reads, _reader, fenced, patch, cancellationToken).ConfigureAwait(false);
        if (rejected is not null)
            return rejected;
        // The stated flag is true only when the fenced read still carries the fence's own
        // revision; then the before values are known and an undo can be offered.
        return await WriteAsync(reference, item, fenced, expected, changes!,
            ContentOperation.Save, ReadsFenced(fenced, fence!), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Put a logged edit back: the <see cref="Typo3ReplayPayload"/> rides the opaque receipt,
    /// each change's Before is written back, and the save goes to the same fenced write a
    /// field save runs -- so TYPO3's own conflict detection keeps its say over the undo
    /// exactly as over the original save.
    /// </summary>
    internal async Task<MutationOutcome> ReplayAsync(
        ContentRef reference, RevisionToken expected, Typo3ReplayPayload payload,
        CancellationToken cancellationToken)
    {
        if (Before(reference, expected, out var language, out var fence) is { } refused)
            return refused;
        var item = await _reads.ItemAsync(_reader, reference.ItemId, language, cancellationToken)
            .ConfigureAwait(false);
        if (item?.Coordinate(language) is null)
            return Gone();
        var coordinate = await FencedAsync(item, language, fence!, cancellationToken).ConfigureAwait(false);
        if (coordinate is null)
            return Gone();
        // An undo is for the same coordinate the edit was made on: a receipt replayed onto
        // another coordinate is refused, and names why.
        if (!item.Address.Equals(payload.Record) ||
            RevisionTokens.Read(coordinate.Token)?.Language != payload.Language)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural,
                "This receipt was not issued for this TYPO3 item.", null);
        if (Writable(coordinate, fence!) is { } refusedWrite)
            return refusedWrite;
        var type = _reads.Types.TypeOf(coordinate.Table, coordinate.Type);
        var changes = new List<Typo3FieldChange>();
        // Every change is checked before any is kept; the first failing field returns at once, so
        // an undo writes all of its fields or none.
        foreach (var change in payload.Changes)
        {
            var definition = type.Fields.FirstOrDefault(field => field.Name == change.Field);
            // A field the type no longer has, or one the backend user may no longer see, is
            // refused with the reason and nothing is saved.
            if (definition is null)
                return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                    $"The TYPO3 item no longer has the field '{change.Field}' this receipt would put back. Nothing was saved.");
            if (Typo3FieldProjection.IsHidden(coordinate, definition.Name))
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Applicability,
                    $"'{definition.Name}' cannot be put back: TYPO3 does not show this field to your backend user "
                    + "(an exclude field your groups give no right to, or a field for administrators only), "
                    + "so Ixrovik neither shows nor changes it. Ask a TYPO3 administrator for the right, "
                    + "or edit it in TYPO3. Nothing was saved.",
                    new[] { new FieldRejection(definition.Name,
                        "TYPO3 does not show this field to your backend user (an exclude field your groups give "
                        + "no right to, or a field for administrators only), so Ixrovik neither shows nor changes "
                        + "it. Ask a TYPO3 administrator for the right, or edit it in TYPO3.") });
            // An earlier value holding executable content is never written back, even though this
            // service wrote it once and TYPO3 kept it.
            if (Typo3FieldWrites.ExecutableIn(definition, change.Before) is { } executable)
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Applicability,
                    $"'{definition.Name}' cannot be put back: its earlier value holds {executable}. Nothing was saved.",
                    new[] { new FieldRejection(definition.Name,
                        "Its earlier value holds content a page would run.") });
            // The earlier value is written back; TYPO3's current value becomes the change's before.
            var before = change with
            {
                Before = Typo3FieldWrites.WireOf(coordinate, definition),
                After = change.Before?.DeepClone(),
                CanonicalBefore = Typo3FieldProjection.FieldOf(coordinate, definition,
                    _reads, includeNative: false, includeOrigin: false)
                    .CanonicalValue,
                CanonicalAfter = change.CanonicalBefore,
            };
            changes.Add(before);
        }
        return await WriteAsync(reference, item, coordinate, expected, changes,
            ContentOperation.Undo, ReadsFenced(coordinate, fence!), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The shipped write path, fenced by the expected revision: TYPO3 is the fence.</summary>
    private async Task<MutationOutcome> WriteAsync(
        ContentRef reference, Typo3Item item, Typo3.Protocol.Answers.CoordinateAnswer coordinate,
        RevisionToken expected,
        IReadOnlyList<Typo3FieldChange> changes, ContentOperation operation, bool stated,
        CancellationToken cancellationToken)
    {
        var exact = Exact(reference, item);
        var address = item.Address;
        // The ! relies on FencedAsync and Writable having parsed this token already on every path
        // that reaches here.
        var language = RevisionTokens.Read(coordinate.Token)!.Language;
        // Local deltas are sent only when the before values were read on the fenced state;
        // otherwise no delta is sent, as the before could belong to another revision.
        var deltas = stated
            ? changes.Select(change => new LocalWriteDelta(
                reference.Locale, change.Field,
                before: change.CanonicalBefore, after: change.CanonicalAfter)).ToArray()
            : null;
        var request = new WriteRequest(
            address.Table, address.Uid, language,
            Fields: changes.ToDictionary(change => change.Field, change => change.After?.DeepClone(),
                StringComparer.Ordinal),
            Expect: new[] { expected.Value });
        var result = await _writes.RunAsync(
            address, expected.Value, "write", request, _reader.User,
            answer => answer.TokenOf(address.Table, address.Uid, language), deltas, cancellationToken).ConfigureAwait(false);
        // The receipt-unavailable case must come before the general Answered case, since a switch
        // takes the first matching pattern.
        switch (result)
        {
            // The save executed but TYPO3's answer holds no receipt: forget only this item
            // and read it again.
            case MutationSendResult<MutationAnswer>.Answered { Answer.ReceiptIsUnavailable: true }:
                return await CommittedWithoutReceiptAsync(exact, item, language, operation,
                    "TYPO3 confirms this change was saved, but no longer holds its receipt.",
                    cancellationToken).ConfigureAwait(false);
            case MutationSendResult<MutationAnswer>.Answered answered:
                return Saved(exact, item, coordinate, changes, operation, stated,
                    answered.Answer!, answered.Recovered, language);
            case MutationSendResult<MutationAnswer>.Committed { Reason: var reason }:
                return await CommittedWithoutReceiptAsync(exact, item, language, operation, reason,
                    cancellationToken).ConfigureAwait(false);
            // On a Changed refusal the cached item is dropped so the editor's reload fetches the
            // newer revision instead of the stale one.
            case MutationSendResult<MutationAnswer>.Refused refusedResult
                when refusedResult.Refusal.Is("Changed"):
                _reads.Forget(new[] { item.Id });
                return Typo3WriteAnswers.Of(result, exact, operation, "item");
            default:
                return Typo3WriteAnswers.Of(result, exact, operation, "item");
        }
    }

    /// <summary>
    /// The receipt of an answered save: the stored values TYPO3 names replace the sent ones,
    /// the change is reported to the change feed, and the undo is offered when the values
    /// before the save were read on the fenced state and hold nothing Ixrovik never writes.
    /// </summary>
    private MutationOutcome Saved(
        ContentRef exact, Typo3Item item, Typo3.Protocol.Answers.CoordinateAnswer coordinate,
        IReadOnlyList<Typo3FieldChange> changes, ContentOperation operation, bool stated,
        MutationAnswer answer, bool recovered, int language)
    {
        // Cached rows for the saved item and every owner named in the answer are dropped first, so
        // no later read of this save returns pre-save values.
        ForgetWritten(item, answer);
        var warnings = new List<string>();
        if (recovered)
            warnings.Add("TYPO3's answer to this change was lost on the way; Ixrovik asked TYPO3 "
                + "and it confirmed the change.");
        var token = answer.TokenOf(item.Address.Table, item.Address.Uid, language);
        // Without a new token from TYPO3 the next save cannot be fenced, so the receipt offers no
        // undo and asks for a reload.
        if (token is null)
            return new MutationOutcome.Succeeded(new MutationReceipt(
                operation: operation,
                touched: exact,
                undo: new UndoAvailability.Unavailable(
                    "TYPO3 confirmed the change without naming its new revision, so its undo cannot be fenced."),
                newRevision: null,
                replayPayload: null,
                isConfirmed: true,
                warnings: [.. warnings,
                    "TYPO3 confirmed the change without naming the item's new revision: reload before the next save."]));
        var type = _reads.Types.TypeOf(coordinate.Table, coordinate.Type);
        // When TYPO3 names a stored value for a field it replaces the sent one, so the receipt and
        // undo show TYPO3's normalised form, not the editor's input.
        var stored = changes.Select(change =>
            answer.Stored is { } values && values.TryGetValue(change.Field, out var value)
                ? change with { After = Typo3FieldWrites.Node(value) }
                : change).ToArray();
        foreach (var warning in answer.Warnings ?? Array.Empty<MutationWarning>())
            if (warning is { Warning: "value-normalized", Field: { } field })
                warnings.Add($"TYPO3 stored '{field}' in its own form, which differs from the value sent "
                    + "(it normalises rich text); the view shows what TYPO3 stored.");
        // A stored value holding executable content is reported but the save still succeeds; only
        // later saves of that field are refused.
        foreach (var change in stored)
            if (type.Fields.FirstOrDefault(field => field.Name == change.Field) is { } definition &&
                Typo3FieldWrites.ExecutableIn(definition, change.After) is { } executable)
                warnings.Add($"TYPO3 stored '{definition.Name}' with {executable}; Ixrovik shows it, "
                    + "and refuses a save of it until that part is gone.");
        var revision = RevisionToken.From(token);
        var image = new ChangeImage(
            item.Kind == Typo3ItemKind.Page ? new Typo3ContentBrowse(_reads, _reader).DisplayNameOf(item, language) : null,
            null, Guid.Empty, type.Key, item.Kind == Typo3ItemKind.Page);
        // ChangesCoverLocalWrites is false, so this report is the only way the change feed learns
        // of a save made here.
        ContentChangeFeed.Report(_changes, stated
            ? ContentChangeFeed.OwnSave(exact,
                changes.Select(change => new ChangeFieldValue(change.FieldId, change.CanonicalBefore,
                    change.CanonicalAfter, change.CanonicalAfter == null)),
                image, _changes?.BackendId)
            : new ChangeNotice(exact.ToAddress(), exact.Locale, null, ContentChangeKind.Saved,
                new ChangeObservation(ChangeOrigin.Local, null, image, default, null, null, null,
                    false, null, false, false),
                _changes?.BackendId));
        string? replayPayload = null;
        UndoAvailability undo;
        if (!stated)
            undo = new UndoAvailability.Unavailable("TYPO3's values before this change could not be read "
                + "in the state it was saved on, so an undo could restore other values.");
        else if (stored.Select(change =>
                    type.Fields.FirstOrDefault(field => field.Name == change.Field) is { } definition
                        ? Typo3FieldWrites.ExecutableIn(definition, change.Before)
                        : null)
                .FirstOrDefault(found => found != null) is { } earlier)
            undo = new UndoAvailability.Unavailable($"An earlier value holds {earlier}, which Ixrovik "
                + "never writes back, so this change cannot be undone.");
        else
        {
            undo = new UndoAvailability.Available(revision.Value);
            replayPayload = Typo3ReplayPayload.Of(item.Address, language, exact.Locale, stored).Format();
        }
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation: operation,
            touched: exact,
            undo: undo,
            newRevision: revision,
            replayPayload: replayPayload,
            isConfirmed: true,
            warnings: warnings,
            ownerMove: OwnerMoveOf(answer, item.Address.Table, language, exact.Locale)));
    }

    /// <summary>
    /// The owner nearest the saved record whose revision the save moved, in the same
    /// language: a page for a table no other record owns.
    /// </summary>
    private OwnerRevisionMove? OwnerMoveOf(MutationAnswer answer, string table, int language, string locale)
    {
        if (answer.Owners is not { Count: > 0 } owners)
            return null;
        // A table that no other record owns counts pages as its owner; owned tables use the owners
        // the schema lists.
        IReadOnlySet<string> owning = !_reads.Schema.IsOwnedTable(table)
            ? new HashSet<string>(StringComparer.Ordinal) { "pages" }
            : _reads.Schema.OwnerTablesOf(table);
        var nearest = owners.FirstOrDefault(owner => owning.Contains(owner.Table));
        if (nearest is null)
            return null;
        var moved = owners.FirstOrDefault(owner =>
            owner.Table == nearest.Table && owner.Uid == nearest.Uid && owner.Language == language);
        // Only a real move is reported: an owner with an empty before token, or one whose token
        // did not change, yields no move.
        if (moved?.Before is not { Length: > 0 } before ||
            string.Equals(before, moved.Token, StringComparison.Ordinal))
            return null;
        // Both tokens must parse and name the same table, uid and language as the owner entry; any
        // mismatch drops the move rather than reporting one that cannot be checked.
        if (!RecordAddress.IsTable(moved.Table) || !RecordAddress.IsUid(moved.Uid) ||
            RevisionTokens.Read(before) is not { } earlier ||
            RevisionTokens.Read(moved.Token) is not { } later ||
            earlier.Table != moved.Table || earlier.Uid != moved.Uid || earlier.Language != language ||
            later.Table != moved.Table || later.Uid != moved.Uid || later.Language != language)
            return null;
        var address = RecordAddress.Of(moved.Table, moved.Uid);
        return new OwnerRevisionMove(
            new ContentRef(_reads.StoreId, _reads.IdOf(address), locale, VersionSelector.Unversioned)
                .WithNativeId(address.ToString()),
            RevisionToken.From(before),
            RevisionToken.From(moved.Token));
    }

    /// <summary>
    /// TYPO3 reported success but its answer holds no receipt. Forget that item only, fetch
    /// its current revision, and make the returned receipt Unavailable. Never replay the
    /// original write.
    /// </summary>
    private async Task<MutationOutcome> CommittedWithoutReceiptAsync(
        ContentRef exact, Typo3Item item, int language, ContentOperation operation, string reason,
        CancellationToken cancellationToken)
    {
        // Only this item is dropped and read fresh; the write is never sent again, since TYPO3
        // already committed it once.
        _reads.Forget(new[] { item.Id });
        var revision = (await _reads.FreshAsync(_reader, item.Id, language, cancellationToken)
            .ConfigureAwait(false))?.Coordinate(language)?.Token;
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation: operation,
            touched: exact,
            undo: new UndoAvailability.Unavailable(
                "TYPO3 confirms the change was saved but kept no record of what it changed, so it cannot be undone."),
            newRevision: string.IsNullOrEmpty(revision) ? null : RevisionToken.From(revision),
            replayPayload: null,
            isConfirmed: true,
            warnings: new[] { reason,
                revision is null ? "Reload to see the change as TYPO3 saved it." : "Ixrovik read the item again for its new revision." }));
    }

    /// <summary>
    /// No version exists in the requested language, but the record has one in the default
    /// language: ONE native localization through the extension's fenced <c>localize</c>.
    /// TYPO3 builds the new language version from the source language; values the editor
    /// typed on the fresh form ride the request as field changes TYPO3 saves on top. Fields
    /// the item has not, or the backend user may not see, are refused per field and nothing
    /// is saved at all.
    /// </summary>
    private async Task<MutationOutcome> SaveNewLanguageVersionAsync(
        ContentRef reference, Typo3Item item, int language, FieldPatch patch,
        RevisionToken expected, CancellationToken cancellationToken)
    {
        var exact = Exact(reference, item);
        // Language 0 is the default language; with no default-language version to build from,
        // TYPO3 cannot make a new language version, so the save is refused.
        if (language == 0 || !item.Has(0))
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                "This TYPO3 record exists in one language only (TYPO3's free mode): it has no other "
                + "language version. Add a new element in that language instead. Nothing was saved.");
        // The default-language coordinate comes from the cached item when it holds one, otherwise
        // from a read of language 0.
        var source = item.Coordinate(0)
            ?? (await _reads.ItemAsync(_reader, reference.ItemId, 0, cancellationToken)
                .ConfigureAwait(false))?.Coordinate(0);
        if (source is null)
            return Gone();
        var type = _reads.Types.TypeOf(source.Table, source.Type);
        // Unknown fields are refused ahead of fields the backend user may not see.
        var unknown = patch.TouchedFields.Where(name => type.Fields.All(field => field.Name != name)).ToArray();
        if (unknown.Length != 0)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                $"This TYPO3 item has no field {string.Join(", ", unknown.Select(name => $"'{name}'"))}. "
                + "Nothing was saved.",
                unknown.Select(name => new FieldRejection(name, "This item has no field of that name.")).ToArray());
        var unsavable = patch.TouchedFields.Where(name => Typo3FieldProjection.IsHidden(source, name)).ToArray();
        if (unsavable.Length != 0)
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Applicability,
                $"{string.Join(", ", unsavable.Select(name => $"'{name}'"))} cannot be saved: "
                + "TYPO3 does not show this field to your backend user (an exclude field your groups give "
                + "no right to, or a field for administrators only), so Ixrovik neither shows nor changes "
                + "it. Ask a TYPO3 administrator for the right, or edit it in TYPO3. Nothing was saved.",
                unsavable.Select(name => new FieldRejection(name,
                    "TYPO3 does not show this field to your backend user (an exclude field your groups give "
                    + "no right to, or a field for administrators only), so Ixrovik neither shows nor changes "
                    + "it. Ask a TYPO3 administrator for the right, or edit it in TYPO3.")).ToArray());
        // The encode target is the source record with the new language, no token and no field
        // values; the fields TYPO3 fills in arrive later through the answer's entries.
        var startsAs = source with
        {
            Language = language,
            Token = null,
            Fields = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal),
            Shared = null,
            Relations = null,
            Files = null,
            Owned = null,
            Composition = null,
        };
        IReadOnlyList<Typo3FieldChange> changes = Array.Empty<Typo3FieldChange>();
        if (patch.TouchedFields.Count > 0)
        {
            var (encoded, rejected) = await Typo3FieldWrites.EncodeAsync(
                _reads, _reader, startsAs, patch, cancellationToken).ConfigureAwait(false);
            if (rejected is not null)
                return rejected;
            changes = encoded!;
        }
        var address = item.Address;
        var values = changes.Count == 0
            ? null
            : changes.ToDictionary(change => change.Field, change => change.After?.DeepClone(),
                StringComparer.Ordinal);
        // Localize deltas have no before value: the before is only known after TYPO3 answers with
        // the values the new version started with.
        var deltas = changes.Select(change => new LocalWriteDelta(
            reference.Locale, change.Field, before: null, after: change.CanonicalAfter)).ToArray();
        var sendResult = await _writes.RunAsync(
            address, expected.Value, "localize",
            new LocalizeRequest(address.Table, address.Uid, language,
                new[] { expected.Value }, values),
            _reader.User, answer => answer.TokenOf(address.Table, address.Uid, language),
            deltas, cancellationToken).ConfigureAwait(false);
        switch (sendResult)
        {
            // Only an answer holding a receipt reaches here; the plain Answered case further down
            // takes the one without a receipt.
            case MutationSendResult<MutationAnswer>.Answered { Answer: not null } answered
                when !answered.Answer.ReceiptIsUnavailable:
            {
                // A localize with no typed fields still makes a language version, but there is
                // nothing to undo and no change values to report.
                if (changes.Count == 0)
                {
                    ForgetWritten(item, answered.Answer);
                    var createdToken = answered.Answer.TokenOf(address.Table, address.Uid, language);
                    var warnings = new List<string>();
                    if (answered.Recovered)
                        warnings.Add("TYPO3's answer was lost on the way; Ixrovik asked TYPO3 "
                            + "and it confirmed the new language version.");
                    warnings.Add(KeptSentence(reference.Locale, answered.Answer.Entries,
                        Array.Empty<string>()));
                    return new MutationOutcome.Succeeded(new MutationReceipt(
                        operation: ContentOperation.Save,
                        touched: exact,
                        undo: new UndoAvailability.Unavailable(LanguageVersionUndoReason),
                        newRevision: string.IsNullOrEmpty(createdToken) ? null : RevisionToken.From(createdToken),
                        replayPayload: null,
                        isConfirmed: true,
                        warnings: warnings));
                }
                // The values the new language version started with, as TYPO3's answer names
                // them, are the before of each typed change.
                var started = startsAs with
                {
                    Fields = (answered.Answer.Entries ?? Array.Empty<LocalizeEntry>())
                        .Where(entry => entry.Value is { ValueKind: System.Text.Json.JsonValueKind.String })
                        .ToDictionary(entry => entry.Field, entry => entry.Value!.Value, StringComparer.Ordinal),
                };
                var recorded = changes.Select(change =>
                    type.Fields.FirstOrDefault(field => field.Name == change.Field) is { } definition
                        ? change with
                        {
                            Before = Typo3FieldWrites.WireOf(started, definition),
                            CanonicalBefore = Typo3FieldProjection.FieldOf(started, definition,
                                _reads, includeNative: false, includeOrigin: false)
                                .CanonicalValue,
                        }
                        : change).ToArray();
                // The receipt is built from startsAs, not from a fenced read, and stated is passed
                // as true because the before values come from TYPO3's own answer.
                var exactResult = Saved(exact, item, startsAs, recorded,
                    ContentOperation.Save, true, answered.Answer, answered.Recovered, language);
                if (exactResult is not MutationOutcome.Succeeded exactSucceeded)
                    return exactResult;
                var receipt = exactSucceeded.Receipt;
                var operation = receipt.Operation;
                var touched = receipt.Touched;
                var undo = receipt.Undo;
                var newRevision = receipt.NewRevision;
                var replayPayload = receipt.ReplayPayload;
                var savedWarnings = receipt.Warnings;
                // Two slots are added after Saved's warnings: the sentence on how the version
                // starts and the note on what undo leaves in place.
                var combined = new string[savedWarnings.Count + 2];
                var warningCount = 0;
                foreach (var warning in savedWarnings)
                    combined[warningCount++] = warning;
                combined[warningCount++] = KeptSentence(reference.Locale, answered.Answer.Entries,
                    changes.Select(change => change.Field));
                combined[warningCount++] = "Undo of this save puts its fields back as the new "
                    + "language version started; the language version itself stays.";
                return new MutationOutcome.Succeeded(new MutationReceipt(operation, touched, undo,
                    newRevision, replayPayload, true, combined,
                    ownerMove: receipt.OwnerMove));
            }
            case MutationSendResult<MutationAnswer>.Answered:
                return await CommittedWithoutReceiptAsync(exact, item, language,
                    ContentOperation.Save,
                    "TYPO3 confirms the new language version was made but no longer holds its receipt.",
                    cancellationToken).ConfigureAwait(false);
            case MutationSendResult<MutationAnswer>.Committed committed:
                return await CommittedWithoutReceiptAsync(exact, item, language,
                    ContentOperation.Save, committed.Reason, cancellationToken)
                    .ConfigureAwait(false);
            default:
                return Typo3WriteAnswers.Of(sendResult, exact, ContentOperation.Save, "item");
        }
    }

    /// <summary>The version sentence for a language version's save: what the new version starts as, and why.</summary>
    private static string KeptSentence(string locale, IReadOnlyList<LocalizeEntry>? entries, IEnumerable<string> written)
    {
        // TYPO3's reasons ("hideAtCopy", "required", ...) explained in the UI's own terms.
        var saved = written.ToHashSet(StringComparer.Ordinal);
        // Fields the editor typed are left out of the sentence; a reason not listed below is shown
        // as TYPO3 sent it.
        var untyped = (entries ?? Array.Empty<LocalizeEntry>())
            .Where(entry => !saved.Contains(entry.Field))
            .Select(entry => entry.Reason switch
            {
                "required" => $"'{entry.Field}' (TYPO3 requires a value: kept from the source language)",
                "derived" => $"'{entry.Field}' (TYPO3 derives it)",
                "hideAtCopy" => $"'{entry.Field}' (as TYPO3 sets it on a new language version)",
                _ => $"'{entry.Field}' ({entry.Reason})",
            })
            .ToArray();
        return untyped.Length == 0
            ? $"The new {locale} version starts empty, except what TYPO3 shares or "
            + "synchronises across languages."
            : $"The new {locale} version starts empty, except what TYPO3 shares or synchronises "
            + $"across languages and {string.Join(", ", untyped)}.";
    }

    private async Task<Typo3.Protocol.Answers.CoordinateAnswer?> FencedAsync(Typo3Item item, int language, TokenParts fence, CancellationToken cancellationToken)
    {
        if (item.Coordinate(language) is { } remembered && ReadsFenced(remembered, fence))
            return remembered;
        return (await _reads.FreshAsync(_reader, item.Id, language, cancellationToken)
            .ConfigureAwait(false))?.Coordinate(language);
    }

    /// <summary>The read carries the fenced record's own revision, not a newer one.</summary>
    private static bool ReadsFenced(Typo3.Protocol.Answers.CoordinateAnswer coordinate, TokenParts fence)
    {
        var parts = RevisionTokens.Read(coordinate.Token);
        // Only the Own part of the token is compared, so this checks that the read shows the same
        // revision of the record, not which record it was routed to.
        return parts is not null && string.Equals(parts.Own, fence.Own, StringComparison.Ordinal);
    }

    /// <summary>The checks every write path makes before TYPO3 is asked.</summary>
    private MutationOutcome? Before(ContentRef reference, RevisionToken expected, out int language, out TokenParts? fence)
    {
        language = 0;
        fence = null;
        // A reference with a moving selector is refused: a save must name the exact coordinate the
        // view answered with.
        if (reference.IsMoving)
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                "A write names an exact coordinate; reload and save against the selector the view answered with.");
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId))
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                "This coordinate does not belong to this TYPO3 mount.");
        if (!ContentRefGate.NamesLocale(reference) || _reads.LanguageOf(reference.Locale) is not { } named)
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"This TYPO3 site has no language '{reference.Locale}'; name one of its site languages.");
        language = named;
        if (reference.ItemId == _reads.PagesRoot)
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                "The page tree's root has no fields to write.");
        if (!_reader.Reads)
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                NoPersonReason + " Nothing was saved.");
        var parts = RevisionTokens.Read(expected.Value);
        // A token that does not parse counts as a Diverged conflict rather than a refusal, so the
        // editor is told to reload.
        if (parts is null)
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        // The fence is the record itself: a token naming another record than the item is
        // known as must not be followed.
        if (_reads.Identities.Known(reference.ItemId) is { } known &&
            (known.Table != parts.Table || known.Uid != parts.Uid))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        fence = parts;
        return null;
    }

    /// <summary>A read after the edit shows a different version, a different record, or TYPO3 now refusing it.</summary>
    private MutationOutcome? Writable(Typo3.Protocol.Answers.CoordinateAnswer coordinate, TokenParts fence)
    {
        var parts = RevisionTokens.Read(coordinate.Token);
        if (parts is null || parts.Table != fence.Table || parts.Uid != fence.Uid || parts.Language != fence.Language)
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        if (Typo3FieldProjection.CoordinateReason(coordinate) is { } denied)
            return Typo3WriteAnswers.Refuse(coordinate.Access is { Edit: true }
                    ? MutationOutcome.RejectionKind.Applicability
                    : MutationOutcome.RejectionKind.Authorization,
                denied + " Nothing was saved.");
        return null;
    }

    private static MutationOutcome Unchanged(ContentRef exact, RevisionToken expected) => new MutationOutcome.Succeeded(new MutationReceipt(
        operation: ContentOperation.Save,
        touched: exact,
        undo: new UndoAvailability.Unavailable("This save changed nothing, so there is nothing to undo."),
        newRevision: expected,
        replayPayload: null,
        isConfirmed: true,
        warnings: new[] { "Nothing was written: the save named no field." }));

    private static MutationOutcome Gone() =>
        Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
            "This item no longer exists in the TYPO3 workspace, or your backend user may not read it. Nothing was saved.");

    /// <summary>The coordinate a save or an undo touched, naming the version actually saved.</summary>
    private static ContentRef Exact(ContentRef reference, Typo3Item item) =>
        reference.WithVersion(VersionSelector.Unversioned).WithNativeId(item.Address.ToString());

    /// <summary>
    /// The answer names the owners the write touched: those rows' items and the saved item
    /// are forgotten, so the next read fetches them.
    /// </summary>
    private void ForgetWritten(Typo3Item item, MutationAnswer answer)
    {
        // Owners that are not a valid table and uid are skipped; Distinct prevents forgetting the
        // saved item twice when it is also listed as an owner.
        var written = new List<Guid> { item.Id };
        foreach (var owner in answer.Owners ?? Array.Empty<MutationRevision>())
            if (RecordAddress.IsTable(owner.Table) && RecordAddress.IsUid(owner.Uid))
                written.Add(_reads.IdOf(RecordAddress.Of(owner.Table, owner.Uid)));
        _reads.Forget(written.Distinct());
    }
}

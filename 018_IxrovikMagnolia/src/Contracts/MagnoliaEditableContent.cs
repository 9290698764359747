/*
 * Exposes one Magnolia store mount as editable content: it loads an item with its fields, revision
 * token and any read-only reason, and it sends saves and undo replays through MagnoliaWrites. A
 * write passes Before (coordinate, language, linked person, token shape), then FencedReadAsync (a
 * fresh read when the cached node does not match the token), then Writable or the absent-part
 * path, and finally a write request that lists the expected item token. A part Magnolia holds no
 * node for is fenced by its holder's revision; saving it creates the missing step nodes under the
 * holder. Replaying that receipt removes the made node, and replaying the removal imports it back
 * from its export. After a write, cached reads of the touched nodes and places are forgotten and
 * the change feed gets a report. A receipt carries an undo payload only when the values the write
 * replaced are known.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;
using System.Globalization;
using RejectionKind = Ixrovik.Content.Contracts.MutationOutcome.RejectionKind;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Implements both the editing contract and the backend declaration. The declaration values are
/// fixed: unversioned, paged listing, carried page layouts and native child order. The only mutable
/// state is the capabilities cached in _declared.
/// </summary>
internal sealed class MagnoliaEditableContent : IEditableContent, IContentBackendDeclaration
{
    /// <summary>
    /// Serves as the read-only reason of a view and, with " Nothing was saved." appended, as the
    /// refusal text of a write.
    /// </summary>
    public const string WriteDeniedReason =
        "Your Magnolia user may read this item but not change it; ask a Magnolia administrator for write access, or edit it in Magnolia.";

    /// <summary>
    /// Returned whenever _reader.Reads is false, for views and for writes alike.
    /// </summary>
    public const string NoPersonReason =
        "Magnolia is edited only as your own linked Magnolia user; open this item in your own view.";

    /// <summary>
    /// Cached store reads shared by every method here; writes drop entries from it through
    /// ForgetNodes and ForgetPlaces.
    /// </summary>
    private readonly MagnoliaStoreReads _reads;
    private readonly MountReader _reader;
    private readonly MagnoliaWrites _writes;
    /// <summary>
    /// Optional; it is passed as is to ContentChangeFeed.Report, and `_changes?.BackendId` yields
    /// null when it is absent.
    /// </summary>
    private readonly ContentChangeFeed? _changes;
    /// <summary>
    /// Called at most once through Capabilities; its result is kept in _declared.
    /// </summary>
    private readonly Func<StoreOperationCapabilities> _capabilities;
    private StoreOperationCapabilities? _declared;

    /// <summary>
    /// Save and Undo are declared atomic here. The media, composition, mutation and publishing
    /// declarations are then appended in that order, and the result is materialized once as a
    /// static array.
    /// </summary>
    internal static IReadOnlyList<StoreOperationCapability> Operations { get; } = new StoreOperationCapability[]
    {
        new(ContentOperation.Save, OperationGuarantee.Atomic),
        new(ContentOperation.Undo, OperationGuarantee.Atomic),
    }.Concat(MagnoliaContentMedia.Declared)
     .Concat(MagnoliaComposition.Declared)
     .Concat(MagnoliaContentMutations.Declared)
     .Concat(MagnoliaPublishing.Declared)
     .ToArray();

    /// <summary>
    /// Used when MakeAsync cannot give a revision for the made node: either more than one step node
    /// was made, or Magnolia named no uuid or token for it.
    /// </summary>
    internal const string MadeOuterReason =
        "This save also made the node of the composite this part is inside, which Magnolia then shows instead of the default language's; undo it in Magnolia.";

    /// <summary>
    /// Used when any file change of a save had a Before side, because that earlier file cannot be
    /// written back.
    /// </summary>
    internal const string FileNotKeptReason =
        "Magnolia keeps no copy of the file this save replaced or removed in an upload field, so it cannot be put back from here; choose the file again.";

    /// <summary>
    /// Locales and DefaultLocale are computed once here from reads. Each code is labeled with
    /// LabelOf and flagged as default on a case-insensitive match, so "de" is the default when
    /// reads.DefaultLocale is "DE".
    /// </summary>
    internal MagnoliaEditableContent(MagnoliaStoreReads reads, MountReader reader, MagnoliaWrites writes,
        ContentChangeFeed? changes, Func<StoreOperationCapabilities> capabilities)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _changes = changes;
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        Locales = reads.Locales.Select(code => new ContentStoreLocale(code, LabelOf(code),
            string.Equals(code, reads.DefaultLocale, StringComparison.OrdinalIgnoreCase), null)).ToList();
        DefaultLocale = reads.DefaultLocale;
        // Derived only from the store id, so two instances over the same store report the same
        // BackendId.
        BackendId = MagnoliaItemIds.BackendIdFor(reads.StoreId);
    }

    internal string StoreId => _reads.StoreId;

    public string BackendId { get; }

    /// <summary>
    /// The first read calls the factory and keeps its result; later reads return the kept value,
    /// even if the factory would now answer differently.
    /// </summary>
    public StoreOperationCapabilities Capabilities => _declared ??= _capabilities();

    public string DefaultLocale { get; }

    public IReadOnlyList<ContentStoreLocale> Locales { get; }

    public string? NativeName => null;

    /// <summary>
    /// Version selectors are converted through UnversionedSelectors by the two methods below.
    /// </summary>
    public ContentVersioning Versioning => ContentVersioning.Unversioned;

    /// <summary>
    /// Own saves are reported to the feed from this class through ContentChangeFeed.OwnSave and
    /// ChangeNotice.
    /// </summary>
    public bool ChangesCoverLocalWrites => false;

    public ContentListingReach ListingReach => ContentListingReach.Paged;

    public ContentPageLayouts PageLayouts => ContentPageLayouts.Carried;

    public ContentChildOrder ChildOrder => ContentChildOrder.Native;

    public VersionSelector SelectorForPersistedVersion(int persistedVersion) =>
        UnversionedSelectors.ForPersistedVersion(persistedVersion);

    public int PersistedVersionOf(VersionSelector selector) => UnversionedSelectors.PersistedVersionOf(selector);

    /// <summary>
    /// Same as the overload below with EditingViewOptions.Default.
    /// </summary>
    public Task<EditingView?> LoadForEditingAsync(ContentRef reference,
        CancellationToken cancellationToken = default)
        => LoadForEditingAsync(reference, EditingViewOptions.Default, cancellationToken);

    /// <summary>
    /// Answers null when the reference is not served by this mount or names a root, when no node is
    /// read, or when the node is not an item. Otherwise it builds the view from the node's type,
    /// projected fields, revision token and read-only reason.
    /// </summary>
    public async Task<EditingView?> LoadForEditingAsync(ContentRef reference, EditingViewOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(options);
        // Roots are workspaces and have no fields, so they have no editing view.
        if (!Addressable(reference) || _reads.Roots.IsRoot(reference.ItemId)) return null;
        MagnoliaNode? node = await _reads.ItemAsync(_reader, reference.ItemId, reference.Locale, cancellationToken)
            .ConfigureAwait(false);
        if (node == null || !IsItem(node)) return null;
        MagnoliaTypeInfo type = _reads.Types.TypeOf(node);
        IReadOnlyList<FieldValue> fields = MagnoliaFieldProjection.FieldsOf(node, type, _reads, reference.Locale,
            options.IncludeNativeValues, options.IncludeValueOrigins, false);
        // Warm this node and everything above it in one batch.
        ContentPrefetch.Hold(_reads.StoreId, (_reads.Chain(_reader, node) ?? Array.Empty<MagnoliaNode>()).Select(above => above.Id).Append(node.Id));
        // The revision comes from the node's record and is null when Magnolia answered it without
        // one. The seen ordinal is noted only when a revision exists.
        MagnoliaItemRevision? precise = MagnoliaItemRevision.Of(node.Record);
        RevisionToken? result = precise?.ToToken();
        if (precise != null) _reads.Seen.Note(_reader, node.Id, precise.Item.Ordinal);
        MagnoliaPartInfo? part = node.Part;
        // When the holder's revision is also missing, the part keeps the token from its own
        // record, which may be null.
        if (part is { Stored: null })
        {
            // A part Magnolia holds no node for is fenced by its holder's revision.
            MagnoliaItemRevision? holder = MagnoliaItemRevision.Of(part.Holder.Record);
            if (holder != null)
            {
                // Example: a part with no stored node under a holder at ordinal 7 answers an
                // absent-part token built from the holder's item. Ordinal 7 is noted under the
                // part node's id.
                result = MagnoliaPartRevision.Absent(holder.Item);
                _reads.Seen.Note(_reader, node.Id, holder.Item.Ordinal);
            }
        }
        // Only tree items carry a native name. A parent id is looked up only for those that are
        // not top-level, and it is taken from the last entry of the chain.
        string? nativeName = node.IsTreeItem ? node.Name : null;
        Guid? parentId = null;
        if (nativeName != null && !node.IsTopLevel)
        {
            IReadOnlyList<MagnoliaNode>? chain = _reads.Chain(_reader, node);
            if (chain is { Count: > 0 }) parentId = chain[^1].Id;
        }
        // A read-only view still carries the revision as its tenth argument, but it offers no save
        // token as its fifth argument.
        string? readOnly = ReadOnlyReasonOf(node, result, reference.Locale);
        return new EditingView(
            reference.WithVersion(VersionSelector.Unversioned).WithNativeId(NativeIdOf(node)),
            new ContentSchemaSummary(type.Key, type.Name),
            fields,
            Capabilities.Declared,
            readOnly == null ? result : null,
            BackendId,
            readOnly,
            null,
            null,
            result,
            nativeName,
            parentId);
    }

    /// <summary>Why the item cannot be edited by the requesting user, or null when it can.</summary>
    private string? ReadOnlyReasonOf(MagnoliaNode node, RevisionToken? token, string locale)
    {
        // No linked Magnolia person: nothing of this store is editable.
        if (!_reader.Reads) return NoPersonReason;
        // A record with no access data counts as denied, because only an explicit true passes.
        NodeAccess? access = node.Record.Access;
        if (access?.Write != true) return WriteDeniedReason;
        // Another language's part is read-only.
        string? otherLanguage = OtherLocaleReason(node, locale);
        if (otherLanguage != null) return otherLanguage;
        // The checks run in this order: linked person, write access, the part's language, and
        // finally the presence of a token.
        return token != null ? null : "Magnolia answered this item without its revision, so a save could not be fenced; reload it.";
    }

    /// <summary>
    /// Pages and other tree items, components and parts have fields; any other node kind is not an
    /// item.
    /// </summary>
    private static bool IsItem(MagnoliaNode node) => node.IsTreeItem || node.Kind is MagnoliaNodeKind.Component or MagnoliaNodeKind.Part;

    /// <summary>
    /// A part uses its own native id; any other node uses its address text.
    /// </summary>
    internal static string NativeIdOf(MagnoliaNode node) => node.Part?.NativeId ?? node.Address.ToString();

    /// <summary>The reason a part's language is not the one this call addresses, or null.</summary>
    internal string? OtherLocaleReason(MagnoliaNode node, string locale)
    {
        MagnoliaPartInfo? part = node.Part;
        // Parts without a locale never get a reason, and the comparison ignores case. A "fr" part
        // is editable under "FR"; under "de" it answers a message that names both language labels.
        if (part?.Locale is { } language && !string.Equals(language, locale, StringComparison.OrdinalIgnoreCase))
            return $"This part belongs to the {LabelOf(language)} list of '{part.Field.Top.DisplayName}'; switch to {LabelOf(language)} to edit it.";
        return null;
    }

    /// <summary>
    /// Turns a locale code into the runtime's English culture name, such as "en" into "English".
    /// The code itself is returned when the name is blank or starts with "Unknown", or when the
    /// runtime does not know the culture.
    /// </summary>
    internal static string LabelOf(string code)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(code);
            return !string.IsNullOrWhiteSpace(culture.EnglishName) && !culture.EnglishName.StartsWith("Unknown", StringComparison.Ordinal)
                ? culture.EnglishName
                : code;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    /// <summary>
    /// The reference must pass ContentRefGate for this store, and its locale must be declared by
    /// the schema.
    /// </summary>
    private bool Addressable(ContentRef reference)
        => ContentRefGate.Serves(_reads.StoreId, reference) && _reads.Schema.Declares(reference.Locale);

    /// <summary>
    /// This is the save path for a part with no stored node. The token must be an absent-part token
    /// naming the holder, the holder must be writable, and the part must belong to this language.
    /// After that, the encoded changes are written through MakeAsync.
    /// </summary>
    private async Task<MutationOutcome> SaveAbsentPartAsync(ContentRef reference, MagnoliaNode node,
        RevisionToken expected, FieldPatch patch, CancellationToken cancellationToken)
    {
        MagnoliaPartInfo part = node.Part!;
        // The view answered the holder's revision (MagnoliaPartRevision), so the save checks exactly what the
        // editor holds.
        if (!MagnoliaPartRevision.TryParseAbsent(expected, out ItemToken holderToken) || !NamesNode(holderToken, part.Holder.Address))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        // Write access is checked on the holder because the new nodes are created under it.
        if (part.Holder.Record.Access?.Write != true)
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Authorization, WriteDeniedReason + " Nothing was saved.");
        string? otherLanguage = OtherLocaleReason(node, reference.Locale);
        if (otherLanguage != null) return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, otherLanguage + " Nothing was saved.");
        // An empty patch returns the expected token unchanged, without contacting Magnolia.
        if (patch.TouchedFields.Count == 0)
            return Unchanged(reference, node, expected, ContentOperation.Save);
        (IReadOnlyList<MagnoliaPropertyChange> values, MutationOutcome.Rejected? rejected) = await MagnoliaFieldWrites
            .EncodeAsync(_reads, _reader, node, patch, reference.Locale, cancellationToken, false).ConfigureAwait(false);
        if (rejected != null) return rejected;
        // Changes whose After is null are dropped, since the node does not exist yet. When none
        // remain, nothing is sent.
        MagnoliaPropertyChange[] named = values.Where(change => change.After != null).ToArray();
        if (named.Length == 0)
            return Unchanged(reference, node, expected, ContentOperation.Save, "Nothing was written: the part holds no values in this language yet.");
        // The holder token parsed above fences the creation.
        return await MakeAsync(reference, node, holderToken, named, ContentOperation.Save, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes the values of a part Magnolia holds no node for, together with the missing step nodes under
    /// its holder, copying the part's fallback node when it has one (<see cref="MagnoliaPartInfo.Fallback"/>).</summary>
    private async Task<MutationOutcome> MakeAsync(ContentRef reference, MagnoliaNode node,
        ItemToken holderToken, IReadOnlyList<MagnoliaPropertyChange> values, ContentOperation operation, CancellationToken cancellationToken)
    {
        // Builds one nested node write for every missing step. The innermost node holds the
        // values, and the whole tree is sent as a single write on the holder.
        MagnoliaPartInfo part = node.Part!;
        ContentRef exact = reference.WithVersion(VersionSelector.Unversioned).WithNativeId(NativeIdOf(node));
        NodeAddress holder = part.Holder.Address;
        // Each property may appear only once, since ToDictionary throws on a duplicate key.
        ValueNodeWrite creation = new(values.ToDictionary(change => change.Property, change => change.After, StringComparer.Ordinal), null, null);
        // Wraps outward from the deepest missing name and stops before index 0, whose name keys
        // the request's Nodes. Example: Missing ["a","b","c"] gives Nodes {a: {b: {c: values}}},
        // so the values land at holder/a/b/c. With one missing name the loop does not run.
        for (int index = part.Missing.Count - 1; index > 0; index--)
            creation = new ValueNodeWrite(new Dictionary<string, PropertyWrite>(), new Dictionary<string, ValueNodeWrite> { [part.Missing[index]] = creation }, null);
        // The copy uuid is set on the outermost new node, the one named Missing[0].
        if (part.Fallback is { } copy) creation = creation with { Copy = copy.Address.Uuid };
        string created = part.Missing[0];
        // Before is null in each delta because the values had no node before this write.
        IReadOnlyList<LocalWriteDelta> deltas = values.Select(change => new LocalWriteDelta(
            change.Locale, change.Field, null, change.SpelledAfter)).ToArray();
        // The holder token is both the fence and the only entry of the request's expected list.
        MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(holder, holderToken, "write", new WriteRequest(holder.Workspace,
            holder.Uuid, new Dictionary<string, PropertyWrite>(), [holderToken.ToString()],
            Nodes: new Dictionary<string, ValueNodeWrite> { [created] = creation }), _reader.User, deltas, cancellationToken).ConfigureAwait(false);
        MagnoliaPartInfo forgotten = part;
        // Reads are forgotten whether or not Magnolia answered. Only an answer supplies an owner
        // to forget as well.
        ForgetPart(forgotten, (sent as MutationSendResult<MutationAnswer>.Answered)?.Answer.Owner);
        // Unanswered results are mapped by MagnoliaWriteAnswers.Of into a conflict, refusal or
        // similar outcome for this operation.
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            return MagnoliaWriteAnswers.Of(sent, exact, operation, "item", true);
        IReadOnlyDictionary<string, string>? created0 = answered.Answer.Created;
        // Created maps each new node's name to its uuid. The uuid stays null when the map is
        // missing or lacks the name.
        string? uuid = created0 != null && created0.TryGetValue(created, out string? value) ? value : null;
        // The image path is the holder path plus the missing steps, for example "/site/page" with
        // ["main"] giving "/site/page/main".
        ChangeImage image = new(part.Field.Name, string.Concat(part.Holder.Path, "/", string.Join('/', part.Missing)),
            Guid.Empty, part.Field.PartTypeKey, false);
        ContentChangeFeed.Report(_changes, ContentChangeFeed.OwnSave(exact, values.Select(change =>
            new ChangeFieldValue(change.FieldId, null, change.SpelledAfter, false)), image, _changes?.BackendId));
        // Tells the user when the write's answer was recovered by asking Magnolia after it was
        // lost.
        string[] recovery = answered.Recovered
            ? ["Magnolia's answer to this save was lost on the way; Ixrovik asked Magnolia and it confirmed the save."]
            : [];
        // Only a single made node with a known uuid gets a token; deeper creations end in
        // MadeOuterReason.
        ItemToken? token = part.Missing.Count == 1 && uuid != null ? answered.Answer.ItemTokenOf(holder.Workspace, uuid) : null;
        // A part several levels deep, or one whose made node Magnolia did not name, cannot be undone from here.
        if (token == null)
            return new MutationOutcome.Succeeded(new MutationReceipt(operation, exact,
                new UndoAvailability.Unavailable(MadeOuterReason), null, null, true, ["Reload this part before its next save.", .. recovery]));
        RevisionToken revision = new MagnoliaItemRevision(token, null).ToToken();
        // The undo payload names the holder, the made node's name and uuid, the locale and the
        // values. A replay of it takes the made branch of ReplayPartAsync, which removes the node.
        MagnoliaPartPayload undo = new(1, "magnolia-part-made",
            holder.Workspace, holder.Uuid, created, uuid, reference.Locale, values, null, null);
        return new MutationOutcome.Succeeded(new MutationReceipt(operation, exact, new UndoAvailability.Available(revision.Value), revision, undo.Format(), true, recovery));
    }

    /// <summary>A replay of a part receipt: a part that is not made is made again (or put back from its export),
    /// and a made part node is removed.</summary>
    internal async Task<MutationOutcome> ReplayPartAsync(ContentRef reference, RevisionToken expected,
        MagnoliaPartPayload payload, CancellationToken cancellationToken)
    {
        // Replays a part receipt. An unmade part is made again, either by import from a kept
        // export or by MakeAsync from the payload's changes. A made part is removed, and its
        // export is kept in the next receipt.
        MutationOutcome? before = Before(reference, expected);
        if (before != null) return before;
        MagnoliaNode? node = await FencedReadAsync(reference, expected, cancellationToken).ConfigureAwait(false);
        MagnoliaPartInfo? part = node?.Part;
        // Rejected when no part or part address is read, or when the holder differs from the
        // payload's holder and no node is stored.
        if (part?.Address == null || (!part.Holder.Address.Equals(payload.HolderAddress) && part.Stored == null))
            return new MutationOutcome.Rejected(RejectionKind.Validation, "This receipt was not issued for this Magnolia part.", null);
        if (!payload.Made)
        {
            // Remaking needs the part to be still absent and the token to be in absent form.
            // Otherwise the conflict carries the current revision of the stored node, or of the
            // holder when none is stored.
            if (part.Stored != null || !MagnoliaPartRevision.TryParseAbsent(expected, out ItemToken holderToken))
                return new MutationOutcome.Conflict(MagnoliaItemRevision.Of(part.Stored?.Record ?? part.Holder.Record)?.ToToken(), ContentRevisionConflictKind.Changed);
            // An export together with a node uuid means the part was removed earlier, so it is
            // imported back instead of rebuilt from values.
            if (payload is { Export: not null, Node: not null }) return await ReimportAsync(reference, node, holderToken, payload, cancellationToken).ConfigureAwait(false);
            return await MakeAsync(reference, node!, holderToken, payload.Changes, ContentOperation.Undo, cancellationToken).ConfigureAwait(false);
        }
        MagnoliaNode? stored = part.Stored;
        // The stored node must be exactly the one the payload made, or the replay is a conflict.
        if (stored == null || payload.NodeAddress == null || !stored.Address.Equals(payload.NodeAddress))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
        // The removal is fenced by the made node's own token, not by the holder's.
        if (!MagnoliaItemRevision.TryParse(expected, out MagnoliaItemRevision? fenced) || !fenced!.Names(stored.Address))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        if (stored.Record.Access?.Write != true)
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Authorization, WriteDeniedReason + " Nothing was saved.");
        ContentRef exact = reference.WithVersion(VersionSelector.Unversioned).WithNativeId(NativeIdOf(node!));
        // The request carries no properties. The deltas report each value going from its made
        // value to none, matching the removal that the summary describes.
        MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(stored.Address, fenced.Item, "write", new WriteRequest(stored.Address.Workspace,
            stored.Address.Uuid, new Dictionary<string, PropertyWrite>(), [fenced.Item.ToString()], null, null, true, null), _reader.User,
            payload.Changes.Select(change => new LocalWriteDelta(change.Locale, change.Field, change.SpelledAfter, null)).ToArray(),
            cancellationToken).ConfigureAwait(false);
        MagnoliaPartInfo forgotten = part;
        // As in MakeAsync, reads are forgotten before the answer is checked.
        ForgetPart(forgotten, (sent as MutationSendResult<MutationAnswer>.Answered)?.Answer.Owner);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            return MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.Undo, "item", true);
        // Each value is reported with its removal flag set and the made value as its before side.
        ContentChangeFeed.Report(_changes, ContentChangeFeed.OwnSave(exact, payload.Changes.Select(change =>
            new ChangeFieldValue(change.FieldId, change.SpelledAfter, null, true)),
            new ChangeImage(part.Field.Name, stored.Path, Guid.Empty, part.Field.PartTypeKey, false), _changes?.BackendId));
        // The holder's new token is turned into an absent-part token, so the next replay of this
        // receipt takes the remake branch.
        ItemToken? withoutPart = answered.Answer.ItemTokenOf(payload.Workspace, payload.Holder);
        if (withoutPart == null)
            return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Undo, exact,
                new UndoAvailability.Unavailable("Magnolia confirmed the removal without naming the revision it left; reload this part."), null, null, true,
                ["Reload this part before its next save."]));
        RevisionToken revision = MagnoliaPartRevision.Absent(withoutPart);
        // Picks the export entry of the removed node by case-insensitive uuid. When there is none,
        // the next replay rebuilds the node from Changes.
        MutationExport? export = answered.Answer.Export?.FirstOrDefault(entry =>
            string.Equals(entry.Uuid, stored.Address.Uuid, StringComparison.OrdinalIgnoreCase));
        MagnoliaPartPayload undo = payload with { Kind = "magnolia-part-unmade", Export = export?.Data, Position = export?.Position };
        return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Undo, exact, new UndoAvailability.Available(revision.Value), revision, undo.Format(), true, null));
    }

    /// <summary>Puts a removed part node back under its holder from the export its removal kept.</summary>
    private async Task<MutationOutcome> ReimportAsync(ContentRef reference, MagnoliaNode? node, ItemToken holderToken,
        MagnoliaPartPayload payload, CancellationToken cancellationToken)
    {
        // Puts a removed part back by importing its export under the holder, fenced by the holder
        // token. The result is a receipt whose undo removes it again.
        MagnoliaPartInfo part = node!.Part!;
        ContentRef exact = reference.WithVersion(VersionSelector.Unversioned).WithNativeId(NativeIdOf(node));
        NodeAddress holder = part.Holder.Address;
        // An export restores a single node, so a changed holder or more than one missing step is a
        // conflict carrying the holder's revision.
        if (!holder.Equals(payload.HolderAddress) || part.Missing.Count != 1)
            return new MutationOutcome.Conflict(MagnoliaItemRevision.Of(part.Holder.Record)?.ToToken(), ContentRevisionConflictKind.Changed);
        MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(holder, holderToken, "import", new ImportRequest(holder.Workspace, holder.Uuid,
            payload.Export!, payload.Position, [holderToken.ToString()]), _reader.User,
            payload.Changes.Select(change => new LocalWriteDelta(change.Locale, change.Field, null, change.SpelledAfter)).ToArray(),
            cancellationToken).ConfigureAwait(false);
        MagnoliaPartInfo forgotten = part;
        ForgetPart(forgotten, (sent as MutationSendResult<MutationAnswer>.Answered)?.Answer.Owner);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            return MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.Undo, "item", true);
        ChangeImage image = new(part.Field.Name, string.Concat(part.Holder.Path, "/", payload.Name),
            Guid.Empty, part.Field.PartTypeKey, false);
        ContentChangeFeed.Report(_changes, ContentChangeFeed.OwnSave(exact, payload.Changes.Select(change =>
            new ChangeFieldValue(change.FieldId, null, change.SpelledAfter, false)), image, _changes?.BackendId));
        // The token is looked up for the uuid the payload recorded for the node. The export is
        // cleared in the next payload because the node exists again.
        ItemToken? token = answered.Answer.ItemTokenOf(holder.Workspace, payload.Node!);
        if (token == null)
            return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Undo, exact,
                new UndoAvailability.Unavailable("Magnolia confirmed the put-back without naming the part's revision; reload this part."), null, null, true,
                ["Reload this part before its next save."]));
        RevisionToken revision = new MagnoliaItemRevision(token, null).ToToken();
        MagnoliaPartPayload undo = payload with { Kind = "magnolia-part-made", Export = null, Position = null };
        return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Undo, exact, new UndoAvailability.Available(revision.Value), revision, undo.Format(), true, null));
    }

    /// <summary>
    /// Drops cached reads for the holder, the owner, any stored node and the node the answer named.
    /// It then drops every place along the missing steps.
    /// </summary>
    private void ForgetPart(MagnoliaPartInfo part, MutationOwner? owner)
    {
        List<Guid> nodes = new() { part.Holder.Id, part.Owner.Id };
        if (part.Stored is { } stored) nodes.Add(stored.Id);
        // The owner is added only when its "workspace:uuid" address parses and the identity cache
        // knows it.
        if (owner != null && NodeAddress.TryParse($"{owner.Workspace}:{owner.Uuid}", out NodeAddress address) &&
            _reads.Identities.Known(address) is { } moved) nodes.Add(moved);
        _reads.ForgetNodes(nodes);
        string holderPath = part.Holder.Path;
        List<string> placed = new();
        // Example: holder "/site/page" with Missing ["main","0"] forgets "/site/page/main" and
        // "/site/page/main/0".
        foreach (string name in part.Missing) { holderPath += $"/{name}"; placed.Add(holderPath); }
        if (placed.Count > 0) _reads.ForgetPlaces(part.Holder.Workspace, placed);
    }

    /// <summary>
    /// The workspace must match exactly; the uuid comparison ignores case.
    /// </summary>
    private static bool NamesNode(ItemToken token, NodeAddress address)
        => string.Equals(token.Workspace, address.Workspace, StringComparison.Ordinal) &&
           string.Equals(token.Uuid, address.Uuid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Steps: shared preconditions, then a fenced read. An absent part goes to SaveAbsentPartAsync;
    /// any other node goes through Writable and encoding, then WriteAsync. An empty patch or an
    /// encoding with no changes returns the expected token unchanged.
    /// </summary>
    public async Task<MutationOutcome> SaveAsync(ContentRef reference, FieldPatch patch, RevisionToken expected,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(expected);
        MutationOutcome? before = Before(reference, expected);
        if (before != null) return before;
        // The read may be fresh when the cached node does not match the token, so WriteAsync can
        // find the two differ.
        MagnoliaNode? node = await FencedReadAsync(reference, expected, cancellationToken).ConfigureAwait(false);
        // A part Magnolia holds no node for is written together with its missing step nodes under its holder.
        if (node?.Part is { Stored: null })
            return await SaveAbsentPartAsync(reference, node, expected, patch, cancellationToken).ConfigureAwait(false);
        MutationOutcome? rejected = Writable(node, reference, expected);
        if (rejected != null) return rejected;
        if (patch.TouchedFields.Count == 0)
            return Unchanged(reference, node!, expected, ContentOperation.Save);
        (IReadOnlyList<MagnoliaPropertyChange> changes, MutationOutcome.Rejected? refused) = await MagnoliaFieldWrites.EncodeAsync(_reads, _reader, node!, patch, reference.Locale, cancellationToken, false).ConfigureAwait(false);
        if (refused != null) return refused;
        if (changes.Count == 0)
            return Unchanged(reference, node!, expected, ContentOperation.Save, "Nothing was written: Magnolia already holds these values.");
        return await WriteAsync(reference, node!, expected, changes, ContentOperation.Save, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A replay of a save receipt: writes every Before side of the receipt's changes back.</summary>
    internal async Task<MutationOutcome> ReplayAsync(ContentRef reference, RevisionToken expected,
        MagnoliaReplayPayload payload, CancellationToken cancellationToken)
    {
        // The receipt's node must be the item that was read; each change is then turned around and
        // written as an undo.
        MutationOutcome? before = Before(reference, expected);
        if (before != null) return before;
        MagnoliaNode? read = await FencedReadAsync(reference, expected, cancellationToken).ConfigureAwait(false);
        MutationOutcome? rejected = Writable(read, reference, expected);
        if (rejected != null) return rejected;
        MagnoliaNode node = read!;
        if (!node.Address.Equals(payload.Node))
            return new MutationOutcome.Rejected(RejectionKind.Validation, "This receipt was not issued for this Magnolia item.", null);
        // A file change is reversed against the current child node of that property. A value
        // change writes its old Before and records the current value as the new Before. Example: a
        // save set title "B" over "A"; the replay writes "A" with "B" as Before, so its own
        // receipt can redo.
        MagnoliaPropertyChange[] reversed = payload.Changes.Select(change => change.File is { } file
            ? change with { File = file.Reversed(FileNodeOf(node, change.Property)) }
            : change with { Before = MagnoliaFieldWrites.WriteOf(node.Property(change.Property)), After = change.Before }).ToArray();
        return await WriteAsync(reference, node, expected, reversed, ContentOperation.Undo, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A save or a replay of one: write exactly <paramref name="changes"/>' After sides, fenced by the
    /// item's own revision named in <paramref name="expected"/>, and answer a receipt whose undo writes every
    /// Before side back.</summary>
    private async Task<MutationOutcome> WriteAsync(ContentRef reference, MagnoliaNode node, RevisionToken expected,
        IReadOnlyList<MagnoliaPropertyChange> changes, ContentOperation operation, CancellationToken cancellationToken)
    {
        // Callers reach this only after Writable has parsed the token, so parsing succeeds here.
        ContentRef exact = reference.WithVersion(VersionSelector.Unversioned).WithNativeId(NativeIdOf(node));
        MagnoliaItemRevision fencing = MagnoliaItemRevision.TryParse(expected, out var parsed) ? parsed! : null!;
        ItemToken item = fencing.Item;
        // A page's revision carries a composition, so pages are handled separately when the new
        // revision is read and when a conflict is refreshed.
        bool page = node.Kind == MagnoliaNodeKind.Page;
        // File changes (MagnoliaFileChange) travel beside the property batch.
        Dictionary<string, PropertyWrite> properties = changes.Where(change => change.File == null).ToDictionary(change => change.Property, change => change.After, StringComparer.Ordinal);
        Dictionary<string, FileWrite> files = changes.Where(change => change.File != null).ToDictionary(change => change.Property, change => change.File!.After, StringComparer.Ordinal);
        // Only a save onto the state that was read names the values it replaced.
        bool stated = ReadsFenced(node, expected);
        IReadOnlyList<LocalWriteDelta>? deltas = stated
            ? changes.Select(change => new LocalWriteDelta(change.Locale, change.Field, change.SpelledBefore, change.SpelledAfter)).ToArray()
            : null;
        MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(node.Address, item, "write", new WriteRequest(node.Address.Workspace,
            node.Address.Uuid, properties, [item.ToString()], Files: files.Count == 0 ? null : files), _reader.User, deltas, cancellationToken).ConfigureAwait(false);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            // On a "Changed" refusal the node's reads are forgotten, so the next load sees
            // Magnolia's current state.
            if (sent is MutationSendResult<MutationAnswer>.Refused refused && refused.Refusal.Is("Changed"))
                Forget(node, null);
            MutationOutcome outcome = MagnoliaWriteAnswers.Of(sent, exact, operation, "item", !page);
            // A page conflict that came without a revision is given the revision of a fresh read,
            // when one can be read.
            if (page && outcome is MutationOutcome.Conflict conflict && conflict.CurrentRevision == null &&
                conflict.Kind == ContentRevisionConflictKind.Changed &&
                await _reads.FreshAsync(_reader, node.Address, cancellationToken).ConfigureAwait(false) is { } moved &&
                MagnoliaItemRevision.Of(moved.Record) is { } revision)
                return new MutationOutcome.Conflict(revision.ToToken(), conflict.Kind);
            return outcome;
        }
        // Reads are dropped only after a successful answer or a "Changed" refusal.
        Forget(node, answered.Answer.Owner);
        // Without a new revision no undo can be fenced, and the user is told to reload.
        MagnoliaItemRevision? after = MagnoliaItemRevision.Of(answered.Answer, node.Address, page);
        if (after == null)
            return new MutationOutcome.Succeeded(new MutationReceipt(operation, exact,
                new UndoAvailability.Unavailable("Magnolia confirmed the save without naming its new revision, so its undo cannot be fenced."), null, null, true,
                ["Magnolia confirmed the save without naming the item's new revision: reload before the next save."]));
        RevisionToken token = after.ToToken();
        ChangeImage touched = new(node.Name, node.Path, Guid.Empty, _reads.Types.TypeOf(node).Key, page);
        // With known Before values the feed gets a field-level own save; otherwise it gets only
        // the item's coordinate.
        ContentChangeFeed.Report(_changes, stated
            ? ContentChangeFeed.OwnSave(exact, changes.Select(change => new ChangeFieldValue(change.FieldId, change.SpelledBefore, change.SpelledAfter, change.Removes)), touched, _changes?.BackendId)
            // Without the replaced values, only the coordinate is reported.
            : new ChangeNotice(exact.ToAddress(), exact.Locale, null, ContentChangeKind.Saved,
                new ChangeObservation(ChangeOrigin.Local, null, touched), _changes?.BackendId));
        string[] confirmed = answered.Recovered
            ? ["Magnolia's answer to this save was lost on the way; Ixrovik asked Magnolia and it confirmed the save."]
            : [];
        // The new token is still returned, so the next save can be fenced even though no undo is
        // offered.
        if (!stated)
            return new MutationOutcome.Succeeded(new MutationReceipt(operation, exact,
                new UndoAvailability.Unavailable("Magnolia's values before this save could not be read in the state it was saved on, so an undo could restore other values."), token, null, true, confirmed));
        // A replaced or removed upload cannot be put back, so the undo is refused even though the
        // token is known.
        if (changes.Any(change => change.File?.Before != null))
            return new MutationOutcome.Succeeded(new MutationReceipt(operation, exact, new UndoAvailability.Unavailable(FileNotKeptReason), token, null, true, confirmed));
        // The undo payload holds every change; ReplayAsync writes each Before side back.
        return new MutationOutcome.Succeeded(new MutationReceipt(operation, exact, new UndoAvailability.Available(token.Value), token,
            MagnoliaReplayPayload.Of(node.Address, reference.Locale, changes).Format(), true, confirmed));
    }

    /// <summary>A read of <paramref name="reference"/> under <paramref name="expected"/>: the item as read when it
    /// matches the fence, else a part's reads are forgotten and read again, and any other node is read fresh.</summary>
    private async Task<MagnoliaNode?> FencedReadAsync(ContentRef reference, RevisionToken expected, CancellationToken cancellationToken)
    {
        // The first read may come from the cache.
        MagnoliaNode? node = await _reads.ItemAsync(_reader, reference.ItemId, reference.Locale, cancellationToken).ConfigureAwait(false);
        // A null node or a node matching the token is returned as read.
        if (node == null || ReadsFenced(node, expected)) return node;
        MagnoliaPartInfo? part = node.Part;
        if (part != null)
        {
            // For a part, the stored node, the holder and, when the part has an address, its place
            // are forgotten. The item is then read again through the same path.
            Guid[] stored = part.Stored != null ? [part.Stored.Id] : [];
            _reads.ForgetNodes([.. stored, part.Holder.Id]);
            if (part.Address != null) _reads.ForgetPlaces(part.Holder.Workspace, new[] { $"{part.Holder.Path}/{string.Join('/', part.Missing)}" });
            return await _reads.ItemAsync(_reader, reference.ItemId, reference.Locale, cancellationToken).ConfigureAwait(false);
        }
        // Any other node is read fresh by its address.
        return await _reads.FreshAsync(_reader, node.Address, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Whether the node read matches <paramref name="expected"/>: the same item revision, or for a part
    /// Magnolia holds no node for, its holder's revision.</summary>
    private static bool ReadsFenced(MagnoliaNode node, RevisionToken expected)
    {
        // Compares only the Own component of the current token with that of the expected token.
        if (MagnoliaItemRevision.TryParse(expected, out MagnoliaItemRevision? seen)
            && MagnoliaItemRevision.Of(node.Record) is { } current
            && string.Equals(current.Item.Own, seen!.Item.Own, StringComparison.Ordinal))
            return true;
        MagnoliaPartInfo? part = node.Part;
        // An absent part matches when the holder's current Item string equals the Item of the
        // absent-part token.
        return part is { Stored: null } && MagnoliaPartRevision.TryParseAbsent(expected, out ItemToken full) &&
               MagnoliaItemRevision.Of(part.Holder.Record) is { } holder &&
               string.Equals(holder.Item.Item, full.Item, StringComparison.Ordinal);
    }

    /// <summary>Before-conditions every write shares: an exact coordinate of this mount in one of its languages,
    /// a real item, a linked Magnolia person, and a well-formed revision token.</summary>
    private MutationOutcome? Before(ContentRef reference, RevisionToken expected)
    {
        // Checks run in a fixed order, and the first failure is returned: moving selector, store,
        // named locale, declared locale, root, linked person, then token shape.
        if (reference.IsMoving)
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, "A write names an exact coordinate; reload and save against the selector the view answered with.");
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId))
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, "This coordinate does not belong to this Magnolia mount.");
        if (!ContentRefGate.NamesLocale(reference))
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, "A Magnolia site has no unnamed language to write in; name one of its languages (a shared value is written in any of them).");
        if (!_reads.Schema.Declares(reference.Locale))
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, $"This Magnolia site has no language '{reference.Locale}'.");
        if (_reads.Roots.IsRoot(reference.ItemId))
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, "A workspace of the Magnolia site has no fields to write.");
        if (!_reader.Reads)
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Authorization, NoPersonReason + " Nothing was saved.");
        // A part Magnolia holds no node for is fenced by its holder's revision (MagnoliaPartRevision).
        if (MagnoliaPartRevision.TryParseAbsent(expected, out _)) return null;
        if (!MagnoliaItemRevision.TryParse(expected, out var parsed))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        // A node already known for this item must be the one the token names.
        NodeAddress? known = _reads.Identities.Known(reference.ItemId);
        // When no node is yet known for the item id, any well-formed item token passes this step.
        if (known != null && !parsed!.Names(known)) return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        return null;
    }

    private MutationOutcome? Writable(MagnoliaNode? node, ContentRef reference, RevisionToken expected)
    {
        // A null node covers both a deleted item and one the user may not read.
        if (node == null)
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, "This item no longer exists in Magnolia, or your Magnolia user may not read it. Nothing was saved.");
        if (!IsItem(node))
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, "This Magnolia node has no fields of its own to write.");
        // The token names this node, and carries a composition exactly when the node is a page.
        if (!MagnoliaItemRevision.TryParse(expected, out var parsed) || !parsed!.Names(node.Address) ||
            (parsed.Composition != null) != (node.Kind == MagnoliaNodeKind.Page))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
        // Missing access data counts as denied.
        if (node.Record.Access?.Write != true)
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Authorization, WriteDeniedReason + " Nothing was saved.");
        // Another language's part is not this language's to write.
        string? otherLanguage = OtherLocaleReason(node, reference.Locale);
        if (otherLanguage != null)
            return MagnoliaWriteAnswers.Refuse(RejectionKind.Structural, otherLanguage + " Nothing was saved.");
        return null;
    }

    /// <summary>
    /// The expected token is returned as the receipt's revision because nothing changed. The native
    /// id here is the node's address text, not NativeIdOf.
    /// </summary>
    private static MutationOutcome Unchanged(ContentRef reference, MagnoliaNode node, RevisionToken expected, ContentOperation operation, string warning = "Nothing was written: the save named no field.")
        => new MutationOutcome.Succeeded(new MutationReceipt(operation, reference.WithVersion(VersionSelector.Unversioned).WithNativeId(node.Address.ToString()),
            new UndoAvailability.Unavailable("This save changed nothing, so there is nothing to undo."), expected, null, true,
            [warning]));

    /// <summary>
    /// Finds the child node named like the property. It answers its "workspace:uuid" address, or
    /// null when there is no such child or its uuid does not parse.
    /// </summary>
    private static string? FileNodeOf(MagnoliaNode node, string name)
    {
        NodeChild? file = (node.Record.Children ?? Array.Empty<NodeChild>()).FirstOrDefault(child => child.Name == name);
        if (file == null || !Guid.TryParse(file.Uuid, out Guid uuid)) return null;
        return NodeAddress.Of(node.Workspace, uuid).ToString();
    }

    /// <summary>Forget the reads a write changed: the written node, and for a part its holder, owner and stored
    /// node, and the owner the answer named.</summary>
    private void Forget(MagnoliaNode node, MutationOwner? owner)
    {
        // Drops the written node and, for a part, its holder, owner and stored node. It also drops
        // the node the answer named as owner when the identity cache knows it.
        List<Guid> nodes = new() { node.Id };
        if (node.Part is { } part)
        {
            nodes.Add(part.Holder.Id);
            nodes.Add(part.Owner.Id);
            if (part.Stored is { } stored) nodes.Add(stored.Id);
        }
        if (owner != null && NodeAddress.TryParse($"{owner.Workspace}:{owner.Uuid}", out NodeAddress address) &&
            _reads.Identities.Known(address) is { } moved) nodes.Add(moved);
        _reads.ForgetNodes(nodes);
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Codecs.RichText;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Changes;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The editable backend over a mounted Umbraco installation: editing views of its documents, blocks
/// and media, and saves and undo replays sent as fenced patches through the ixrovik.umbraco package.
/// A write whose outcome is unknown bars the document's lane; without the package the mount is read-only.
/// </summary>
internal sealed class UmbracoEditableContent : IEditableContent, IContentBackendDeclaration
{
    /// <summary>
    /// Upper bound on the distinct picked media HoldPickedMediaAsync reads before a save; further
    /// asset references in the patch are not read ahead.
    /// </summary>
    internal const int MaxPickedMediaReads = 50;

    /// <summary>The reason an item's editing view gives when the ixrovik.umbraco package is not installed.</summary>
    public const string PackageMissingReason = "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.";

    /// <summary>What a media item's editing view says instead of field shapes: the routes edit the item's own blob and name, not any of its type's properties.</summary>
    public const string MediumFieldsReason = "A media item's own fields are edited in Umbraco, not here. Media are uploaded, replaced and deleted here, and shown through the image and media fields of pages.";

    /// <summary>Why a write the installation confirmed but whose answer was lost is fenced: Umbraco may hold the edit, and nothing more is sent until a reload settles which value the item carries.</summary>
    public const string BarredReason = "An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.";

    private readonly UmbracoStoreReads _reads;
    private readonly UmbracoReader _reader;
    private readonly Func<StoreOperationCapabilities> _capabilities;
    private readonly UmbracoWriterRights _writers;
    /// <summary>
    /// One lane per document key: writes to the same document are serialized, and a lane whose
    /// earlier write has an unknown outcome is barred.
    /// </summary>
    private readonly ItemWriteLanes<Guid> _lanes;
    private readonly ContentChangeFeed? _changes;
    private readonly UmbracoLanguage _defaultLanguage;
    /// <summary>
    /// Passed through unchanged to UmbracoSharedFields.ReasonFor, both for the editing view's
    /// shared-field reason and for the write path; null leaves the choice to that call.
    /// </summary>
    private readonly bool? _sharedValuesFromAnyLanguage;
    /// <summary>
    /// Filled on the first read of Capabilities, so the capabilities delegate runs at most once per
    /// instance.
    /// </summary>
    private StoreOperationCapabilities? _declared;

    internal UmbracoEditableContent(
        UmbracoStoreReads reads,
        UmbracoReader reader,
        IReadOnlyList<UmbracoLanguage> languages,
        Func<StoreOperationCapabilities> capabilities,
        UmbracoWriterRights? writers = null,
        ItemWriteLanes<Guid>? lanes = null,
        ContentChangeFeed? changes = null,
        bool? sharedValuesFromAnyLanguage = null)
    {
        // Assigned before the null checks; this is harmless because a throw below discards the
        // whole instance.
        _sharedValuesFromAnyLanguage = sharedValuesFromAnyLanguage;
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _writers = writers ?? new UmbracoWriterRights(null);
        _lanes = lanes ?? new ItemWriteLanes<Guid>();
        _changes = changes;
        ArgumentNullException.ThrowIfNull(languages);
        // Zero or several defaults are both refused here, so the Single call below cannot throw.
        if (languages.Count(l => l.IsDefault) != 1)
        {
            throw new ArgumentException("An Umbraco installation declares exactly one default language.", nameof(languages));
        }

        // Keeps the installation's language order; IsDefault carries over, so exactly one locale
        // is marked default.
        Locales = languages.Select(l => new ContentStoreLocale(l.IsoCode, l.Name, l.IsDefault)).ToList();
        _defaultLanguage = languages.Single(l => l.IsDefault);
        DefaultLocale = _defaultLanguage.IsoCode;
        BackendId = UmbracoStoreIds.BackendIdFor(reads.StoreId);
    }

    /// <summary>A mounted Umbraco installation's operation set: nothing without the ixrovik.umbraco package, and what the package adds beside it.</summary>
    internal static IReadOnlyList<StoreOperationCapability> OperationsFor(bool packagePresent)
    {
        // Without the package even Save and Undo are absent, which makes the mount read-only at
        // the capability level, in line with PackageMissingReason.
        if (!packagePresent)
        {
            return Array.Empty<StoreOperationCapability>();
        }

        // The package's routes confirm through receipts: a save names its new revision, so its undo
        // is fenced too.
        var operations = new List<StoreOperationCapability>
        {
            new(ContentOperation.Save, OperationGuarantee.Atomic),
            new(ContentOperation.Undo, OperationGuarantee.Atomic),
        };
        // The package-backed families are appended after Save and Undo, so both of those always
        // lead the list when the package is present.
        operations.AddRange(UmbracoContentComposition.DeclaredOperations);
        operations.AddRange(UmbracoMutations.Declared);
        operations.AddRange(UmbracoPublishing.Declared);
        operations.AddRange(UmbracoContentMedia.Declared);
        return operations;
    }

    /// <summary>The mounted store's backend id, derived from its store id.</summary>
    public string BackendId { get; }

    internal string StoreId => _reads.StoreId;

    /// <summary>
    /// Cached on first use; later changes to what the delegate would return are not seen by this
    /// instance.
    /// </summary>
    public StoreOperationCapabilities Capabilities => _declared ??= _capabilities();

    public string DefaultLocale { get; }

    public IReadOnlyList<ContentStoreLocale> Locales { get; }

    public string? NativeName => null;

    public ContentVersioning Versioning => ContentVersioning.Versioned;

    public bool ChangesCoverLocalWrites => false;

    public ContentListingReach ListingReach => ContentListingReach.Complete;

    public ContentPageLayouts PageLayouts => ContentPageLayouts.Composed;

    public ContentChildOrder ChildOrder => ContentChildOrder.Native;

    /// <summary>The mount's per-document write lanes.</summary>
    internal ItemWriteLanes<Guid> Lanes => _lanes;

    public VersionSelector SelectorForPersistedVersion(int persistedVersion) =>
        UnversionedSelectors.ForPersistedVersion(persistedVersion);

    public int PersistedVersionOf(VersionSelector selector) => UnversionedSelectors.PersistedVersionOf(selector);

    public Task<EditingView?> LoadForEditingAsync(ContentRef reference, CancellationToken cancellationToken = default) =>
        LoadForEditingAsync(reference, EditingViewOptions.Default, cancellationToken);

    public async Task<EditingView?> LoadForEditingAsync(ContentRef reference, EditingViewOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(options);
        // Root containers have no fields, so they get no editing view, the same as refs from other
        // stores or languages this site does not declare.
        if (!Addressable(reference) || UmbracoStoreIds.IsRoot(reference.ItemId))
        {
            // A foreign store's ref or language answers null, not a mis-answer.
            return null;
        }

        // The reader is copied once, so every read for this view goes through the same reader and
        // its key.
        var reader = _reader;
        // The item whose fields are read, the document bearing the view, and the block the item sits in.
        var target = await ViewTargetAsync(reader, reference, options.ForSaveAgainst, cancellationToken).ConfigureAwait(false);
        if (target is null)
        {
            return null;
        }

        var (item, document, block) = target.Value;
        // A medium is read again through the package, which also names the medium's own revision.
        long? mediumRevision = null;
        // Only a plain media reference is re-read; a block never takes this path, even one whose
        // item is media-kind.
        if (block is null && item.Kind == UmbracoItemKind.Media && _reads.PackagePresent)
        {
            var (medium, summaryRevision) = await _reads.MediumWithRevisionAsync(reader, item.Id, cancellationToken).ConfigureAwait(false);
            // A medium that is unreadable, trashed or has no snapshot answers "gone", the same as
            // a missing document.
            if (medium is not { Decision: UmbracoReadDecision.Readable, IsTrashed: false, Snapshot: not null })
            {
                return null;
            }

            // The medium stands in as both item and document, so the revision token below names
            // the medium's own key.
            item = medium;
            document = medium;
            mediumRevision = summaryRevision;
        }

        var type = _reads.Types.Find(item.TypeId);
        // The final argument is computed only when the type has at least one property that does
        // not vary by culture; otherwise no shared-field reason is needed.
        var fields = UmbracoFieldProjection.FieldsOf(
            item,
            _reads.Types,
            _reads.StoreId,
            reference.Locale,
            options.IncludeNativeValues,
            options.IncludeValueOrigins,
            false, // a shared value in a field's own coordinate is an annotation on that field, not the stale-coordinate caution
            type is not null && type.Properties.Any(p => !p.VariesByCulture) ? await SharedFieldsReasonAsync(reader, reference.Locale, cancellationToken).ConfigureAwait(false) : null);
        // Checked after the projection because FieldsOf is handed _reads.Types, not the resolved
        // type, and may itself answer null.
        if (type is null || fields is null)
        {
            return null;
        }

        // The keys the next read needs are held: the item's chain for a document, the block and its
        // document otherwise.
        if (block is null)
        {
            var chain = _reads.Chain(reader, item) ?? Array.Empty<Guid>();
            // The chain ends with the item itself, so the next read of this document finds its
            // ancestors and the document already held.
            ContentPrefetch.Hold(_reads.StoreId, chain.Append(item.Id));
        }
        else
        {
            ContentPrefetch.Hold(_reads.StoreId, new[] { item.Id, document.Id });
        }

        // The write token names the document's revision; the medium's own revision is the entry token
        // only when there is no write token.
        var revisionToken = _reads.PackagePresent && document.Snapshot?.Revision is { } revision
            ? UmbracoRevisionTokens.Issue(document.Id, revision)
            : null;
        // A medium's revision yields a token only when it was read through the package above;
        // otherwise itemToken stays null.
        var itemToken = mediumRevision is { } itemRevision ? UmbracoRevisionTokens.Issue(item.Id, itemRevision) : null;
        // The view answers at the exact unversioned coordinate with the native id, so a save can
        // name the same address.
        var reference2 = reference.WithVersion(VersionSelector.Unversioned).WithNativeId(UmbracoStoreIds.NativeIdOf(item.Id));
        var schema = new ContentSchemaSummary(type.Key, type.Name);
        var capabilities = Capabilities.Declared;
        var writesRevisionToken = revisionToken;
        // A revision token means the view is writable with no reason. Without one, a
        // package-present medium gets MediumFieldsReason, and every other case is treated as the
        // package being absent.
        var reason = revisionToken is not null
            ? null
            : _reads.PackagePresent && item.Kind == UmbracoItemKind.Media
                ? MediumFieldsReason
                : PackageMissingReason;
        // Only one of the two tokens is ever set: the write token wins, and the medium's entry
        // token is used only for media views, which have no write token.
        var entry = revisionToken is null ? itemToken : null;
        // Blocks carry no name of their own and no parent in the tree, so both stay null for a
        // block view.
        var name = block is null ? item.NameFor(reference.Locale, DefaultLocale) : null;
        var parentId = block is null && item.ParentKnown ? item.ParentId : null;

        return new EditingView(
            reference2,
            schema,
            fields,
            capabilities,
            revision: writesRevisionToken,
            backendId: BackendId,
            readOnlyReason: reason,
            uncheckedReason: null,
            readRevision: entry,
            itemName: name,
            itemParentId: parentId);
    }

    private async Task<string?> SharedFieldsReasonAsync(UmbracoReader reader, string locale, CancellationToken cancellationToken)
    {
        // Only a non-default coordinate answers for shared values.
        if (string.Equals(locale, DefaultLocale, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return UmbracoSharedFields.ReasonFor(await _writers.OfAsync(reader, cancellationToken).ConfigureAwait(false), locale, _defaultLanguage, _sharedValuesFromAnyLanguage);
    }

    /// <summary>
    /// The item whose fields an editing view reads, the document whose answer the view answers for, and
    /// the block the item sits in (null when the reference names a plain document). A key that names
    /// neither a document nor a placed block answers null: the item is gone.
    /// </summary>
    private async Task<(UmbracoItem Item, UmbracoItem Document, UmbracoBlockPlace? Block)?> ViewTargetAsync(
        UmbracoReader reader, ContentRef reference, RevisionToken? forSave, CancellationToken cancellationToken)
    {
        var id = reference.ItemId;
        // Checked first: a key already known as a block resolves through its document, never as a
        // document id.
        var place = _reads.Blocks.DocumentOf(id);
        if (place is not null)
        {
            return await BlockTargetAsync(reader, place.Value, id, reference.Locale, forSave, cancellationToken).ConfigureAwait(false);
        }

        var document = await DocumentForViewAsync(reader, id, forSave, cancellationToken).ConfigureAwait(false);
        if (document is not null)
        {
            return (document, document, null);
        }

        // Neither a document nor a known block: the package is asked where the block is placed.
        place = await PlaceBlockAsync(reader, id, cancellationToken).ConfigureAwait(false);
        // Reached only when the key was neither a known block nor a readable document; without the
        // package, PlaceBlockAsync answers null, so the view is "gone".
        return place is null ? null : await BlockTargetAsync(reader, place.Value, id, reference.Locale, forSave, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(UmbracoItem Item, UmbracoItem Document, UmbracoBlockPlace Block)?> BlockTargetAsync(
        UmbracoReader reader, Guid documentId, Guid blockKey, string locale, RevisionToken? forSave, CancellationToken cancellationToken)
    {
        var document = await DocumentForViewAsync(reader, documentId, forSave, cancellationToken).ConfigureAwait(false);
        if (document is null)
        {
            return null;
        }

        var place = UmbracoBlockPlaces.Locate(document, blockKey, locale, _reads.Types);
        if (place is null)
        {
            return null;
        }

        // The element type is loaded before the exposure check, because that check reads the
        // type's variation.
        await _reads.Types.EnsureAsync(new[] { place.ElementTypeId }, Array.Empty<Guid>(), true, cancellationToken).ConfigureAwait(false);
        // A block not exposed in the view's language is unreachable upstream, so its view answers "gone".
        if (!UmbracoBlockPlaces.ExposedIn(place, locale, DefaultLocale, _reads.Types))
        {
            return null;
        }

        return (UmbracoBlockPlaces.ItemOf(place), document, place);
    }

    /// <summary>
    /// The revision an editing view reads: an entry token names its document's revision, so the view's
    /// projection and write step see the exact revision the editor started from; without one (or
    /// without the package) the current item is read.
    /// </summary>
    private async Task<UmbracoItem?> DocumentForViewAsync(UmbracoReader reader, Guid documentId, RevisionToken? forSave, CancellationToken cancellationToken)
    {
        UmbracoItem? document;
        if (forSave is not null && _reads.PackagePresent)
        {
            // A token is used only when it names this same document; a token naming any other
            // document is ignored, as if none were given.
            document = UmbracoRevisionTokens.TryRead(forSave, out var tokenDocument, out var tokenRevision) && tokenDocument == documentId
                ? _reads.Snapshots.At(reader.Key, documentId, tokenRevision)
                : null;
            // A token the store cannot answer (one it never issued) falls back to the current read: the
            // view then serves what the item is NOW, and the following save's fence names what it holds.
            document ??= await _reads.ReadFreshAsync(reader, documentId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            document = await _reads.ItemAsync(reader, documentId, cancellationToken).ConfigureAwait(false);
        }

        // Trashed, unreadable or snapshot-less documents all answer null, so callers treat each of
        // them as gone.
        return document is { Decision: UmbracoReadDecision.Readable, IsTrashed: false, Snapshot: not null } ? document : null;
    }

    // A block's content key outside the known blocks, answered by the package's parts route;
    // unavailable without the package, and a key bound to more than one document answers none.
    private async Task<Guid?> PlaceBlockAsync(UmbracoReader reader, Guid key, CancellationToken cancellationToken)
    {
        // A key already seen in more than one document is not asked about again; it stays
        // unresolved.
        if (!_reads.PackagePresent || _reads.Blocks.IsAmbiguous(key))
        {
            return null;
        }

        try
        {
            IReadOnlyList<Guid> documents;
            // Every document returned is noted, even when several are, so a later lookup can tell
            // the key is ambiguous.
            documents = (await reader.Gateways.Package.GetPartsAsync(new[] { key }, cancellationToken).ConfigureAwait(false)).DocumentsOf(key);
            foreach (var document in documents)
            {
                _reads.Blocks.Note(document, key);
            }

            // More than one document answers null, just as none does: a write must never guess
            // which page it addresses.
            return documents.Count == 1 ? documents[0] : null;
        }
        catch (UmbracoRefusedException refused) when (refused.Kind is UmbracoRefusalKind.Forbidden or UmbracoRefusalKind.LinkBroken)
        {
            return null;
        }
    }

    private bool Addressable(ContentRef reference) =>
        ContentRefGate.Serves(_reads.StoreId, reference) && _reads.Locales.Contains(reference.Locale, StringComparer.OrdinalIgnoreCase);

    public async Task<MutationOutcome> SaveAsync(ContentRef reference, FieldPatch patch, RevisionToken expected, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(expected);
        // The media the patch picks are read before the write, so their types are known when encoding.
        await HoldPickedMediaAsync(patch, cancellationToken).ConfigureAwait(false);
        return await WriteAsync(reference, expected, ContentOperation.Save, cancellationToken, (target, shared) =>
            UmbracoFieldWrites.Encode(target, patch, reference.Locale, _reads.StoreId, _reads.Types, MediaTypeAliasOf, shared)).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts an item's fields back to the values a journaled save replaced (the Undo route): every recorded
    /// value is put back through the current codecs. A rich-text field is put back through the codec's
    /// replay over what the page now stores; a field that can no longer be put back refuses the whole undo.
    /// </summary>
    internal Task<MutationOutcome> ReplayAsync(ContentRef reference, RevisionToken expected, UmbracoReplayPayload payload, CancellationToken cancellationToken) =>
        WriteAsync(reference, expected, ContentOperation.Undo, cancellationToken, (target, _) =>
        {
            var writes = new List<(UmbracoPropertyInfo Property, JsonNode? Stored)>();
            foreach (var write in payload.Fields)
            {
                var property = target.Type.Property(write.FieldId);
                if (property is null)
                {
                    // The type no longer declares the property: there is no path to put the value back
                    // through, so the undo is refused.
                    return (null, new MutationOutcome.Rejected(
                        MutationOutcome.RejectionKind.Structural,
                        $"'{write.Name}' is no longer a field of this item, so the change cannot be undone. Nothing was written.",
                        new[] { new FieldRejection(write.Name, $"'{write.Name}' is no longer a field of this item.") }));
                }

                var shape = _reads.Types.ShapeOf(property);
                if (shape is not null && shape.Role == UmbracoFieldRole.RichText)
                {
                    // Rich text is not restored verbatim: the stored before-value is replayed over
                    // what the page holds now, and the codec may refuse.
                    var replay = UmbracoRichTextCodec.Replay(
                        write.Before is { } snapshot ? JsonDocument.Parse(snapshot).RootElement.Clone() : null,
                        UmbracoFieldWrites.StoredOf(target, property, reference.Locale),
                        _reads.StoreId);
                    if (!replay.IsWritable)
                    {
                        return (null, new MutationOutcome.Rejected(
                            MutationOutcome.RejectionKind.Structural,
                            $"'{write.Name}' cannot be put back as it was: {replay.Refusal}. Nothing was written.",
                            new[] { new FieldRejection(write.Name, replay.Refusal!) }));
                    }

                    writes.Add((property, replay.Value));
                    continue;
                }

                // A null Before writes a null stored value, clearing the field back to empty.
                var stored = write.Before is null ? null : JsonNode.Parse(write.Before);
                writes.Add((property, stored));
            }

            return (writes, null);
        }, payload);

    private async Task<MutationOutcome> WriteAsync(
        ContentRef reference,
        RevisionToken expected,
        ContentOperation operation,
        CancellationToken cancellationToken,
        Func<UmbracoWriteTarget, string?,
            (IReadOnlyList<(UmbracoPropertyInfo Property, JsonNode? Stored)>? Writes, MutationOutcome.Rejected? Refusal)> encode,
        UmbracoReplayPayload? payload = null)
    {
        // The guards run before any network call. Their order decides which reason the caller sees
        // when several apply.
        if (reference.IsMoving)
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, "A write names an exact coordinate; reload and save against the selector the view answered with.");
        }

        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId))
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, "This coordinate does not belong to this Umbraco mount.");
        }

        // An Umbraco site has no unnamed language, so a write names one of its languages.
        if (!ContentRefGate.NamesLocale(reference))
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, "An Umbraco site has no unnamed (invariant) language to write in; name one of its languages (a shared value is written in any of them).");
        }

        if (!_reads.Locales.Contains(reference.Locale, StringComparer.OrdinalIgnoreCase))
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, $"This Umbraco site has no language '{reference.Locale}'.");
        }

        if (UmbracoStoreIds.IsRoot(reference.ItemId))
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, "A root container of the Umbraco tree has no fields to write.");
        }

        if (!_reads.PackagePresent)
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, PackageMissingReason);
        }

        // A token this store cannot read is reported as a moved revision, not an error, so the
        // caller reloads.
        if (!UmbracoRevisionTokens.TryRead(expected, out var tokenDocument, out var revision))
        {
            // Not one of this store's tokens: the caller's expected token no longer names the content.
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
        }

        var reader = _reader;
        Guid documentId;
        Guid? blockKey = null;
        string? shared;
        {
            try
            {
                // Which document the addressed item answers to: the reference's own document, or a block
                // that belongs to it.
                if (_reads.Blocks.DocumentOf(reference.ItemId) is { } placed)
                {
                    documentId = placed;
                    blockKey = reference.ItemId;
                }
                else if (tokenDocument == reference.ItemId)
                {
                    documentId = reference.ItemId;
                }
                else if (await PlaceBlockAsync(reader, reference.ItemId, cancellationToken).ConfigureAwait(false) is { } found)
                {
                    // A block not known yet: the package is asked once which document places it.
                    documentId = found;
                    blockKey = reference.ItemId;
                }
                else
                {
                    // The key names no block the holder knows of and not the token's document: the item moved.
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
                }

                // Holds for a block placed under a document other than the one the token names;
                // the token then fences the wrong document.
                if (tokenDocument != documentId)
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
                }

                // The writer's groups must allow the write; otherwise the save is refused before the wire.
                var writers = await _writers.OfAsync(reader, cancellationToken).ConfigureAwait(false);
                // The language right is checked before Update, so an account lacking both is told
                // about the language first.
                if (!writers.MayWriteLocale(reference.Locale))
                {
                    return Refuse(MutationOutcome.RejectionKind.Authorization, $"Your Umbraco account may not edit content in {reference.Locale} (its user groups do not allow that language). Nothing was saved.");
                }

                if (!UmbracoWriterRights.MayUpdate(writers))
                {
                    return Refuse(MutationOutcome.RejectionKind.Authorization, "Your Umbraco account may not edit content (its user groups do not grant Update). Nothing was saved.");
                }

                shared = UmbracoSharedFields.ReasonFor(writers, reference.Locale, _defaultLanguage, _sharedValuesFromAnyLanguage);
            }
            catch (UmbracoRefusedException refused)
            {
                return BeforeWrite(refused);
            }
            // Entering the lane waits for earlier writes to the same document. It comes after the
            // rights checks, so a refused write never queues behind others.
            using var lane = await _lanes.EnterAsync(documentId, cancellationToken).ConfigureAwait(false);
            // Once barred, the lane refuses every write until the mount is reconnected, as
            // BarredReason says.
            if (lane.IsBarred)
            {
                return Refuse(MutationOutcome.RejectionKind.Structural, BarredReason);
            }

            UmbracoWriteTarget target;
            IReadOnlyList<(UmbracoPropertyInfo Property, JsonNode? Stored)>? writes;
            UmbracoWritePlan plan;
            try
            {
                // The write is computed over the exact revision the document held when the token was
                // issued, so a concurrent save fences at send instead of overwriting.
                var document = _reads.Snapshots.At(reader.Key, documentId, revision);
                if (document is null)
                {
                    // Not cached (a token this holder never answered, or one aged out): read the live
                    // document once.
                    document = await _reads.ReadFreshAsync(reader, documentId, cancellationToken).ConfigureAwait(false);
                    if (document is null || document.IsTrashed)
                    {
                        return Refuse(MutationOutcome.RejectionKind.Structural, "This page no longer exists in Umbraco (or is in the recycle bin). Nothing was saved.");
                    }

                    if (document.Decision != UmbracoReadDecision.Readable || document.Snapshot is null)
                    {
                        return Refuse(MutationOutcome.RejectionKind.Authorization, "Your Umbraco account may not read this page, so it may not save it.");
                    }

                    if (document.Snapshot.Revision is not { } liveRevision)
                    {
                        return Refuse(MutationOutcome.RejectionKind.Structural, PackageMissingReason);
                    }

                    // The live document has moved past the token's revision, so a stale conflict
                    // is returned carrying a fresh token the caller can retry with.
                    if (liveRevision != revision)
                    {
                        return new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(documentId, liveRevision), ContentRevisionConflictKind.Changed);
                    }
                }

                if (blockKey is { } key)
                {
                    var place = UmbracoBlockPlaces.Locate(document, key, reference.Locale, _reads.Types);
                    if (place is null)
                    {
                        // Gone from the page, or held on it only in another language.
                        return !UmbracoBlockPlaces.HoldsAnywhere(document, key)
                            ? new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(documentId, revision), ContentRevisionConflictKind.Changed)
                            : Refuse(MutationOutcome.RejectionKind.Structural, $"This block is not on the page in {reference.Locale}. Nothing was saved.");
                    }

                    await _reads.Types.EnsureAsync(new[] { place.ElementTypeId }, Array.Empty<Guid>(), true, cancellationToken).ConfigureAwait(false);
                    if (_reads.Types.Find(place.ElementTypeId) is not { } blockType)
                    {
                        return Refuse(MutationOutcome.RejectionKind.Structural, "The block's element type could not be read. Nothing was saved.");
                    }

                    // A block the target language does not expose is unreachable upstream, so the write
                    // fails here, before the wire.
                    if (!UmbracoBlockPlaces.ExposedIn(place, reference.Locale, DefaultLocale, _reads.Types))
                    {
                        return Refuse(
                            MutationOutcome.RejectionKind.Structural,
                            $"Umbraco does not show this block in {reference.Locale} (it is not exposed for that language), so it has no fields to save there. Nothing was saved.");
                    }

                    target = new UmbracoWriteTarget(document, place, UmbracoBlockPlaces.ItemOf(place), blockType);
                }
                else
                {
                    if (_reads.Types.Find(document.TypeId) is not { } pageType)
                    {
                        return Refuse(MutationOutcome.RejectionKind.Structural, "The page's document type could not be read. Nothing was saved.");
                    }

                    target = new UmbracoWriteTarget(document, null, document, pageType);
                }

                // The encoder runs inside the lane and the try, so a refusal it raises maps
                // through BeforeWrite and never reaches the wire.
                var (encoded, refusal) = encode(target, shared);
                writes = encoded;
                if (refusal is not null)
                {
                    return refusal;
                }

                // Reached only when refusal is null, and both encoders then return a non-null
                // list, so the ! holds.
                plan = UmbracoFieldWrites.Plan(target, writes!, reference.Locale, _reads.Types);
            }
            catch (UmbracoRefusedException refused)
            {
                return BeforeWrite(refused);
            }

            var exact = reference.WithVersion(VersionSelector.Unversioned).WithNativeId(UmbracoStoreIds.NativeIdOf(reference.ItemId));
            // An empty plan sends nothing and bumps no revision; the receipt hands back the same
            // token the caller sent.
            if (plan.Operations.Count == 0)
            {
                // Saving the same value resolves to zero path edits, so the save is confirmed as the
                // no-op it is, with no version of its own.
                return new MutationOutcome.Succeeded(new MutationReceipt(
                    operation,
                    exact,
                    new UndoAvailability.Unavailable("This save changed nothing, so there is nothing to undo."),
                    UmbracoRevisionTokens.Issue(documentId, revision),
                    replayPayload: null,
                    isConfirmed: true,
                    warnings: new[] { "Nothing was written: the save changed no stored value." }));
            }

            UmbracoWriteAck ack;
            try
            {
                // The write goes through the journal against the base revision and its content hash.
                ack = await _reads.Journal.WriteAsync("document", documentId, revision, target.Document.Snapshot?.ContentHash, UmbracoWriteDeltas.Of(target, plan, reference.Locale), () => reader.Gateways.Management.PatchDocumentAsync(documentId, plan.Operations, new UmbracoFence(documentId, revision), cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            catch (UmbracoRefusedException refusedSend)
            {
                return await AfterSendAsync(refusedSend, reader, exact, target, documentId, revision, operation, cancellationToken).ConfigureAwait(false);
            }

            // The held copy is dropped whatever revision is confirmed, so the next read goes to
            // Umbraco.
            _reads.Forget(documentId);
            var confirmed = ack.RevisionOf(documentId);
            var image = new ChangeImage(
                target.Document.NameFor(reference.Locale, DefaultLocale),
                null,
                target.Block is not null ? Guid.Empty : target.Document.ParentId ?? Guid.Empty,
                target.Type.Key);
            ContentChangeFeed.Report(_changes, ContentChangeFeed.OwnSave(
                exact,
                UmbracoFieldWrites.AsChanges(plan.Writes),
                image,
                _changes?.BackendId));
            var diagnostics = new List<string>();
            // No confirmed revision leaves the receipt without a token, so undo below becomes
            // Unavailable.
            if (confirmed is null)
            {
                diagnostics.Add(ack.RevisionHeaderMalformed
                    ? "Umbraco confirmed the save, but the package's revision header was unreadable, so the new revision is unknown: reload before the next save."
                    : "Umbraco confirmed the save without naming its new revision, so the next save of this page reads it again.");
            }

            var revisionToken = confirmed is { } newRevision ? UmbracoRevisionTokens.Issue(documentId, newRevision) : null;
            var replayPayload = new UmbracoReplayPayload(documentId, blockKey, reference.Locale, plan.Writes);
            // A block save that moved its owner's revision travels as an owner move, so a held reference
            // to the owner's base re-points without a read.
            var ownerMove = blockKey is not null && revisionToken is not null && ack.BaseOf(documentId) is { } baseRevision && baseRevision != confirmed
                ? new OwnerRevisionMove(new ContentRef(_reads.StoreId, documentId, reference.Locale, VersionSelector.Unversioned), UmbracoRevisionTokens.Issue(documentId, baseRevision), revisionToken)
                : null;
            return new MutationOutcome.Succeeded(new MutationReceipt(
                operation,
                exact,
                revisionToken is not null ? new UndoAvailability.Available(revisionToken.Value) : new UndoAvailability.Unavailable("Umbraco named no revision for this save, so its undo cannot be fenced."),
                revisionToken,
                replayPayload: replayPayload.Format(),
                isConfirmed: true,
                warnings: diagnostics,
                ownerMove: ownerMove));
        }
    }

    private static MutationOutcome BeforeWrite(UmbracoRefusedException refused) =>
        UmbracoWriteAnswers.BeforeWrite(refused, "Nothing was saved.", "page");

    private async Task<MutationOutcome> AfterSendAsync(UmbracoRefusedException refused, UmbracoReader reader, ContentRef exact, UmbracoWriteTarget target, Guid documentId, long revision, ContentOperation operation, CancellationToken cancellationToken)
    {
        // Validation refusals always come back as Rejected, never as Conflict; the lane is not
        // barred, because the server applied nothing.
        if (refused.Refusal.Kind == UmbracoRefusalKind.Validation)
        {
            // Umbraco refused the document's values, so the change was not applied: each error names its
            // field by alias, and each holds its messages.
            var refusals = (refused.Refusal.Errors ?? Array.Empty<UmbracoFieldError>())
                .Select(error => new FieldRejection(FieldOfError(target, error.Alias) ?? error.Alias ?? error.Path,
                    error.Messages.Count > 0 ? string.Join(" ", error.Messages) : "Umbraco refused the value."))
                .ToList();
            return new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                "Umbraco refused the values: " + (refusals.Count > 0
                    ? string.Join(" ", refusals.Select(d => $"{d.Field}: {d.Message.TrimEnd('.')}."))
                    : refused.Refusal.Reason) + " Nothing was saved.",
                refusals);
        }

        if (refused.Refusal.Kind == UmbracoRefusalKind.InvalidPatch)
        {
            // A patch path resolved nowhere: a block gone from the fresh document is a move, otherwise
            // the write itself is refused.
            _reads.Forget(documentId);
            if (target.Block is not null)
            {
                UmbracoItem? fresh = null;
                try
                {
                    fresh = await _reads.ReadFreshAsync(reader, documentId, cancellationToken).ConfigureAwait(false);
                }
                catch (UmbracoRefusedException)
                {
                    // The follow-up read could not be answered; the write is refused below.
                }

                // Only a fresh read that still lacks the block makes this a conflict; if the read
                // failed or the block is still there, the write is refused.
                if (fresh?.Snapshot?.Revision is { } freshRevision && !UmbracoBlockPlaces.HoldsAnywhere(fresh, target.Block.BlockKey))
                {
                    return new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(documentId, freshRevision), ContentRevisionConflictKind.Changed);
                }
            }

            return Refuse(
                MutationOutcome.RejectionKind.Structural,
                $"Umbraco could not apply this change: a patch path did not resolve ({refused.Refusal.Reason}). Nothing was saved.");
        }

        // Every other refusal after sending goes through the shared handler, which is given the
        // lane set and a probe of this document and revision.
        return UmbracoWriteAnswers.AfterSend(refused, _reads, _lanes, exact, documentId, operation, UmbracoWriteAnswers.Probe(documentId, revision), documentId, "Nothing was saved.", null, "page");
    }

    private static string? FieldOfError(UmbracoWriteTarget target, string? alias)
    {
        if (alias is null || target.Type.Property(alias) is not { } property)
        {
            return null;
        }

        return property.Alias;
    }

    // Reads every medium the patch's values pick that is not already held as a medium (at most
    // MaxPickedMediaReads of them); a refused read is left to the write to answer.
    private async Task HoldPickedMediaAsync(FieldPatch patch, CancellationToken cancellationToken)
    {
        var keys = new HashSet<Guid>();
        foreach (var field in patch.TouchedFields)
        {
            // Fields removed or emptied by the patch are skipped, since they pick no media.
            if (!patch.TryGetValue(field, out var value) || string.IsNullOrEmpty(value))
            {
                continue;
            }

            var at = value.IndexOf(AssetPrefix, StringComparison.Ordinal);
            // The cap counts distinct keys, so reading stops once 50 keys are collected, even with
            // more references in the patch.
            while (at >= 0 && keys.Count < MaxPickedMediaReads)
            {
                var start = at + AssetPrefix.Length;
                // A GUID in "D" form is exactly 36 characters, e.g. 8-4-4-4-12 hex digits with
                // hyphens. A shorter tail or a malformed value is skipped, and the scan goes on
                // from after the prefix.
                if (start + 36 <= value.Length && Guid.TryParseExact(value.AsSpan(start, 36), "D", out var key))
                {
                    // Keys already held as media are skipped; held items of another kind are
                    // re-read as media.
                    var held = _reads.Held(_reader, key);
                    if (held is null || held.Kind != UmbracoItemKind.Media)
                    {
                        keys.Add(key);
                    }
                }

                at = value.IndexOf(AssetPrefix, start, StringComparison.Ordinal);
            }
        }

        foreach (var key in keys)
        {
            try
            {
                await _reads.MediumAsync(_reader, key, false, cancellationToken).ConfigureAwait(false);
            }
            catch (UmbracoRefusedException)
            {
            }
        }
    }

    /// <summary>
    /// Scoped to this store id, so asset references to other stores are never read ahead.
    /// </summary>
    private string AssetPrefix => "ixrovik:asset/" + _reads.StoreId + "/";

    private string MediaTypeAliasOf(Guid mediaKey) => _reads.MediaTypeAliasOf(_reader, mediaKey);

    private static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message) =>
        new(kind, message, null);
}

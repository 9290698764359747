using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using global::Ixrovik.Contentful.Cda;
using global::Ixrovik.Contentful.Cma;
using global::Ixrovik.Contentful.Contracts;
using global::Ixrovik.Contentful.Preview;
using global::Ixrovik.Contentful.Reader;
using global::Ixrovik.Content;
using Microsoft.Extensions.Logging;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Contentful;

/// <summary>
/// Serves the Sitecore tree out of a Contentful space, and transacts edits back to it (E2.4a).
/// </summary>
public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulPublishingStatement, IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, IContentfulCurrentEntries, IDisposable
{
    /// <summary>
    /// Takes the entries a page's slots link into the projection and returns, per entry id,
    /// why any of them is still not there.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, string>> AdmitLinkedEntriesAsync(
        IReadOnlyCollection<string> entryIds, CmaCallContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entryIds);
        ArgumentNullException.ThrowIfNull(context);
        var refused = new Dictionary<string, string>(StringComparer.Ordinal);
        // Blank ids are dropped, and the rest are de-duplicated ordinally. An empty or all-blank
        // input returns an empty map with no issuing or admission.
        var ids = entryIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) { return refused; }
        // The ids are issued for this store before admission.
        IssuedIds?.IssueMany(StoreIdForIds, ids.Select(id => (ContentfulIssuedIdKind.Entry, id)));
        await AdmitAsync(context.Subject, ids.Select(id => new ContentfulPrefetchTarget(
            ContentfulIds.Entry(id), id)).ToList(),
            cancellationToken).ConfigureAwait(false);
        // The projection is read once after admission. Every id is judged against the same
        // snapshot.
        var snapshot = _snapshot;
        foreach (var id in ids)
        {
            var node = snapshot?.GetNode(ContentfulIds.Entry(id));
            // A node without an entry sys id does not count as a taken-in entry.
            if (node is null || node.EntrySysId is null)
            {
                // A recorded refusal reason is preferred. Otherwise a generic reason is used,
                // because an unreadable entry and a missing entry look alike here.
                refused[id] = _admissionRefusals.TryGetValue(id, out var reason)
                    ? reason : "the space holds no such entry, or the person may not read it";
            }
        }
        foreach (var (entry, reason) in refused)
        {
            _logger.LogWarning(
                "Contentful entry {Entry}, linked by a page's slot, is not in this store's projection and was not taken in: {Reason}.",
                entry, reason);
        }
        return refused;
    }

    /// <summary>The binding this instance serves: the configured pair until <see cref="SwitchEnvironmentAsync"/> switches it (M5.1 sections 4.3-4.4).</summary>
    private string StoreIdForIds => (StoreBinding
        ?? new ContentfulStoreBinding(_options.SpaceId, _options.Environment, _options.Environment)).StoreId;

    /// <summary>Whether an id names a model item rather than a component (section 3.15b): root, the two folders, a template, or a type's blocks folder.</summary>
    private static bool IsModelId(ContentfulSpaceSnapshot snapshot, Guid itemId) =>
        itemId == ContentfulIds.Root || itemId == ContentfulIds.MediaRoot || itemId == ContentfulIds.BlocksRoot
        || snapshot.GetContentTypeForTemplate(itemId) is not null
        || snapshot.ContentTypes.Any(type => ContentfulIds.BlocksFolder(type.Sys.Id) == itemId);

    /// <summary>
    /// Takes a page and its untaken ancestors in (ExtractContentIds design section 2g).
    /// Assets first, then entries, ancestors before children; when no pending entry's parent
    /// can land before it, the rest are taken in as they stand, and a page whose parent
    /// entry is not in the projection lands under the root, marked.
    /// </summary>
    private void TakeIn(
        IReadOnlyList<(ContentfulResourceKind Kind, string SysId, JsonObject Document)> documents,
        DateTimeOffset readUtc)
    {
        // Assets go first, with no ordering among them. Entries never wait on assets here.
        foreach (var (_, assetId, document) in documents.Where(held => held.Kind == ContentfulResourceKind.Asset))
        {
            AdmitAssetDocument(assetId, document, readUtc);
        }

        var pending = documents
            .Where(held => held.Kind == ContentfulResourceKind.Entry)
            .ToList();
        // At most 33 passes. Each pass takes in every pending entry whose parent is already in the
        // projection or is not pending, so a chain of ancestors lands one generation per pass. Any
        // deeper remainder is left pending once the passes run out.
        for (var pass = 0; pass <= 32 && pending.Count > 0; pass++)
        {
            var snapshot = _snapshot;
            if (snapshot is null) { return; }
            var deferred = new List<(ContentfulResourceKind Kind, string SysId, JsonObject Document)>();
            foreach (var held in pending)
            {
                var parent = ParentSysIdOf(snapshot, held.Document);
                // Defer only when the parent is neither in the projection nor resolvable from this
                // batch. A parent that will never arrive does not hold the child back.
                if (parent is not null
                    && snapshot.GetNode(ContentfulIds.Entry(parent)) is null
                    && pending.Any(other => other.SysId == parent))
                {
                    deferred.Add(held);
                    continue;
                }
                AdmitEntryDocument(held.SysId, held.Document);
            }
            // No entry in this pass could land. Every remaining entry waits on another pending
            // entry, as in a parent cycle, so all are taken in as they stand. A page whose parent
            // is not in the projection then lands under the root and is marked.
            if (deferred.Count == pending.Count)
            {
                foreach (var held in deferred) { AdmitEntryDocument(held.SysId, held.Document); }
                break;
            }
            pending = deferred;
        }
    }

    /// <summary>The parent because the snapshot's own reader names it: a page type only,
    /// behind the option's enablement gate, from the default-locale string link the type's
    /// own field names. A dangling ancestor keeps its edge in the snapshot and lands under
    /// the orphan holder of the relocation surface.</summary>
    private string? ParentSysIdOf(ContentfulSpaceSnapshot snapshot, JsonObject document)
    {
        string? typeId = document["sys"]?["contentType"]?["sys"]?["id"] is JsonValue id
            && id.TryGetValue<string>(out var value)
            ? value : null;
        // A document without a content type id has no parent, so it never defers.
        if (typeId is null) { return null; }
        var type = snapshot.GetContentType(typeId);
        if (type is null || !ContentfulSpaceSnapshot.IsPageType(type, _options)
            || string.IsNullOrWhiteSpace(_options.ParentField))
        {
            return null;
        }
        // The field cell this provider already reads for the same relation.
        return LinkedEntryIdOf(
            document["fields"]?[_options.ParentField], snapshot.DefaultLocale);
    }

    /// <summary>Takes one entry document in, unless the tree already holds it, and keeps
    /// the operator's register of why an entry is absent current.</summary>
    private void AdmitEntryDocument(string entryId, JsonObject document)
    {
        // An entry that is already held is never re-admitted or overwritten. This keeps take-in
        // idempotent across repeated reads.
        var itemId = ContentfulIds.Entry(entryId);
        var existing = _snapshot?.GetNode(itemId);
        if (existing is not null && existing.EntrySysId is not null)
        {
            return;
        }
        // The archive fact rides the same read (ExtractContentIds design section 5-V.18);
        // the take-in below names an archived entry's absence.
        NoteArchivedOnRead(itemId, isAsset: false, entryId, document);
        var reason = AdmitUnloadedEntry(itemId, entryId, ContentfulPersonItems.EntryOf(document));
        if (reason is null)
        {
            // A successful take-in clears any earlier reason, so the refusal register only names
            // entries that are still absent.
            _admissionRefusals.TryRemove(entryId, out _);
            return;
        }
        _admissionRefusals[entryId] = reason;
    }

    private void AdmitAssetDocument(string assetId, JsonObject document, DateTimeOffset readUtc)
    {
        var itemId = ContentfulIds.Asset(assetId);
        // An asset that is already held is left as it is. The check is repeated inside the
        // mutation because the projection may change in between.
        if (_snapshot?.GetNode(itemId) is not null)
        {
            return;
        }
        // An archived asset is recorded and not taken in.
        if (NoteArchivedOnRead(itemId, isAsset: true, assetId, document))
        {
            return;
        }
        CdaAsset? asset;
        try
        {
            asset = JsonSerializer.Deserialize<CdaAsset>(document.ToJsonString(), AdmissionJson);
        }
        catch (JsonException exception)
        {
            _logger.LogWarning(exception, "Contentful asset {Asset} could not be taken in: its document is malformed.", assetId);
            return;
        }
        if (asset is null)
        {
            return;
        }
        // The existence check is repeated under the mutation. A concurrent take-in of the same
        // asset then turns into a no-op.
        MutateProjection(() =>
        {
            var snapshot = _snapshot;
            if (snapshot is null || snapshot.GetNode(itemId) is not null)
            {
                return;
            }
            snapshot.AdmitAsset(asset, new ContentfulSnapshotOrigin(
                ContentfulValueSource.Management, ContentfulSnapshotScope.Service, readUtc));
            // The publication state the document carries, when it carries one.
            if (StateOf(document) is { } state)
            {
                snapshot.SetPublicationState(itemId, state);
            }
        });
    }

    /// <summary>Records an archived entry or asset document's reported facts for the store's life, keyed by node id (ExtractContentIds design sections 3.4(c), 5-V.11).
    /// Returns whether the document is archived.</summary>
    private bool NoteArchivedOnRead(Guid itemId, bool isAsset, string sysId, JsonObject document)
    {
        // A document counts as archived only when its sys state parses, including an integer
        // version, and carries an archivedVersion. If the version is missing, this reports not
        // archived.
        if (StateOf(document) is not { ArchivedVersion: not null } state)
        {
            return false;
        }
        // The last read wins for a given node id.
        _archivedNodes[itemId] = new ArchivedNode(isAsset, sysId, state.Version, null);
        return true;
    }

    /// <summary>The sys state a document carries: its version, its published facts and its archived version.</summary>
    private static CmaSysState? StateOf(JsonObject document)
    {
        var sys = document["sys"] as JsonObject;
        static int? Int(JsonObject sys, string name) =>
            sys[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;
        // Without an integer version there is no state at all. Published and archived facts are
        // then ignored too.
        if (sys is null || Int(sys, "version") is not int version)
        {
            return null;
        }
        // A publishedAt timestamp with no offset is read as UTC. An unparsable one becomes null
        // rather than failing the state.
        var published = sys["publishedAt"] is JsonValue publishedValue
            && publishedValue.TryGetValue<string>(out var publishedText)
            && DateTimeOffset.TryParse(publishedText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var publishedAt)
            ? publishedAt : (DateTimeOffset?)null;
        return new CmaSysState(version, Int(sys, "publishedVersion"), published, Int(sys, "archivedVersion"))
        {
            PublicationUnknown = CmaSysState.MarksPublicationUnknown(sys),
        };
    }

    /// <summary>Takes one untaken entry document into the projection: the node, under its
    /// parent page or its type's blocks folder, and its acknowledged pair in one projection
    /// mutation. A type the provider does not bind is named and not taken in; an archived
    /// entry is never minted.</summary>
    /// <remarks>Returns <c>null</c> when the entry was taken in (or was already there),
    /// or the reason it is absent, so the caller can hold the operator's register
    /// current.</remarks>
    private string? AdmitUnloadedEntry(Guid itemId, string entryId, CmaEntry pair)
    {
        var snapshot = _snapshot;
        if (snapshot is null)
        {
            return "the store has no projection to take it into";
        }
        var typeId = TypeIdOf(pair);
        // Both the typed sys state and the raw source document are checked, so an archived entry
        // is refused whichever one carries the fact.
        if (pair.SysState?.ArchivedVersion is not null
            || ResourceValue<int?>(pair.SourceDocument?["sys"], "archivedVersion") is not null)
        {
            return "it is archived";
        }
        if (string.IsNullOrEmpty(typeId) || snapshot.GetContentType(typeId) is not { } type)
        {
            // Named rather than silent (PR-B boundary finding a): an entry of a type this
            // content model does not bind — another store's page type, say — still answers
            // as absent, but the operator's one register for why takes the name.
            _logger.LogInformation(
                "Contentful entry {Entry} is not in this store's projection and its content type '{Type}' is not one it binds; not taken in.",
                entryId, typeId);
            return $"its content type '{typeId}' is not one this store binds";
        }
        var name = EntryNameOf(snapshot, typeId, pair);
        var isPage = ContentfulSpaceSnapshot.IsPageType(type, _options);
        var parentEntry = isPage && !string.IsNullOrWhiteSpace(_options.ParentField)
            ? LinkedEntryIdOf(pair.Fields[_options.ParentField], snapshot.DefaultLocale) : null;
        MutateProjection(() =>
        {
            // The state is re-read inside the mutation. A node admitted concurrently since the
            // checks above is left alone.
            var current = _snapshot;
            if (current is null || current.GetNode(itemId) is { EntrySysId: not null })
            {
                return;
            }
            // A page goes under its parent entry when that is present, otherwise under
            // the root; a non-page goes under its type's blocks folder, minted here inside
            // the single mutation when it is not there yet.
            var parentId = isPage
                ? parentEntry is not null
                    && current.GetNode(ContentfulIds.Entry(parentEntry)) is { EntrySysId: not null }
                    ? ContentfulIds.Entry(parentEntry)
                    : ContentfulIds.Root
                : current.EnsureBlocksFolder(type).Id;
            current.AddEntryNode(itemId, name, ContentfulIds.Template(typeId), parentId, entryId, pair.UpdatedAt);
            // The fields are cloned so that the projection does not share nodes with the pair.
            current.ApplyAcknowledgedEntry(itemId, pair, (JsonObject)pair.Fields.DeepClone());
            // Without a reported sys state, the entry's version alone is recorded, as unpublished
            // and unarchived.
            current.SetPublicationState(itemId, pair.SysState ?? new CmaSysState(pair.Version, null, null, null));
            // A parent link that fell back to the root is marked. A page with no parent link at
            // root is not marked.
            if (isPage && parentEntry is not null && parentId == ContentfulIds.Root)
            {
                // A dangling ancestor link: the child stays minted under the orphan holder
                // and is marked, so the property's add refusal and a page read name the
                // condition.
                current.MarkParentUnavailable(itemId);
            }
        });
        return null;
    }

    /// <summary>The singular entry link's target id at the given locale, the locale's
    /// own cell otherwise a single recorded cell's.</summary>
    private static string? LinkedEntryIdOf(JsonNode? field, string locale)
    {
        if (field is not JsonObject cells)
        {
            return null;
        }
        // If the locale has no cell, the value falls back to a lone cell of any locale. With
        // several cells and none for the locale, there is no link.
        var cell = cells[locale] ?? (cells.Count == 1 ? cells.First().Value : null);
        return cell is JsonObject link && link["sys"] is JsonObject sys
            && sys["linkType"] is JsonValue type && type.TryGetValue<string>(out var value)
            && value == "Entry" && sys["id"] is JsonValue id && id.TryGetValue<string>(out var entryId)
            && !string.IsNullOrWhiteSpace(entryId)
                ? entryId : null;
    }

    /// <remarks>Internal for the Ixrovik.Operations.Content pairing (S2.5): the ceremony
    /// creates children and lists placed components through this one per-request resolver.</remarks>
    internal ILinkedCmsTokenSource LinkedTokens => _linkedTokenSource;
    internal ILogger Logger => _logger;
    /// <summary>
    /// Reads one entry at its current revision and creates a copy of it under the
    /// request's parent: the source's content type, the source's field values except the
    /// parent link, and the owner cells for the given page.
    /// </summary>
    /// <remarks>
    /// Internal for the library branch (W3 reparent-service): the copy runs under a
    /// verified subject through the same Management path <see cref="CreateEntryAsync"/> takes.
    /// </remarks>
    internal async Task<ContentCreationOutcome> CreateCopyOfEntryAsync(
        ActingSubject actor, ContentTemplateRootCreateRequest request, Guid sourceItemId,
        CancellationToken cancellationToken = default, string? ownerPageSysId = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The gate sits before any read or Management call on the copy path.
        var snapshot = RequireEditableCoordinate(request.Parent);
        EnsureAdmitted(actor, sourceItemId);
        // A copy source is a Contentful entry of the request's own content type.
        if (snapshot.GetNode(sourceItemId)?.EntrySysId is not { } sourceEntry)
        {
            throw Refuse(ContentOperationRefusalReason.InvalidRequest, "Only a Contentful entry can be copied.");
        }
        // The source must have the request's template. The template must also map to a content
        // type whose fields drive the copy.
        if (snapshot.GetNode(sourceItemId)!.TemplateId != request.TemplateId
            || snapshot.GetContentTypeForTemplate(request.TemplateId) is not { } contentType)
        {
            throw Refuse(ContentOperationRefusalReason.InvalidTemplate, "A copy is an entry of its source's own content type.");
        }
        var subject = RequireConditionalSubject(actor);
        // The binding is validated before the source entry is read under the subject.
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        CmaEntry pair;
        try
        {
            pair = await _gateway.GetEntryAsync(sourceEntry, cancellationToken,
                new CmaCallContext(subject)).ConfigureAwait(false);
        }
        catch (CmaUnauthorizedException exception)
        {
            throw new ContentReadOnlyException(
                $"The source entry is not readable with the acting credential: {exception.Message}", exception);
        }
        catch (CmaForbiddenException exception)
        {
            throw new ContentReadOnlyException(
                $"The source entry is not readable with the acting credential: {exception.Message}", exception);
        }

        var copiedFields = new JsonObject();
        // Only fields that the content type declares are copied. Stray source fields are dropped,
        // and so are values that are not locale maps.
        foreach (var field in contentType.Fields)
        {
            // The parent link does not survive a copy; the owner cells are set below.
            if (string.Equals(field.Id, _options.ParentField, StringComparison.Ordinal))
            {
                continue;
            }
            if (pair.Fields[field.Id] is JsonObject value)
            {
                copiedFields[field.Id] = value.DeepClone();
            }
        }
        // Owner cells are set only when an owner page is given. Otherwise the copy carries no
        // owner fields.
        var ownerCells = ownerPageSysId is null
            ? null
            : ContentfulOwnership.OwnerCells(contentType, _options.OwnerField, ownerPageSysId, snapshot.DefaultLocale);
        return await CreateEntryAsync(actor, request, copiedFields, cancellationToken, ownerCells).ConfigureAwait(false);
    }

    /// <summary>
    /// Lays the request's own field cells over the copied fields, locale by locale; a field
    /// value that is not a locale map replaces the copied one whole.
    /// </summary>
    private static JsonObject? UnderCopiedFields(JsonObject? copied, JsonObject own)
    {
        // With nothing copied, the request's own fields are returned as they are, not cloned.
        if (copied is null) { return own; }
        foreach (var (name, value) in own)
        {
            if (value is not JsonObject contentModelCells)
            {
                // A value that is not a locale map, including null, replaces the copied field
                // whole.
                copied[name] = value?.DeepClone();
                continue;
            }
            if (copied[name] is not JsonObject copiedCells)
            {
                copiedCells = new JsonObject();
                copied[name] = copiedCells;
            }
            // Locale cells merge one by one. Copied locales the request does not name stay as
            // copied.
            foreach (var (locale, cell) in contentModelCells)
            {
                copiedCells[locale] = cell?.DeepClone();
            }
        }
        return copied;
    }

    /// <summary>
    /// True for either version of the slot-list precondition pre-image: v2 (current) and
    /// v1 (legacy). An unknown version stays invalid: the editor does not pretend to
    /// understand a future precondition.
    /// </summary>
    internal static bool IsSlotPreimage(string? preimage) =>
        preimage is not null
        && (preimage.StartsWith(SlotPreimagePrefix, StringComparison.Ordinal)
            || preimage.StartsWith(LegacySlotPreimagePrefix, StringComparison.Ordinal));

    /// <summary>
    /// The route-keyed removal (design S2 section 2h): removes the named components
    /// from their shared slots, each at its unique location or not at all — a component
    /// not found where it is named, or named twice for one placement, is refused and
    /// nothing is removed, and nothing outside the named slots moves (section P1).
    /// </summary>
    internal static void UnlinkExactly(
        ContentfulSlotEditor editor,
        IEnumerable<ContentfulPageLink> placements)
    {
        var targets = new List<(string Slot, int Position)>();
        // All placements are located before anything is removed. A refusal therefore leaves the
        // editor unchanged.
        foreach (var expected in placements)
        {
            if (editor.Find(expected.Entry, expected.FieldId, expected.Occurrence) is not { } found)
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.InvalidRequest,
                    $"Component {expected.Entry:B} is not linked in a shared slot of this page at the expected revision.");
            }
            // Tuple equality compares slot and position. Two placements resolving to the same
            // location are refused rather than removing one link twice.
            if (targets.Contains(found))
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.InvalidRequest,
                    $"Component {expected.Entry:B} is named twice for one placement; nothing was removed.");
            }
            targets.Add(found);
        }
        // Reverse position order: a removal shifts only the entries after it, so
        // the named locations stay exact through the whole batch.
        foreach (var (slot, index) in targets.OrderByDescending(link => link.Position))
        {
            editor.RemoveAt(slot, index);
        }
    }

    /// <summary>Reads an entry link's target id; any other element reads as no link.</summary>
    internal static bool TryReadLink(JsonNode? element, out string sysId)
    {
        // On failure the out value is the empty string, never null.
        sysId = string.Empty;
        if (element is JsonObject link
            && link["sys"] is JsonObject sys
            && sys["type"] is JsonValue type && type.TryGetValue<string>(out var typeText) && typeText == "Link"
            && sys["linkType"] is JsonValue linkType && linkType.TryGetValue<string>(out var linkText) && linkText == "Entry"
            && sys["id"] is JsonValue id && id.TryGetValue<string>(out var textId) && !string.IsNullOrEmpty(textId))
        {
            sysId = textId;
            return true;
        }
        return false;
    }

    /// <summary>The linked entry ids across a page's slots, resolved like every other read.</summary>
    private static IReadOnlyList<string> LinkedSlotEntryIds(
        JsonObject fields, ContentfulSlotLocales locales, IReadOnlyList<CdaContentTypeField> slots)
    {
        var ids = new List<string>();
        foreach (var slot in slots)
        {
            // The ids of all slots are concatenated in slot order. Duplicates across or within
            // slots are kept.
            ids.AddRange(ContentfulSlotCells.Resolve(fields, slot, locales).SysIds);
        }
        return ids;
    }

    /// <remarks>Internal for the preview pass (change 003 section 6) — the same resolution the
    /// reader lays down, so the reread compares exactly what the editor will lay again.</remarks>
    internal static IReadOnlyList<ContentfulSlotCell> ReadCells(
        JsonObject fields, ContentfulSlotLocales locales, string contentTypeId, IReadOnlyList<CdaContentTypeField> slots)
    {
        var cells = new List<ContentfulSlotCell>(slots.Count);
        foreach (var slot in slots)
        {
            var resolved = ContentfulSlotCells.Resolve(fields, slot, locales);
            var cellState = ContentfulSlotCells.StateOf(fields, slot, resolved.CellLocale);
            cells.Add(new ContentfulSlotCell(
                slot, ContentfulIds.TemplateField(contentTypeId, slot.Id),
                resolved.SysIds.Select(ContentfulIds.Entry).ToList(),
                resolved.Origin != Ixrovik.Content.Contracts.FieldValueOrigin.None)
            {
                CellLocale = resolved.CellLocale,
                State = resolved.State,
                Origin = resolved.Origin,
                OriginLocale = resolved.OriginLocale,
                Dependencies = resolved.Dependencies,
                Digest = ContentfulSlotCells.Digest(fields, slot, resolved.CellLocale),
                ShownWithoutOwn = ContentfulSlotCells.ShownWithoutOwn(fields, slot, locales),
                // The tied-locales envelope (N8 / change 003 §3-D4): every other locale's
                // cell digest, so the contract gate rejects a mid-balance writer's plan.
                DependencyDigests = resolved.Dependencies
                    .Where(locale => !string.Equals(locale, resolved.CellLocale, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(locale => locale, locale => ContentfulSlotCells.Digest(fields, slot, locale), StringComparer.OrdinalIgnoreCase),
            });
        }
        return cells;
    }

    /// <remarks>
    /// The precondition digests every present slot cell at its own resolved locale (a
    /// locale-blind digest would treat a second implicit fallback as no change at all),
    /// and every placement is matched to its cell in that resolved locale.
    /// </remarks>
    internal static ContentfulSlotLocales SlotLocalesOf(ContentfulSpaceSnapshot snapshot, ContentEditCoordinate page) =>
        new(page.Locale, ContentfulLocaleFacts.Of(snapshot));
}

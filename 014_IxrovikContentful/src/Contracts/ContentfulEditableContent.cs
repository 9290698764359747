using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The content store over a mounted Contentful space: turns an entry the pilot
/// already resolves into the editor's view and changes it through the management
/// API, and does the same for an asset of the space.
/// </summary>
/// <remarks>
/// The view lists the entry's fields as the content type declares them. A save
/// merges the browser's patch into the entry's current content, so the value of a
/// field the loaded type does not declare still rides along, and names the entry
/// version it read: a write against stale content answers as a conflict.
/// </remarks>
public sealed partial class ContentfulEditableContent : IEditableContent, IContentBackendDeclaration
{
    internal const string RestoreUndoReason =
        "A restored version is undone by restoring another version.";

    private readonly IContentfulPilotEntries _entries;
    private readonly ICmaGateway _gateway;
    private readonly IContentAccess _access;
    private IContentfulMountAttribution? _actingAttribution;
    private readonly IContentfulMountAttribution? _attribution;
    private readonly ContentfulPersonItems? _items;
    private readonly IContentChanges? _changes;
    private readonly ContentfulPersonSaveGuard? _personSaves;

    public ContentfulEditableContent(string backendId, IContentfulPilotEntries entries, ICmaGateway gateway,
        StoreOperationCapabilities capabilities, IContentAccess access,
        IContentfulMountAttribution? attribution = null, ContentfulPersonItems? items = null,
        IContentChanges? changes = null)
    {
        _actingAttribution = attribution;
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _attribution = _actingAttribution;
        _items = items;
        _changes = changes;
        // Per-person save checks exist only when the store acts for an attribution. Without one,
        // saves skip them.
        _personSaves = _actingAttribution is null ? null : new ContentfulPersonSaveGuard(gateway, _actingAttribution, items);
        if (string.IsNullOrWhiteSpace(backendId)) throw new ArgumentException("A backend names itself.", nameof(backendId));
        BackendId = backendId;
        Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
    }

    public string BackendId { get; }
    public StoreOperationCapabilities Capabilities { get; }
    public string DefaultLocale => DeclaredDefaultLocale(_entries);

    /// <inheritdoc cref="IEditableContent.DefaultLocale"/>
    /// <remarks>
    /// The space's default language, and the tag an unspecific read or save falls
    /// back to; <c>en-US</c> when the space names no default.
    /// </remarks>
    internal static string DeclaredDefaultLocale(IContentfulPilotEntries entries)
    {
        if (!string.IsNullOrWhiteSpace(entries.DefaultLocale))
            return entries.DefaultLocale!;
        return "en-US";
    }

    public IReadOnlyList<ContentStoreLocale> Locales => DeclaredLocales(_entries);

    /// <summary>
    /// The space's languages exactly as this store reports them: one entry per language the
    /// space lists, in the order the space names them, with the space's default flagged as the
    /// default. Never empty — a space that lists no language still presents its default.
    /// </summary>
    /// <remarks>
    /// An unlabelled language (no display name in the connector's inventory) is listed under its
    /// tag: a bare title beside a flag would not say what the language is.
    /// </remarks>
    internal static IReadOnlyList<ContentStoreLocale> DeclaredLocales(IContentfulPilotEntries entries)
    {
        var tags = entries.Locales;
        var def = DeclaredDefaultLocale(entries);
        // With no languages listed, the default alone is presented, so the list is never empty.
        if (tags is null || tags.Count == 0)
            return new[] { new ContentStoreLocale(def, def, isDefault: true) };
        var locales = new List<ContentStoreLocale>(tags.Count);
        var hasDefault = false;
        foreach (var tag in tags)
        {
            // Blank tags are skipped, not listed.
            if (string.IsNullOrWhiteSpace(tag)) continue;
            // The default is matched without regard to case. A tag listed as "EN-us" would still
            // be flagged when the default is "en-US".
            var isDefault = StringComparer.OrdinalIgnoreCase.Equals(tag, def);
            hasDefault |= isDefault;
            locales.Add(new ContentStoreLocale(tag, entries.LocaleName(tag) ?? tag, isDefault));
        }
        // The default language is always part of the list, first when the space does not list it.
        if (!hasDefault) locales.Insert(0, new ContentStoreLocale(def, entries.LocaleName(def) ?? def, isDefault: true));
        return locales;
    }

    public string? NativeName => null;
    public ContentVersioning Versioning => ContentVersioning.Versioned;

    /// <inheritdoc cref="IContentChangeSource.ChangesCoverLocalWrites"/>
    public bool ChangesCoverLocalWrites => false;

    /// <inheritdoc cref="IContentBackendDeclaration.ListingReach"/>
    /// <remarks>
    /// <see cref="IContentListing"/> is not implemented here.
    /// </remarks>
    public ContentListingReach ListingReach => ContentListingReach.None;

    /// <inheritdoc cref="IContentBackendDeclaration.PageLayouts"/>
    public ContentPageLayouts PageLayouts => CompositionOperations.AnyDeclared(Capabilities)
        ? ContentPageLayouts.Composed
        : ContentPageLayouts.None;

    /// <inheritdoc cref="IContentBackendDeclaration.ChildOrder"/>
    public ContentChildOrder ChildOrder => ContentChildOrder.Native;

    /// <inheritdoc cref="IEditableContent.SelectorForPersistedVersion"/>
    public VersionSelector SelectorForPersistedVersion(int persistedVersion) =>
        UnversionedSelectors.ForPersistedVersion(persistedVersion);

    /// <inheritdoc cref="IEditableContent.PersistedVersionOf"/>
    public int PersistedVersionOf(VersionSelector selector) =>
        UnversionedSelectors.PersistedVersionOf(selector);

    /// <summary>
    /// The editor's read of an entry: every field the loaded content type declares that
    /// is neither omitted nor disabled, in the type's own order, the value each holds as
    /// the entry stores it, and the revision token a save names back. An asset of the
    /// space is read as its own rows. <see langword="null"/> when this store does not
    /// own <paramref name="reference"/> or may not read it.
    /// </summary>
    public Task<EditingView?> LoadForEditingAsync(ContentRef reference, CancellationToken cancellationToken = default) =>
        LoadForEditingAsync(reference, EditingViewOptions.Default, cancellationToken);

    public async Task<EditingView?> LoadForEditingAsync(ContentRef reference, EditingViewOptions options, CancellationToken cancellationToken = default)
    {
        // A credential the management API refuses while loading is rethrown as a refusal of the
        // operation, not as a failure of the view.
        try { return await LoadForEditingCoreAsync(reference, options, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is CmaUnauthorizedException or CmaForbiddenException)
        { throw new ContentOperationRefusedException(ContentOperationRefusalReason.IdentityNotLinked, ex.Message, ex); }
    }

    private async Task<EditingView?> LoadForEditingCoreAsync(ContentRef reference, EditingViewOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(options);
        var entry = await ResolveAsync(reference, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            var asset = ResolveAsset(reference);
            return asset is null ? null : await LoadAssetForEditingAsync(reference, asset, options, cancellationToken).ConfigureAwait(false);
        }
        // The access check comes after resolving, so a coordinate this store does not own returns
        // null before any permission is checked.
        if (!_access.MayRead(reference)) return null;
        var pair = await ReadForEditingAsync(reference, entry, options.ForSaveAgainst, cancellationToken).ConfigureAwait(false);
        // The view's version and fields are recorded as what this editor saw, which later local
        // writes are measured against.
        await Ixrovik.Contentful.Cma.ContentfulLocalWriteRecorder.ObserveViewAsync(_gateway, "entry", entry.EntrySysId, pair.Version, pair.Fields).ConfigureAwait(false);
        await PrefetchLinkTargetsAsync(pair.Fields, cancellationToken).ConfigureAwait(false);
        var storeSet = ContentfulOwnership.StoreSetLinks(entry.ContentType, _entries);
        // Omitted and disabled fields never appear in the view. The order is the content type's,
        // not the entry's stored order.
        var fields = entry.ContentType.Fields
            .Where(field => !field.Omitted && !field.Disabled)
            .Select(field => Displayed(Project(entry.ContentType.Sys.Id, field, pair.Fields, reference.Locale, storeSet)!, field, pair.Fields, reference.Locale, options))
            .Where(field => field is not null)
            .Select(field => field!)
            .ToList();
        var identity = _entries.IdentityOf(entry.ContentType, entry.EntrySysId, pair);
        var itemId = identity?.Name;
        // A parent that is the content type's blocks folder is shown as the content root. Any
        // other parent is passed through unchanged.
        var parent = identity?.ParentId is { } rdfParent && rdfParent == ContentfulIds.BlocksFolder(entry.ContentType.Sys.Id)
            ? _entries.ContentRootId
            : identity?.ParentId;
        var revision = Revision(reference, entry.EntrySysId, pair);
        return new EditingView(
            Exact(reference),
            new ContentSchemaSummary(entry.ContentType.Sys.Id, entry.ContentType.Name),
            fields,
            Capabilities.Declared,
            revision,
            BackendId,
            readOnlyReason: revision is null ? "CMA did not return the entry creation identity; reload before further editing." : null,
            null,
            null,
            null,
            itemId,
            itemParentId: parent);
    }

    /// <summary>
    /// The editor's read of an asset: its rows as the management API stores them and
    /// the asset version as the revision token. <see langword="null"/> for an invariant
    /// coordinate, one this account may not read, or an asset the space no longer has.
    /// </summary>
    private async Task<EditingView?> LoadAssetForEditingAsync(ContentRef reference, ContentfulPilotAsset asset, EditingViewOptions options, CancellationToken cancellationToken)
    {
        // Assets are read per language too, so an invariant coordinate has no asset view.
        if (ContentLocales.IsInvariant(reference)) return null;
        if (!_access.MayRead(reference)) return null;
        CmaAsset stored;
        try
        {
            stored = await _gateway.GetAssetAsync(asset.AssetSysId, cancellationToken, ContentfulActingCalls.Of(_attribution)).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        return new EditingView(
            Exact(reference),
            new ContentSchemaSummary(asset.TypeKey, ContentfulMediaRoles.AssetTypeNameOf(asset.TypeKey)),
            ContentfulAssetFields.Rows(_entries.StoreId, asset.AssetSysId, stored.Fields, reference.Locale, options),
            Capabilities.Declared,
            AssetRevision(stored.Version),
            BackendId);
    }

    /// <summary>
    /// Notes the draft's link targets and, inside a delivery resolve, fetches them in one
    /// batch into the store's read registry and holds them for that resolve.
    /// </summary>
    private async Task PrefetchLinkTargetsAsync(JsonNode? fields, CancellationToken cancellationToken)
    {
        _entries.NoteLinkTargets(fields);
        // Only inside a delivery resolve (`ContentPrefetchScope`): the same reads in
        // an editing session would pin items nothing else reads.
        if (ContentPrefetchScope.Current is null) return;
        var targets = ContentfulPrefetchCoverage.LinkTargetsOf(fields);
        if (targets.Count == 0) return;
        var read = await _entries.PrefetchAsync(targets, cancellationToken).ConfigureAwait(false);
        // Both the requested targets and what was actually read are held, so an id that was asked
        // for but not found is held as well.
        ContentPrefetch.Hold(_entries.StoreId, targets.Select(target => target.ItemId));
        ContentPrefetch.Hold(_entries.StoreId, read);
    }

    /// <summary>
    /// Changes an entry as one acting editor: refuses a patch that touches the entry's
    /// parent or owner link, merges the field patch into the entry's current content,
    /// checks the links it writes, then names the entry version the save read: a request
    /// naming stale content becomes <see cref="MutationOutcome.Conflict"/>. A coordinate
    /// that is an asset of the space is saved as an asset.
    /// </summary>
    public async Task<MutationOutcome> SaveAsync(ContentRef reference, FieldPatch patch, RevisionToken expected, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(expected);
        // Every field value in a Contentful space is keyed by a language, so an invariant
        // coordinate can never be written.
        if (ContentLocales.IsInvariant(reference))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural,
                "A Contentful space has no unnamed (invariant) language to write in.");
        // A moving selector (one not pinned to a version) cannot fence a write. The caller must
        // save against the exact coordinate a view returned.
        if (reference.IsMoving)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural,
                "A write names an exact coordinate; reload and save against the selector the view answered with.");
        // Entries are resolved first. Only a coordinate that is not an entry of this space is
        // tried as an asset.
        var entry = await ResolveAsync(reference, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            var asset = ResolveAsset(reference);
            return asset is null
                ? new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural, "This coordinate is not a Contentful entry on the pilot path.")
                : await SaveAssetAsync(reference, asset, patch, expected, cancellationToken).ConfigureAwait(false);
        }
        if (!_access.MayEdit(reference))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, "This account may not edit this entry.");
        var parentLink = ContentfulPlacement.ParentLinkOf(entry.ContentType, _entries.ParentLinkField);
        // Parent and owner links are never changed through a field save. Any patch that touches
        // either field is rejected before the space is read.
        if (parentLink is not null && patch.TouchedFields.Contains(parentLink.Id, StringComparer.Ordinal))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                ContentParentLink.SaveRefusal(parentLink.Id),
                new[] { new FieldRejection(parentLink.Id, ContentParentLink.SaveRefusal(parentLink.Id)) });
        var ownerLink = ContentfulOwnership.OwnerLinkOf(entry.ContentType, _entries.OwnerLinkField);
        if (ownerLink is not null && patch.TouchedFields.Contains(ownerLink.Id, StringComparer.Ordinal))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                ContentOwnerLink.SaveRefusal(ownerLink.Id),
                new[] { new FieldRejection(ownerLink.Id, ContentOwnerLink.SaveRefusal(ownerLink.Id)) });
        var coordinate = ContentfulRevision.CoordinateOf(Exact(reference));
        int expectedVersion;
        // A token that yields no version for this coordinate and entry is treated as a token
        // mismatch, not as stale. Nothing is read from the space.
        if (ContentfulRevision.VersionFor(expected.Value, coordinate, entry.EntrySysId) is { } expectedIncarnationVersion)
            expectedVersion = expectedIncarnationVersion;
        else
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.RevisionMismatch);
        var call = ContentfulActingCalls.Of(_actingAttribution);
        var read = await FencedReadAsync(reference, entry, expected, expectedVersion, call, cancellationToken).ConfigureAwait(false);
        if (read.Outcome is { } outcome) return outcome;
        var pair = read.Pair!;
        // The write works on a deep copy, so pair.Fields stays the untouched base for the diff,
        // the link checks, the person checks and the undo values.
        var fields = (JsonObject)pair.Fields!.DeepClone();
        // The values this save edits in place: what undoing it restores.
        var undo = new JsonObject();
        var patches = new ContentfulFieldPatches(_entries, _access);
        // Link targets in the patch are placed before Apply, which may depend on them being
        // resolvable.
        await patches.PlaceTargetsAsync(patch, cancellationToken).ConfigureAwait(false);
        var editRejection = patches.Apply(entry, fields, patch, reference.Locale, undo);
        // Link targets are noted only when the patch applied. A rejected patch leaves the registry
        // as it was.
        if (editRejection is null) _entries.NoteLinkTargets(fields);
        if (editRejection is not null) return editRejection;
        // The disallowed-link check compares the fields before and after, so only links this save
        // writes are checked.
        if (await patches.RefuseDisallowedLinksAsync(entry.ContentType, pair.Fields, fields, patch, reference.Locale, cancellationToken).ConfigureAwait(false) is { } refused)
            return refused;
        var personCheck = _personSaves is null
            ? null
            : await _personSaves.CheckAsync(entry, pair.Fields, fields, patch, field => LocaleOf(field, reference.Locale), cancellationToken).ConfigureAwait(false);
        if (personCheck?.Refusal is { } personRefusal)
            return personRefusal;
        return await WriteFencedAsync(reference, entry, coordinate, expected, pair, read.Held, fields, call, undo, personCheck?.Warnings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes an asset's text metadata (title, description) as one acting editor, fenced at the
    /// asset version the save names: a request naming another version becomes
    /// <see cref="MutationOutcome.Conflict"/>. The file is replaced by an upload, never typed over.
    /// </summary>
    private async Task<MutationOutcome> SaveAssetAsync(ContentRef reference, ContentfulPilotAsset asset, FieldPatch patch, RevisionToken expected, CancellationToken cancellationToken)
    {
        if (!_access.MayEdit(reference))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, "This account may not edit this asset.");
        if (patch.Touches(ContentfulAssetFields.File))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                ContentfulAssetFields.FileIsReplacedReason,
                new[] { new FieldRejection(ContentfulAssetFields.File, ContentfulAssetFields.FileIsReplacedReason) });
        // An asset revision is its plain version number; any other token names no version of it.
        if (ExpectedAssetVersion(expected) is not { } expectedVersion)
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.RevisionMismatch);
        var call = ContentfulActingCalls.Of(_actingAttribution);
        CmaAsset current;
        try
        {
            current = await _gateway.GetAssetAsync(asset.AssetSysId, cancellationToken, call).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural, "This asset is no longer in the space.");
        }
        if (current.Version != expectedVersion)
            return new MutationOutcome.Conflict(AssetRevision(current.Version));
        // The write works on a copy, so current.Fields stays the base for the change notice.
        var fields = (JsonObject)current.Fields.DeepClone();
        var undo = new JsonObject();
        var rejection = new ContentfulFieldPatches(_entries, _access).Apply(ContentfulAssetFields.TextType, fields, patch, reference.Locale, undo);
        if (rejection is not null) return rejection;
        try
        {
            using (ContentfulWriteBase.For(asset.AssetSysId, current.Version, current.Fields))
            {
                var written = await _gateway.PutAssetAsync(asset.AssetSysId, current.Version, fields, cancellationToken, call).ConfigureAwait(false);
                _entries.NoteAcknowledgedAssetWrite(reference.ItemId, asset.AssetSysId, written);
                ContentChangeFeed.Report(_changes, ContentfulOwnSaves.Notice(Exact(reference), BackendId, ContentfulAssetFields.TextType,
                    ContentfulAssetFields.TypeScope, current.Fields, written.Fields ?? fields,
                    _ => reference.Locale,
                    new ChangeImage(asset.Name, asset.Place, Guid.Empty, asset.TypeKey, null)));
                return new MutationOutcome.Succeeded(new MutationReceipt(
                    ContentOperation.Save,
                    Exact(reference),
                    new UndoAvailability.Available(written.Version.ToString(CultureInfo.InvariantCulture)),
                    AssetRevision(written.Version),
                    AssetUndoPayload(asset.AssetSysId, written.Version, undo)));
            }
        }
        catch (CmaVersionConflictException)
        {
            return new MutationOutcome.Conflict();
        }
        catch (CmaForbiddenException ex)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, ex.Message);
        }
    }

    internal static string AssetUndoPayload(string assetSysId, int version, JsonObject previous) =>
        new JsonObject { ["asset"] = assetSysId, ["version"] = version, ["previous"] = previous }.ToJsonString();

    /// <summary>
    /// Refuses a read for a save when it answers with another incarnation of the entry
    /// than the one the save's revision names.
    /// </summary>
    private static void RefuseAnotherIncarnation(ContentRef reference, ContentfulPilotEntry entry, RevisionToken forSave, int? version, CmaEntry read)
    {
        // Only another incarnation throws. A null version, or a plain version difference, is left
        // for the fenced save to answer.
        if (version is null || ContentfulRevision.ConflictKindAgainst(forSave.Value, read) != ContentRevisionConflictKind.Replaced)
            return;
        throw new ContentRevisionConflictException(Revision(reference, entry.EntrySysId, read)?.Value, ContentRevisionConflictKind.Replaced);
    }

    internal ContentfulPilotAsset? ResolveAsset(ContentRef reference)
    {
        if (!string.Equals(reference.StoreId, _entries.StoreId, StringComparison.Ordinal)) return null;
        return _entries.FindAsset(reference.ItemId);
    }

    internal Task<ContentfulPilotEntry?> ResolveAsync(ContentRef reference, CancellationToken cancellationToken)
    {
        if (!string.Equals(reference.StoreId, _entries.StoreId, StringComparison.Ordinal))
            return Task.FromResult<ContentfulPilotEntry?>(null);
        return _entries.FindAsync(reference.ItemId, cancellationToken);
    }

    /// <summary>
    /// Dropping the version selector gives the one coordinate that views, revisions and change
    /// notices are keyed by.
    /// </summary>
    internal ContentRef Exact(ContentRef reference) =>
        reference.Version.IsUnversioned ? reference : reference.WithVersion(VersionSelector.Unversioned);

    internal static RevisionToken? Revision(ContentRef reference, string entrySysId, CmaEntry pair)
    {
        var issued = ContentfulRevision.TryIssue(ContentfulRevision.CoordinateOf(reference), entrySysId, pair);
        return issued is null ? null : RevisionToken.From(issued);
    }

    internal static RevisionToken AssetRevision(int version) =>
        RevisionToken.From(version.ToString(CultureInfo.InvariantCulture));

    internal static int? ExpectedAssetVersion(RevisionToken? revision)
    {
        // Only plain non-negative digits parse, with no sign and no spaces, and zero is refused.
        // "7" yields 7, while "-1", " 7" and "0" yield null.
        if (revision is null
            || !int.TryParse(revision.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            || version <= 0)
            return null;
        return version;
    }

    /// <summary>
    /// Reads the entry the editing view presents: for a view opened to save against a
    /// revision, the kept view at that revision's version when it is of the same
    /// incarnation, otherwise a fresh management read; for a plain view, the read
    /// through the acting account's read registry.
    /// </summary>
    private async Task<CmaEntry> ReadForEditingAsync(ContentRef reference, ContentfulPilotEntry entry, RevisionToken? forSave, CancellationToken cancellationToken)
    {
        var call = ContentfulActingCalls.Of(_actingAttribution);
        var typeId = entry.ContentType.Sys.Id;
        // The version comes from the revision the view will be saved against. It is null when the
        // token does not fit this coordinate and entry.
        int? version = forSave is not null
            ? ContentfulRevision.VersionFor(forSave.Value, ContentfulRevision.CoordinateOf(Exact(reference)), entry.EntrySysId)
            : null;
        if (_items is null)
        {
            var direct = await _gateway.GetEntryAsync(entry.EntrySysId, cancellationToken, call).ConfigureAwait(false);
            // Without a person registry every read goes to the API. A save-bound read of another
            // incarnation still throws a conflict.
            if (forSave is not null) RefuseAnotherIncarnation(reference, entry, forSave, version, direct);
            return direct;
        }
        if (forSave is not null)
        {
            if (version is { } keptVersion)
            {
                // A kept view at the save's version, of the same incarnation, is returned as is,
                // so the view matches the base the save will fence on.
                var kept = _items.EditingViewAt(call, entry.EntrySysId, keptVersion);
                if (kept is not null && ContentfulRevision.IsOfIncarnation(forSave.Value, kept))
                    return kept;
            }
            var fresh = await _gateway.GetEntryAsync(entry.EntrySysId, cancellationToken, call).ConfigureAwait(false);
            // A fresh read is kept both as the editing view and under the account key, when there
            // is one. Later fenced reads can then find it.
            _items.KeepEditingView(call, entry.EntrySysId, fresh, typeId);
            var key = _items.KeyOf(call);
            if (key is not null) _items.Keep(key, entry.EntrySysId, fresh, typeId);
            // The incarnation check runs after keeping, so the conflict thrown still leaves the
            // newer read available.
            RefuseAnotherIncarnation(reference, entry, forSave, version, fresh);
            return fresh;
        }
        var read = await _items.ReadEntryAsync(_gateway, entry.EntrySysId, call, cancellationToken, typeId).ConfigureAwait(false);
        _items.KeepEditingView(call, entry.EntrySysId, read, typeId);
        return read;
    }

    private FieldValue? Project(string contentTypeId, CdaContentTypeField field, JsonObject fields, string locale, IReadOnlyDictionary<string, string>? storeSet = null)
    {
        var (value, fellBack) = Shown(fields, field, locale);
        return ContentfulBrowseValues.ShownRow(_entries.StoreId, contentTypeId, field, value, fellBack,
            storeSet is not null ? storeSet.GetValueOrDefault(field.Id) : null);
    }

    private FieldValue? Displayed(FieldValue? row, CdaContentTypeField field, JsonObject fields, string locale, EditingViewOptions options)
    {
        // Default options return the projected row unchanged. The extra work runs only when native
        // values or value origins are asked for.
        if (row is null || options.IsDefault) return row;
        var (value, fellBack) = Shown(fields, field, locale);
        // A value shown from a fallback language counts as a fallback. A value the entry holds, or
        // an explicit JSON null, counts as stored. Anything else counts as absent.
        var origin = fellBack
            ? FieldValueOrigin.OtherLocale
            : ContentfulBrowseValues.Holds(value) || value.ValueKind == JsonValueKind.Null
                ? FieldValueOrigin.Own
                : FieldValueOrigin.None;
        return new FieldValue(
            row.Name,
            row.Kind,
            row.CanonicalValue,
            row.ReadOnlyReason,
            row.FieldId,
            row.StoredOrder,
            options.IncludeNativeValues ? ContentfulBrowseValues.NativeOf(value) : null,
            ContentfulBrowseValues.MediaOf(row),
            options.IncludeValueOrigins ? (FieldValueOrigin?)origin : null,
            row.RichTextSpelling);
    }

    private (JsonElement Value, bool FellBack) Shown(JsonObject fields, CdaContentTypeField field, string locale) =>
        ContentfulBrowseValues.Shown(_entries, field, locale, code => Value(fields, field.Id, code));

    /// <summary>
    /// A field that is not localized is always read and written under the space's default language,
    /// whatever the coordinate's language.
    /// </summary>
    private string LocaleOf(CdaContentTypeField field, string locale) =>
        field.Localized ? locale : _entries.DefaultLocale!;

    private static JsonElement Value(JsonObject fields, string fieldId, string locale) =>
        ContentfulFieldPatches.Value(fields, fieldId, locale);

    /// <summary>
    /// The optional parts are added only when present, so a payload without them holds just entry,
    /// version and previous.
    /// </summary>
    private static string UndoPayload(string entrySysId, int version, JsonObject previous,
        JsonObject? left = null, JsonObject? nulls = null, JsonObject? shown = null)
    {
        var payload = new JsonObject { ["entry"] = entrySysId, ["version"] = version, ["previous"] = previous };
        if (left is not null) payload["left"] = left;
        if (nulls is not null) payload["nulls"] = nulls;
        if (shown is not null) payload["shown"] = shown;
        return payload.ToJsonString();
    }

    /// <summary>
    /// The conflict a refused write answers with: re-reads the entry, keeps that read for
    /// the acting account, and names its revision and how it differs from
    /// <paramref name="fence"/>. A failed re-read answers with a conflict naming no revision.
    /// </summary>
    internal static async Task<MutationOutcome> ConflictAfterRefusedWriteAsync(ICmaGateway gateway, ContentfulPersonItems? items,
        CmaCallContext? call, ContentRef reference, ContentfulPilotEntry entry, string? fence, CancellationToken cancellationToken)
    {
        // Kept state for the entry is dropped before the re-read, so a failed re-read cannot leave
        // a refused base behind.
        items?.NoteGone(ContentfulResourceKind.Entry, entry.EntrySysId);
        CmaEntry current;
        try
        {
            current = await gateway.GetEntryAsync(entry.EntrySysId, cancellationToken, call).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
        }
        var typeId = entry.ContentType.Sys.Id;
        if (items is not null)
        {
            items.KeepEditingView(call, entry.EntrySysId, current, typeId);
            var key = items.KeyOf(call);
            if (key is not null) items.Keep(key, entry.EntrySysId, current, typeId);
        }
        return new MutationOutcome.Conflict(
            Revision(reference, entry.EntrySysId, current),
            fence is null ? ContentRevisionConflictKind.Changed : ContentfulRevision.ConflictKindAgainst(fence, current));
    }

    /// <summary>
    /// Applies a field-by-field correspondence the source side computed: the plan
    /// decides the entry's fields from the fenced read, the acting person's checks run
    /// over the fields it touched, and the entry is written once.
    /// </summary>
    /// <remarks>
    /// No undo entry — a restored version is undone by restoring another version, the
    /// same way <see cref="AssetUndoPayload(string, int, JsonObject)"/> is kept apart
    /// for assets.
    /// </remarks>
    internal async Task<MutationOutcome> RestoreStoredValuesAsync(ContentRef reference, RevisionToken expected, Func<ContentfulPilotEntry, CmaEntry, Task<ContentfulStoredValuesPlan>> plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(plan);
        if (ContentLocales.IsInvariant(reference))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural,
                "A Contentful space has no unnamed (invariant) language to write in.");
        if (reference.IsMoving)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural,
                "A write names an exact coordinate; reload and restore against the selector the view answered with.");
        var entry = await ResolveAsync(reference, cancellationToken).ConfigureAwait(false);
        if (entry is null)
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Structural,
                "This coordinate is not an entry of this Contentful space, so it keeps no versions here.");
        if (!_access.MayEdit(reference))
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, "This account may not edit this entry.");
        var coordinate = ContentfulRevision.CoordinateOf(Exact(reference));
        int expectedVersion;
        if (ContentfulRevision.VersionFor(expected.Value, coordinate, entry.EntrySysId) is { } expectedIncarnationVersion)
            expectedVersion = expectedIncarnationVersion;
        else
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.RevisionMismatch);
        var call = ContentfulActingCalls.Of(_actingAttribution);
        var read = await FencedReadAsync(reference, entry, expected, expectedVersion, call, cancellationToken).ConfigureAwait(false);
        if (read.Outcome is { } outcome) return outcome;
        var pair = read.Pair!;
        var decided = await plan(entry, pair).ConfigureAwait(false);
        if (decided.Refusal is { } refusal) return refusal;
        var fields = decided.Fields;
        _entries.NoteLinkTargets(fields);
        // When the plan touched no field, the acting person's checks are skipped. Each touched
        // field is passed as a patch entry with a null value, so the checks see which fields
        // changed.
        var personCheck = _personSaves is null || decided.Touched.Count == 0
            ? null
            : await _personSaves.CheckAsync(
                entry,
                pair.Fields,
                fields,
                new FieldPatch(decided.Touched.Select(field => new KeyValuePair<string, string?>(field, null))),
                field => LocaleOf(field, reference.Locale),
                cancellationToken).ConfigureAwait(false);
        if (personCheck?.Refusal is { } personRefusal)
            return personRefusal;
        // The plan's Written callback runs after every check passes and before the write is
        // attempted. It runs even if the write then fails.
        decided.Written?.Invoke(fields);
        // The plan's warnings come first, then the person check's. An empty list is passed as
        // null.
        var warnings = decided.Warnings.Concat(personCheck?.Warnings ?? Array.Empty<string>()).ToList();
        return await WriteFencedAsync(
            reference,
            entry,
            coordinate,
            expected,
            pair,
            read.Held,
            fields,
            call,
            undo: null,
            warnings: warnings.Count == 0 ? null : warnings,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the entry a save writes over, fenced by the version the save's revision
    /// names: the kept view at that version when there is one (<c>Held</c>), a conflict
    /// when a newer version is already kept, otherwise a fresh management read that must
    /// answer with that version and incarnation.
    /// </summary>
    private async Task<(CmaEntry? Pair, bool Held, MutationOutcome? Outcome)> FencedReadAsync(ContentRef reference, ContentfulPilotEntry entry,
        RevisionToken expected, int expectedVersion, CmaCallContext? call, CancellationToken cancellationToken)
    {
        var kept = _items?.EditingViewAt(call, entry.EntrySysId, expectedVersion);
        if (kept is not null)
        {
            // A kept view at the right version but of another incarnation (the entry was deleted
            // and re-created under the same id) is a conflict, not a base to write over.
            if (!ContentfulRevision.IsOfIncarnation(expected.Value, kept))
                return (null, true, new MutationOutcome.Conflict(Revision(reference, entry.EntrySysId, kept), ContentfulRevision.ConflictKindAgainst(expected.Value, kept)));
            return (kept, true, null);
        }
        // With no kept view at the expected version, a kept version above it means the entry
        // already moved past the save's base. The save is refused as a conflict without a network
        // read.
        if (_items?.KeptVersionOf(call, entry.EntrySysId) is { } keptVersion && keptVersion > expectedVersion)
        {
            var newer = _items.EditingViewAt(call, entry.EntrySysId, keptVersion);
            return (null, false, new MutationOutcome.Conflict(
                newer is null ? null : Revision(reference, entry.EntrySysId, newer),
                newer is null ? ContentRevisionConflictKind.Changed : ContentfulRevision.ConflictKindAgainst(expected.Value, newer)));
        }
        CmaEntry read;
        try
        {
            read = await _gateway.GetEntryAsync(entry.EntrySysId, cancellationToken, call).ConfigureAwait(false);
        }
        catch (CmaUnauthorizedException)
        {
            // A rejected credential forgets everything kept for this acting call, so nothing read
            // under it is served again.
            _items?.Forget(call);
            return (null, false, new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization,
                "The management credential was rejected; reconnect the Contentful account."));
        }
        catch (ContentOperationRefusedException ex)
        {
            return (null, false, new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, ex.Message));
        }
        // The fresh read is kept as the editing view even when it then fails the fence, so a
        // reload can reuse it.
        _items?.KeepEditingView(call, entry.EntrySysId, read, entry.ContentType.Sys.Id);
        var revision = Revision(reference, entry.EntrySysId, read);
        // The fresh read must match on three counts: it yields a revision, it is at exactly the
        // expected version, and it is the same incarnation. Any mismatch answers as a conflict
        // naming what was read.
        if (revision is null || read.Version != expectedVersion || !ContentfulRevision.IsOfIncarnation(expected.Value, read))
            return (null, false, new MutationOutcome.Conflict(revision, ContentfulRevision.ConflictKindAgainst(expected.Value, read)));
        return (read, false, null);
    }

    /// <summary>
    /// Writes the entry's fields at the version read — a PATCH of the difference, or a
    /// PUT when there is none — reports the change, and answers with the acknowledged
    /// revision. A version conflict, a refused credential and an unconfirmed write each
    /// answer with their own outcome.
    /// </summary>
    private async Task<MutationOutcome> WriteFencedAsync(ContentRef reference, ContentfulPilotEntry entry, ContentEditCoordinate coordinate,
        RevisionToken expected, CmaEntry pair, bool held, JsonObject fields, CmaCallContext? call, JsonObject? undo,
        IReadOnlyList<string>? warnings, CancellationToken cancellationToken)
    {
        try
        {
            // The write base names the entry, the read version and the read fields for the length
            // of the write. Everything inside the block writes over exactly that base.
            using (ContentfulWriteBase.For(entry.EntrySysId, pair.Version, pair.Fields))
            {
                // The difference is taken against the fenced read's fields, not against the entry
                // as it stands now. That is why the read must be the version the revision names.
                var diff = ContentfulJsonPatch.Diff(pair.Fields, fields);
                // An empty difference still goes out as a PUT of the whole field set at the read
                // version. The write is therefore always fenced by that version and always answers
                // with a new acknowledged entry, even when the patch changed nothing.
                var written = diff.Count == 0
                    ? await _gateway.PutEntryAsync(entry.EntrySysId, pair.Version, fields, cancellationToken, call).ConfigureAwait(false)
                    : await _gateway.PatchEntryAsync(entry.EntrySysId, pair.Version, diff, cancellationToken, call).ConfigureAwait(false);
                _items?.KeepWritten(call, entry.EntrySysId, written, entry.ContentType.Sys.Id);
                // The acknowledged write is noted before the change is reported, so readers of the
                // pilot entries see the written version.
                _entries.NoteAcknowledgedWrite(entry.ItemId, entry.EntrySysId, written);
                ContentChangeFeed.Report(_changes, ContentfulOwnSaves.Notice(
                    Exact(reference),
                    BackendId,
                    entry.ContentType,
                    entry.ContentType.Sys.Id,
                    pair.Fields,
                    written.Fields ?? fields,
                    field => LocaleOf(field, reference.Locale),
                    new ChangeImage(entry.Name, entry.PlaceIsAddress ? entry.Place : null, entry.ParentId ?? Guid.Empty, entry.ContentType.Sys.Id)));
                // The acknowledged revision is issued from the written entry and the coordinate,
                // carrying on from the token the save named.
                var acknowledged = ContentfulRevision.Acknowledged(coordinate, entry.EntrySysId, written, expected.Value);
                // An undo payload exists only for a plain save. A restore passes no undo values,
                // so its receipt reports undo as unavailable with RestoreUndoReason.
                var receipt = undo is not null
                    ? new MutationReceipt(
                        ContentOperation.Save,
                        Exact(reference),
                        new UndoAvailability.Available(acknowledged),
                        RevisionToken.From(acknowledged),
                        UndoPayload(
                            entry.EntrySysId,
                            written.Version,
                            undo,
                            ContentfulFieldPatches.LeftStates(entry.ContentType, undo, written.Fields ?? fields),
                            ContentfulFieldPatches.StoredNulls(undo, pair.Fields),
                            ContentfulFieldPatches.FallbackShownBefore(entry.ContentType, undo, pair.Fields, _entries.LocaleFallback)),
                        true,
                        warnings)
                    : new MutationReceipt(
                        ContentOperation.Save,
                        Exact(reference),
                        new UndoAvailability.Unavailable(RestoreUndoReason),
                        RevisionToken.From(acknowledged),
                        null,
                        true,
                        warnings);
                return new MutationOutcome.Succeeded(receipt);
            }
        }
        catch (CmaVersionConflictException) when (held)
        {
            return await ConflictAfterRefusedWriteAsync(_gateway, _items, call, reference, entry, expected.Value, cancellationToken).ConfigureAwait(false);
        }
        catch (CmaVersionConflictException)
        {
            _items?.NoteGone(ContentfulResourceKind.Entry, entry.EntrySysId);
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
        }
        catch (CmaForbiddenException ex)
        {
            return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization, ex.Message);
        }
        catch (Exception ex) when ((ex is TimeoutException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            var receipt = new MutationReceipt(
                ContentOperation.Save,
                Exact(reference),
                new UndoAvailability.Unavailable("The write was not confirmed."),
                null,
                null,
                false,
                null);
            // The probe handle names the entry and the version the write was based on, e.g. entry
            // "abc" read at version 7 gives "abc@7". A later probe can tell whether that version
            // moved on.
            return new MutationOutcome.Uncertain(receipt, MutationProbeHandle.From(entry.EntrySysId + "@" + pair.Version.ToString()));
        }
    }
}

using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// Describes the schema of the pilot's entries (BA6). A type is known only when the entry set can find it,
/// either through one of its entries, its type key or its template id.
/// </summary>
/// <remarks>
/// <para>
/// The creatable catalog is the one the entry set reports for a parent the subject may read.
/// </para>
/// <para>
/// The parent a type is created under is not reconstructed from entry data but named: the structural
/// reference field is the operator-configured entry field (<see cref="ContentfulPlacement"/>, ADR-054),
/// and the schema names that field with the parent's role.
/// </para>
/// </remarks>
public sealed class ContentfulContentTypes : IContentTypes
{
    private readonly IContentfulPilotEntries _entries;
    private readonly IContentAccess _access;

    public ContentfulContentTypes(IContentfulPilotEntries entries, IContentAccess access)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    /// <summary>The schema of the Contentful type an entry or asset instantiates, or nothing when it is not in the configured content set.</summary>
    /// <remarks>
    /// An item that is not found, or that the subject may not read, reports nothing rather than a schema invented for it
    /// (BA8 Contract 4).
    /// </remarks>
    public ContentTypeView? DescribeTypeOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId)) return null;
        var entry = _entries.Find(reference.ItemId);
        // Entries are looked up before assets, so an id found as an entry never falls through to
        // the asset schema.
        if (entry is null)
        {
            var asset = _entries.FindAsset(reference.ItemId);
            // Existence is checked before read access, and both a miss and a denial give null, so
            // callers cannot tell an unreadable item from an absent one.
            return asset is not null && _access.MayRead(reference)
                ? ContentfulAssetFields.View(_entries.StoreId, asset.TypeKey)
                : null;
        }
        return _access.MayRead(reference) ? View(entry.ContentType) : null;
    }

    /// <summary>The schema of the named Contentful content type, or nothing when it is not in the pilot content set.</summary>
    public ContentTypeView? DescribeType(string storeId, string typeKey)
    {
        if (!StringComparer.Ordinal.Equals(storeId, _entries.StoreId) || string.IsNullOrEmpty(typeKey)) return null;
        // Asset type keys are answered from the fixed asset field set without consulting the entry
        // set's cached types.
        if (ContentfulMediaRoles.IsAssetTypeKey(typeKey))
            return ContentfulAssetFields.View(_entries.StoreId, typeKey);
        var type = _entries.FindType(typeKey);
        return type is null ? null : View(type);
    }

    /// <summary>The types creatable as a child of <paramref name="parent"/>, as the entry set reports them.</summary>
    public IReadOnlyList<ContentTypeOption> CreatableUnder(ContentRef parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        if (!StringComparer.Ordinal.Equals(parent.StoreId, _entries.StoreId)) return [];
        // The parent's own readability gates the catalog, and the store check before it means a
        // foreign store never reaches access checks.
        if (!_access.MayRead(parent)) return [];   // no schema leaks through a type the subject cannot see (BA8 Contract 4)
        return _entries.CreatableUnder(parent.ItemId)
            .Select(type => new ContentTypeOption(type.Sys.Id, type.Name))
            .ToList();
    }

    /// <summary>The type key of the cached Contentful type whose native (template) id this is, or nothing.</summary>
    /// <remarks>
    /// The native id of a Contentful type is a deterministic projection of its content-type id, so the type found
    /// for the id is confirmed by computing that projection — a miss resolves nothing rather than guessing.
    /// </remarks>
    public string? TypeKeyOf(string storeId, Guid nativeTypeId)
    {
        // An empty id never matches, and a store mismatch returns null before any lookup. A found
        // type counts only when recomputing ContentfulIds.Template from its id gives back the same
        // guid, so a cache hit on a stale or colliding id resolves nothing.
        if (!StringComparer.Ordinal.Equals(storeId, _entries.StoreId) || nativeTypeId == Guid.Empty) return null;
        return _entries.FindTypeByTemplateId(nativeTypeId) is { } type
            && ContentfulIds.Template(type.Sys.Id) == nativeTypeId
            ? type.Sys.Id
            : null;
    }

    /// <summary>Always false: Contentful content types have no inheritance chain (ADR-054 consequence 3).</summary>
    public bool DescendsFrom(string storeId, string typeKey, string baseTypeKey) => false;

    /// <summary>True when the Contentful type carries the claimed media role on its canonical field set.</summary>
    public bool IsOfWellKnownType(string storeId, string typeKey, ContentWellKnownType wellKnown)
        => StringComparer.Ordinal.Equals(storeId, _entries.StoreId)
            && !string.IsNullOrEmpty(typeKey)
            && ContentfulMediaRoles.Plays(typeKey, wellKnown);

    private ContentTypeView View(CdaContentType contentType) => new(
        _entries.StoreId,
        new ContentSchemaSummary(contentType.Sys.Id, contentType.Name),
        contentType.Name,
        contentType.Fields
            .Where(field => !field.Omitted)
            .Select((field, position) => new ContentTypeFieldView(
                fieldId: ContentfulIds.TemplateField(contentType.Sys.Id, field.Id),
                name: field.Id,
                kind: CanonicalFieldMapper.KindOf(field),
                typeKey: FieldMapper.MapType(field).ToLowerInvariant(),
                displayName: string.IsNullOrWhiteSpace(field.Name) ? field.Id : field.Name,
                nativeType: field.Type,
                lookupSource: ContentfulLookupSources.Of(field),
                isShared: !field.Localized,
                isUnversioned: false,
                validation: () => ContentfulFieldValidations.Of(field),
                presentation: () => Presentation(contentType, field, position),
                allowedValues: FieldMapper.AllowedValues(field),
                linkTargets: LinkTargetsOf(field))),
        fieldRoles: RolesOf(contentType, _entries.ParentLinkField, _entries.OwnerLinkField));

    // A reference field's declared targets come from its link validations (BA8 Contract 11).
    // Media references are asset-targeted; every other reference targets entries.
    private ContentLinkTargets LinkTargetsOf(CdaContentTypeField field)
    {
        // A field whose lookup source cannot be parsed is not a reference field and has no link
        // targets.
        if (!ContentfulLookupSources.TryParse(ContentfulLookupSources.Of(field), out var target)) return null;
        if (target.Kind == ContentfulResourceKind.Asset)
            return new ContentLinkTargets(ContentReferenceKind.Asset, Array.Empty<ContentLinkTargetType>(), placedInTree: false);
        // A missing TypeKeys list means no declared target types; a key whose type is not cached
        // keeps its key with a null name.
        var types = (target.TypeKeys ?? []).Select(key => new ContentLinkTargetType(key, _entries.FindType(key)?.Name));
        return new ContentLinkTargets(ContentReferenceKind.Entry, types, placedInTree: false);
    }

    /// <summary>
    /// The roles a Contentful type realizes on its canonical field set: the entry title's field, the native
    /// parent-link field, and the content-association owner link field. A role must name a declared field, and an
    /// owner link already named by another role is not named again.
    /// </summary>
    internal static IReadOnlyDictionary<ContentFieldRole, string>? RolesOf(
        CdaContentType contentType,
        string? parentLinkField,
        string? ownerLinkField = null)
    {
        Dictionary<ContentFieldRole, string> roles = [];
        // The display field names the title only while a non-omitted field with that exact id
        // exists; a display field pointing at an omitted field yields no title role.
        if (!string.IsNullOrWhiteSpace(contentType.DisplayField)
            && contentType.Fields.Any(field => !field.Omitted
                && StringComparer.Ordinal.Equals(field.Id, contentType.DisplayField)))
            roles[ContentFieldRole.Title] = contentType.DisplayField!;
        var parent = ContentfulPlacement.ParentLinkOf(contentType, parentLinkField);
        if (parent is not null)
            roles[ContentFieldRole.ParentLink] = parent.Id;
        var owner = ContentfulOwnership.OwnerLinkOf(contentType, ownerLinkField);
        // An owner field already named as title or parent is skipped, so one field never carries
        // two roles; the parent role is set first and so wins.
        if (owner is not null && !roles.ContainsValue(owner.Id))
            roles[ContentFieldRole.OwnerLink] = owner.Id;
        // No role resolves to null, not an empty map, so callers can treat "no roles" and "no
        // dictionary" the same way.
        return roles.Count == 0 ? null : roles;
    }

    // Contentful's editor interface supplies the field's section, its order and help text; a field it does not
    // place keeps its position in the field list.
    private static ContentFieldPresentation Presentation(CdaContentType contentType, CdaContentTypeField field, int position)
    {
        var displayName = string.IsNullOrWhiteSpace(field.Name) ? field.Id : field.Name;
        var editor = contentType.EditorInterface;
        // Without an editor interface there is no help text either, only the display name and list
        // position.
        if (editor is null)
            return new ContentFieldPresentation(displayName, null, null, position, null);

        var help = editor.HelpTextOf(field.Id);
        var placement = editor.PlacementOf(field.Id);
        // A field the editor interface does not place keeps its list position and no section, but
        // still carries any help text.
        return placement is null
            ? new ContentFieldPresentation(displayName, null, null, position, help)
            : new ContentFieldPresentation(displayName, placement.Section, placement.SectionOrder, placement.SortOrder, help);
    }
}

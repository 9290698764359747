using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The item and field knowledge for Magnolia: the content type an item is, its fields read off the live definitions, and the applicability questions. Nothing is
/// offered for creation under a parent. Mounted under the integration's <see cref="IContentTypes"/> provider interface on the read statement.
/// </summary>
internal sealed class MagnoliaContentTypes : IContentTypes
{
    private readonly MagnoliaStoreReads _reads;
    private readonly MountReader _reader;
    private readonly IContentAccess _access;

    public MagnoliaContentTypes(MagnoliaStoreReads reads, MountReader reader, IContentAccess access)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    public ContentTypeView DescribeTypeOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // An item of another store, or one of the site's roots, has no type to describe; both
        // answer null rather than throwing.
        if (!string.Equals(reference.StoreId, _reads.StoreId, StringComparison.Ordinal) || _reads.Roots.IsRoot(reference.ItemId)) return null;
        // An item the reader may not read is not described, so its type cannot reveal it exists.
        if (!_access.MayRead(reference)) return null;
        // A locale the item no longer carries: nothing of it stands, so nothing of it is described.
        MagnoliaNode node = _reads.PointItem(_reader, reference.ItemId, reference.Locale, "DescribeTypeOf");
        // A node that no longer stands answers null, like an unreadable one.
        if (node is null) return null;
        MagnoliaTypeInfo type = _reads.Types.TypeOf(node);
        // The fields come off the node itself, so an item describes the definitions it carries,
        // not only the registered type's.
        return View(type, MagnoliaFieldProjection.DefinitionsOf(node, type, _reads.Schema));
    }

    public ContentTypeView DescribeType(string storeId, string typeKey)
    {
        if (!string.Equals(storeId, _reads.StoreId, StringComparison.Ordinal)) return null;
        // An unknown key answers null, not an error.
        MagnoliaTypeInfo type = _reads.Types.Find(typeKey);
        if (type is null) return null;
        return View(type, type.Fields);
    }

    public IReadOnlyList<ContentTypeOption> CreatableUnder(ContentRef parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // Creation is never offered under any parent, yet a null parent still throws so callers
        // keep the same precondition.
        return [];
    }

    public string TypeKeyOf(string storeId, Guid nativeTypeId)
    {
        // Guid.Empty names no type, so it is turned away before any lookup.
        if (!string.Equals(storeId, _reads.StoreId, StringComparison.Ordinal) || nativeTypeId == Guid.Empty) return null;
        return _reads.Types.Find(nativeTypeId)?.Key; // a type the site no longer registers is named by no key any longer
    }

    // The type hierarchy is not mapped: nothing is ever said to descend from anything.
    public bool DescendsFrom(string storeId, string typeKey, string baseTypeKey) => false;

    public bool IsOfWellKnownType(string storeId, string typeKey, ContentWellKnownType wellKnown)
    {
        if (!string.Equals(storeId, _reads.StoreId, StringComparison.Ordinal)) return false;
        // Folder is matched by its key alone; every other well-known type comes from the roles the
        // key carries.
        if (wellKnown == ContentWellKnownType.Folder) return typeKey == MagnoliaAssetTypes.Folder;
        return MagnoliaAssetTypes.RolesOf(typeKey).Contains(wellKnown);
    }

    private ContentTypeView View(MagnoliaTypeInfo type, IReadOnlyList<MagnoliaFieldDefinition> fields) =>
        new(_reads.StoreId, new ContentSchemaSummary(type.Key, type.Name), type.Key, [.. fields.Select(field => FieldOf(type, field))]);

    private static ContentTypeFieldView FieldOf(MagnoliaTypeInfo type, MagnoliaFieldDefinition field)
    {
        ContentFieldKind kind = field.Kind;
        // A reference list without a link definition is treated as a plain list: it gets no lookup
        // source and no link targets.
        bool reference = kind == ContentFieldKind.ReferenceList && field.Link is not null;
        return new(
            field.FieldId,
            field.Name,
            kind,
            FieldEditorKeys.Of(kind) ?? field.ConnectorKind ?? "unknown",
            string.IsNullOrWhiteSpace(field.Label) ? field.Name : field.Label,
            field.ConnectorKind, // the native connector, kept: a custom one has no generic field kind
            reference ? field.Link.LookupSource : null,
            canonicalDefault: null,
            isShared: !field.Localized, // a field saved per language is not one value for every locale
            isUnversioned: false,
            () => field.Required ? new ContentFieldValidation(required: true) : null,
            field.Presentation,
            allowedValues: null,
            linkTargets: kind == ContentFieldKind.Attachment ? new ContentLinkTargets(ContentReferenceKind.Asset, null, false) : reference ? new ContentLinkTargets(field.Link.ReferenceKind, null, false) : null,
            excludedFromTextSearch: null,
            linkParts: null);
    }
}

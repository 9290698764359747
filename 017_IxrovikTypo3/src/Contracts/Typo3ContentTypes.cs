/*
 * Describes content types for one TYPO3 store. For an item, it reads the item through the store
 * reads with the given mount reader, picks the coordinate for the requested language, and looks up
 * that coordinate's table and type. It can also find a type by key or by native id. Found types
 * become views whose fields are mapped one by one from their definitions. Requests it cannot
 * answer return null: another store, the pages root, an unreadable item, an unmapped locale or a
 * missing item. Creatable children are always an empty list, and the base-type and well-known-type
 * checks always answer false.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Typo3.Contracts;

internal sealed class Typo3ContentTypes : IContentTypes
{
    private readonly Typo3StoreReads _reads;
    private readonly MountReader _reader;
    private readonly IContentAccess _access;

    public Typo3ContentTypes(Typo3StoreReads reads, MountReader reader, IContentAccess access)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    public ContentTypeView? DescribeTypeOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // Store ids are compared ordinally, so case differences count as a different store. The
        // pages root is refused because it carries no type.
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId) || reference.ItemId == _reads.PagesRoot)
            return null;
        if (!_access.MayRead(reference, subject: null))
            return null;
        // An unmapped locale gives null here rather than a default language.
        if (_reads.LanguageOf(reference.Locale) is not { } language)
            return null;
        var item = _reads.Point(_reader, reference.ItemId, language, nameof(DescribeTypeOf));
        if (item is not null)
        {
            // Uses the coordinate for the requested language, and falls back to item.Any when the
            // item has none in that language.
            var coordinate = item.Coordinate(language) ?? item.Any;
            return View(_reads.Types.TypeOf(coordinate.Table, coordinate.Type));
        }

        return null;
    }

    public ContentTypeView? DescribeType(string storeId, string typeKey)
    {
        // Only this store's ids are served; an unknown key yields null, just as a foreign store
        // does.
        if (StringComparer.Ordinal.Equals(storeId, _reads.StoreId) && _reads.Types.Find(typeKey) is { } type)
            return View(type);
        return null;
    }

    public IReadOnlyList<ContentTypeOption> CreatableUnder(ContentRef parent)
    {
        ArgumentNullException.ThrowIfNull(parent);

        return [];
    }

    /// <summary>
    /// An empty Guid answers null without any lookup.
    /// </summary>
    public string? TypeKeyOf(string storeId, Guid nativeTypeId)
        => StringComparer.Ordinal.Equals(storeId, _reads.StoreId) && nativeTypeId != Guid.Empty
            ? _reads.Types.Find(nativeTypeId)?.Key
            : null;

    public bool DescendsFrom(string storeId, string typeKey, string baseTypeKey) => false;

    public bool IsOfWellKnownType(string storeId, string typeKey, ContentWellKnownType wellKnown) => false;

    private ContentTypeView View(Typo3TypeInfo type)
        => new(_reads.StoreId, new(type.Key, type.Name), type.Key, type.Fields.Select(FieldOf).ToList());

    private static ContentTypeFieldView FieldOf(Typo3FieldDefinition field)
    {
        var kind = field.Kind;
        // The editor key comes from the kit's mapping for the kind, and the schema type is used
        // when that mapping gives null. Validation and presentation are passed as factories. A
        // field without a tab gets only its label and sort order.
        return new(field.FieldId, field.Name, kind, Integrations.Kit.FieldEditorKeys.Of(kind) ?? field.Schema.Type, field.Label, field.Schema.Type, isShared: field.Shared,
            validation: () => field.Required ? new(required: true) : null,
            presentation: () => string.IsNullOrEmpty(field.Tab) ? new(field.Label, sortOrder: field.Order) : new(field.Label, field.Tab, field.TabOrder, field.Order),
            linkParts: kind == ContentFieldKind.Link ? Codecs.Typo3LinkField.Parts : null,
            linkTargets: kind is ContentFieldKind.Reference or ContentFieldKind.ReferenceList
                ? new(ContentReferenceKind.Entry, null, placedInTree: true) : null);
    }
}

/*
 * Describes a Contentful asset as a content type with two localized text fields (title and
 * description) plus one attachment field (file), and reads one locale of an asset's fields JSON
 * into value rows. View builds the schema for asset type keys, and Rows builds the values in the
 * same order: title, description, file. Field ids are derived from TypeScope and the field name,
 * so both paths agree. The text fields go through the shared browse mapping, while the file is
 * turned into a reference to the asset itself.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Mapping;

namespace Ixrovik.Contentful.Contracts;

/// <summary>Asset's virtual metadata and locale-pinned native media fields.</summary>
public static class ContentfulAssetFields
{
    /// <summary>
    /// Also used as the Sys id of TextType and as the scope of every FieldId, so changing it
    /// changes every derived field id.
    /// </summary>
    public const string TypeScope = "contentful:asset";
    public const string Title = "title";
    public const string Description = "description";
    public const string File = "file";
    public const string FileIsReplacedReason = "An asset's file is not typed over: replace the file (upload a new one) instead.";

    /// <summary>
    /// Derived from the scope and the name alone, so View and Rows yield the same id for the same
    /// field.
    /// </summary>
    public static Guid FieldId(string field) => ContentfulIds.TemplateField(TypeScope, field);

    /// <summary>Canonical metadata as text entry fields.</summary>
    internal static CdaContentType TextType { get; } = new()
    {
        Sys = new CdaSys { Id = TypeScope },
        Name = "Asset",
        DisplayField = Title,
        Fields =
        [
            new CdaContentTypeField { Id = Title, Name = "Title", Type = "Symbol", Localized = true },
            new CdaContentTypeField { Id = Description, Name = "Description", Type = "Text", Localized = true },
        ],
    };

    public static bool IsAssetField(string name)
    {
        // Ordinal comparison is case-sensitive, so "Title" is not an asset field.
        return string.Equals(name, Title, StringComparison.Ordinal)
            || string.Equals(name, Description, StringComparison.Ordinal)
            || string.Equals(name, File, StringComparison.Ordinal);
    }

    /// <summary>Canonical metadata plus the media's single File field (Contentful's own is projected native).</summary>
    public static ContentTypeView View(string storeId, string typeKey)
    {
        // Non-asset type keys yield null rather than a view, so callers must check the result.
        if (!ContentfulMediaRoles.IsAssetTypeKey(typeKey))
        {
            return null;
        }

        // The position is the index in TextType.Fields, giving title sort order 0 and description
        // 1. Validation and presentation are passed as delegates, so they are built only when
        // called.
        var fields = TextType.Fields.Select((field, position) => new ContentTypeFieldView(
            FieldId(field.Id),
            field.Id,
            CanonicalFieldMapper.KindOf(field),
            FieldMapper.MapType(field).ToLowerInvariant(),
            field.Name,
            field.Type,
            null,
            null,
            false,
            false,
            () => ContentfulFieldValidations.Of(field),
            () => new ContentFieldPresentation(
                title: field.Name,
                section: null,
                sectionOrder: null,
                sortOrder: position)));
        // The sort order is fixed at 2 so the file follows the two text fields.
        ContentTypeFieldView file = new(
            FieldId(File),
            File,
            ContentFieldKind.Attachment,
            "attachment",
            displayName: "File",
            nativeType: "File",
            lookupSource: null,
            canonicalDefault: null,
            isShared: false,
            isUnversioned: false,
            validation: null,
            presentation: () => new ContentFieldPresentation(
                title: "File",
                section: null,
                sectionOrder: null,
                sortOrder: 2));
        return new ContentTypeView(
            storeId,
            new ContentSchemaSummary(typeKey, ContentfulMediaRoles.AssetTypeNameOf(typeKey)),
            ContentfulMediaRoles.AssetTypeNameOf(typeKey),
            fields.Append(file),
            fieldRoles: new Dictionary<ContentFieldRole, string> { [ContentFieldRole.Title] = Title });
    }

    /// <summary>Metadata plus the canonical File locale in one.</summary>
    internal static IReadOnlyList<FieldValue> Rows(string storeId, string assetSysId, JsonObject fields, string locale, EditingViewOptions options)
    {
        List<FieldValue> rows = new(3);
        foreach (CdaContentTypeField field in TextType.Fields)
        {
            JsonElement stored = ContentfulFieldPatches.Value(fields, field.Id, locale);
            FieldValue row = ContentfulBrowseValues.Row(storeId, TypeScope, field, stored, null);
            // When the options are default, the shared row is used as it is. Otherwise it is
            // rebuilt with native values and origins added only when requested.
            rows.Add(options.IsDefault ? row : new FieldValue(
                row.Name,
                row.Kind,
                row.CanonicalValue,
                row.ReadOnlyReason,
                row.FieldId,
                row.StoredOrder,
                options.IncludeNativeValues ? ContentfulBrowseValues.NativeOf(stored) : null,
                null,
                options.IncludeValueOrigins ? (Holds(stored) ? FieldValueOrigin.Own : FieldValueOrigin.TypeDefault) : null,
                null));
        }

        // The file counts as present only when this locale's value is a JSON object. A missing
        // locale gives Undefined, which yields no value, no reference and the TypeDefault origin.
        JsonElement pinned = ContentfulFieldPatches.Value(fields, File, locale);
        ContentReferenceValue reference = new(storeId, assetSysId, ContentReferenceKind.Asset);
        bool present = pinned.ValueKind == JsonValueKind.Object;
        // The canonical value is the formatted reference to the asset, not the file JSON, which
        // appears only as the native value.
        rows.Add(new FieldValue(
            File,
            ContentFieldKind.Attachment,
            present ? reference.Format() : null,
            null,
            FieldId(File),
            null,
            options.IncludeNativeValues && present ? pinned.GetRawText() : null,
            present ? reference : null,
            options.IncludeValueOrigins ? (present ? FieldValueOrigin.Own : FieldValueOrigin.TypeDefault) : null,
            null));
        return rows;
    }

    /// <summary>
    /// A missing property and an explicit JSON null both count as not held.
    /// </summary>
    private static bool Holds(JsonElement stored) => stored.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
}

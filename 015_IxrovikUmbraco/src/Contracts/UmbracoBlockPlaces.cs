using System.Text.Json;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The rules that find a block on its page and tell whether it shows there: block values sit
/// in block list and block grid properties and in a rich text value's <c>blocks</c>; a block of
/// an element type that varies by culture shows in the cultures its expose rows name, and an
/// invariant one where an expose row without a culture names it.
/// </summary>
internal static class UmbracoBlockPlaces
{
    private const string BlockList = "Umbraco.BlockList";
    private const string BlockGrid = "Umbraco.BlockGrid";

    /// <summary>The page's stored, segment-free value of a property in a culture (null for invariant).</summary>
    public static JsonElement? StoredValue(UmbracoItem document, string alias, string? culture)
    {
        foreach (var value in document.Snapshot?.Values ?? [])
        {
            if (string.Equals(value.Alias, alias, StringComparison.OrdinalIgnoreCase)
                && string.Equals(value.Culture, culture, StringComparison.OrdinalIgnoreCase)
                && value.Segment is null)
            {
                return value.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// The block value a stored value holds: a block list's or grid's value itself, a rich text
    /// value's <c>blocks</c>; null for any other value.
    /// </summary>
    public static JsonElement? BlocksOf(string? editorAlias, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        if (editorAlias is BlockList or BlockGrid)
        {
            return value;
        }
        return value.TryGetProperty("blocks", out var blocks) && blocks.ValueKind == JsonValueKind.Object ? blocks : null;
    }

    /// <summary>Whether a block of <paramref name="elementType"/> is exposed per culture on a page of <paramref name="documentType"/>: both vary by culture.</summary>
    public static bool ExposeVaries(Guid documentType, Guid elementType, UmbracoTypeCatalog types) =>
        types.Find(documentType)?.VariesByCulture == true && types.Find(elementType)?.VariesByCulture == true;

    /// <summary>
    /// Whether a block shows in <paramref name="locale"/> (the default locale when none is named):
    /// a varying block where an expose row names that culture, an invariant one where an expose
    /// row names no culture.
    /// </summary>
    public static bool Shown(bool varying, IReadOnlyCollection<string?> exposed, string? locale, string? defaultLocale)
    {
        var culture = locale ?? defaultLocale;
        return varying
            ? exposed.Any(c => c is not null && string.Equals(c, culture, StringComparison.OrdinalIgnoreCase))
            : exposed.Any(c => c is null);
    }

    /// <summary>Whether the block shows in <paramref name="locale"/> on its page.</summary>
    public static bool ExposedIn(UmbracoBlockPlace place, string locale, string? defaultLocale, UmbracoTypeCatalog types) =>
        Shown(ExposeVaries(place.Document.TypeId, place.ElementTypeId, types), place.Exposes, locale, defaultLocale);

    /// <summary>Whether any stored value of the page, in any culture, holds the block.</summary>
    public static bool HoldsAnywhere(UmbracoItem document, Guid blockKey) =>
        (document.Snapshot?.Values ?? []).Any(value =>
            BlocksOf(value.EditorAlias, value.Value) is { } blocks && UmbracoBlockIndex.ContentKeys(blocks).Contains(blockKey));

    /// <summary>
    /// The block's place on the page in <paramref name="locale"/>: the first block property whose
    /// value there holds a content entry for it. Null when none does.
    /// </summary>
    public static UmbracoBlockPlace? Locate(UmbracoItem document, Guid blockKey, string locale, UmbracoTypeCatalog types)
    {
        if (types.Find(document.TypeId) is not { } type)
        {
            return null;
        }
        foreach (var property in type.Properties)
        {
            var editor = types.DataType(property.DataTypeId)?.EditorAlias;
            var culture = property.VariesByCulture ? locale : null;
            if (StoredValue(document, property.Alias, culture) is not { } stored
                || BlocksOf(editor, stored) is not { } blocks
                || !UmbracoBlockValue.TryParse(blocks, out var value, out _)
                || value!.ContentData.FirstOrDefault(data => data.Key == blockKey) is not { } data)
            {
                continue;
            }
            var values = data.Values
                .Select(v => new UmbracoValue(v.Alias, v.Culture, v.Segment, v.EditorAlias,
                    JsonSerializer.SerializeToElement(v.Value)))
                .ToArray();
            return new UmbracoBlockPlace(document, property, culture, blockKey, data.ContentTypeKey, values,
                value.ExposedCultures(blockKey), HasContent: true, InRichText: editor is not (BlockList or BlockGrid));
        }
        return null;
    }

    /// <summary>The block as an item of its own: its key, its element type, its values, under its page.</summary>
    public static UmbracoItem ItemOf(UmbracoBlockPlace place)
    {
        var page = place.Document;
        return new UmbracoItem(place.BlockKey, page.Kind, place.ElementTypeId, null, page.Variants, false, page.IsTrashed,
            true, page.Id, false, page.Decision,
            new UmbracoSnapshot(place.Values, page.Snapshot?.Revision, page.Snapshot?.ContentHash ?? "", null, page.Snapshot?.Source ?? ""),
            page.Created);
    }
}

/*
 * Projects an Umbraco item's stored property values into Ixrovik field values, and separately
 * collects the reference edges those values hold. FieldsOf looks up the item's type and passes
 * each property, in type order, to FieldOf. FieldOf finds the matching stored value by alias,
 * culture and lack of segment, then picks a branch by the property's shape: unknown data type,
 * rich text, read-only, or codec-decoded. ReferencesOf walks the same properties with the same
 * matching rule and hands each non-empty value to Targets, which reads it according to its editor
 * alias and recurses into block values. IsEmpty is shared by all of them to decide whether a
 * stored value counts as content.
 */
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Codecs.RichText;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Assembles one item's Ixrovik fields, one per data property in type
/// order. Composition properties are skipped. Values are decoded by the
/// value codec; nothing is written here.
/// </summary>
internal static class UmbracoFieldProjection
{
    /// <summary>
    /// The refusal reason used when no shape can be resolved for a property; the raw JSON is still
    /// returned alongside it so the stored value is not lost.
    /// </summary>
    internal const string NoDataType = "The property's data type could not be read, so its kind is unknown.";

    /// <summary>
    /// The item's projected fields, or null when its content or type cannot
    /// be read. A property that cannot be decoded carries a refusal instead
    /// of a value; the rest of the item is unaffected.
    /// </summary>
    public static IReadOnlyList<FieldValue>? FieldsOf(
        UmbracoItem item, UmbracoTypeCatalog types, string storeId, string? locale, bool includeNative,
        bool includeOrigin = false, bool storedOrder = false, string? sharedReadOnlyReason = null)
    {
        // A missing snapshot or an unknown type both give null rather than an empty list, so
        // callers can tell an unreadable item from one with no properties.
        var shape = item.Snapshot is null ? null : types.Find(item.TypeId);
        if (shape is null) return null;
        var projected = new List<FieldValue>(shape.Properties.Count);
        foreach (var property in shape.Properties)
        {
            var field = FieldOf(item, property, types, storeId, locale, includeNative, includeOrigin, storedOrder, sharedReadOnlyReason);
            // FieldOf returns null for composition properties, so the result can be shorter than
            // Properties.Count.
            if (field is not null) projected.Add(field);
        }

        return projected;
    }

    public static FieldValue? FieldOf(
        UmbracoItem item, UmbracoPropertyInfo property, UmbracoTypeCatalog types,
        string storeId, string? locale, bool includeNative,
        bool includeOrigin = false, bool storedOrder = false, string? sharedReadOnlyReason = null)
    {
        if (item.Snapshot is null) return null;
        var shape = types.ShapeOf(property);
        if (shape?.Role == UmbracoFieldRole.Composition) return null;
        // Invariant values are stored with a null culture, so the locale is only used for
        // culture-varying properties; a shared property is matched with culture null even when
        // locale is "en-US".
        var culture = property.VariesByCulture ? locale : null;
        // The shared read-only reason applies only to invariant properties, and it is attached
        // only to values that decode successfully.
        var readOnlyReason = property.VariesByCulture ? null : sharedReadOnlyReason;
        var valueIndex = -1;
        UmbracoValue? value = null;
        // An index loop rather than FirstOrDefault because the position is reused as the stored
        // order; the first unsegmented match wins and segment variants are ignored.
        for (var index = 0; index < item.Snapshot.Values.Count; index++)
        {
            var candidate = item.Snapshot.Values[index];
            if (!string.Equals(candidate.Alias, property.Alias, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(candidate.Culture, culture, StringComparison.OrdinalIgnoreCase)
                || candidate.Segment is not null) continue;
            valueIndex = index;
            value = candidate;
            break;
        }
        // With no match, json is a default JsonElement whose ValueKind is Undefined, which IsEmpty
        // treats as empty.
        var json = value?.Value ?? default;
        // The order is the value's position in Snapshot.Values: a match at index 3 gives order 3,
        // while an absent or empty value gives no order.
        var order = storedOrder && value is not null && !IsEmpty(json) ? valueIndex : (int?)null;
        // A JSON string yields its unquoted text; any other kind yields its raw JSON.
        var native = includeNative && value is not null && !IsEmpty(json)
            ? (json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText())
            : null;
        var provenance = includeOrigin
            ? (value is null || IsEmpty(json) ? FieldValueOrigin.None : FieldValueOrigin.Own)
            : (FieldValueOrigin?)null;
        // An absent or empty value never carries a native form.
        if (provenance == FieldValueOrigin.None) native = null;
        if (shape is null)
        {
            return new FieldValue(property.Alias, ContentFieldKind.Unknown,
                IsEmpty(json) ? null : json.GetRawText(), NoDataType, property.Id, order, native, origin: provenance);
        }

        // Rich text is decoded by the codec before the generic branches. A covered result gives
        // its canonical text with the read-only reason; otherwise the value is null and the
        // codec's refusal is the reason. Its native form comes from RichTextNative, not from the
        // raw string.
        if (shape.Role == UmbracoFieldRole.RichText)
        {
            var richText = UmbracoValueCodec.Read(shape, json, storeId);
            return new FieldValue(property.Alias, ContentFieldKind.RichText,
                richText.IsCovered ? richText.Canonical : null,
                richText.IsCovered ? readOnlyReason : richText.Refusal,
                property.Id, order, includeNative && provenance != FieldValueOrigin.None ? RichTextNative(json) : null, origin: provenance, richTextSpelling: ContentRichTextSpelling.Markup);
        }

        // Read-only shapes are not decoded: the raw JSON is kept as the value with the shape's own
        // reason or a default one.
        if (shape.Role == UmbracoFieldRole.ReadOnly)
        {
            return new FieldValue(property.Alias, ContentFieldKind.Unknown,
                IsEmpty(json) ? null : json.GetRawText(),
                shape.ReadOnlyReason ?? "Read-only in Ixrovik.",
                property.Id, order, native, origin: provenance);
        }

        var read = UmbracoValueCodec.Read(shape, json, storeId);
        // An uncovered decode keeps the shape's kind but drops the value, so the refusal explains
        // why the field is unset.
        if (!read.IsCovered)
        {
            return new FieldValue(property.Alias, shape.Kind, null, read.Refusal,
                property.Id, order, native, origin: provenance);
        }

        // MediaOf attaches an asset reference only for image and attachment kinds.
        return new FieldValue(property.Alias, shape.Kind, read.Canonical, readOnlyReason,
            property.Id, order, native, MediaOf(shape.Kind, read.Canonical), provenance);
    }

    /// <summary>
    /// A rich-text source in its native form: an object is kept as it is,
    /// non-empty markup is wrapped with no blocks, and anything else has
    /// no native form.
    /// </summary>
    private static string? RichTextNative(JsonElement json) => json.ValueKind switch
    {
        JsonValueKind.Object => json.GetRawText(),
        JsonValueKind.String when json.GetString()!.Length > 0
            => new System.Text.Json.Nodes.JsonObject { ["markup"] = json.GetString(), ["blocks"] = null }.ToJsonString(),
        _ => null
    };

    /// <summary>
    /// For an image, the parsed image's Asset is returned. For an attachment, the parsed reference
    /// itself is returned. Any other kind, a null canonical value or a failed parse gives null.
    /// </summary>
    private static ContentReferenceValue? MediaOf(ContentFieldKind kind, string? canonical) => kind switch
    {
        ContentFieldKind.Image when canonical is not null
            && CanonicalFieldValues.TryParseImage(canonical, out var image) => image?.Asset,
        ContentFieldKind.Attachment when canonical is not null
            && CanonicalFieldValues.TryParseAttachment(canonical, out var file) => file,
        _ => null
    };

    /// <summary>
    /// Whether a stored Umbraco value has no content: absent, JSON null,
    /// empty string, or an empty list.
    /// </summary>
    private static bool IsEmpty(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => true,
        JsonValueKind.String => value.GetString()!.Length == 0,
        JsonValueKind.Array => value.GetArrayLength() == 0,
        JsonValueKind.Object => false,
        _ => false
    };

    /// <summary>
    /// Stored edges for the item's reference properties, each with the
    /// kind of its target, without duplicates.
    /// </summary>
    public static IReadOnlyList<(string Alias, Guid PropertyId, Guid Target, ContentReferenceKind Kind)> ReferencesOf(
        UmbracoItem item, UmbracoTypeCatalog types, string storeId, string? locale)
    {
        // Unlike FieldsOf, a missing snapshot or type gives an empty list here, not null.
        var result = new List<(string, Guid, Guid, ContentReferenceKind)>();
        var shape = item.Snapshot is null ? null : types.Find(item.TypeId);
        if (shape is null) return result;
        foreach (var property in shape.Properties)
        {
            var fieldShape = types.ShapeOf(property);
            // Properties whose shape cannot be resolved contribute no references; composition
            // properties are not filtered here.
            if (fieldShape is null) continue;
            var culture = property.VariesByCulture ? locale : null;
            // This uses the same matching rule as FieldOf: alias and culture are compared
            // case-insensitively, and segmented values are excluded.
            var value = item.Snapshot!.Values.FirstOrDefault(v =>
                string.Equals(v.Alias, property.Alias, StringComparison.OrdinalIgnoreCase)
                && string.Equals(v.Culture, culture, StringComparison.OrdinalIgnoreCase)
                && v.Segment is null);
            if (value is null || IsEmpty(value.Value)) continue;
            foreach (var target in Targets(fieldShape, value.Value, storeId))
            {
                result.Add((property.Alias, property.Id, target.Target, target.Kind));
            }
        }
        // Distinct compares whole tuples, so the same media key listed twice in one picker yields
        // a single edge.
        return result.Distinct().ToArray();
    }

    private static IEnumerable<(Guid Target, ContentReferenceKind Kind)> Targets(
        UmbracoFieldShape shape, JsonElement value, string storeId)
    {
        // Editor aliases not listed here yield no references.
        switch (shape.EditorAlias)
        {
            // A content picker holds one GUID string; any other JSON kind, or an unparsable
            // string, yields nothing.
            case "Umbraco.ContentPicker" when value.ValueKind == JsonValueKind.String
                && Guid.TryParse(value.GetString(), out var document):
                yield return (document, ContentReferenceKind.Entry);
                break;
            case "Umbraco.MultiNodeTreePicker":
            case "Umbraco.MultiUrlPicker":
                if (value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in value.EnumerateArray())
                    {
                        // Entries that are not objects, or that lack a parseable "unique" GUID,
                        // are skipped.
                        if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("unique", out var unique)
                            || !Guid.TryParse(unique.GetString(), out var target)) continue;
                        // Only an explicit type of "media" marks an asset; a missing or different
                        // type is treated as an entry.
                        var mediaPicker = entry.TryGetProperty("type", out var type) && type.GetString() == "media";
                        yield return (target, mediaPicker ? ContentReferenceKind.Asset : ContentReferenceKind.Entry);
                    }
                }
                break;
            case "Umbraco.MediaPicker3":
                if (value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in value.EnumerateArray())
                    {
                        // Media picker entries are keyed by "mediaKey", and every parsed key is an
                        // asset.
                        if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("mediaKey", out var key)
                            || !Guid.TryParse(key.GetString(), out var target)) continue;
                        yield return (target, ContentReferenceKind.Asset);
                    }
                }
                break;
            case "Umbraco.RichText":
            case "Umbraco.TinyMCE":
                // Rich text references come from the rich-text codec: linked documents become
                // entries and embedded media become assets.
                var richText = UmbracoRichTextCodec.References(value, storeId);
                foreach (var linked in richText.Documents) yield return (linked, ContentReferenceKind.Entry);
                foreach (var media in richText.Media) yield return (media, ContentReferenceKind.Asset);
                break;
            case "Umbraco.BlockList":
            case "Umbraco.BlockGrid":
                // Both content and settings data of a block value are scanned; a value that fails
                // to parse yields nothing.
                if (UmbracoBlockValue.TryParse(value, out var blocks, out _))
                {
                    foreach (var block in blocks.ContentData.Concat(blocks.SettingsData))
                    {
                        foreach (var entry in block.Values)
                        {
                            // Nested values without an editor alias or without a value cannot be
                            // interpreted and are skipped.
                            if (entry.EditorAlias is not { Length: > 0 } nested || entry.Value is null) continue;
                            // Each nested value is reserialized and parsed. The document is
                            // disposed at the end of each iteration, and Clone gives an element
                            // that does not depend on it.
                            using var parsed = JsonDocument.Parse(entry.Value.ToJsonString());
                            // Recursing with the nested editor's shape follows blocks inside
                            // blocks to any depth.
                            foreach (var inner in Targets(UmbracoFieldKinds.Of(nested), parsed.RootElement.Clone(), storeId)) yield return inner;
                        }
                    }
                }
                break;
        }
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Mapping.RichText;
using Ixrovik.FieldSerializers;

namespace Ixrovik.Contentful.Mapping;

/// <summary>
/// Translates a Contentful field value to its canonical field value and back.
///
/// <para>
/// Reading never fails on a stored value: a covered field whose value does
/// not fit its canonical kind comes back read-only with a reason, so the rest
/// of a document still reads. Writing refuses what a Contentful field cannot
/// store.
/// </para>
/// <para>
/// A Contentful field links one entry (Reference) or one asset (Image) and has
/// no general-link or attachment kind, so those canonical kinds are covered by
/// no field of this store.
/// </para>
/// </summary>
public static class CanonicalFieldMapper
{
    /// <summary>
    /// The old editor's spellings for a boolean are accepted only on the way to Contentful and are
    /// never produced when reading.
    /// </summary>
    private const string LegacyTrue = "1";
    private const string LegacyFalse = "0";

    /// <summary>The reason an uncovered link kind projects to nothing.</summary>
    public const string NoLinkKindReason = "Contentful has no general-link field type: a Link field links one entry (Reference) or one asset (Image), " +
        "so no Contentful field is of the Link kind and this store never writes one.";

    /// <summary>The reason an uncovered attachment kind projects to nothing.</summary>
    public const string NoAttachmentKindReason = "Contentful has no attachment field type: a Link field to an asset is the Image kind whatever file the asset holds, " +
        "so no Contentful field is of the Attachment kind and this store never writes one.";

    /// <summary>
    /// The reason an image value carrying alt text, a size, renditions or
    /// playback flags is refused on the way to a store whose image field is a
    /// bare asset link.
    /// </summary>
    public const string ImageDetailReason = "A Contentful image field is a link to one asset and stores nothing else: alt text belongs to the asset itself, " +
        "and a size, a crop or renditions to the delivery URL, so a value carrying them was not written.";

    /// <summary>True when a covered canonical kind.</summary>
    public static bool IsCoveredKind(CdaContentTypeField field) =>
        CoveredFieldKinds.Covers(KindOf(field));

    /// <summary>
    /// The canonical kind a Contentful field carries, whatever shape a given
    /// value of it has. Link and Array are sub-typed by the field; the rest
    /// follow their type.
    /// </summary>
    public static ContentFieldKind KindOf(CdaContentTypeField field) => field.Type switch
    {
        CdaFieldTypes.Symbol => ContentFieldKind.Text,
        CdaFieldTypes.Text => ContentFieldKind.MultilineText,
        CdaFieldTypes.RichText => ContentFieldKind.RichText,
        CdaFieldTypes.Integer => ContentFieldKind.Integer,
        CdaFieldTypes.Number => ContentFieldKind.Number,
        CdaFieldTypes.Boolean => ContentFieldKind.Boolean,
        CdaFieldTypes.Date => ContentFieldKind.DateTime,
        // an object or a location is handed over as its JSON value
        CdaFieldTypes.Object or CdaFieldTypes.Location => ContentFieldKind.Json,
        // Contentful has no general-link and no attachment field type: a Link
        // field links one entry (Reference) or one asset (Image)
        CdaFieldTypes.Link => field.LinkType == CdaLinkTypes.Entry ? ContentFieldKind.Reference : ContentFieldKind.Image,
        CdaFieldTypes.Array => field.Items?.Type switch
        {
            CdaFieldTypes.Link => ContentFieldKind.ReferenceList,
            CdaFieldTypes.Symbol => ContentFieldKind.TextList,
            _ => ContentFieldKind.Json,   // arrays of other values
        },
        CdaFieldTypes.ResourceLink => ContentFieldKind.Json,
        _ => ContentFieldKind.Unknown,
    };

    /// <summary>
    /// The canonical value of one Contentful field value. A null or missing
    /// value projects to the covered empty value. A covered kind whose stored
    /// value does not fit the canonical rules comes back empty with a reason,
    /// so reading a document still shows the rest.
    /// </summary>
    /// <param name="field">The served field of the space's own content type.</param>
    /// <param name="value">The stored value, or a JSON null when the editor left it empty.</param>
    /// <param name="storeId">The backend's own store id, used as the store of every canonical reference.</param>
    public static CanonicalFieldResult ToCanonical(CdaContentTypeField field, JsonElement value, string storeId)
    {
        // The store id is required up front because every canonical reference built below is
        // stamped with it. A blank id would give references that no store could resolve.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);

        ContentFieldKind kind = KindOf(field);
        // The coverage check comes before the null check, so an uncovered field reports Uncovered
        // even when its stored value is null, rather than being read as an empty covered value.
        if (!CoveredFieldKinds.Covers(kind))
            return CanonicalFieldResult.Uncovered($"The field kind '{FieldKindLabel(field)}' is not on the pilot's covered list.");

        // A JSON null (or a missing value) is the editor's own "empty" wire,
        // whatever the field's kind.
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, null));

        // a field type this mapper does not know is handed over as its raw JSON
        if (kind == ContentFieldKind.Unknown)
            return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, value.GetRawText()));

        // Reading switches on the stored type rather than the canonical kind, because Array and
        // Link split into several kinds by their item or link type.
        switch (field.Type)
        {
            case CdaFieldTypes.Symbol:
            case CdaFieldTypes.Text:
                // text through unchanged, enum choices included (the choice
                // is the stored string itself)
                if (value.ValueKind != JsonValueKind.String)
                    return ReadOnly(field, kind, $"The stored value of '{field.Id}' is not text.");
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, value.GetString()));

            case CdaFieldTypes.RichText:
                if (!ContentfulRichText.TryToHtml(value, storeId, out string html, out string reason))
                    return ReadOnly(field, kind, reason);
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, html));

            case CdaFieldTypes.Boolean:
                if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return ReadOnly(field, kind, $"The stored value of '{field.Id}' is not a JSON boolean.");
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, CanonicalFieldValues.Format(value.ValueKind == JsonValueKind.True)));

            case CdaFieldTypes.Integer:
                // A value is read only when formatting it again gives back the stored text.
                // Otherwise a later write would silently change a value the editor never touched.
                // TryGetInt64 also turns away fractions and values beyond the range of a long.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long integer)
                    || !CanonicalFieldValues.RoundTrips(value.GetRawText(), CanonicalFieldValues.Format(integer)))
                    return ReadOnly(field, kind, $"The stored value of '{field.Id}' is not a whole number this editor can rewrite unchanged.");
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, CanonicalFieldValues.Format(integer)));

            case CdaFieldTypes.Number:
                // The same round-trip rule applies to decimals: stored text that formatting would
                // change, or a number outside decimal's range, comes back read-only instead of
                // being rewritten on save.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out decimal number)
                    || !CanonicalFieldValues.RoundTrips(value.GetRawText(), CanonicalFieldValues.Format(number)))
                    return ReadOnly(field, kind, $"The stored value of '{field.Id}' is not a number this editor can rewrite unchanged.");
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, CanonicalFieldValues.Format(number)));

            // The second-precision flag is carried through, so a stamp stored without seconds is
            // written back without seconds.
            case CdaFieldTypes.Date:
                // the instant and its second-precision flag, read only when
                // writing them back gives the stored text unchanged
                if (value.ValueKind != JsonValueKind.String
                    || !CanonicalFieldValues.TryParseDateTime(value.GetString()!, out DateTime instant, out bool seconds)
                    || !CanonicalFieldValues.RoundTrips(value.GetString()!, CanonicalFieldValues.Format(instant, seconds)))
                    return ReadOnly(field, kind, $"'{field.Id}' is stored in a date format this editor would have to rewrite (ISO 8601 to the second is what it writes).");
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, CanonicalFieldValues.Format(instant, seconds)));

            // Arrays are matched by item type, symbols first and then links. Any other array falls
            // through to the JSON case.
            case CdaFieldTypes.Array when field.Items?.Type == CdaFieldTypes.Symbol:
                if (value.ValueKind != JsonValueKind.Array)
                    return ReadOnly(field, kind, $"The stored value of '{field.Id}' is not a JSON array.");
                var texts = new List<string>();
                foreach (JsonElement element in value.EnumerateArray())
                {
                    // One non-string entry makes the whole field read-only. A partial list is
                    // never returned, so saving cannot drop entries.
                    if (element.ValueKind != JsonValueKind.String)
                        return ReadOnly(field, kind, $"'{field.Id}' holds a list entry that is not a string.");
                    texts.Add(element.GetString() ?? string.Empty);
                }
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, CanonicalFieldValues.Format(texts)));

            case CdaFieldTypes.Array when field.Items?.Type == CdaFieldTypes.Link:
                return ReferenceListToCanonical(field, kind, value, storeId);

            // These values are passed on as formatted JSON without any shape check; the shape is
            // checked only when writing.
            case CdaFieldTypes.Array:
            case CdaFieldTypes.Object:
            case CdaFieldTypes.Location:
            case CdaFieldTypes.ResourceLink:
                return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, CanonicalFieldValues.FormatJson(value)));

            // A Link to anything but an entry is read as an Image, which matches KindOf.
            case CdaFieldTypes.Link when field.LinkType != CdaLinkTypes.Entry:
                // Image: a link to one asset of this store
                return ImageToCanonical(field, kind, value, storeId);
        }

        // Only a Link field to an entry gets here, because every other covered type returns inside
        // the switch. A covered Reference value becomes a canonical entry reference stamped with
        // this store's id.
        return EntrySysId(value) is { } target
            ? CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, new ContentReferenceValue(storeId, target, ContentReferenceKind.Entry).Format()))
            : ReadOnly(field, kind, $"The stored value of '{field.Id}' is not a link to an entry.");
    }

    /// <summary>
    /// The Contentful value of one canonical field value. An empty value
    /// writes null (the field cleared); a null canonical value leaves the
    /// field alone.
    /// </summary>
    /// <exception cref="RichTextNotRepresentableException">The field kind is not covered, or the value cannot be expressed as a Contentful link.</exception>
    /// <exception cref="FormatException">The value does not fit the field's type.</exception>
    public static JsonNode? ToContentful(CdaContentTypeField field, string canonicalValue, string storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);

        // Coverage is checked before the null test, so writing to an uncovered field always
        // throws, even when there is nothing to write.
        if (!IsCoveredKind(field))
            throw new RichTextNotRepresentableException($"The field kind '{FieldKindLabel(field)}' is not on the pilot's covered list; '{field.Id}' was not written.");

        // A null canonical value and an empty one mean different things: null leaves the stored
        // field untouched, while an empty value (handled per type below) clears it.
        if (canonicalValue is null)
            return null;   // the editor has nothing to say

        ContentFieldKind kind = KindOf(field);
        if (kind == ContentFieldKind.Unknown)
        {
            // a field type this mapper does not know takes its JSON value as is
            if (canonicalValue.Trim().Length == 0)
                return null;
            if (!CanonicalFieldValues.IsJson(canonicalValue))
                throw new FormatException($"'{field.Id}' holds this space's own JSON value; '{canonicalValue}' is not JSON.");
            return JsonNode.Parse(canonicalValue);
        }

        switch (field.Type)
        {
            case CdaFieldTypes.Symbol:
            case CdaFieldTypes.Text:
                // An empty string is written as such only when the field has no choice list, or
                // when its list contains the empty string. Otherwise it clears the field, because
                // Contentful would refuse a value outside the choices.
                if (canonicalValue.Length == 0
                    && FieldMapper.AllowedValues(field) is { } choices
                    && !choices.Contains(canonicalValue, StringComparer.Ordinal))
                    return null;   // an empty value that is not one of the space's choices clears the field
                return JsonValue.Create(canonicalValue);

            case CdaFieldTypes.RichText:
                return ContentfulRichText.ToDocument(canonicalValue, storeId);

            case CdaFieldTypes.Boolean:
                // the old editor's "1"/"0" is still read; an empty box is the
                // editor's own gap
                if (canonicalValue.Length == 0)
                    return null;
                // The canonical spelling is tried first. The old editor's "1"/"0" is accepted only
                // as a fallback, and anything else is refused.
                if (CanonicalFieldValues.TryParseBoolean(canonicalValue, out bool flag))
                    return JsonValue.Create(flag);
                if (canonicalValue == LegacyTrue || canonicalValue == LegacyFalse)
                    return JsonValue.Create(canonicalValue == LegacyTrue);
                throw new FormatException($"'{field.Id}' takes true or false; '{canonicalValue}' is neither.");

            case CdaFieldTypes.Integer:
                if (canonicalValue.Length == 0)
                    return null;
                if (!CanonicalFieldValues.TryParseInteger(canonicalValue, out long integer))
                    throw new FormatException($"'{field.Id}' takes a whole number; '{canonicalValue}' is not one.");
                return JsonValue.Create(integer);

            case CdaFieldTypes.Number:
                if (canonicalValue.Length == 0)
                    return null;
                if (!CanonicalFieldValues.TryParseNumber(canonicalValue, out decimal number))
                    throw new FormatException($"'{field.Id}' takes a number; '{canonicalValue}' is not one.");
                return JsonValue.Create(number);

            case CdaFieldTypes.Date:
                if (canonicalValue.Length == 0)
                    return null;
                if (!CanonicalFieldValues.TryParseDateTime(canonicalValue, out DateTime stamp, out bool seconds))
                    throw new FormatException($"'{field.Id}' takes an ISO 8601 date to the second; '{canonicalValue}' is not one.");
                return JsonValue.Create(CanonicalFieldValues.Format(stamp, seconds));

            case CdaFieldTypes.Array when field.Items?.Type == CdaFieldTypes.Symbol:
                if (canonicalValue.Length == 0)
                    return null;
                if (!CanonicalFieldValues.TryParseTextList(canonicalValue, out IReadOnlyList<string?>? values))
                {
                    // Text that starts with '[' was meant as the canonical JSON array, so a parse
                    // failure is reported against that shape and the legacy path is not tried.
                    if (canonicalValue.TrimStart().StartsWith('['))
                        throw new FormatException($"'{field.Id}' takes a JSON array of strings; '{canonicalValue}' is not one.");
                    // Other text is handed to the old editor's conversion. Its errors come back
                    // reworded with the canonical shape.
                    return FromLegacyEditorWire(field, canonicalValue, "a JSON array of strings");
                }

                var array = new JsonArray();
                foreach (var item in values)
                    array.Add(JsonValue.Create(item));
                return array;

            // Linked items go through canonical references only; legacy item ids are not resolved
            // on this path.
            case CdaFieldTypes.Array when field.Items?.Type == CdaFieldTypes.Link:
                return ReferenceListToContentful(field, canonicalValue, storeId);

            case CdaFieldTypes.Array:
            case CdaFieldTypes.Object:
            case CdaFieldTypes.Location:
            case CdaFieldTypes.ResourceLink:
                return JsonToContentful(field, canonicalValue);

            case CdaFieldTypes.Link when field.LinkType != CdaLinkTypes.Entry:
                return ImageToContentful(field, canonicalValue, storeId);
        }

        if (canonicalValue.Length == 0)
            return null;
        // The store is checked before the kind, so a reference into another space is reported as
        // such even when it also names an asset.
        if (!ContentReferenceValue.TryParse(canonicalValue, out ContentReferenceValue? reference))
            throw new RichTextNotRepresentableException($"'{field.Id}' takes a canonical reference; '{canonicalValue}' is not one.");
        if (!string.Equals(reference.Store, storeId, StringComparison.Ordinal))
            throw new RichTextNotRepresentableException($"'{field.Id}' would point at the store '{reference.Store}', and this entry belongs to " +
                $"'{storeId}'. Contentful cannot express a link across spaces, so nothing was written.");
        if (reference.Kind != ContentReferenceKind.Entry)
            throw new RichTextNotRepresentableException($"'{field.Id}' links to an entry; '{canonicalValue}' names an asset.");
        // The written value is a link document to the entry id alone; the canonical store prefix
        // is dropped.
        return RichTextJson.SysLink(CdaLinkTypes.Entry, reference.Target);
    }

    /// <summary>
    /// The value the old editor would have sent for this field, still accepted
    /// on the way to Contentful through the field mapper's own conversion.
    /// </summary>
    /// <exception cref="FormatException">The value fits neither the canonical shape nor the old editor's.</exception>
    private static JsonNode? FromLegacyEditorWire(CdaContentTypeField field, string value, string canonicalShape)
    {
        try
        {
            // Both resolvers return null, so the old conversion resolves nothing here; only values
            // it can convert without lookups get through.
            return FieldMapper.ToContentfulValue(
                field,
                value,
                static _ => null,
                static _ => null);
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException)
        {
            throw new FormatException($"'{field.Id}' takes {canonicalShape}; '{value}' is not one.");
        }
    }

    // ---- values -----------------------------------------------------------------

    private static CanonicalFieldResult ReadOnly(CdaContentTypeField field, ContentFieldKind kind, string reason)
        => CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, null, reason));

    // ---- references -------------------------------------------------------------

    private static ContentReferenceKind ListItemKind(CdaContentTypeField field) =>
        field.Items?.LinkType == CdaLinkTypes.Asset ? ContentReferenceKind.Asset : ContentReferenceKind.Entry;

    private static CanonicalFieldResult ReferenceListToCanonical(CdaContentTypeField field, ContentFieldKind kind, JsonElement value, string storeId)
    {
        if (value.ValueKind != JsonValueKind.Array)
            return ReadOnly(field, kind, $"The stored value of '{field.Id}' is not a JSON array.");

        ContentReferenceKind itemKind = ListItemKind(field);
        var items = new List<ContentReferenceValue>();
        foreach (var element in value.EnumerateArray())
        {
            string? target = itemKind == ContentReferenceKind.Asset ? AssetSysId(element) : EntrySysId(element);
            // anything path-shaped or blank-bearing is not an id this store writes
            if (target is null || target.IndexOfAny(['/', ' ', '\t', '\r', '\n']) >= 0)
                return ReadOnly(field, kind, $"'{field.Id}' holds an entry that is not a link to an {(itemKind == ContentReferenceKind.Asset ? "asset" : "entry")}.");
            // Every listed reference is stamped with this store's id, because a Contentful link
            // cannot point into another space.
            items.Add(new ContentReferenceValue(storeId, target, itemKind));
        }

        return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, CanonicalFieldValues.FormatReferenceList(items)));
    }

    private static JsonNode? ReferenceListToContentful(CdaContentTypeField field, string canonicalValue, string storeId)
    {
        if (canonicalValue.Length == 0)
            return null;   // an empty box clears the field

        // The whole list is parsed before anything is built, and the first item from another store
        // or of the wrong kind rejects the whole write. A partial list is never sent.
        if (!CanonicalFieldValues.TryParseReferenceList(canonicalValue, out IReadOnlyList<ContentReferenceValue>? refs))
            throw new RichTextNotRepresentableException($"'{field.Id}' takes a canonical list of references; '{canonicalValue}' is not one. (The old editor's " +
                                                        "projected item ids are not resolved on this path.)");

        ContentReferenceKind itemKind = ListItemKind(field);
        // The link type written for every item comes from the field's item link type: Asset gives
        // asset links, and anything else gives entry links.
        string expected = itemKind == ContentReferenceKind.Asset ? CdaLinkTypes.Asset : CdaLinkTypes.Entry;
        var items = new JsonArray();
        foreach (var item in refs)
        {
            if (!string.Equals(item.Store, storeId, StringComparison.Ordinal))
                throw new RichTextNotRepresentableException($"'{field.Id}' would point at the store '{item.Store}', and this entry belongs to " +
                    $"'{storeId}'. Contentful cannot express a link across spaces, so nothing was written.");
            if (item.Kind != itemKind)
                throw new RichTextNotRepresentableException($"'{field.Id}' links to {expected.ToLowerInvariant()}s; '{item.Format()}' names " +
                    $"{(item.Kind == ContentReferenceKind.Asset ? "an asset." : "an entry.")}");
            items.Add(RichTextJson.SysLink(expected, item.Target));
        }

        return items;
    }

    /// <summary>
    /// An <c>Object</c>, <c>Location</c>, <c>ResourceLink</c> or other array
    /// value, handed over as its JSON once it has the shape the field type
    /// takes. A location that is not JSON is tried on the old editor's wire.
    /// </summary>
    private static JsonNode? JsonToContentful(CdaContentTypeField field, string canonicalValue)
    {
        // Whitespace-only text clears the field for every JSON-carried type.
        if (canonicalValue.Trim().Length == 0)
            return null;
        if (!CanonicalFieldValues.IsJson(canonicalValue))
        {
            // Only a location has a legacy form to fall back on. Non-JSON for the other types
            // fails at once.
            if (field.Type == CdaFieldTypes.Location)
                return FromLegacyEditorWire(field, canonicalValue, "a JSON location {\"lat\":…,\"lon\":…}");
            throw new FormatException($"'{field.Id}' takes one JSON value; '{canonicalValue}' is not JSON.");
        }
        JsonNode? node = JsonNode.Parse(canonicalValue);
        switch (field.Type)
        {
            case CdaFieldTypes.Location:
                // Count 2 requires exactly the lat and lon keys, so a location with any extra
                // property is refused.
                bool validLocation =
                    node is JsonObject { Count: 2 } location
                    && location["lat"] is JsonValue { } lat
                    && lat.GetValueKind() == JsonValueKind.Number
                    && location["lon"] is JsonValue { } lon
                    && lon.GetValueKind() == JsonValueKind.Number;
                if (validLocation)
                    return node;
                throw new FormatException($"'{field.Id}' takes a location {{\"lat\":…,\"lon\":…}}; '{canonicalValue}' is not one.");

            case CdaFieldTypes.Object:
                // An Object field takes a JSON array as well as an object. Only scalar JSON is
                // refused.
                if (node is JsonObject or JsonArray)
                    return node;
                throw new FormatException($"'{field.Id}' takes a JSON object; '{canonicalValue}' is not one.");

            case CdaFieldTypes.ResourceLink:
                // A resource link needs only a sys object here; its contents are left for
                // Contentful to judge.
                bool validResourceLink = node is JsonObject { } resource && resource["sys"] is JsonObject;
                if (validResourceLink)
                    return node;
                throw new FormatException($"'{field.Id}' takes a resource link {{\"sys\":{{…}}}}; '{canonicalValue}' is not one.");
        }

        // an array of values other than symbols and links
        if (node is JsonArray)
            return node;
        throw new FormatException($"'{field.Id}' takes a JSON array; '{canonicalValue}' is not one.");
    }

    // ---- images -----------------------------------------------------------------

    private static CanonicalFieldResult ImageToCanonical(CdaContentTypeField field, ContentFieldKind kind, JsonElement value, string storeId)
    {
        if (AssetSysId(value) is not { } target)
            return ReadOnly(field, kind, $"The stored value of '{field.Id}' is not a link to an asset.");

        var reference = new ContentReferenceValue(storeId, target, ContentReferenceKind.Asset);
        // A read image carries no alt text, size, renditions or flags, so writing it back
        // unchanged passes the detail check in ImageToContentful.
        string image = CanonicalFieldValues.FormatImage(new CanonicalImage(reference, null, null, null, null, false, false));
        // The asset reference is also handed over on the field value itself, so callers need not
        // parse the formatted image.
        return CanonicalFieldResult.Covered(new FieldValue(field.Id, kind, image, null, null, null, null, reference));
    }

    private static JsonNode? ImageToContentful(CdaContentTypeField field, string canonicalValue, string storeId)
    {
        if (canonicalValue.Trim().Length == 0)
            return null;
        if (!CanonicalFieldValues.TryParseImage(canonicalValue, out CanonicalImage? image))
            throw new RichTextNotRepresentableException($"'{field.Id}' takes a canonical image; '{canonicalValue}' is not one. (The old editor's projected " +
                                                        "media ids are resolved only by the editable face.)");
        // Details are checked before the asset, so a value with details but no asset gets the
        // detail reason first. For example, alt text on asset A is refused with a hint to send the
        // bare image of A instead.
        if (image.Variants is not null || image.Alt is not null || image.Width is not null || image.Height is not null
            || image.Loop || image.Autoplay)
        {
            // the field stores the asset link alone, so a value carrying any
            // detail is refused rather than written with the detail dropped
            throw new RichTextNotRepresentableException($"'{field.Id}': {ImageDetailReason}" +
                (image.Asset is null || image.Variants is not null
                    ? ""
                    : " Send " + CanonicalFieldValues.FormatImage(new CanonicalImage(image.Asset, null, null, null, null, false, false)) + " alone."));
        }

        // An image with no asset cannot be expressed as a link. The caller must send an empty
        // value to clear the field instead.
        if (image.Asset is not { } reference)
            throw new RichTextNotRepresentableException($"'{field.Id}' links one asset; the image names none. Clear the field to remove the link.");
        if (!string.Equals(reference.Store, storeId, StringComparison.Ordinal))
            throw new RichTextNotRepresentableException($"'{field.Id}' would point at the store '{reference.Store}', and this entry belongs to " +
                $"'{storeId}'. Contentful cannot express a link across spaces, so nothing was written.");

        return RichTextJson.SysLink(CdaLinkTypes.Asset, reference.Target);
    }

    // ---- link shapes ---------------------------------------------------------------

    /// <summary>The asset id under a link document, or null when the value is not one.</summary>
    internal static string? AssetSysId(JsonElement value)
    {
        // An asset link must have an object sys, the Asset link type, and a non-blank id with no
        // slash or whitespace. Anything else reads as not a link.
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("sys", out JsonElement sys)
            || sys.ValueKind != JsonValueKind.Object
            || !sys.TryGetProperty("linkType", out JsonElement linkType)
            || linkType.ValueKind != JsonValueKind.String || linkType.GetString() != CdaLinkTypes.Asset
            || !sys.TryGetProperty("id", out JsonElement id)
            || id.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(id.GetString())
            || id.GetString()!.IndexOfAny(['/', ' ', '\t', '\r', '\n']) >= 0)
            return null;

        return id.GetString();
    }

    /// <summary>The target entry id under a link document, or null when the value is not one.</summary>
    private static string? EntrySysId(JsonElement value)
    {
        // A Reference field is read through this path, and any shape that does not match gives
        // null, which makes the field read-only.
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("sys", out JsonElement sys)
            || !sys.TryGetProperty("linkType", out JsonElement linkType)
            || linkType.GetString() != CdaLinkTypes.Entry
            || !sys.TryGetProperty("id", out JsonElement id)
            || id.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(id.GetString()))
            return null;

        return id.GetString();
    }

    /// <summary>
    /// The label shows the link subtype when there is one, for example "Link&lt;Asset&gt;";
    /// otherwise it is just the bare type.
    /// </summary>
    private static string FieldKindLabel(CdaContentTypeField field) =>
        field.LinkType is null ? field.Type : $"{field.Type}<{field.LinkType}>";
}

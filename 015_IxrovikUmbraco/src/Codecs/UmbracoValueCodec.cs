/*
 * Reads stored Umbraco property values into canonical strings chosen by the field's shape, and
 * writes canonical strings back as the JSON nodes Umbraco stores. Read and Write each check the
 * shape's role first, hand rich text to UmbracoRichTextCodec, and otherwise switch on the field
 * kind. Each kind has a parser that returns null when the stored value does not fit, and that null
 * becomes a refusal naming the editor and kind. Picker references are tied to the given storeId.
 * Media picker writes reuse the entries already in the stored value.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Umbraco.Codecs.RichText;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// The canonical form of a stored Umbraco value, or the reason Ixrovik refuses to read it.
/// </summary>
public sealed record UmbracoCanonicalRead(string? Canonical, string? Refusal)
{
    /// <summary>
    /// Covered means no refusal, even when Canonical is null, which is how Read reports an empty
    /// stored value.
    /// </summary>
    public bool IsCovered => Refusal is null;

    internal static UmbracoCanonicalRead
        Of(string canonical) => new(canonical, null);

    internal static UmbracoCanonicalRead
        Refused(string reason) => new(null, reason);
}

/// <summary>The outcome of encoding a value for one property's declared shape.</summary>
public sealed record UmbracoEncodedValue(JsonNode? Value, string? Refusal)
{
    /// <summary>
    /// Writable means no refusal; a null Value with no refusal is how Write clears a property.
    /// </summary>
    public bool IsWritable => Refusal is null;

    internal static UmbracoEncodedValue
        Of(JsonNode? value) => new(value, null);

    internal static UmbracoEncodedValue
        Refused(string reason) => new(null, reason);
}

/// <summary>
/// Each covered property editor's stored value, read into the canonical grammar of its field
/// kind and written back from it. The editor's shape decides the form: a value that does not fit
/// the shape is refused with a reason, never guessed.
/// </summary>
public static class UmbracoValueCodec
{
    /// <summary>
    /// ReferenceOf strips these UDI prefixes, matched case-insensitively, and the prefix then
    /// decides whether the key names an entry or an asset.
    /// </summary>
    private const string DocumentUdi = "umb://document/";
    private const string MediaUdi = "umb://media/";

    /// <summary>
    /// What a link field's values keep: the multi URL picker links to a page, a medium or an
    /// address, with its name, query string and target window.
    /// </summary>
    public static ContentLinkParts LinkParts { get; } = new(
        ["web", "entry", "asset"],
        ContentLinkPart.Text | ContentLinkPart.Window | ContentLinkPart.Query);

    /// <summary>The canonical form of a stored value for the shape, or why it is refused.</summary>
    public static UmbracoCanonicalRead Read(UmbracoFieldShape shape, JsonElement stored, string storeId)
    {
        ArgumentNullException.ThrowIfNull(shape);
        // The read-only check comes before the empty check, so a read-only editor is refused even
        // when nothing is stored.
        if (shape.Role == UmbracoFieldRole.ReadOnly)
            return UmbracoCanonicalRead.Refused(shape.ReadOnlyReason ?? "Read-only in Ixrovik.");
        // Nothing stored reads as an empty value of any kind.
        if (IsEmpty(stored))
            return new UmbracoCanonicalRead(null, null);
        // Rich text is read by its own codec; its refusal is passed through unchanged.
        if (shape.Role == UmbracoFieldRole.RichText)
        {
            var richText = UmbracoRichTextCodec.Read(stored, storeId);
            return richText.IsCovered ? new UmbracoCanonicalRead(richText.Canonical, null) : UmbracoCanonicalRead.Refused(richText.Refusal!);
        }

        // This comes after the empty check, so an empty block value reads as empty rather than
        // refused.
        if (shape.Role == UmbracoFieldRole.Composition)
            return UmbracoCanonicalRead.Refused("A block value is edited through the page's composition, not as a field.");

        // Each branch yields null when the stored value does not fit. Reference, Image and
        // Attachment need exactly one reference of the right kind, so a media pick holding two
        // entries fails the list pattern and is refused.
        var canonical = shape.Kind switch
        {
            ContentFieldKind.Text or ContentFieldKind.MultilineText => TextOf(stored),
            ContentFieldKind.Boolean => BooleanOf(stored) is { } flag ? CanonicalFieldValues.Format(flag) : null,
            ContentFieldKind.Integer => IntegerOf(stored) is { } whole ? CanonicalFieldValues.Format(whole) : null,
            ContentFieldKind.Number => NumberOf(stored) is { } number ? CanonicalFieldValues.Format(number) : null,
            ContentFieldKind.Date or ContentFieldKind.DateTime => DateOf(stored) is { } date ? CanonicalFieldValues.Format(date, false) : null,
            ContentFieldKind.TextList => TextsOf(stored) is { } texts ? CanonicalFieldValues.Format(texts) : null,
            ContentFieldKind.Reference => ReferencesOf(stored, storeId) is [{ Kind: ContentReferenceKind.Entry } single] ? single.Format() : null,
            ContentFieldKind.ReferenceList => ReferencesOf(stored, storeId) is { } references ? CanonicalFieldValues.FormatReferenceList(references) : null,
            ContentFieldKind.Image => ReferencesOf(stored, storeId) is [{ Kind: ContentReferenceKind.Asset } image] ? CanonicalFieldValues.FormatImage(new CanonicalImage(image)) : null,
            ContentFieldKind.Attachment => ReferencesOf(stored, storeId) is [{ Kind: ContentReferenceKind.Asset } file] ? file.Format() : null,
            ContentFieldKind.Link => LinkOf(stored, storeId) is { } link ? CanonicalFieldValues.FormatLink(link) : null,
            _ => null,
        };
        return canonical is null
            ? UmbracoCanonicalRead.Refused($"The stored {shape.EditorAlias} value does not read as {shape.Kind}.")
            : UmbracoCanonicalRead.Of(canonical);
    }

    /// <summary>
    /// The value to store for a canonical value, or why it cannot be written. The stored value
    /// keeps what the canonical form does not carry (a picked medium's crops, a rich text's blocks).
    /// </summary>
    public static UmbracoEncodedValue Write(
        UmbracoFieldShape shape,
        string? canonical,
        string storeId,
        JsonElement? stored,
        Func<Guid, string?> mediaTypeAliasOf)
    {
        // Composition shapes carry no ReadOnlyReason, so they fall back to the generic message.
        // Both roles are refused before the empty check, so they cannot be cleared either.
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Role is UmbracoFieldRole.ReadOnly or UmbracoFieldRole.Composition)
            return UmbracoEncodedValue.Refused(shape.ReadOnlyReason ?? $"The {shape.EditorAlias} value is not written as a field.");
        // An empty value clears the property.
        if (string.IsNullOrEmpty(canonical))
            return UmbracoEncodedValue.Of(null);
        if (shape.Role == UmbracoFieldRole.RichText)
        {
            // The stored value is passed along so the rich text codec can keep what the canonical
            // form does not carry.
            var richText = UmbracoRichTextCodec.Write(canonical, storeId, stored);
            return richText.IsWritable ? UmbracoEncodedValue.Of(richText.Value) : UmbracoEncodedValue.Refused(richText.Refusal!);
        }

        switch (shape.Kind)
        {
            case ContentFieldKind.Text:
            case ContentFieldKind.MultilineText:
                // The allowed-values check runs before storing. TextOf reads the one-element
                // drop-down array back as plain text.
                if (NotAllowed(shape, [canonical]) is { } outside)
                    return outside;
                // A drop-down keeps its choice as a list, even a single one.
                return UmbracoEncodedValue.Of(shape.EditorAlias == UmbracoEditorAliases.DropDownFlexible
                    ? new JsonArray(JsonValue.Create(canonical))
                    : JsonValue.Create(canonical));
            case ContentFieldKind.Boolean:
                return CanonicalFieldValues.TryParseBoolean(canonical, out var flag)
                    ? UmbracoEncodedValue.Of(JsonValue.Create(flag))
                    : Unfit(shape, canonical);
            case ContentFieldKind.Integer:
                return CanonicalFieldValues.TryParseInteger(canonical, out var whole)
                    ? UmbracoEncodedValue.Of(JsonValue.Create(whole))
                    : Unfit(shape, canonical);
            case ContentFieldKind.Number:
                return CanonicalFieldValues.TryParseNumber(canonical, out var number)
                    ? UmbracoEncodedValue.Of(JsonValue.Create(number))
                    : Unfit(shape, canonical);
            // A Date is stored with its time forced to midnight. A value at half past two in the
            // afternoon writes "… 14:30:00" for DateTime but "… 00:00:00" for Date.
            case ContentFieldKind.Date:
            case ContentFieldKind.DateTime:
                return CanonicalFieldValues.TryParseDateTime(canonical, out var date, out _)
                    ? UmbracoEncodedValue.Of(JsonValue.Create(date.ToString(shape.Kind == ContentFieldKind.Date ? "yyyy-MM-dd 00:00:00" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)))
                    : Unfit(shape, canonical);
            case ContentFieldKind.TextList:
                if (!CanonicalFieldValues.TryParseTextList(canonical, out var texts))
                    return Unfit(shape, canonical);
                if (NotAllowed(shape, texts) is { } outsideList)
                    return outsideList;
                // Each item is stored as a JSON string in a plain array, in the order the
                // canonical list gives.
                return UmbracoEncodedValue.Of(new JsonArray([.. texts.Select(text => (JsonNode?)JsonValue.Create(text))]));
            case ContentFieldKind.Reference:
                // Only a reference of this store naming a page is accepted. It is stored as its
                // bare key in "D" form, without a UDI prefix.
                return ContentReferenceValue.TryParse(canonical, out var reference) && Local(reference!, storeId) is { Kind: ContentReferenceKind.Entry } page
                    ? UmbracoEncodedValue.Of(JsonValue.Create(Guid.Parse(page.Target).ToString("D")))
                    : Unfit(shape, canonical);
            case ContentFieldKind.ReferenceList:
                // One reference from another store, or one with an empty or unparsable key,
                // refuses the whole list.
                if (!CanonicalFieldValues.TryParseReferenceList(canonical, out var references) || references.Any(r => Local(r, storeId) is null))
                    return Unfit(shape, canonical);
                // A media picker list goes through Picked to keep existing entries. Any other
                // list, such as the tree picker, stores a new {type, unique} object per reference.
                return shape.EditorAlias == UmbracoEditorAliases.MediaPicker3
                    ? Picked(shape, references, stored, mediaTypeAliasOf)
                    : UmbracoEncodedValue.Of(new JsonArray([.. references.Select(r => (JsonNode?)new JsonObject
                    {
                        ["type"] = r.Kind == ContentReferenceKind.Asset ? "media" : "document",
                        ["unique"] = Guid.Parse(r.Target).ToString("D"),
                    })]));
            case ContentFieldKind.Image:
                // The image's asset must be local; Picked then builds a one-entry media picker
                // list from it.
                return CanonicalFieldValues.TryParseImage(canonical, out var image) && image!.Asset is { } asset && Local(asset, storeId) is not null
                    ? Picked(shape, [asset], stored, mediaTypeAliasOf)
                    : Unfit(shape, canonical);
            case ContentFieldKind.Attachment:
                return CanonicalFieldValues.TryParseAttachment(canonical, out var file) && Local(file!, storeId) is not null
                    ? Picked(shape, [file!], stored, mediaTypeAliasOf)
                    : Unfit(shape, canonical);
            case ContentFieldKind.Link:
                // UrlPicked returns null for a link the picker cannot hold, and that null becomes
                // the same refusal as a failed parse.
                return CanonicalFieldValues.TryParseLink(canonical, out var link) && UrlPicked(link!, storeId) is { } entry
                    ? UmbracoEncodedValue.Of(new JsonArray(entry))
                    : Unfit(shape, canonical);
            default:
                return UmbracoEncodedValue.Refused($"The {shape.EditorAlias} value has no field kind Ixrovik writes.");
        }
    }

    /// <summary>
    /// The offending value is clipped so the refusal message stays short.
    /// </summary>
    private static UmbracoEncodedValue Unfit(UmbracoFieldShape shape, string canonical) =>
        UmbracoEncodedValue.Refused($"'{Clip(canonical)}' is not a {shape.Kind} value the {shape.EditorAlias} editor stores.");

    /// <summary>
    /// Returns null when every value is allowed; otherwise it returns a refusal naming the first
    /// outside value. The comparison is ordinal, so with items Red and Blue the value "red" is
    /// refused.
    /// </summary>
    private static UmbracoEncodedValue? NotAllowed(UmbracoFieldShape shape, IReadOnlyList<string> values)
    {
        // Only an editor with configured items limits its values to them.
        if (shape.AllowedValues is not { Count: > 0 } allowed)
            return null;
        var outside = values.FirstOrDefault(value => !allowed.Contains(value, StringComparer.Ordinal));
        return outside is null
            ? null
            : UmbracoEncodedValue.Refused($"'{Clip(outside)}' is not one of the values the {shape.EditorAlias} editor offers ({string.Join(", ", allowed)}).");
    }

    /// <summary>
    /// The media picker's list for the media named: an entry the stored list already holds for a
    /// medium is kept whole, a new one is minted with the medium's type alias.
    /// </summary>
    private static UmbracoEncodedValue Picked(UmbracoFieldShape shape, IReadOnlyList<ContentReferenceValue> media, JsonElement? stored, Func<Guid, string?> mediaTypeAliasOf)
    {
        // A reference naming a page refuses the whole pick.
        if (media.Any(m => m.Kind != ContentReferenceKind.Asset))
            return UmbracoEncodedValue.Refused($"The {shape.EditorAlias} editor picks media only.");
        // Entries are indexed by their parsed mediaKey. TryAdd keeps the first entry for a
        // repeated key. Entries without a parsable mediaKey are not indexed and do not appear in
        // the result.
        var held = new Dictionary<Guid, JsonNode>();
        if (stored is { ValueKind: JsonValueKind.Array } list)
            foreach (var entry in list.EnumerateArray())
                if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("mediaKey", out var key)
                    && key.ValueKind == JsonValueKind.String && Guid.TryParse(key.GetString(), out var mediaKey))
                    held.TryAdd(mediaKey, JsonNode.Parse(entry.GetRawText())!);
        // The output follows the order of the media asked for, not the stored order, and stored
        // entries not asked for are dropped.
        var picked = new JsonArray();
        foreach (var medium in media)
        {
            // Callers pass only references that Local accepted, so the target parses as a key.
            var id = Guid.Parse(medium.Target);
            if (held.TryGetValue(id, out var kept))
            {
                // A cloned node is added because a JsonNode can belong to only one parent.
                picked.Add(kept.DeepClone());
                continue;
            }

            // A medium whose type cannot be found cannot be placed by Umbraco.
            if (mediaTypeAliasOf(id) is not { Length: > 0 } alias)
                return UmbracoEncodedValue.Refused($"The medium {id:D} was not found in this Umbraco site.");
            // A new entry gets a fresh key of its own, no crops and no focal point.
            picked.Add(new JsonObject
            {
                ["key"] = Guid.NewGuid().ToString("D"),
                ["mediaKey"] = id.ToString("D"),
                ["mediaTypeAlias"] = alias,
                ["crops"] = new JsonArray(),
                ["focalPoint"] = null,
            });
        }

        return UmbracoEncodedValue.Of(picked);
    }

    /// <summary>One multi URL picker entry for a canonical link, or null when the link holds a part the picker does not keep.</summary>
    private static JsonObject? UrlPicked(CanonicalLink link, string storeId)
    {
        // A title, rel, CSS class, style or anchor has no place in a picker entry, so such a link
        // is not written.
        if (link.Title is not null || link.Rel is not null || link.CssClass is not null || link.Style is not null || link.Anchor is not null)
            return null;
        var entry = new JsonObject();
        switch (link.Type)
        {
            // The stored type follows the reference's kind, not link.Type. An "entry" link whose
            // reference names an asset is stored as "media".
            case "entry" or "asset" when link.Reference is { } reference && Local(reference, storeId) is not null:
                entry["type"] = reference.Kind == ContentReferenceKind.Asset ? "media" : "document";
                entry["unique"] = Guid.Parse(reference.Target).ToString("D");
                break;
            // An external link needs a URL and no reference; a null type is treated as external.
            case "external" or null when link.Reference is null && link.Url is { } url:
                entry["type"] = "external";
                entry["url"] = url;
                break;
            // Any other combination, such as a non-local reference or an external link without a
            // URL, is not written.
            default:
                return null;
        }

        // Name, query string and target are written only when the link sets them.
        if (link.Text is not null) entry["name"] = link.Text;
        if (link.Query is not null) entry["queryString"] = link.Query;
        if (link.Window is not null) entry["target"] = link.Window;
        return entry;
    }

    /// <summary>The reference when it names an item of this store by its key; null otherwise.</summary>
    private static ContentReferenceValue? Local(ContentReferenceValue reference, string storeId) =>
        StringComparer.Ordinal.Equals(reference.Store, storeId) && Guid.TryParse(reference.Target, out var id) && id != Guid.Empty
            ? reference
            : null;

    /// <summary>
    /// Whitespace-only strings and empty objects do not count as empty; they go on to the kind
    /// parsers.
    /// </summary>
    private static bool IsEmpty(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => true,
        JsonValueKind.String => value.GetString()!.Length == 0,
        JsonValueKind.Array => value.GetArrayLength() == 0,
        _ => false,
    };

    /// <summary>
    /// A list of two or more choices yields null, so a multi-choice value does not read as a single
    /// text.
    /// </summary>
    private static string? TextOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        // A single drop-down keeps its one choice in a list.
        JsonValueKind.Array when value.GetArrayLength() == 1 && value[0].ValueKind == JsonValueKind.String => value[0].GetString(),
        _ => null,
    };

    /// <summary>
    /// Accepts JSON booleans, the numbers 0 and 1, the strings "1" and "0", and anything
    /// bool.TryParse takes, such as "True". The number 2 yields null.
    /// </summary>
    private static bool? BooleanOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number when value.TryGetInt32(out var bit) && bit is 0 or 1 => bit == 1,
        JsonValueKind.String => value.GetString() switch
        {
            "1" => true,
            "0" => false,
            var text => bool.TryParse(text, out var parsed) ? parsed : null,
        },
        _ => null,
    };

    /// <summary>
    /// A fractional number such as 3.5 fails TryGetInt64 and yields null instead of being
    /// truncated.
    /// </summary>
    private static long? IntegerOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number when value.TryGetInt64(out var whole) => whole,
        JsonValueKind.String when long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => null,
    };

    /// <summary>
    /// NumberStyles.Number allows thousands separators, so the string "1,234.5" reads as 1234.5
    /// under the invariant culture.
    /// </summary>
    private static decimal? NumberOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number when value.TryGetDecimal(out var number) => number,
        JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => null,
    };

    /// <summary>
    /// Only strings are parsed, using the invariant culture; a JSON number is never taken as a
    /// date.
    /// </summary>
    private static DateTime? DateOf(JsonElement value) =>
        value.ValueKind == JsonValueKind.String
        && DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    private static IReadOnlyList<string>? TextsOf(JsonElement value)
    {
        // One non-string item refuses the whole array.
        if (value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String)
                ? [.. value.EnumerateArray().Select(item => item.GetString()!)]
                : null;
        if (value.ValueKind != JsonValueKind.String)
            return null;
        // Tags and check-box lists stored as text hold a JSON list or a comma-separated list.
        var text = value.GetString()!.Trim();
        // A text that looks like a JSON list is parsed and read again as an array. The root is
        // cloned because the document is disposed when this block ends.
        if (text.StartsWith('['))
        {
            try
            {
                using var parsed = JsonDocument.Parse(text);
                return TextsOf(parsed.RootElement.Clone());
            }
            catch (JsonException)
            {
                // Text that starts with '[' but is not valid JSON is refused instead of being
                // split on commas.
                return null;
            }
        }

        // Empty parts and padding are dropped, so "a, b,,c" reads as a, b and c.
        return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The items a picker value names, each as a reference of this store: a key, a UDI, a list of
    /// either, a tree picker's <c>{type, unique}</c> entries or a media picker's <c>{mediaKey}</c>
    /// entries. Null when any part names no item.
    /// </summary>
    private static IReadOnlyList<ContentReferenceValue>? ReferencesOf(JsonElement value, string storeId)
    {
        var references = new List<ContentReferenceValue>();
        if (value.ValueKind == JsonValueKind.String)
        {
            // Each comma-separated part defaults to a page reference unless its UDI prefix names a
            // medium. One unreadable part voids the whole value.
            foreach (var part in value.GetString()!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (ReferenceOf(part, ContentReferenceKind.Entry, storeId) is not { } reference)
                    return null;
                references.Add(reference);
            }

            // A whitespace-only string gets past IsEmpty and produces an empty list here.
            return references;
        }

        if (value.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var entry in value.EnumerateArray())
        {
            // mediaKey is checked before unique, so an object holding both is read as a media
            // pick. A unique entry counts as an asset only when its type is exactly "media".
            ContentReferenceValue? reference = entry.ValueKind switch
            {
                JsonValueKind.String => ReferenceOf(entry.GetString()!, ContentReferenceKind.Entry, storeId),
                JsonValueKind.Object when entry.TryGetProperty("mediaKey", out var mediaKey) && mediaKey.ValueKind == JsonValueKind.String
                    => ReferenceOf(mediaKey.GetString()!, ContentReferenceKind.Asset, storeId),
                JsonValueKind.Object when entry.TryGetProperty("unique", out var unique) && unique.ValueKind == JsonValueKind.String
                    => ReferenceOf(unique.GetString()!,
                        entry.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == "media"
                            ? ContentReferenceKind.Asset
                            : ContentReferenceKind.Entry,
                        storeId),
                _ => null,
            };
            // One entry that names no item makes the whole value unreadable.
            if (reference is null)
                return null;
            references.Add(reference);
        }

        return references;
    }

    /// <summary>A key or UDI as a reference; a UDI names its own kind.</summary>
    private static ContentReferenceValue? ReferenceOf(string text, ContentReferenceKind kind, string storeId)
    {
        // A UDI prefix overrides the kind the caller passed in.
        if (text.StartsWith(DocumentUdi, StringComparison.OrdinalIgnoreCase))
            (text, kind) = (text[DocumentUdi.Length..], ContentReferenceKind.Entry);
        else if (text.StartsWith(MediaUdi, StringComparison.OrdinalIgnoreCase))
            (text, kind) = (text[MediaUdi.Length..], ContentReferenceKind.Asset);
        // The all-zero key is rejected. Keys are normalized to lower-case "D" form, so the same
        // item compares equal however it was stored.
        return Guid.TryParse(text, out var id) && id != Guid.Empty
            ? new ContentReferenceValue(storeId, id.ToString("D"), kind)
            : null;
    }

    /// <summary>The one link a multi URL picker value holds; null for more than one or a shape it does not name.</summary>
    private static CanonicalLink? LinkOf(JsonElement value, string storeId)
    {
        // The picker value must be an array holding exactly one object; an empty or multi-link
        // list yields null.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 1 || value[0].ValueKind != JsonValueKind.Object)
            return null;
        var entry = value[0];
        // Members that are missing or not strings count as absent.
        string? Text(string name) => entry.TryGetProperty(name, out var member) && member.ValueKind == JsonValueKind.String ? member.GetString() : null;
        var type = Text("type");
        // unique is preferred over udi when an entry holds both.
        var unique = Text("unique") ?? Text("udi");
        if (unique is not null)
        {
            // A type of "media" marks the key as an asset, but a UDI prefix in the key still
            // overrides it.
            if (ReferenceOf(unique, type == "media" ? ContentReferenceKind.Asset : ContentReferenceKind.Entry, storeId) is not { } reference)
                return null;
            return new CanonicalLink(reference.Kind == ContentReferenceKind.Asset ? "asset" : "entry", reference,
                query: Text("queryString"), text: Text("name"), window: Text("target"));
        }

        // With no key, the entry is external only if it holds a non-empty URL.
        return Text("url") is { Length: > 0 } url
            ? new CanonicalLink("external", url: url, query: Text("queryString"), text: Text("name"), window: Text("target"))
            : null;
    }

    /// <summary>
    /// A value longer than 60 characters keeps its first 60 followed by an ellipsis; a
    /// 100-character value shows 60.
    /// </summary>
    private static string Clip(string text) => text.Length <= 60 ? text : text[..60] + "…";
}

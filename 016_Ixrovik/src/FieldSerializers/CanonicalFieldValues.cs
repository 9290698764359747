/*
 * Turns field values of each content kind into one stored text form and back, and checks stored
 * text against that form. The Format methods write invariant digits, fixed date patterns or
 * compact JSON through Utf8JsonWriter. Each TryParse method sets its out value to a default first
 * and returns false on bad input instead of throwing. The integer and number parsers format the
 * parsed value again and require an ordinal match, so only one spelling passes. IsCanonical picks
 * a parser by ContentFieldKind, and image parsing hands nested parts to TryAsset, TryVariants and
 * TryCrop; no mutable state is shared.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Ixrovik.FieldSerializers;

/// <summary>
/// The canonical serialization of a field value — the grammar a store reads and writes, so that a
/// round trip is exact.
/// </summary>
public static class CanonicalFieldValues
{
    /// <summary>
    /// These two words are what Format(bool) writes; TryParseBoolean also accepts them in other
    /// letter cases, so IsCanonical passes "TRUE" although Format never produces it.
    /// </summary>
    public const string True = "true";
    public const string False = "false";

    public static string Format(bool value) => value ? True : False;

    /// <summary>Reads a boolean from the canonical words, in any letter case.</summary>
    public static bool TryParseBoolean(string? value, out bool result)
    {
        // Preset so every failing path leaves a defined false.
        result = false;
        if (value is null)
        {
            return false;
        }
        if (string.Equals(value, True, StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }
        // Any other word returns false with result still false; "False" returns true with result
        // false.
        return string.Equals(value, False, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A whole number prints in plain invariant digits.</summary>
    public static string Format(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Decimal keeps its scale when printed, so 1.50m writes "1.50" and TryParseNumber reads that
    /// back unchanged.
    /// </summary>
    public static string Format(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a whole number, and only text that is already canonical: text that would format back
    /// in a different shape is refused.
    /// </summary>
    public static bool TryParseInteger(string? value, out long result)
    {
        // AllowLeadingSign alone rules out whitespace and separators; the ordinal re-format check
        // then rejects "+5", "007" and "-0", which would print as "5", "7" and "0". Text beyond
        // the long range fails in long.TryParse.
        result = 0;
        return value is not null
            && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result)
            && string.Equals(Format(result), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same rule as TryParseInteger with a decimal point allowed and no exponent: "+1.5", "01.5"
    /// and ".5" are refused because they print as "1.5", "1.5" and "0.5", while "1.50" passes.
    /// </summary>
    public static bool TryParseNumber(string? value, out decimal result)
    {
        result = 0m;
        return value is not null
            && decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result)
            && string.Equals(Format(result), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// TryParseExact must match the whole text, so a value ending in Z fails the first pattern and
    /// reaches the second; the order decides isUtc.
    /// </summary>
    private static readonly string[] CanonicalDateFormats = { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss'Z'" };

    /// <summary>
    /// The isUtc flag, not value.Kind, picks the Z suffix, and the pattern stops at seconds, so
    /// fractional seconds are dropped and such a value does not read back equal.
    /// </summary>
    public static string Format(DateTime value, bool isUtc) =>
        value.ToString(isUtc ? "yyyy-MM-dd'T'HH:mm:ss'Z'" : "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    public static bool TryParseDateTime(string? value, out DateTime result, out bool isUtc)
    {
        result = default;
        isUtc = false;
        // Empty text is refused here too, although IsCanonical accepts empty before reaching this
        // method.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        foreach (var format in CanonicalDateFormats)
        {
            // The Z is a quoted literal and the style is None, so the parsed value's Kind is not
            // set to UTC; the UTC form comes back only through isUtc.
            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                isUtc = format.EndsWith("'Z'", StringComparison.Ordinal);
                return true;
            }
        }
        return false;
    }

    /// <summary>A text list is a JSON array of strings, in stored order.</summary>
    public static string Format(IEnumerable<string> values)
    {
        // Unlike the parsers, which return false, the Format methods throw on a null collection.
        if (values is null)
        {
            throw new ArgumentNullException(nameof(values));
        }
        using var stream = new MemoryStream();
        // The writer is disposed in this inner block so its buffered bytes are flushed before
        // ToArray; reading the stream earlier would miss them. Default options give compact output
        // and escape non-ASCII and HTML-sensitive characters.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var element in values)
            {
                // A null element is written as an empty string, so it reads back as "" and not
                // null.
                writer.WriteStringValue(element ?? string.Empty);
            }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static bool TryParseTextList(string? value, out IReadOnlyList<string> result)
    {
        result = Array.Empty<string>();
        if (value is null)
        {
            return false;
        }
        // Surrounding whitespace is tolerated and a value not starting with "[" is refused without
        // a parse; "[]" succeeds with an empty list, and "[1]" fails because each element must be
        // a string.
        var trimmed = value.Trim();
        if (!trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            var values = new List<string>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                // GetString on a String element yields text; the fallback only satisfies the
                // nullable type.
                values.Add(element.GetString() ?? string.Empty);
            }
            result = values;
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON, including trailing text after the array, ends here as false instead
            // of an exception.
            return false;
        }
    }

    /// <summary>A key–value list is a JSON array of <c>{"key": …, "value": …}</c> objects, in stored order.</summary>
    public static string Format(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        if (pairs is null)
        {
            throw new ArgumentNullException(nameof(pairs));
        }
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var pair in pairs)
            {
                writer.WriteStartObject();
                writer.WriteString("key", pair.Key ?? string.Empty);
                // Each pair is written key first, then value, with null parts as empty strings.
                writer.WriteString("value", pair.Value ?? string.Empty);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static bool TryParseKeyValueList(string? value, out IReadOnlyList<KeyValuePair<string, string>> result)
    {
        result = Array.Empty<KeyValuePair<string, string>>();
        if (value is null)
        {
            return false;
        }
        var trimmed = value.Trim();
        if (!trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }
                // Each object needs exactly the two string members key and value, in either order:
                // {"value":"b","key":"a"} is accepted. A repeated key raises members to 2 with
                // pairValue still null, or past 2, so it fails; repeated keys across pairs are
                // kept in order.
                string? key = null, pairValue = null;
                var members = 0;
                foreach (var property in element.EnumerateObject())
                {
                    members++;
                    if (property.Value.ValueKind != JsonValueKind.String)
                    {
                        return false;
                    }
                    if (property.NameEquals("key"))
                    {
                        key = property.Value.GetString();
                    }
                    else if (property.NameEquals("value"))
                    {
                        pairValue = property.Value.GetString();
                    }
                    else
                    {
                        return false;
                    }
                }
                if (members != 2 || key is null || pairValue is null)
                {
                    return false;
                }
                pairs.Add(new KeyValuePair<string, string>(key, pairValue));
            }
            result = pairs;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tests a stored value against the grammar its kind carries. Empty is canonical for every kind
    /// — an absent field, a not-yet-filled one. The text kinds and the native kind hold free text.
    /// Json is a checkable type, not a blob: it parses.
    /// </summary>
    public static bool IsCanonical(ContentFieldKind kind, string? value)
    {
        // Null or empty passes before the switch, so it counts as canonical even for a kind the
        // switch does not list.
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }
        switch (kind)
        {
            case ContentFieldKind.Text:
            case ContentFieldKind.MultilineText:
            case ContentFieldKind.RichText:
                return true;
            case ContentFieldKind.Boolean:
                return TryParseBoolean(value, out _);
            case ContentFieldKind.Integer:
                return TryParseInteger(value, out _);
            case ContentFieldKind.Number:
                return TryParseNumber(value, out _);
            case ContentFieldKind.Date:
            case ContentFieldKind.DateTime:
                // Date and DateTime share one grammar, so a Date value also carries the time of
                // day.
                return TryParseDateTime(value, out _, out _);
            case ContentFieldKind.TextList:
                return TryParseTextList(value, out _);
            case ContentFieldKind.KeyValueList:
                return TryParseKeyValueList(value, out _);
            case ContentFieldKind.Reference:
                return ContentReferenceValue.TryParse(value, out _);
            case ContentFieldKind.ReferenceList:
                return TryParseReferenceList(value, out _);
            case ContentFieldKind.Link:
                return TryParseLink(value, out _);
            case ContentFieldKind.Json:
                return IsJson(value);
            case ContentFieldKind.Image:
                return TryParseImage(value, out _);
            case ContentFieldKind.Attachment:
                return TryParseAttachment(value, out _);
            case ContentFieldKind.NativeText:
                return true;
            // A non-empty value of any kind not listed here is refused.
            default:
                return false;
        }
    }

    /// <summary>
    /// References are stored as a text list of each reference's own Format output.
    /// </summary>
    public static string FormatReferenceList(IEnumerable<ContentReferenceValue> references)
    {
        if (references is null)
        {
            throw new ArgumentNullException(nameof(references));
        }
        // All texts are collected before Format runs, so a null entry throws before anything is
        // written.
        var texts = new List<string>();
        foreach (var reference in references)
        {
            if (reference is null)
            {
                throw new ArgumentException("A reference list holds no null entry.", nameof(references));
            }
            texts.Add(reference.Format());
        }
        return Format(texts);
    }

    /// <summary>
    /// The text list is parsed first; one entry that is not a valid reference fails the whole list,
    /// while "[]" gives an empty list.
    /// </summary>
    public static bool TryParseReferenceList(string? value, out IReadOnlyList<ContentReferenceValue> result)
    {
        result = Array.Empty<ContentReferenceValue>();
        if (!TryParseTextList(value, out var texts))
        {
            return false;
        }
        var references = new List<ContentReferenceValue>(texts.Count);
        foreach (var text in texts)
        {
            if (!ContentReferenceValue.TryParse(text, out var reference))
            {
                return false;
            }
            references.Add(reference);
        }
        result = references;
        return true;
    }

    /// <summary>A link is a JSON object holding the members its contract declares that are set, each a non-empty string.</summary>
    public static string FormatLink(CanonicalLink link)
    {
        // Members are written in MemberNames order and unset ones are left out, so a link with
        // nothing set writes "{}". Member accepts each name in MemberNames.
        if (link is null)
        {
            throw new ArgumentNullException(nameof(link));
        }
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var name in CanonicalLink.MemberNames)
            {
                var member = link.Member(name);
                if (!string.IsNullOrEmpty(member))
                {
                    writer.WriteString(name, member);
                }
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static bool TryParseLink(string? value, out CanonicalLink? result)
    {
        result = null;
        if (value is null)
        {
            return false;
        }
        // Same outer checks as the list parsers, but the value must be a JSON object.
        var trimmed = value.Trim();
        if (!trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var members = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // A link holds what its contract declares and nothing else: no unknown member,
                // none repeated, each a string.
                if (property.Value.ValueKind != JsonValueKind.String
                    || Array.IndexOf(CanonicalLink.MemberNames, property.Name) < 0
                    || members.ContainsKey(property.Name))
                {
                    return false;
                }
                members[property.Name] = property.Value.GetString() ?? string.Empty;
            }
            // Absent and empty members both map to null; the null-forgiving mark only silences the
            // nullable warning, and the constructor treats empty the same way. So {"url":""}
            // parses but formats back as "{}".
            string NonEmpty(string name) => members.TryGetValue(name, out var value) && value.Length > 0 ? value : null!;
            // A type, when one is named at all, is one of those CanonicalLink names.
            if (members.TryGetValue("type", out var typeValue) && typeValue.Length > 0 && Array.IndexOf(CanonicalLink.Types, typeValue) < 0)
            {
                return false;
            }
            ContentReferenceValue? reference = null;
            // Any reference kind is accepted here; an empty reference string is read as no
            // reference.
            if (members.TryGetValue("reference", out var referenceText) && referenceText.Length > 0
                && !ContentReferenceValue.TryParse(referenceText, out reference))
            {
                return false;
            }
            // Arguments follow the constructor's parameter order, the stored "class" member
            // becoming cssClass.
            result = new CanonicalLink(NonEmpty("type"), reference, NonEmpty("url"), NonEmpty("anchor"), NonEmpty("query"), NonEmpty("text"), NonEmpty("title"), NonEmpty("window"), NonEmpty("rel"), NonEmpty("class"), NonEmpty("style"));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Json is not a blob: a Json value is JSON that parses.</summary>
    public static bool IsJson(string? value)
    {
        // Whitespace-only text is refused; any JSON value passes, including a bare number or null,
        // while comments and trailing commas fail under the default parse options.
        if (value is null || value.Trim().Length == 0)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(value);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A Json value written back out, without indentation, so a value read a second time writes
    /// the same text.
    /// </summary>
    public static string FormatJson(System.Text.Json.JsonElement value)
    {
        // Writes the element through a default writer, so output is compact with the default
        // escaping; disposing the writer flushes before ToArray.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            value.WriteTo(writer);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string FormatImage(CanonicalImage image)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Members are written in CanonicalImage.MemberNames order. Alt, Width and Height are
            // null when empty, so empty strings never appear; a non-null empty Variants list
            // writes "variants":[].
            writer.WriteStartObject();
            if (image.Asset is not null)
            {
                writer.WriteString("asset", image.Asset.Format());
            }
            if (image.Alt is not null)
            {
                writer.WriteString("alt", image.Alt);
            }
            if (image.Width is not null)
            {
                writer.WriteString("width", image.Width);
            }
            if (image.Height is not null)
            {
                writer.WriteString("height", image.Height);
            }
            if (image.Variants is not null)
            {
                writer.WriteStartArray("variants");
                foreach (var variant in image.Variants)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", variant.Name);
                    if (variant.Asset is not null)
                    {
                        writer.WriteString("asset", variant.Asset.Format());
                    }
                    if (variant.Video is not null)
                    {
                        writer.WriteString("video", variant.Video.Format());
                    }
                    if (variant.Crop is not null)
                    {
                        writer.WriteStartObject("crop");
                        // Crop numbers are written as JSON numbers, while width and height of the
                        // image itself are strings.
                        writer.WriteNumber("x", variant.Crop.X);
                        writer.WriteNumber("y", variant.Crop.Y);
                        writer.WriteNumber("width", variant.Crop.Width);
                        writer.WriteNumber("height", variant.Crop.Height);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // The flags appear only when true; a false flag is omitted and reads back as false.
            if (image.Loop)
            {
                writer.WriteBoolean("loop", true);
            }
            if (image.Autoplay)
            {
                writer.WriteBoolean("autoplay", true);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static bool TryParseImage(string? value, out CanonicalImage? result)
    {
        result = null;
        if (value is null)
        {
            return false;
        }
        // "{}" is accepted and yields an image with nothing set.
        var trimmed = value.Trim();
        if (!trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            ContentReferenceValue? asset = null;
            string? alt = null, width = null, height = null;
            List<CanonicalImageVariant>? variants = null;
            var loop = false;
            var autoplay = false;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Each member must be a known name and appear at most once; HashSet.Add returns
                // false on a repeat.
                if (Array.IndexOf(CanonicalImage.MemberNames, property.Name) < 0 || !seen.Add(property.Name))
                {
                    return false;
                }
                switch (property.Name)
                {
                    case "asset":
                        if (!TryAsset(property.Value, out asset))
                        {
                            return false;
                        }
                        break;
                    case "alt":
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            return false;
                        }
                        alt = property.Value.GetString();
                        break;
                    // Width and height must be JSON strings, so {"width":100} is refused.
                    case "width":
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            return false;
                        }
                        width = property.Value.GetString();
                        break;
                    case "height":
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            return false;
                        }
                        height = property.Value.GetString();
                        break;
                    case "variants":
                        if (!TryVariants(property.Value, out variants))
                        {
                            return false;
                        }
                        break;
                    case "loop":
                        if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        {
                            return false;
                        }
                        loop = property.Value.ValueKind == JsonValueKind.True;
                        break;
                    // The name check above leaves only "autoplay" for this branch.
                    default:
                        if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        {
                            return false;
                        }
                        autoplay = property.Value.ValueKind == JsonValueKind.True;
                        break;
                }
            }
            // Mirrors the constructor's asset-or-variants rule so its ArgumentException never
            // escapes; the catch below handles only JsonException.
            if (asset is not null && variants is not null)
            {
                return false;
            }
            result = new CanonicalImage(asset, alt, width, height, variants, loop, autoplay);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// An attachment is one reference that must be of the asset kind; the null-forgiving mark
    /// relies on TryParse having succeeded.
    /// </summary>
    public static bool TryParseAttachment(string? value, out ContentReferenceValue? result)
    {
        result = null;
        if (!ContentReferenceValue.TryParse(value, out var reference)
            || reference!.Kind != ContentReferenceKind.Asset)
        {
            return false;
        }
        result = reference;
        return true;
    }

    /// <summary>
    /// Used for an image's asset and a rendition's asset and video: a JSON string that parses as an
    /// asset-kind reference.
    /// </summary>
    private static bool TryAsset(JsonElement element, out ContentReferenceValue? asset)
    {
        asset = null;
        if (element.ValueKind != JsonValueKind.String
            || !ContentReferenceValue.TryParse(element.GetString(), out var reference)
            || reference!.Kind != ContentReferenceKind.Asset)
        {
            return false;
        }
        asset = reference;
        return true;
    }

    /// <summary>
    /// An empty array is valid. Each rendition needs a string name; asset, video and crop are
    /// optional, so a rendition with none of them passes.
    /// </summary>
    private static bool TryVariants(JsonElement element, out List<CanonicalImageVariant>? variants)
    {
        variants = null;
        if (element.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        var parsed = new List<CanonicalImageVariant>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string? name = null;
            ContentReferenceValue? asset = null, video = null;
            CanonicalCrop? crop = null;
            foreach (var property in item.EnumerateObject())
            {
                if (Array.IndexOf(CanonicalImageVariant.MemberNames, property.Name) < 0 || !seen.Add(property.Name))
                {
                    return false;
                }
                switch (property.Name)
                {
                    case "name":
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            return false;
                        }
                        name = property.Value.GetString();
                        break;
                    case "asset":
                        if (!TryAsset(property.Value, out asset))
                        {
                            return false;
                        }
                        break;
                    case "video":
                        if (!TryAsset(property.Value, out video))
                        {
                            return false;
                        }
                        break;
                    // Only "crop" reaches this branch after the name check.
                    default:
                        if (!TryCrop(property.Value, out crop))
                        {
                            return false;
                        }
                        break;
                }
            }
            if (name is null)
            {
                return false;
            }
            parsed.Add(new CanonicalImageVariant(name, asset, video, crop));
        }
        variants = parsed;
        return true;
    }

    /// <summary>
    /// Every crop member must be a known name, present once, and a finite number.
    /// </summary>
    private static bool TryCrop(JsonElement element, out CanonicalCrop? crop)
    {
        crop = null;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (Array.IndexOf(CanonicalCrop.MemberNames, property.Name) < 0 || values.ContainsKey(property.Name))
            {
                return false;
            }
            // A number too large for double fails either in TryGetDouble or in the infinity test.
            if (property.Value.ValueKind != JsonValueKind.Number
                || !property.Value.TryGetDouble(out var number)
                || double.IsNaN(number)
                || double.IsInfinity(number))
            {
                return false;
            }
            values[property.Name] = number;
        }
        // With unknown and repeated names already refused, a count of four means all four are
        // present; {"x":0,"y":0,"width":10} has three and fails.
        if (values.Count != CanonicalCrop.MemberNames.Length)
        {
            return false;
        }
        // The keys are sure to exist here because of the count check.
        crop = new CanonicalCrop(values["x"], values["y"], values["width"], values["height"]);
        return true;
    }

    /// <summary>
    /// Whether a decoded value equals its stored form, compared ordinally.
    /// </summary>
    public static bool RoundTrips(string? stored, string? decodedFromCanonical) =>
        string.Equals(stored, decodedFromCanonical, StringComparison.Ordinal);
}

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixrovik.Contentful.Cda;
using Ixrovik.FieldSerializers;

namespace Ixrovik.Contentful.Mapping;

/// <summary>
/// The field-level mapping, ported from the POC's <c>Mapping/FieldMapper.cs</c> with one step
/// added: both directions are driven by an explicit <see cref="FieldValueContext"/> carrying the
/// item-mapping's id map, rather than reaching into a global id index.
/// </summary>
/// <remarks>
/// Contentful field type → Sitecore field type (Contentful's delivery API doesn't expose the
/// original Editor-UI widget id):
///
/// | Contentful | Sitecore |
/// |---|---|
/// | Symbol | Single-Line Text (or Droplist if "Short text, predefined values" applies) |
/// | Text | Multi-Line Text |
/// | RichText | Rich Text — converted Contentful AST → canonical HTML on read; inverse conversion on write-back is a documented gap |
/// | Integer / Number | Number |
/// | Boolean | Checkbox (canonical "0"/"1") |
/// | Date | DateTime (canonical UTC ISO `yyyyMMddTHHmmssZ`) |
/// | Location | Single-Line Text (canonical <c>lat,lon</c> — the field has no dedicated Sitecore analogue) |
/// | Object | Multi-Line Text (canonical JSON-as-is) |
/// | Link → Asset | Image (canonical <c>&lt;image mediaid="{guid}" /&gt;</c>), resolved via the asset id map |
/// | Link → Entry | Droplink (canonical <c>{guid}</c>), resolved via the item map |
/// | Array of Link | Multilist (<c>|</c>-joined <c>{guid}</c>s) |
/// | Array of anything else | Single-Line Text (<c>|</c>-joined) — best-effort |
/// </remarks>
public static class FieldMapper
{
    /// <summary>
    /// Captures the attribute value up to the next double quote; the match ignores case, so
    /// MEDIAID="..." is accepted too.
    /// </summary>
    private static readonly Regex MediaIdPattern = new("mediaid=\"(?<id>[^\"]+)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The Sitecore field type for a Contentful field; a field constrained to a fixed value set
    /// becomes a Droplist.
    /// </summary>
    public static string? MapType(CdaContentTypeField field)
    {
        // A constrained field becomes a Droplist whatever its Contentful type, so this check must
        // come before the open mapping.
        if (AllowedValues(field) is not null)
        {
            return "Droplist";
        }
        return MapOpenType(field);
    }

    /// <summary>
    /// Any type not listed, including a null Type, falls back to Single-Line Text rather than
    /// failing.
    /// </summary>
    private static string MapOpenType(CdaContentTypeField field) => field.Type switch
    {
        "Symbol" => "Single-Line Text",
        "Text" => "Multi-Line Text",
        "RichText" => "Rich Text",
        "Integer" or "Number" => "Number",
        "Boolean" => "Checkbox",
        "Date" => "Datetime",
        "Location" => "Single-Line Text",
        "Object" => "Multi-Line Text",
        "Link" => field.LinkType == "Asset" ? "Image" : "Droplink",
        "Array" => field.Items?.Type == "Link" ? "Multilist" : "Single-Line Text",
        _ => "Single-Line Text",
    };

    /// <summary>
    /// Editor choices for a field whose Contentful validations constrain it to a fixed value set.
    /// Multiple constrained validations are intersected because every enabled validation must hold.
    /// When no validation can be represented, returns <see langword="null"/> and preserves the
    /// existing open textbox fallback.
    /// </summary>
    public static IReadOnlyList<string>? AllowedValues(CdaContentTypeField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Only these three types can yield choices; a Text or Boolean field keeps its open editor
        // even when it has an "in" validation.
        if (field.Type is not ("Symbol" or "Integer" or "Number"))
        {
            return null;
        }

        List<string>? values = null;
        foreach (var validation in field.Validations)
        {
            // Validations without an "in" array constraint are skipped, so a field whose
            // validations are all of other kinds returns null.
            if (validation.Constraints is not { } constraints
                || !constraints.TryGetValue("in", out var options)
                || options.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var validationValues = new List<string>();
            foreach (var member in options.EnumerateArray())
            {
                // Members of the wrong JSON kind are dropped, and duplicates are removed by
                // ordinal comparison, so "a" and "A" both stay.
                if (AllowedValue(field.Type, member) is { } value
                    && !validationValues.Contains(value, StringComparer.Ordinal))
                {
                    validationValues.Add(value);
                }
            }

            // The first constrained validation seeds the list and later ones intersect it. With
            // ["a","b","c"] then ["b","c","d"] the result is ["b","c"]. Disjoint sets give an
            // empty list rather than null, and an empty list still makes MapType return Droplist.
            values = values is null
                ? validationValues
                : values.Where(value => validationValues.Contains(value, StringComparer.Ordinal)).ToList();
        }

        return values;
    }

    /// <summary>
    /// Numbers go through CanonicalFieldValues.Format, so the choices take the same form as the
    /// stored values they are matched against. An integer outside the range of long, or a
    /// non-numeric member, yields null and is skipped.
    /// </summary>
    private static string? AllowedValue(string type, JsonElement member) => type switch
    {
        "Symbol" => member.ValueKind is JsonValueKind.String ? member.GetString() : null,
        "Integer" => member.ValueKind is JsonValueKind.Number && member.TryGetInt64(out var integer)
            ? CanonicalFieldValues.Format(integer)
            : null,
        "Number" => member.ValueKind is JsonValueKind.Number && member.TryGetDecimal(out var number)
            ? CanonicalFieldValues.Format(number)
            : null,
        _ => null,
    };

    /// <summary>Convert one Contentful field value into the canonical wire string. <see langword="null"/> when absent.</summary>
    public static string? MapValue(CdaContentTypeField field, JsonElement value, FieldValueContext ctx)
    {
        // An absent value and an explicit JSON null both map to null, so the caller cannot tell
        // them apart.
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        switch (field.Type)
        {
            case "Symbol" or "Text":
                return value.GetString();

            case "RichText":
                return RichTextHtmlRenderer.Render(value, ctx.AssetUrl);

            case "Number" or "Integer":
                // The number is passed through exactly as the JSON wrote it, with no reformatting.
                // So 1.50 stays "1.50", while AllowedValue formats its choices through
                // CanonicalFieldValues.
                return value.GetRawText();

            case "Boolean":
                // Anything other than JSON true, including the string "true", becomes "0".
                return value.ValueKind == JsonValueKind.True ? "1" : "0";

            case "Date":
                // A date that will not parse is passed through as its original string rather than
                // rejected; GetString throws if the value is not a JSON string.
                if (!value.TryGetDateTimeOffset(out var dt))
                {
                    return value.GetString();
                }

                return CanonicalFieldValues.Format(dt.UtcDateTime, isUtc: true);

            case "Location":
                if (!value.TryGetProperty("lat", out var lat) || !value.TryGetProperty("lon", out var lon))
                {
                    return value.GetRawText();
                }

                // Raw text keeps the JSON number form, so {"lat":52.1,"lon":4.3} becomes
                // "52.1,4.3", which the Location branch of ToContentfulValue splits back on the
                // comma.
                return $"{lat.GetRawText()},{lon.GetRawText()}";

            case "Object":
                return value.GetRawText();

            case "Link":
                if (field.LinkType == "Asset")
                {
                    // A missing sys.id becomes "" and goes to the resolver. An unresolved link
                    // maps to null, the same result as an absent field.
                    return ctx.ResolveAsset(LinkId(value) ?? "") is { } assetItemId
                        ? ImageWireValue(assetItemId)
                        : null;
                }

                return ctx.ResolveEntry(LinkId(value) ?? "") is { } itemId
                    ? ContentfulIds.Format(itemId)
                    : null;

            case "Array" when field.Items?.Type == "Link":
            {
                if (value.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                // Every element of the array is resolved against the same map, chosen once from
                // the item link type.
                Func<string, Guid?> resolve = field.Items.LinkType == "Asset" ? ctx.ResolveAsset : ctx.ResolveEntry;
                // Elements that lack an id or do not resolve are dropped silently, so the list can
                // come out shorter than the source. If none resolve, the result is "" rather than
                // null.
                var ids = value.EnumerateArray()
                    .Select(e => LinkId(e) is { } sys ? resolve(sys) : null)
                    .Where(id => id is not null)
                    .Select(id => ContentfulIds.Format(id!.Value));
                return string.Join("|", ids);
            }

            case "Array":
                // Non-Link arrays: best-effort "|"-joined stringification.
                if (value.ValueKind != JsonValueKind.Array)
                {
                    return value.GetRawText();
                }

                // String elements are joined by their text, and other kinds by their raw JSON. An
                // element that itself contains "|" cannot be split back apart.
                return string.Join("|", value.EnumerateArray().Select(e => e.GetString() ?? e.GetRawText()));

            default:
                // Unknown types: best-effort plain stringification.
                if (value.ValueKind != JsonValueKind.String)
                {
                    return value.GetRawText();
                }

                return value.GetString();
        }
    }

    /// <summary>
    /// Expects the {"sys":{"id":...}} link shape; anything else yields null.
    /// </summary>
    private static string? LinkId(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object
        && value.TryGetProperty("sys", out var sys)
        && sys.TryGetProperty("id", out var id)
            ? id.GetString()
            : null;

    /// <summary>Sitecore Image-field wire markup for a single asset — shared by the single-<c>Link</c>-to-asset and <c>[Link[Asset]]</c> branches so the serialized form can't drift between them.</summary>
    internal static string ImageWireValue(Guid assetItemId) => $"<image mediaid=\"{ContentfulIds.Format(assetItemId)}\" />";

    /// <summary>
    /// Extract the <c>mediaid</c> attribute value from Sitecore's Image-field wire markup. Returns
    /// null when there is none (rather than guessing) — callers fall through to a lenient parse of
    /// the raw input.
    /// </summary>
    internal static string? ImageWireMediaId(string value)
    {
        // Only the first mediaid attribute is used if the markup holds several.
        var match = MediaIdPattern.Match(value);
        return match is { Success: true } ? match.Groups["id"].Value : null;
    }

    /// <summary>Convert a canonical string supplied by Sitecore into a correctly-typed Contentful field value.</summary>
    /// <param name="resolveEntrySysId">Resolve a local item id to an existing Contentful entry sys id. A null result for a non-empty reference makes the conversion throw.</param>
    /// <param name="resolveAssetSysId">Same, for <c>{guid}</c>/<c>&lt;image mediaid=.../&gt;</c> image references and Link→Asset fields.</param>
    public static JsonNode? ToContentfulValue(CdaContentTypeField field, string? value, Func<Guid, string?> resolveEntrySysId, Func<Guid, string?> resolveAssetSysId)
    {
        if (value is null)
        {
            return null;
        }

        switch (field.Type)
        {
            case "Symbol" or "Text":
                return JsonValue.Create(value);

            case "RichText":
                // Rich text is rendered to HTML on read but never parsed back, so any rich-text
                // value that is not null throws here.
                throw new NotSupportedException(
                    "Rich text write-back is not supported in POC Stage 2 (HTML → Contentful Rich Text AST is lossy; gap analysis §3.6).");

            case "Integer":
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                {
                    throw new FormatException($"'{value}' is not a valid integer for Contentful field '{field.Id}'.");
                }
                return JsonValue.Create(intValue);

            case "Number":
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var dblValue))
                {
                    throw new FormatException($"'{value}' is not a valid number for Contentful field '{field.Id}'.");
                }
                return JsonValue.Create(dblValue);

            case "Boolean":
                // Any value other than "1" or a case-insensitive "true" becomes false, including
                // "" and "yes".
                return JsonValue.Create(value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));

            case "Date":
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                // A value without an offset is read as UTC and the result is normalised to UTC.
                // For example, "2024-03-01 10:00" becomes "2024-03-01T10:00:00Z".
                if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto))
                {
                    throw new FormatException($"'{value}' is not a recognizable date for Contentful field '{field.Id}'.");
                }
                var utc = dto.UtcDateTime;
                // Seconds precision only: fractional seconds are dropped.
                return JsonValue.Create(utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

            case "Location":
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                // A value with more or fewer than one comma fails the Length check and throws
                // below.
                var parts = value.Split(',');
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                {
                    return new JsonObject { ["lat"] = lat, ["lon"] = lon };
                }

                throw new FormatException($"'{value}' is not 'lat,lon' for Contentful location field '{field.Id}'.");

            case "Object":
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }
                try
                {
                    return JsonNode.Parse(value);
                }
                catch (JsonException ex)
                {
                    throw new FormatException($"Value for JSON field '{field.Id}' is not valid JSON: {ex.Message}");
                }

            case "Link":
                if (field.LinkType == "Asset")
                {
                    // Accepts the <image mediaid="{guid}" /> markup or a bare guid. Blank input
                    // clears the field, but a guid with no matching asset throws.
                    var assetItemId = ParseSingleId(ImageWireMediaId(value) ?? value);
                    if (assetItemId is null)
                    {
                        return null;
                    }
                    var assetSysId = resolveAssetSysId(assetItemId.Value)
                        ?? throw new InvalidOperationException($"Image value does not reference a known Contentful asset (field '{field.Id}').");
                    return Link("Asset", assetSysId);
                }
                else
                {
                    var itemId = ParseSingleId(value);
                    if (itemId is null)
                    {
                        return null;
                    }
                    var sysId = resolveEntrySysId(itemId.Value)
                        ?? throw new InvalidOperationException($"Reference does not point at a known Contentful entry (field '{field.Id}').");
                    return Link("Entry", sysId);
                }

            case "Array" when field.Items?.Type == "Link":
            {
                var resolveSysId = field.Items.LinkType == "Asset" ? resolveAssetSysId : resolveEntrySysId;
                var linkType = field.Items.LinkType == "Asset" ? "Asset" : "Entry";
                var outLinks = new JsonArray();
                // Entries are trimmed and empties removed, so "{a}| |{b}" holds two ids. Unlike a
                // single Link, one bad or unknown id fails the whole array.
                foreach (var raw in value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!Guid.TryParse(raw, out var itemId))
                    {
                        throw new FormatException($"'{raw}' is not an item id (field '{field.Id}').");
                    }
                    var sysId = resolveSysId(itemId)
                        ?? throw new InvalidOperationException($"'{raw}' does not reference a known Contentful {linkType.ToLowerInvariant()} (field '{field.Id}').");
                    outLinks.Add(Link(linkType, sysId));
                }
                // An empty list is sent as null, not as [].
                return outLinks.Count is 0 ? null : outLinks;
            }

            case "Array":
            {
                var outArray = new JsonArray();
                // Entries are not trimmed here, unlike the Link array, so surrounding spaces are
                // kept.
                foreach (var s in value.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    outArray.Add(JsonValue.Create(s));
                }
                return outArray.Count is 0 ? null : outArray;
            }

            default:
                return JsonValue.Create(value);
        }
    }

    /// <summary>
    /// Sitecore's Droplink serializes as <c>{guid}</c> — see <see cref="MapValue"/>. This is the
    /// inverse, one bare guid only.
    /// </summary>
    private static Guid? ParseSingleId(string value)
    {
        // Whitespace-only input means no reference, which is not an error. Text that is not a guid
        // throws instead.
        var trimmed = value.Trim();
        if (trimmed.Length is 0)
        {
            return null;
        }

        return Guid.TryParse(trimmed, out var id)
            ? id
            : throw new FormatException($"'{value}' is not an item id.");
    }

    /// <summary>
    /// Builds the {"sys":{"type":"Link","linkType":...,"id":...}} shape that LinkId reads back on
    /// the way in.
    /// </summary>
    private static JsonObject Link(string linkType, string sysId) =>
        new()
        {
            ["sys"] = new JsonObject
            {
                ["type"] = "Link",
                ["linkType"] = linkType,
                ["id"] = sysId,
            },
        };
}

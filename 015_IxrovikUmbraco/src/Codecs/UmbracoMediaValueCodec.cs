using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Media;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// Umbraco's MediaPicker3 carriage: a JSON list of picked items, each object naming its
/// medium by mediaKey (with key, mediaTypeAlias, crops and focalPoint beside it). Only an
/// image picker carries its value; an entry already picked is kept whole, and a new one is
/// minted with the media type alias Umbraco stores for the medium.
/// </summary>
internal sealed class UmbracoMediaValueCodec(Func<Guid, string?> mediaTypeAliasOf)
    : IMediaFieldCodecExtension, IContentExtension
{
    /// <summary>
    /// The lookup is required up front, since minting a new entry depends on it.
    /// </summary>
    private readonly Func<Guid, string?> _mediaTypeAliasOf =
        mediaTypeAliasOf ?? throw new ArgumentNullException(nameof(mediaTypeAliasOf));

    public MediaFieldShape ShapeOf(MediaFieldFacts field)
    {
        ArgumentNullException.ThrowIfNull(field);

        // Images are carried AS THEMSELVES — Umbraco's JSON is the genuine picked-media
        // representation, so nothing is invented and the raw text rides verbatim. Any other
        // type key is not carried.
        return string.Equals(field.TypeKey, "image", StringComparison.OrdinalIgnoreCase)
            ? MediaFieldShape.Medium
            : MediaFieldShape.None;
    }

    public IReadOnlyList<MediaFieldMedium> MediaOf(MediaFieldFacts field, string? value)
    {
        ArgumentNullException.ThrowIfNull(field);
        // An absent type key does not exclude the field, so a value is still read when the type is
        // unknown; only a known non-image type answers empty.
        if (string.IsNullOrWhiteSpace(value) || ShapeOf(field) == MediaFieldShape.None
            && field.TypeKey is not null)
            return [];

        // Value is non-blank here; unparseable JSON or a list holding any non-object answers empty
        // rather than failing.
        var entries = Entries(value!);
        return entries is null
            ? []
            : [.. entries
                .Select(MediaKeyOf)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(key => new MediaFieldMedium(key!, MediaFieldMediumKind.Image))];
    }

    public string? ValueFor(
        MediaFieldFacts field, string? currentValue, Guid? medium,
        string? altText, string? renditionName)
    {
        if (ShapeOf(field) != MediaFieldShape.Medium)
            return null;

        var entries = string.IsNullOrWhiteSpace(currentValue) ? null : Entries(currentValue!);
        // Without an explicit medium, the first entry whose mediaKey parses as a GUID is re-used;
        // entries with bad keys are passed over.
        var target = medium
            ?? (entries is null
                ? (Guid?)null
                : entries.Select(entry => Guid.TryParse(MediaKeyOf(entry), out var key)
                    ? key
                    : (Guid?)null).FirstOrDefault(key => key.HasValue));
        if (target is null)
            return null;

        // Only the first entry matching the target is kept; the result always holds exactly one
        // entry.
        var existing = entries?.FirstOrDefault(
            entry => Guid.TryParse(MediaKeyOf(entry), out var key) && key == target);

        // An entry already on the page is PRESERVED WHOLE: crops, focal point and media type
        // are Umbraco's, and decoding them into Ixrovik's asset model would manufacture
        // schema. A new medium is minted with the type Umbraco itself stores for the media.
        if (existing is not null)
            return new JsonArray(existing.DeepClone()).ToJsonString();

        var alias = _mediaTypeAliasOf(target.Value);
        // A medium whose type alias cannot be found writes nothing rather than an entry Umbraco
        // could not place.
        if (string.IsNullOrEmpty(alias))
            return null;

        var minted = new JsonObject
        {
            ["key"] = Guid.NewGuid().ToString("D"),
            ["mediaKey"] = target.Value.ToString("D"),
            ["mediaTypeAlias"] = alias,
            ["crops"] = new JsonArray(),
            ["focalPoint"] = null,
        };
        return new JsonArray(minted).ToJsonString();
    }

    public string? FormatRefusal(MediaFieldFacts field, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || ShapeOf(field) != MediaFieldShape.Medium)
            return null;

        var entries = Entries(value!);
        // Refused when the text is not a list of objects, holds more than one entry, or any entry
        // lacks a GUID mediaKey; an empty list passes.
        if (entries is null || entries.Count > 1
            || !(entries.All(entry => Guid.TryParse(MediaKeyOf(entry), out _))))
        {
            return $"Field '{field.Name}' is a media picker and only accepts its list of " +
                "picked media, one entry naming the image ([{\"key\":\"{GUID}\"," +
                "\"mediaKey\":\"{GUID}\",\"mediaTypeAlias\":\"Image\"}]). To set or " +
                "change the image use a media tool instead of edit-fields; writing plain " +
                "text here would destroy the existing pick.";
        }

        return null;
    }

    private static IReadOnlyList<JsonObject>? Entries(string value)
    {
        try
        {
            // A top-level non-array, or an array with any null or scalar entry, is treated as not
            // a picker value.
            return JsonNode.Parse(value) is JsonArray array
                && array.All(entry => entry is JsonObject)
                ? [.. array.Cast<JsonObject>()]
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-string mediaKey values (numbers, objects) read as absent, not as their text.
    /// </summary>
    private static string? MediaKeyOf(JsonObject entry) =>
        entry["mediaKey"] is JsonValue key && key.TryGetValue(out string? value)
            ? value
            : null;
}

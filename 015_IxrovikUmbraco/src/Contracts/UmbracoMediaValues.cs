using System.Globalization;
using System.Text.Json;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>What Umbraco keeps about one <b>file</b>, read out of its invariant property values.</summary>
internal static class UmbracoMediaValues
{
    public const string File      = "umbracoFile";
    public const string Bytes     = "umbracoBytes";
    public const string Width     = "umbracoWidth";
    public const string Height    = "umbracoHeight";
    public const string Extension = "umbracoExtension";

    /// <summary>The statutory file properties besides the file itself.</summary>
    public static readonly IReadOnlySet<string> FileLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { Bytes, Width, Height, Extension };

    /// <summary>A media type without an <c>umbracoFile</c> property is a folder.</summary>
    public static bool IsFolderType(UmbracoTypeInfo type) => type.Property(File) is null;

    /// <summary>The file's address, read from an object's <c>src</c> or from a plain string; nothing else is accepted.</summary>
    public static string? Source(UmbracoItem item)
    {
        // Only the invariant value counts; culture or segment variants are never read here.
        var value = Value(item, File);
        string? source = value switch
        {
            { ValueKind: JsonValueKind.Object } when value.Value.TryGetProperty("src", out var src)
                                                  && src.ValueKind == JsonValueKind.String => src.GetString(),
            { ValueKind: JsonValueKind.String }                                            => value.Value.GetString(),
            _                                                                              => null,
        };
        // A blank address counts as none, and a kept one is trimmed.
        return string.IsNullOrWhiteSpace(source) ? null : source.Trim();
    }

    /// <summary>The extension of the <b>file</b> — <c>umbracoExtension</c> where set, else whatever the address ends in.</summary>
    public static string? ExtensionOf(UmbracoItem item)
    {
        if (Text(item, Extension) is { } stated && !string.IsNullOrWhiteSpace(stated))
        {
            // A stated extension such as ".JPG" comes back as "JPG", with the dot removed and case
            // kept.
            return stated.Trim().TrimStart('.');
        }
        string? source = Source(item);
        if (source is null) { return null; }
        // A query or fragment is cut first, so "/a/b.png?v=2" gives "png" rather than "png?v=2".
        int cut = source.IndexOfAny(['?', '#']);
        string path = cut < 0 ? source : source[..cut];
        string extension = Path.GetExtension(path).TrimStart('.');
        return extension.Length == 0 ? null : extension;
    }

    public static long? SizeOf(UmbracoItem item) => Number(item, Bytes);

    /// <summary>
    /// Widths outside 0 to int.MaxValue read as null rather than wrapping when narrowed.
    /// </summary>
    public static int? WidthOf(UmbracoItem item) => Number(item, Width) is >= 0 and <= int.MaxValue ? (int)Number(item, Width)! : null;

    public static int? HeightOf(UmbracoItem item) => Number(item, Height) is >= 0 and <= int.MaxValue ? (int)Number(item, Height)! : null;

    /// <summary>The file's name, taken from its address.</summary>
    public static string? FileNameOf(UmbracoItem item)
    {
        if (Source(item) is not { Length: > 0 } source) { return null; }
        int cut = source.IndexOfAny(['?', '#']);
        // For "/media/x/photo.jpg#top" this gives "photo.jpg"; an address ending in a slash gives
        // null.
        string name = Path.GetFileName(cut < 0 ? source : source[..cut]);
        return name.Length == 0 ? null : name;
    }

    /// <summary>The invariant value Umbraco stored under that alias, if it is set.</summary>
    private static JsonElement? Value(UmbracoItem item, string alias)
    {
        if (item.Snapshot is null) { return null; }
        foreach (var found in item.Snapshot.Values)
        {
            // Aliases match without regard to case, and a JSON null counts as not set.
            if (string.Equals(found.Alias, alias, StringComparison.OrdinalIgnoreCase)
                && found.Culture is null && found.Segment is null
                && found.Value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
            {
                return found.Value;
            }
        }
        return null;
    }

    /// <summary>A value as text, whether it is stored as a string or as a number.</summary>
    private static string? Text(UmbracoItem item, string alias)
        => Value(item, alias) is { } value
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                _                    => null,
            }
            : null;

    /// <summary>A whole number, or <c>null</c> when the value is missing or is not one.</summary>
    private static long? Number(UmbracoItem item, string alias)
        => Text(item, alias) is { } raw && long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
               ? number
               : null;
}

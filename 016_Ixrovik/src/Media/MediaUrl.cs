using System.Globalization;
using System.Text;

namespace Ixrovik.Media;

/// <summary>
/// The host's media addresses: <c>/-/media/{id}.ashx</c> for an item's binary, and the qualified
/// <c>/-/media/qualified/{id}</c> form that names its store, locale and version. The query carries the
/// picture's transform (<c>mw</c>, <c>mh</c>, <c>w</c>, <c>h</c>, <c>thn</c>, <c>bc</c>).
/// </summary>
public static class MediaUrl
{
    internal const string Prefix = "/-/media/";

    /// <summary>The plain media URL of an item's binary.</summary>
    public static string Build(Guid itemId, MediaUrlOptions? options, string? origin)
        => Compose(Prefix + itemId.ToString("N", CultureInfo.InvariantCulture) + ".ashx", new StringBuilder(), options, origin);

    /// <summary>The plain media URL of an item's binary; null for no item.</summary>
    public static string? Resolve(Guid itemId, MediaUrlOptions? options, string? origin)
        => itemId == Guid.Empty ? null : Build(itemId, options, origin);

    /// <summary>Appends the transform to the query begun in <paramref name="query"/> and the origin where asked for.</summary>
    internal static string Compose(string path, StringBuilder query, MediaUrlOptions? options, string? origin)
    {
        if (options != null)
        {
            Add(query, "mw", options.MaxWidth);
            Add(query, "mh", options.MaxHeight);
            Add(query, "w", options.Width);
            Add(query, "h", options.Height);
            if (options.Thumbnail)
                Add(query, "thn", "1");
            if (!string.IsNullOrWhiteSpace(options.BackgroundColor))
                Add(query, "bc", options.BackgroundColor);
        }

        string url = query.Length == 0 ? path : path + "?" + query;
        return options?.IncludeServerUrl == true && !string.IsNullOrWhiteSpace(origin)
            ? origin.TrimEnd('/') + url
            : url;
    }

    internal static void Add(StringBuilder query, string name, int? value)
    {
        if (value.HasValue)
            Add(query, name, value.Value.ToString(CultureInfo.InvariantCulture));
    }

    internal static void Add(StringBuilder query, string name, string value)
    {
        if (query.Length > 0)
            query.Append('&');
        query.Append(name).Append('=').Append(Uri.EscapeDataString(value));
    }
}

using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// Reads which preview resource a Contentful Preview API path asks for
/// (<c>/spaces/{space}[/environments/{env}]/{locales|content_types|entries|assets}[/{id}]</c>),
/// and the query that narrows it.
/// </summary>
internal static class ContentfulPreviewKinds
{
    /// <summary>The deepest link level the Contentful Preview API resolves.</summary>
    internal const int MaximumInclude = 10;

    /// <summary>The link level read when the query names none, as the Preview API does.</summary>
    internal const int DefaultInclude = 1;

    /// <summary>
    /// The request one preview read makes. <c>content_type</c>, <c>locale</c> and a valid
    /// <c>include</c> are taken out of the query; every other pair, an invalid <c>include</c>
    /// among them, stays in the search in order.
    /// </summary>
    /// <exception cref="ArgumentException">The path is not a Preview API read.</exception>
    internal static ContentfulPreviewRequest TypeFor(PersonPreviewRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        (ContentfulPreviewKind kind, string? id) = KindOf(read.VendorPath)
            ?? throw new ArgumentException($"\"{read.VendorPath}\" is not a Contentful Preview API read.", nameof(read));

        string? contentType = null;
        string? locale = null;
        int include = DefaultInclude;
        List<KeyValuePair<string, string>> search = [];
        foreach ((string key, string value) in ContentfulPreviewRequest.ParseQuery(read.Query))
        {
            switch (key)
            {
                case "content_type":
                    contentType = value;
                    break;
                case "locale":
                    locale = value;
                    break;
                case "include" when int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int depth) && depth <= MaximumInclude:
                    include = depth;
                    break;
                default:
                    search.Add(new(key, value));
                    break;
            }
        }

        return new ContentfulPreviewRequest(kind, id, contentType, locale, include, search);
    }

    private static (ContentfulPreviewKind Kind, string? Id)? KindOf(string path)
    {
        string[] segments = (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The space is required; the environment is optional, as the Preview API reads master without it.
        if (segments.Length < 2 || segments[0] != "spaces")
            return null;
        int at = segments.Length >= 4 && segments[2] == "environments" ? 4 : 2;
        string[] rest = segments[at..];
        string? id = rest.Length == 2 ? Uri.UnescapeDataString(rest[1]) : null;
        return rest.Length switch
        {
            0 when at == 2 => (ContentfulPreviewKind.Space, null),
            1 or 2 => rest[0] switch
            {
                "locales" when id is null => (ContentfulPreviewKind.Locales, null),
                "content_types" => (id is null ? ContentfulPreviewKind.ContentTypes : ContentfulPreviewKind.ContentType, id),
                "entries" => (id is null ? ContentfulPreviewKind.Entries : ContentfulPreviewKind.Entry, id),
                "assets" => (id is null ? ContentfulPreviewKind.Assets : ContentfulPreviewKind.Asset, id),
                _ => null,
            },
            _ => null,
        };
    }
}

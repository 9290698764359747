namespace Ixrovik.Contentful.Preview;

/// <summary>
/// One live preview read: the kind of resource, its id, the content type an entries query is
/// narrowed to, the locale asked for, the include depth and the remaining query pairs in order.
/// </summary>
internal sealed record ContentfulPreviewRequest(
    ContentfulPreviewKind Kind,
    string? Id,
    string? ContentTypeId,
    string? Locale,
    int Include,
    IReadOnlyList<KeyValuePair<string, string>> Search)
{
    /// <summary>
    /// The pairs of a query string, in order and unescaped; a leading <c>?</c> is skipped and a
    /// key without <c>=</c> has an empty value.
    /// </summary>
    internal static IEnumerable<(string, string)> ParseQuery(string? query)
    {
        foreach (var part in (query ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = part.IndexOf('=');
            var key = at < 0 ? part : part[..at];
            var value = at < 0 ? string.Empty : part[(at + 1)..];
            yield return (Uri.UnescapeDataString(key.Replace('+', ' ')), Uri.UnescapeDataString(value.Replace('+', ' ')));
        }
    }
}

namespace Ixrovik.Media;

/// <summary>
/// A media request path (what follows the media prefix of a URL), read as the ways it may name an item: as an
/// item id, or as a path relative to a media root, with and without its file extension.
/// </summary>
public sealed class MediaRequestPath
{
    private MediaRequestPath(IReadOnlyList<Guid> idCandidates, IReadOnlyList<string> relativePathCandidates)
    {
        IdCandidates = idCandidates;
        RelativePathCandidates = relativePathCandidates;
    }

    /// <summary>The item ids the path may spell, with or without braces and dashes.</summary>
    public IReadOnlyList<Guid> IdCandidates { get; }

    /// <summary>The relative paths the request may name, the extensionless form first.</summary>
    public IReadOnlyList<string> RelativePathCandidates { get; }

    /// <summary>Whether the path names nothing at all.</summary>
    public bool IsEmpty => IdCandidates.Count == 0 && RelativePathCandidates.Count == 0;

    /// <summary>Reads a media path; null for a blank path or one that climbs out of its root.</summary>
    public static MediaRequestPath TryParse(string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
            return null;

        string path = Uri.UnescapeDataString(mediaPath.Split('?', '#')[0]).Replace('\\', '/').Trim('/');
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => segment == "." || segment == ".."))
            return null;
        path = string.Join("/", segments);

        var paths = new List<string>();
        string extensionless = StripExtension(path);
        if (extensionless.Length > 0)
            paths.Add(extensionless);
        if (path.Length > 0 && !string.Equals(path, extensionless, StringComparison.Ordinal))
            paths.Add(path);

        var ids = new List<Guid>();
        if (segments.Length == 1 && Guid.TryParse(extensionless, out Guid id) && id != Guid.Empty)
            ids.Add(id);

        return new MediaRequestPath(ids, paths);
    }

    /// <summary>The full path of a relative path below a media root.</summary>
    public static string Below(string root, string relative)
        => (root ?? string.Empty).TrimEnd('/') + "/" + (relative ?? string.Empty).TrimStart('/');

    private static string StripExtension(string path)
    {
        int slash = path.LastIndexOf('/');
        int dot = path.LastIndexOf('.');
        return dot > slash + 1 ? path.Substring(0, dot) : path;
    }
}

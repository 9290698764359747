namespace Ixrovik.Server.Host;

/// <summary>
/// Finds the repository root: the nearest ancestor directory holding
/// <c>scripts/ensure-ixrovik-vite-dev-server.ps1</c>.
/// </summary>
internal static class RepositoryRoot
{
    private static readonly string[] MarkerPath =
    [
        "scripts",
        "ensure-ixrovik-vite-dev-server.ps1",
    ];

    /// <summary>
    /// Windows paths compare case-insensitively so the two roots are not wrongly called ambiguous.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Walks up from the application directory, then the working directory.</summary>
    internal static string Find() => Find([AppContext.BaseDirectory, Directory.GetCurrentDirectory()]);

    /// <summary><see cref="Find()"/>'s resolution order, or <c>null</c> when no marker is found.</summary>
    internal static string? TryFind() => TryFind([AppContext.BaseDirectory, Directory.GetCurrentDirectory()]);

    internal static string? TryFind(string[] startPaths)
    {
        try
        {
            // Ambiguity and not-found both surface as InvalidOperationException and both become
            // null.
            return Find(startPaths);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves the first elements of the path list in order—application directory, then
    /// working directory—refusing when both resolve to marker directories that disagree.
    /// </summary>
    internal static string Find(string[] startPaths)
    {
        ArgumentNullException.ThrowIfNull(startPaths);
        // Elements past the second are ignored; a missing one counts as not found.
        var primary = FindFrom(startPaths.ElementAtOrDefault(0));
        var fallback = FindFrom(startPaths.ElementAtOrDefault(1));
        if (primary != null && fallback != null && !string.Equals(primary, fallback, PathComparison))
            throw new InvalidOperationException(
                $"Ambiguous repository root: '{primary}' (application directory) vs "
                    + $"'{fallback}' (working directory)."
            );
        return primary
            ?? fallback
            ?? throw new InvalidOperationException(
                "Could not locate the Ixrovik repository root from the application or working directory."
            );
    }

    private static string? FindFrom(string? startPath)
    {
        if (string.IsNullOrWhiteSpace(startPath))
            return null;
        // Relative starts are resolved against the working directory first.
        for (var directory = new DirectoryInfo(Path.GetFullPath(startPath)); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, Path.Combine(MarkerPath))))
                return directory.FullName;
        }
        return null;
    }
}

using System.Collections.Concurrent;
using Ixrovik.Integrations;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server;

/// <summary>
/// Resolves an icon path to its bytes by consulting the registered icon sources, in
/// registration order: the first source that knows the icon serves it, and the neutral
/// source is asked last. Successful resolutions are cached; a missing icon is re-asked
/// each time, so an icon that appears later is picked up without a restart.
/// </summary>
internal sealed class ContentIconResolver(
    IEnumerable<IContentIconSource> sources,
    NeutralIconSource neutralSource,
    ILogger<ContentIconResolver> logger)
{
    /*
     * Cleared wholesale at the cap so the cache cannot grow without bound; a clear only
     * costs re-resolution.
     */
    private const int MaximumCacheEntries = 2048;

    private readonly ConcurrentDictionary<string, ContentIcon> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyList<IContentIconSource> _sources =
        (sources ?? Array.Empty<IContentIconSource>()).ToList();

    /// <summary>
    /// Resolves <paramref name="iconPath" /> (e.g. <c>Office/24x24/document.png</c>,
    /// optionally with a trailing <c>.aspx</c>) to its icon. Returns
    /// <see langword="false" /> for anything that is not a plausible icon path and for
    /// unknown paths without a known image extension.
    /// </summary>
    /// <remarks>
    /// Unknown image requests are answered with the neutral placeholder, never a miss;
    /// the requested name is logged at debug level so the missing file can be located.
    /// </remarks>
    public bool TryResolve(string? iconPath, out ContentIcon? icon)
    {
        icon = null;
        var normalized = Normalize(iconPath);
        if (normalized is null)
        {
            return false;
        }

        // Cache keys compare case-insensitively, so paths differing only in case share one entry.
        if (_cache.TryGetValue(normalized, out icon))
        {
            return true;
        }

        IContentIconSource? selectedSource = null;
        ContentIcon? resolved = null;
        foreach (var source in _sources)
        {
            if (!source.TryGetIcon(normalized, out var candidate))
            {
                continue;
            }

            selectedSource = source;
            resolved = candidate;
            // The shadow check asks every later source again, so it runs only when debug logging
            // is on.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                foreach (var shadowedSource in _sources
                             .SkipWhile(s => !ReferenceEquals(s, source))
                             .Skip(1)
                             .Where(s => s.TryGetIcon(normalized, out _)))
                {
                    logger.LogDebug(
                        "[ContentIcons] Path '{IconPath}' is supplied by '{Winner}' and '{Ignored}'; registration order selects '{SelectedSource}'.",
                        normalized, selectedSource.Name, shadowedSource.Name, selectedSource.Name);
                }
            }

            break;
        }

        // The neutral source is asked only after every registered source has declined.
        if (selectedSource is null && neutralSource.TryGetIcon(normalized, out var neutral))
        {
            selectedSource = neutralSource;
            resolved = neutral;
        }
        if (selectedSource is null)
        {
            /*
             * Unknown non-image paths still miss; a known image extension falls back to
             * the neutral placeholder.
             */
            if (!KnownImageExtensions.Contains(Path.GetExtension(normalized)))
            {
                return false;
            }

            // The placeholder is not cached, so a later real icon at this path is found on the
            // next request.
            icon = neutralSource.Placeholder;
            logger.LogDebug("[ContentIcons] Falling back to the neutral icon for missing path '{IconPath}'.", normalized);
            return true;
        }

        // Once 2048 entries are reached the whole cache is dropped before adding the next one.
        if (_cache.Count >= MaximumCacheEntries)
        {
            _cache.Clear();
        }
        // GetOrAdd keeps whichever entry a concurrent request stored first.
        icon = _cache.GetOrAdd(normalized, resolved!);

        return true;
    }

    /// <summary>
    /// Validates and canonicalises a requested path: turns backslashes into forward
    /// slashes, trims leading and trailing slashes, strips a trailing .aspx and rejects
    /// traversal and drive-qualified paths.
    /// </summary>
    internal static string? Normalize(string? iconPath)
    {
        if (string.IsNullOrWhiteSpace(iconPath))
        {
            return null;
        }

        // For example, "\Office\24x24\doc.png.aspx" becomes "Office/24x24/doc.png" once the suffix
        // is removed.
        var normalized = iconPath.Replace('\\', '/').Trim('/');
        /*
         * Only a trailing .aspx on the final segment is shed, before validation sees it.
         */
        normalized = global::System.Text.RegularExpressions.Regex.Replace(
            normalized, @"\.aspx$", string.Empty,
            global::System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Any ".." is rejected, even inside a file name, as is any colon, which rules out
        // drive-qualified paths.
        if (normalized.Length == 0 || normalized.Contains("..", StringComparison.Ordinal) || normalized.Contains(':'))
        {
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// The image extensions that may take the neutral fallback instead of a miss.
    /// </summary>
    private static readonly HashSet<string> KnownImageExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".gif", ".jpg", ".jpeg", ".svg", ".ico" };
}

/*
 * Merges the picker icons of every registered icon source, with the neutral source appended last,
 * into one list keyed by normalized path and sorted for display. The list is built on the first
 * GetPickerIcons call and then reused for the life of the instance, so later changes in any source
 * are not picked up.
 */
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations;

namespace Ixrovik.Server;

internal sealed class ContentIconCatalog : IContentIconCatalog
{
    private readonly IReadOnlyList<IContentIconSource> _sources;
    private readonly NeutralIconSource _neutralSource;
    private readonly ILogger<ContentIconCatalog> _logger;
    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers wait while one thread runs
    /// BuildCatalog, and all of them receive the same list.
    /// </summary>
    private readonly Lazy<IReadOnlyList<ContentIconDescriptor>> _icons;

    public ContentIconCatalog(
        IEnumerable<IContentIconSource> sources,
        NeutralIconSource neutralSource,
        ILogger<ContentIconCatalog> logger)
    {
        // A null sequence counts as no sources, and ToList takes the sources into a list here, in
        // the constructor.
        _sources = (sources ?? Array.Empty<IContentIconSource>()).ToList();
        _neutralSource = neutralSource;
        _logger = logger;
        _icons = new Lazy<IReadOnlyList<ContentIconDescriptor>>(
            BuildCatalog,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<ContentIconDescriptor> GetPickerIcons()
    {
        return _icons.Value;
    }

    private IReadOnlyList<ContentIconDescriptor> BuildCatalog()
    {
        // Keys are case-insensitive, so "A/b.svg" and "a/B.svg" count as one icon.
        var icons = new Dictionary<string, (ContentIconDescriptor Icon, string Source)>(StringComparer.OrdinalIgnoreCase);
        // The neutral source is enumerated after all registered sources, so a registered source
        // that supplies the same path wins over it.
        foreach (IContentIconSource source in _sources.Concat([_neutralSource]))
        {
            foreach (ContentIconDescriptor icon in source.GetPickerIcons() ?? Array.Empty<ContentIconDescriptor>())
            {
                string normalized = ContentIconResolver.Normalize(icon.Path);
                // Icons whose path normalizes to null are dropped.
                if (normalized is null)
                {
                    continue;
                }

                // The first source to supply a path keeps it; later duplicates are only logged at
                // debug level.
                if (icons.TryGetValue(normalized, out var existing))
                {
                    _logger.LogDebug(
                        "[ContentIcons] Picker path '{IconPath}' is supplied by '{Winner}' and '{Ignored}'; registration order selects '{SelectedSource}'.",
                        normalized,
                        existing.Source,
                        source.Name,
                        existing.Source);
                    continue;
                }

                // An icon without a URL gets one built from its normalized path.
                icons[normalized] = (new ContentIconDescriptor
                {
                    Name = icon.Name,
                    Path = normalized,
                    Url = string.IsNullOrWhiteSpace(icon.Url) ? "/-/icon/" + normalized : icon.Url,
                    Category = icon.Category
                }, source.Name);
            }
        }

        // Sorted by name, with path breaking ties between equal names.
        return icons.Values
            .Select(value => value.Icon)
            .OrderBy(icon => icon.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(icon => icon.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/*
 * Serves a fixed set of neutral SVG icons embedded in the assembly. Icon names come from the file
 * names in NeutralContentIcons.All, sorted ordinally. The picker list is rebuilt from these names
 * on each call. The SVG bytes are read from embedded resources on first icon access and kept in a
 * case-insensitive dictionary keyed by "Neutral/32x32/{name}.svg".
 */
using System.Reflection;
using Ixrovik.Integrations;

namespace Ixrovik.Server;

internal sealed class NeutralIconSource : IContentIconSource
{
    private const string ResourcePrefix = "Ixrovik.Server.Icons.Neutral.";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The extension is stripped, so a path ending in "document.svg" gives "document".
    /// </summary>
    private static readonly string[] IconNames = NeutralContentIcons.All
        .Select(path => Path.GetFileNameWithoutExtension(path))
        .OrderBy(name => name, StringComparer.Ordinal)
        .ToArray();

    private readonly Lazy<IReadOnlyDictionary<string, ContentIcon>> _icons = new(
        LoadIcons,
        LazyThreadSafetyMode.ExecutionAndPublication);

    public string Name => "neutral";

    public ContentIcon Placeholder
    {
        get
        {
            // Falls back to the first loaded icon when the document icon is absent, and that call
            // throws if no icons were loaded.
            return _icons.Value.TryGetValue("Neutral/32x32/document.svg", out var icon)
                ? icon
                : _icons.Value.Values.First();
        }
    }

    public bool TryGetIcon(string iconPath, out ContentIcon icon)
    {
        return _icons.Value.TryGetValue(iconPath, out icon!);
    }

    public IReadOnlyList<ContentIconDescriptor> GetPickerIcons()
    {
        // Only the first letter is upper-cased, so "document" becomes "Document"; the Path uses
        // the same form as the keys in LoadIcons, so TryGetIcon resolves it.
        return IconNames
            .Select(name => new ContentIconDescriptor
            {
                Name = char.ToUpperInvariant(name[0]) + name[1..],
                Path = "Neutral/32x32/" + name + ".svg",
                Category = "Neutral"
            })
            .ToList();
    }

    private static IReadOnlyDictionary<string, ContentIcon> LoadIcons()
    {
        Assembly assembly = typeof(NeutralIconSource).Assembly;
        var icons = new Dictionary<string, ContentIcon>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in IconNames)
        {
            // A missing resource makes the first access to the icons throw, not the constructor.
            string resourceName = ResourcePrefix + name + ".svg";
            using Stream stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Embedded neutral icon '{resourceName}' is missing.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            icons["Neutral/32x32/" + name + ".svg"] = new ContentIcon(
                memory.ToArray(),
                "image/svg+xml",
                CacheDuration);
        }

        return icons;
    }
}

namespace Ixrovik.Server.Host;

/// <summary>
/// The assembly families the build advertised as Ixrovik's complete dependency
/// closure. Equality is case-insensitive because assembly file names on disk
/// commonly differ from assembly names only by case.
/// </summary>
public sealed class HostAssemblyFamilies
{
    public HostAssemblyFamilies(IEnumerable<string> prefixes, IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(prefixes);
        ArgumentNullException.ThrowIfNull(names);

        // Copied into arrays, so later changes to the caller's sequences cannot change membership.
        Prefixes = prefixes.ToArray();
        Names = names.ToArray();
    }

    /// <summary>
    /// Empty on both lists, so Contains is always false and nothing counts as kernel.
    /// </summary>
    public static readonly HostAssemblyFamilies None = new([], []);

    public IReadOnlyList<string> Prefixes { get; }

    public IReadOnlyList<string> Names { get; }

    /// <summary>
    /// A prefix matches any name starting with it, for example "Alpaca." matches "alpaca.kernel"; a
    /// name must match whole, ignoring case.
    /// </summary>
    public bool Contains(string assemblyName)
        => Prefixes.Any(prefix => assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
           || Names.Any(name => string.Equals(assemblyName, name, StringComparison.OrdinalIgnoreCase));
}

using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Structure;

/// <summary>
/// What the caller asks <c>content.clone</c>.
/// </summary>
/// <remarks>
/// Built by the shell out of the command's validated parameters.
/// </remarks>
public sealed class CloneRequest
{
    /// <summary>Creates a clone request.</summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="sources"/> or <paramref name="parent"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="sources"/> is empty or holds a <see langword="null"/> entry.</exception>
    public CloneRequest(IReadOnlyList<NamedSource> sources, ContentRef parent, bool includeDescendants)
    {
        // Null is checked on its own first, so the caller gets ArgumentNullException rather than a
        // NullReferenceException from Count.
        if (sources is null)
        {
            throw new ArgumentNullException(nameof(sources));
        }

        // An empty list and a list holding a null entry are refused by the same check, and both
        // raise ArgumentException.
        if (sources.Count == 0 || sources.Any(source => source is null))
        {
            throw new ArgumentException("A clone names at least one source.", nameof(sources));
        }

        // The list is kept as given, not copied, so a caller that changes it afterwards changes
        // this request too.
        Sources = sources;
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        IncludeDescendants = includeDescendants;
    }

    /// <summary>
    /// The items to clone, each paired with the name its new root takes. For a single clone there is
    /// exactly one entry.
    /// </summary>
    public IReadOnlyList<NamedSource> Sources { get; }

    /// <summary>The item the new copies are created under.</summary>
    public ContentRef Parent { get; }

    /// <summary>
    /// Whether descendants are cloned too. <see langword="false"/> copies only each source item itself.
    /// </summary>
    public bool IncludeDescendants { get; }
}

/// <summary>
/// What the caller asks <c>content.clone-place</c> — clone, then move to a specific sibling position.
/// </summary>
/// <remarks>
/// Built by the shell out of the command's validated parameters.
/// </remarks>
public sealed class ClonePlacement
{
    /// <summary>Creates a clone-and-place request.</summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="sources"/> or <paramref name="parent"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="sources"/> is empty or holds a <see langword="null"/> entry.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="position"/> is negative.</exception>
    public ClonePlacement(IReadOnlyList<NamedSource> sources, ContentRef parent, bool includeDescendants, int position)
    {
        if (sources is null)
        {
            throw new ArgumentNullException(nameof(sources));
        }

        // This holds the same rule as CloneRequest: at least one source, and no null entry.
        if (sources.Count == 0 || sources.Any(source => source is null))
        {
            throw new ArgumentException("A clone placement names at least one source.", nameof(sources));
        }

        // Zero is allowed and means the first child slot; there is no upper bound here, because
        // the parent's child count is not known.
        if (position < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(position), "A position is never negative.");
        }

        Sources = sources;
        // The parent is checked after sources and position, so with several bad arguments the
        // error named is the first one that fails.
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
        IncludeDescendants = includeDescendants;
        Position = position;
    }

    /// <summary>
    /// The items to clone and move, each paired with the name its new root takes.
    /// </summary>
    public IReadOnlyList<NamedSource> Sources { get; }

    /// <summary>The item every new copy is created under, and the destination of every move.</summary>
    public ContentRef Parent { get; }

    /// <summary>
    /// Whether descendants are cloned too. <see langword="false"/> copies only each source item itself.
    /// </summary>
    public bool IncludeDescendants { get; }

    /// <summary>
    /// The sibling position the first new copy is moved to; <c>0</c> is the first child slot.
    /// </summary>
    public int Position { get; }
}

/// <summary>
/// One source of a clone — an item and the exact name its new, root copy takes.
/// </summary>
/// <remarks>
/// The name is decided up front rather than derived from the source's own (Sitecore's "[Copy of ...]"
/// convention is the caller's business).
/// </remarks>
public sealed class NamedSource
{
    /// <summary>Creates a named source.</summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="name"/> is empty or whitespace.</exception>
    public NamedSource(ContentRef source, string name)
    {
        // The source is checked before the name, so when both are bad the null source is the error
        // raised.
        Source = source ?? throw new ArgumentNullException(nameof(source));

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A new item needs a name.", nameof(name));
        }

        // The name is stored exactly as given, untrimmed, because it is the exact name the new
        // root takes.
        Name = name;
    }

    /// <summary>The item to clone.</summary>
    public ContentRef Source { get; }

    /// <summary>The exact name the clone's new root takes.</summary>
    public string Name { get; }
}

namespace Ixrovik.Content.Contracts;

/// <summary>
/// How an item looked at one side of a change: its name, place, parent,
/// type and whether it is a page.
/// </summary>
public sealed class ChangeImage
{
    public ChangeImage(
        string name,
        string? place,
        Guid parent,
        string? typeKey,
        bool? isPage = null)
    {
        // The name is not checked and may be null or empty; Guid.Empty is kept as the parent.
        Name = name;
        Place = place;
        Parent = parent;
        // A blank type becomes null here instead of throwing.
        TypeKey = string.IsNullOrWhiteSpace(typeKey) ? null : typeKey;
        IsPage = isPage;
    }

    public string Name { get; }

    public string? Place { get; }

    public Guid Parent { get; }

    /// <summary>The item's type, or <c>null</c> when none was given.</summary>
    public string? TypeKey { get; }

    public bool? IsPage { get; }
}

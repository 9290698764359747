namespace Ixrovik.Settings;

/// <summary>One manual section that matches a search, with the titles of the sections above it.</summary>
public class ManualSearchHit
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }

    /// <summary>Ancestor titles, root first; empty for a top-level section.</summary>
    public List<string> Breadcrumb { get; set; } = new();
}

namespace Ixrovik.Settings;

/// <summary>One manual section as the reader opens it, with links to its siblings and subsections.</summary>
public class ManualSectionView
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }
    public string? Content { get; set; }
    public string? UiSelectors { get; set; }
    public string? SvgIcon { get; set; }

    /// <summary>Sibling sections in tree order, at most <see cref="ManualCatalog.RelatedSectionLimit"/>.</summary>
    public List<ManualLink> RelatedSections { get; set; } = new();

    /// <summary>Direct subsections in tree order.</summary>
    public List<ManualLink> Subsections { get; set; } = new();
}

namespace Ixrovik.Settings;

/// <summary>One entry of the manual's table of contents, with its subsections below it.</summary>
public class ManualTocNode
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }
    public string? SvgIcon { get; set; }

    /// <summary>False for a heading-only section, which has nothing to open.</summary>
    public bool HasContent { get; set; }

    public List<ManualTocNode> Children { get; set; } = new();
}

namespace Ixrovik.Settings;

/// <summary>
/// One section of the shipped manual. Sections form a tree through <see cref="ParentId"/>; a
/// parent id that names no section makes the section top level.
/// </summary>
public class ManualSectionConfig
{
    public Guid? Id { get; set; }

    /// <summary>The parent section, <see cref="Guid.Empty"/> for a top-level section.</summary>
    public Guid ParentId { get; set; }

    /// <summary>Structural name; shown when <see cref="Title"/> is blank and breaks sort ties.</summary>
    public string? Name { get; set; }

    public string? Title { get; set; }
    public string? Summary { get; set; }

    /// <summary>The section's body; a section without content is a heading only.</summary>
    public string? Content { get; set; }

    /// <summary>CSS selectors of the interface parts the section explains.</summary>
    public string? UiSelectors { get; set; }

    public string? SvgIcon { get; set; }

    /// <summary>Position among the siblings, ascending.</summary>
    public int SortOrder { get; set; }

    /// <summary>Makes a shallow copy of the value.</summary>
    public ManualSectionConfig Clone() => (ManualSectionConfig)MemberwiseClone();
}

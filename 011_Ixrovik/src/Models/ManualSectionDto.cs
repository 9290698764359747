#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>The full content of one Edit Manual section.</summary>
[PreserveNames]
public class ManualSectionDto
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Summary { get; set; }
    public string Content { get; set; }
    public string UiSelectors { get; set; }
    public string SvgIcon { get; set; }

    /// <summary>Sibling sections in tree order.</summary>
    public List<ManualRelatedSectionDto> RelatedSections { get; set; }

    /// <summary>Direct subsections in tree order.</summary>
    public List<ManualRelatedSectionDto> Subsections { get; set; }
}

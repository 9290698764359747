#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>One section of the Edit Manual's navigation tree, with its subsections.</summary>
[PreserveNames]
public class ManualTocSectionDto
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Summary { get; set; }
    public string SvgIcon { get; set; }

    /// <summary>False for a heading-only section, which has nothing to open.</summary>
    public bool HasContent { get; set; }

    public List<ManualTocSectionDto> Children { get; set; }
}

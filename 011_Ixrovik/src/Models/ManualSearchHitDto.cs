#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>One Edit Manual section that matches a search.</summary>
[PreserveNames]
public class ManualSearchHitDto
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Summary { get; set; }

    /// <summary>Ancestor titles, root first; empty for a top-level section.</summary>
    public List<string> Breadcrumb { get; set; }
}

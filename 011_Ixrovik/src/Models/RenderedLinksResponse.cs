using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// Response of <c>GridCommon/RenderedLinks</c>: the link strings rendered
/// for a stored reference.
/// </summary>
[PreserveNames]
public class RenderedLinksResponse
{
    /// <summary>
    /// May hold several links for one reference.
    /// </summary>
    public List<string> Links { get; set; }
}

#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>Request body for the canonical links of rendered hrefs in the named store.</summary>
[PreserveNames]
public class RenderedLinksRequest
{
    public string Store { get; set; }
    public List<string> Hrefs { get; set; }
}

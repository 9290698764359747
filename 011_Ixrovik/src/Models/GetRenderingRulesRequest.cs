#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for reading the personalization rules of one component on a page.</summary>
[PreserveNames]
public class GetRenderingRulesRequest
{
    public ItemDescriptor PageItem { get; set; }
    public string ComponentId { get; set; }
}

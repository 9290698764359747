#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for the components placed on a page.</summary>
[PreserveNames]
public class GetPageComponentsRequest
{
    public ItemDescriptor PageItem { get; set; }
}

#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Request body for item-id → path conversion. <see cref="PageItem"/>
/// optionally names the page the items are requested for.
/// </summary>
[PreserveNames]
public class ItemsRequest
{
    /// <summary>
    /// Items to convert; PageItem may be null when no page applies.
    /// </summary>
    public ItemDescriptor[] Items { get; set; }
    public ItemDescriptor PageItem { get; set; }
}

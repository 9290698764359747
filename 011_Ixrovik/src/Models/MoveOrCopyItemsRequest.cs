#nullable disable
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for <c>/api/sitecore/GridCommon/MoveOrCopyItems</c>.</summary>
[PreserveNames]
public class MoveOrCopyItemsRequest
{
    /// <summary>
    /// Target is the new parent of the moved or copied items.
    /// </summary>
    public ItemDescriptor Target { get; set; }
    public List<ItemDescriptor> Items { get; set; }
    /// <summary>Insert position within the target.</summary>
    public int Index { get; set; }
}

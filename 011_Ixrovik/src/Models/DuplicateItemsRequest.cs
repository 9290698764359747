/*
 * Carries the descriptor of the item to duplicate together with a name string.
 */
#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for <c>/api/sitecore/GridCommon/DuplicateItems</c>.</summary>
[PreserveNames]
public class DuplicateItemsRequest
{
    public ItemDescriptor Item { get; set; }
    public string Name { get; set; }
}

#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Request body for stub conversion (path, id, versions, validity).
/// <see cref="PageItem"/> optionally names the page the items are
/// requested for.
/// </summary>
[PreserveNames]
public class ItemStubsRequest
{
    /// <summary>
    /// Items to convert; PageItem may be null, and ExistingVersionsOnly defaults to false.
    /// </summary>
    public ItemDescriptor[] Items { get; set; }
    public ItemDescriptor PageItem { get; set; }

    /// <summary>
    /// When true, items without an existing version of their own are
    /// omitted from the result.
    /// </summary>
    public bool ExistingVersionsOnly { get; set; }
}

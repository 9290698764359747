/*
 * Request bodies for moving or copying items under a target and for duplicating one item under a
 * new name.
 */
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models
{
  public class MoveOrCopyItemsRequest
  {
    /// <summary>
    /// Defaults to an empty list, so a body without Items resolves no items and passes the null
    /// check.
    /// </summary>
    public List<ItemDescriptor> Items { get; set; } = [];

    public ItemDescriptor Target { get; set; }

    /// <summary>
    /// CopyItems passes a negative value on as null.
    /// </summary>
    public int Index { get; set; }
  }

  public class DuplicateItemsRequest
  {
    public ItemDescriptor Item { get; set; }

    public string Name { get; set; }
  }
}

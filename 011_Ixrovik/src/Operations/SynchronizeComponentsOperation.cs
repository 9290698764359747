/*
 * Holds the placeholders to synchronize, each a name with an item descriptor. It also holds the
 * items created and a Delete flag that defaults to false.
 */
using System.Collections.Generic;

namespace Ixrovik.Operations
{
  // Undo operation for component synchronization.

  public class SynchronizeComponentsOperation : EditOperation
  {
    public PlaceholderToSynchronize[] Placeholders { get; set; }

    public List<ItemDescriptor> ItemsCreated { get; set; }

    public bool Delete { get; set; } = false;
  }

  public class PlaceholderToSynchronize
  {
    public string Name { get; set; }

    public ItemDescriptor Item { get; set; }
  }
}

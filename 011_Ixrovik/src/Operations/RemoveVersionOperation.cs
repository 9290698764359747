using System;

namespace Ixrovik.Operations
{
  // Represents the removal of an item version.
  // - Item
  // - Version
  // - SerializedVersionData

  public class RemoveVersionOperation : EditOperation, IPromoteItemId
  {
    public ItemDescriptor Item { get; set; }

    /// <summary>
    /// Not stored in the database.
    /// </summary>
    [DbIgnore]
    public Guid ItemId { get; set; }

    public int Version { get; set; }

    /// <summary>
    /// The removed version in serialized form, kept so an undo can bring it back.
    /// </summary>
    public string SerializedVersionData { get; set; }
  }
}

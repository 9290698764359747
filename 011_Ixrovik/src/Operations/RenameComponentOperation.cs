using System;
using Newtonsoft.Json;
using Ixrovik.Serialization;
namespace Ixrovik.Operations
{
  // Descriptor for the undo operation of a component rename.
  // - ComponentId
  // - NewName
  // - OldName

  public class RenameComponentOperation : EditOperation, IPromoteItemId
  {
    /// <summary>
    /// Undo puts OldName back on this component.
    /// </summary>
    public string ComponentId { get; set; }
    public string NewName { get; set; }
    public string OldName { get; set; }

    /// <summary>
    /// Not stored in the database.
    /// </summary>
    [DbIgnore]
    public Guid ItemId { get; set; }
  }
}

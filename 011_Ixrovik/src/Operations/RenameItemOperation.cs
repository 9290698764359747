/*
 * Holds an item rename's new and old names. ItemId and BaseName are both marked DbIgnore.
 */
using System;
using Newtonsoft.Json;
using Ixrovik.Serialization;
namespace Ixrovik.Operations
{
  /// <summary>
  /// Represents a rename item operation.
  /// </summary>

  public class RenameItemOperation : EditOperation, IPromoteItemId
  {
    public string NewName { get; set; }
    public string OldName { get; set; }

    [DbIgnore]
    public Guid ItemId { get; set; }

    [DbIgnore]
    public string BaseName { get; set; }
  }
}

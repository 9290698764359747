using System;
using System.Collections.Generic;

namespace Ixrovik.Operations
{
  // Descriptor for the undo operation of set-publishing-restrictions.
  // Item: ItemDescriptor
  // Changed: Dates to be reset
  //
  // For each date that is to be reset:
  // [ DateName ]: old date value or null
  // [ DateNameBool ]: true if the date had a value

  public class SetPublishingRestrictionsOperation : EditOperation, IPromoteItemId
  {
    /// <summary>
    /// The name constants are the keys that may appear in Changed.
    /// </summary>
    public const string OperationType = "set-publishing-restrictions";
    public const string NeverPublishName = "neverPublish";
    public const string PublishName = "publish";
    public const string UnpublishName = "unpublish";
    public const string HideVersionName = "hideVersion";
    public const string ValidFromName = "validFrom";
    public const string ValidToName = "validTo";

    public ItemDescriptor Item { get; set; }

    [DbIgnore]
    public Guid ItemId { get; set; }

    /// <summary>
    /// Only dates named here are restored on undo; the others are left as they are now.
    /// </summary>
    public List<String> Changed { get; set; }
    public bool NeverPublish { get; set; }
    /// <summary>
    /// Null means the date had no value before the change.
    /// </summary>
    public DateTime? Publish { get; set; }
    public DateTime? Unpublish { get; set; }
    public bool HideVersion { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
  }
}

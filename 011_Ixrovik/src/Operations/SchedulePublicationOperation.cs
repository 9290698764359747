using System;
using Newtonsoft.Json;
using Ixrovik.Serialization;

namespace Ixrovik.Operations
{
  // Descriptor for the undo operation of schedule-publication.
  // Item: item descriptor
  // Action: Publish | Unpublish
  // At: scheduled date
  // Scope: item | descendants

  public class SchedulePublicationOperation : EditOperation, IPromoteItemId
  {
    /// <summary>
    /// Type key shared with clients; changing it breaks matching of stored records.
    /// </summary>
    public const string OperationType = "schedule-publication";

    public ItemDescriptor Item { get; set; }

    [DbIgnore]
    public Guid ItemId { get; set; }

    /// <summary>
    /// Action is Publish or Unpublish; Scope is item or descendants.
    /// </summary>
    public string Action { get; set; }
    public DateTime At { get; set; }
    public string Scope { get; set; }
  }
}

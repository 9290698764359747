using System;
using System.Collections.Generic;
using System.Threading.Channels;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Serialization;
using System.Text.Json.Serialization;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Represents the Copy Items Operation.
  /// </summary>
  public class CopyItemsOperation : EditOperation
  {
    /// <summary>Backend reference and coordinate of the source items.</summary>
    public Ixrovik.Content.ContentEditCoordinate SourceCoordinate { get; set; }

    /// <summary>Backend reference and coordinate of the target parent.</summary>
    public Ixrovik.Content.ContentEditCoordinate TargetParentCoordinate { get; set; }

    /// <summary>Backend reference and coordinate returned by a confirmed remote creation, kept inside the operation for history.</summary>
    [ServerHistoryOnly, System.Text.Json.Serialization.JsonIgnore]
    public Ixrovik.Content.ContentEditCoordinate CreatedCoordinate { get; set; }

    /// <summary>Warning recorded when the copy completed.</summary>
    [ServerHistoryOnly, System.Text.Json.Serialization.JsonIgnore]
    public string CompletionWarning { get; set; }

    /// <summary>True when a remote creation attempt ended without an exact completed result.</summary>
    [ServerHistoryOnly, System.Text.Json.Serialization.JsonIgnore]
    public bool OutcomeUncertain { get; set; }

    /// <summary>Requested identity of the copied root item.</summary>
    [ServerHistoryOnly, System.Text.Json.Serialization.JsonIgnore]
    public Guid RequestedRootItemId { get; set; }

    /// <summary>
    /// Sealed copy receipt: what was asked, what was answered, and where each
    /// answer sits. Kept in server history only.
    /// </summary>
    [ServerHistoryOnly, JsonProperty(NullValueHandling = NullValueHandling.Ignore), System.Text.Json.Serialization.JsonIgnore]
    public ContentCreatedGraphReceipt CreatedGraphReceipt { get; set; }

    /// <summary>Recovery evidence when a copy receipt cannot be proven.</summary>
    [ServerHistoryOnly, JsonProperty(NullValueHandling = NullValueHandling.Ignore), System.Text.Json.Serialization.JsonIgnore]
    public ContentCreatedGraphPartialEvidence CreatedGraphPartialEvidence { get; set; }

    /// <summary>Receipt of the copied graph used for undo.</summary>
    [ServerHistoryOnly, JsonProperty(NullValueHandling = NullValueHandling.Ignore), System.Text.Json.Serialization.JsonIgnore]
    public ContentCreatedGraphReceipt CreatedGraphUndoReceipt { get; set; }

    /// <summary>True once remote creation was dispatched.</summary>
    [DbIgnore, Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool CreatedGraphDispatchAttempted { get; set; }

    /// <summary>Content-service identifiers of the source items.</summary>
    public List<Guid> SourceItemIds { get; set; }

    /// <summary>Content-service identifier of the target item; the parent of every copy.</summary>
    public Guid TargetParentId { get; set; }

    /// <summary>Position among the target's children; null to append.</summary>
    public int? TargetIndex { get; set; }

    /// <summary>Content items created by the most recent execution, recorded for undo.</summary>
    public List<Guid> CreatedItemIds { get; set; }

    /// <summary>Name for the copy; null keeps each item's own name.</summary>
    public string Name { get; set; }

    /// <summary>True to copy each item with all of its descendants.</summary>
    public bool CopyChildren { get; set; } = true;
  }
}

using System;
using Newtonsoft.Json;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
  /// <summary>
  /// A secondary fenced-state echo for recovery from a successful stronger mutation
  /// whose post-transition notification failed. It never replaces the row's primary
  /// fence and is consumed by restoration only when the latest observed state exactly
  /// matches one of the retained echoes.
  /// </summary>
  public sealed class HistoryRevisionEcho
  {
    public HistoryRevisionEcho()
    {
    }

    public HistoryRevisionEcho(
      ContentEditCoordinate coordinate,
      string fencedRevision,
      string revision,
      Guid? fieldId = null,
      string fieldName = null)
    {
      Coordinate = coordinate;
      FencedRevision = fencedRevision;
      Revision = revision;
      FieldId = fieldId;
      FieldName = fieldName;
    }

    public ContentEditCoordinate Coordinate { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public Guid? FieldId { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string FieldName { get; set; }

    /// <summary>
    /// The opaque state before this entry's successful, unhealthily-notified transition.
    /// </summary>
    public string FencedRevision { get; set; }

    /// <summary>
    /// The proof of the same successful transition.
    /// </summary>
    public string Revision { get; set; }
  }

  internal static class HistoryRevisionEchoes
  {
    internal static void Echo(
      EditOperation operation,
      ContentEditCoordinate coordinate,
      string fenced,
      string left,
      Guid? fieldId = null,
      string fieldName = null)
    {
      // Blank revisions or a missing coordinate record nothing, so every echo holds both ends of
      // the transition.
      if (operation == null || coordinate == null || string.IsNullOrWhiteSpace(fenced) || string.IsNullOrWhiteSpace(left))
      {
        return;
      }
      (operation.HistoryRevisions ??= new System.Collections.Generic.List<HistoryRevisionEcho>()).Add(
        new HistoryRevisionEcho(
          coordinate, fenced, left,
          fieldId == Guid.Empty ? null : fieldId,
          string.IsNullOrWhiteSpace(fieldName) ? null : fieldName));
    }

    internal static void Echo(
      EditOperation operation,
      string fenced,
      ContentConditionalWriteReceipt receipt)
    {
      // A deleted write, or one whose revision is unavailable, leaves no echo because there is no
      // state to restore.
      if (receipt == null || receipt.Deleted || !string.IsNullOrWhiteSpace(receipt.RevisionUnavailableReason))
      {
        return;
      }
      var fieldOperation = operation as EditFieldOperation;
      Echo(
        operation,
        receipt.Coordinate,
        fenced,
        receipt.Revision,
        fieldOperation?.FieldId,
        fieldOperation?.FieldName);
    }
  }
}

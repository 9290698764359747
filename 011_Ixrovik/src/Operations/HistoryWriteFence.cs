using System;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
  /// <summary>
  /// A successful fenced mutation from an acknowledged revision to a different accepted
  /// one. The observable reveal chain holds every link as separate rows; this stores the
  /// transition with its exact coordinate so restoration can retrace it.
  /// </summary>
  public sealed class HistoryWriteFence
  {
    public HistoryWriteFence()
    {
    }

    /// <summary>
    /// The constructor throws on blank input; Of returns null instead.
    /// </summary>
    public HistoryWriteFence(ContentEditCoordinate coordinate, string acceptedOn, string produced)
    {
      Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
      AcceptedOn = !string.IsNullOrWhiteSpace(acceptedOn)
        ? acceptedOn
        : throw new ArgumentException("A fence names a revision.", nameof(acceptedOn));
      Produced = !string.IsNullOrWhiteSpace(produced)
        ? produced
        : throw new ArgumentException("A write names its revision.", nameof(produced));
    }

    public ContentEditCoordinate Coordinate { get; set; }

    public string AcceptedOn { get; set; }

    public string Produced { get; set; }

    public static HistoryWriteFence Of(ContentEditCoordinate coordinate, string acceptedOn, string produced)
    {
      // A no-op write where accepted equals produced makes no fence.
      return coordinate != null && !string.IsNullOrWhiteSpace(acceptedOn)
        && !string.IsNullOrWhiteSpace(produced) && !string.Equals(acceptedOn, produced, StringComparison.Ordinal)
        ? new HistoryWriteFence(coordinate, acceptedOn, produced)
        : null;
    }

    public static HistoryWriteFence OfOwnerMove(ContentOwnerRevisionMove ownerMove)
    {
      return ownerMove == null ? null : Of(ownerMove.Owner, ownerMove.Before, ownerMove.After);
    }

    /// <summary>
    /// The revision that restoration may have its storage check only when this exact
    /// row's own successful hop produced the revision restoration observes.
    /// </summary>
    public static string RestorationFor(EditOperation row, ContentEditCoordinate coordinate, string quoted)
    {
      var fence = row?.WriteFence;
      return fence?.Coordinate != null && coordinate != null
        && !string.IsNullOrWhiteSpace(quoted) && !string.IsNullOrWhiteSpace(fence.AcceptedOn)
        && fence.Coordinate.Equals(coordinate)
        && string.Equals(fence.Produced, quoted, StringComparison.Ordinal)
        ? fence.AcceptedOn : null;
    }
  }
}

/*
 * Picks the target coordinate for an operation, preferring the recorded one over the expected one.
 * When both exist they must be equal. The chosen coordinate must have a non-empty item id and, for
 * item-id operations, the same id as the operation. ForPersistence returns null when neither
 * coordinate is set and throws when they disagree.
 */
using System;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Durable target truth for history isolation: the persisted coordinate and its
  /// redundant item identity must agree before the coordinate is used.
  /// </summary>
  internal static class HistoryTargetCoordinates
  {
    internal static bool TryGet(EditOperation operation, out ContentEditCoordinate coordinate)
    {
      coordinate = null;
      if (operation == null)
      {
        return false;
      }
      var recorded = operation.RecordedTargetCoordinate;
      var expected = operation.ExpectedCoordinate;
      if (recorded != null && expected != null && !recorded.Equals(expected))
      {
        return false;
      }
      var candidate = recorded ?? expected;
      // Example: a recorded coordinate for item A on an operation whose ItemId is B is rejected,
      // so TryGet yields false.
      if (candidate == null
          || candidate.Item.ItemId == Guid.Empty
          || (operation is IPromoteItemId identity
              && candidate.Item.ItemId != identity.ItemId))
      {
        return false;
      }
      coordinate = candidate;
      return true;
    }

    internal static ContentEditCoordinate ForPersistence(EditOperation operation)
    {
      if (operation.RecordedTargetCoordinate == null && operation.ExpectedCoordinate == null)
      {
        return null;
      }
      if (!TryGet(operation, out var coordinate))
      {
        throw new ArgumentException(
          "Historical target coordinates disagree with each other or the operation item.",
          nameof(operation));
      }
      return coordinate;
    }
  }
}

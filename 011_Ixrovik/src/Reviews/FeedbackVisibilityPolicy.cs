using System;

namespace Ixrovik.Reviews {
  /// <summary>Shared visibility rules for review-feedback reads and summaries.</summary>
  public static class FeedbackVisibilityPolicy {
    /// <summary>Whether a comment is visible for the requested item: the main item
    /// must be resolved, and the viewer must be an administrator or have read
    /// access on it.</summary>
    public static bool IsVisibleOnMainItem(
      bool mainItemResolved,
      bool isAdministrator, bool canReadMainItem, bool canWriteMainItem,
      bool reviewSharingEnabled, string author, string viewerUserId) {
      // && binds tighter than ||: hidden when the item is unresolved, or when the viewer is
      // neither an administrator nor a reader.
      if (!mainItemResolved || !isAdministrator && !canReadMainItem) { return false; }
      return IsVisible(isAdministrator, canWriteMainItem, reviewSharingEnabled, author, viewerUserId);
    }

    public static bool IsVisible(
      bool isAdministrator, bool hasWriteAccess, bool reviewSharingEnabled,
      string author, string viewerUserId) {
      // Any one grant shows every comment; without one, viewers see only their own comments.
      if (isAdministrator || hasWriteAccess || reviewSharingEnabled) { return true; }
      // A blank author or viewer never matches; the id comparison ignores case.
      return !string.IsNullOrWhiteSpace(author) && !string.IsNullOrWhiteSpace(viewerUserId)
          && string.Equals(author, viewerUserId, StringComparison.OrdinalIgnoreCase);
    }
  }
}

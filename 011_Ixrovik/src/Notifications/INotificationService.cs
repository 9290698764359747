namespace Ixrovik.Notifications;

/// <summary>
/// Manages notification persistence, delivery, and subscriptions.
/// </summary>
public interface INotificationService
{
    /// <summary>Sends a notification to specific recipients.</summary>
    Task<int> NotifyAsync(
        string type,
        string title,
        string message,
        object context,
        IEnumerable<string> recipientUserIds,
        string priority = NotificationPriorities.Normal,
        string deduplicationKey = null);

    /// <summary>Sends a notification to all subscribers of a target.</summary>
    /// <param name="targetStoreId">
    /// Names the tree that owns a content target's ID. <c>null</c> for a non-content target.
    /// </param>
    Task<int> NotifySubscribersAsync(
        string targetType,
        string targetId,
        string type,
        string title,
        string message,
        object context,
        string excludeUserId = null,
        string priority = NotificationPriorities.Normal,
        string deduplicationKey = null,
        string targetStoreId = null);

    /// <summary>Checks if a user can access the notification's target.</summary>
    Task<bool> CanAccessTargetAsync(
        string targetType,
        string targetId,
        string userId,
        string userEmail = null,
        IEnumerable<string> roleNames = null,
        bool isAdministrator = false,
        string targetStoreId = null);

    /// <summary>Sends a notification to all subscribers of a content item.</summary>
    Task<int> NotifyItemSubscribersAsync(
        Ixrovik.Content.ContentItemDescriptor item,
        string type,
        string title,
        string message,
        object context,
        string excludeUserId = null,
        string priority = NotificationPriorities.Normal,
        string deduplicationKey = null,
        string feedbackAuthor = null);

    /// <summary>Sends a notification to all subscribers of a content item (by components).</summary>
    Task<int> NotifyItemSubscribersAsync(
        string storeId,
        Guid itemId,
        string locale,
        int version,
        string type,
        string title,
        string message,
        object context,
        string excludeUserId = null,
        string priority = NotificationPriorities.Normal,
        string deduplicationKey = null,
        string feedbackAuthor = null);

    /// <summary>
    /// Sends to the subscribers of a content item, and additionally to each subscriber a supplied
    /// gate admits.
    /// </summary>
    Task<int> NotifyItemSubscribersAsync(
        string storeId,
        Guid itemId,
        string locale,
        int version,
        string type,
        string title,
        string message,
        object context,
        string excludeUserId,
        string priority,
        string deduplicationKey,
        string feedbackAuthor,
        Func<string, Task<bool>> admitRecipient);

    /// <summary>Gets notifications for a user.</summary>
    Task<List<NotificationRecord>> GetNotificationsAsync(string userId, bool unreadOnly, int skip, int take);

    /// <summary>Gets unread notification count for a user.</summary>
    Task<int> GetUnreadCountAsync(string userId);

    /// <summary>
    /// Marks a notification as read.
    /// </summary>
    Task<bool> MarkReadAsync(Guid notificationId, string userId);

    /// <summary>Marks all notifications as read for a user.</summary>
    Task<int> MarkAllReadAsync(string userId);

    /// <summary>
    /// Removes a user's notification records and subscriptions.
    /// </summary>
    Task ClearUserStateAsync(string userId);

    /// <summary>Creates or updates a subscription.</summary>
    /// <param name="targetStoreId">
    /// Names which tree owns a content <paramref name="targetId"/>. <c>null</c> for a non-content target.
    /// </param>
    /// <param name="eventTypes">
    /// Event types the subscription should be delivered. Null means every event the target produces.
    /// </param>
    Task<NotificationSubscription> SubscribeAsync(
        string userId,
        string targetType,
        string targetId,
        bool includeDescendants = false,
        bool isAuto = false,
        string language = null,
        IEnumerable<string> eventTypes = null,
        string targetStoreId = null);

    /// <summary>Removes a subscription. <paramref name="targetStoreId"/> as for <see cref="SubscribeAsync"/>.</summary>
    Task<bool> UnsubscribeAsync(string userId, string targetType, string targetId, string targetStoreId = null);

    /// <summary>Mutes or unmutes a subscription (keeps it, skips notifications). <paramref name="targetStoreId"/> as for <see cref="SubscribeAsync"/>.</summary>
    Task<bool> SetSubscriptionMutedAsync(string userId, string targetType, string targetId, bool isMuted, string targetStoreId = null);

    /// <summary>
    /// Deletes every subscription of <paramref name="targetType"/> whose target ID is one of
    /// <paramref name="targetIds"/>.
    /// </summary>
    Task<int> DeleteSubscriptionsByTargetIdsAsync(string targetType, IReadOnlyCollection<string> targetIds, string targetStoreId = null);

    /// <summary>Gets subscriptions for a user.</summary>
    Task<List<NotificationSubscription>> GetUserSubscriptionsAsync(string userId);
}

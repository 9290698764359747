using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Notifications
{
    /// <summary>
    /// Service for notification creation, subscription management, and read-state.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// Create notifications for specified recipients.
        /// </summary>
        /// <param name="deduplicationKey">
        /// Optional stable key (e.g. {taskId}:{commentId}). When set, a notification with the same
        /// type+key+recipient is only created once.
        /// </param>
        Task<int> NotifyAsync(string type, string title, string message, object context, IEnumerable<string> recipientUserIds, string priority = NotificationPriorities.Normal, string deduplicationKey = null);

        /// <summary>
        /// Notify all users subscribed to a target (task, agent, project, etc.).
        /// </summary>
        /// <param name="deduplicationKey">Optional stable dedup key — see NotifyAsync.</param>
        Task<int> NotifySubscribersAsync(string targetType, string targetId, string type, string title, string message, object context, string excludeUserId = null, string priority = NotificationPriorities.Normal, string deduplicationKey = null);

        /// <summary>
        /// Notify all subscribers whose subtree covers this Sitecore item.
        /// </summary>
        /// <param name="deduplicationKey">Optional stable dedup key — see NotifyAsync.</param>
        Task<int> NotifyItemSubscribersAsync(Item item, string type, string title, string message, object context, string excludeUserId = null, string priority = NotificationPriorities.Normal, string deduplicationKey = null);

        /// <summary>
        /// Gets notifications for a user.
        /// </summary>
        Task<List<NotificationRecord>> GetNotificationsAsync(string userId, bool unreadOnly, int skip, int take);

        /// <summary>
        /// Gets unread notification count.
        /// </summary>
        Task<int> GetUnreadCountAsync(string userId);

        /// <summary>
        /// Marks notification as read.
        /// </summary>
        Task<bool> MarkReadAsync(Guid notificationId, string userId);

        /// <summary>
        /// Marks all notifications as read.
        /// </summary>
        Task<int> MarkAllReadAsync(string userId);

        /// <summary>
        /// Clears notification state for a user.
        /// </summary>
        Task ClearUserStateAsync(string userId);

        /// <summary>
        /// Subscribe a user to notifications for a target
        /// </summary>
        /// <param name="isAuto">True for automatically derived subscriptions</param>
        /// <param name="language">Language version this subscription belongs to</param>
        /// <param name="eventTypes">
        /// Optional list of event-type substrings (e.g. "review", "chat-reply", "property").
        /// When null or empty, no event-type filter is applied.
        /// </param>
        Task<NotificationSubscription> SubscribeAsync(string userId, string targetType, string targetId,
            bool includeDescendants = false, bool isAuto = false, string language = null,
            IEnumerable<string> eventTypes = null);

        /// <summary>Remove a user's subscription to a target</summary>
        Task<bool> UnsubscribeAsync(string userId, string targetType, string targetId);

        /// <summary>Set or clear the mute flag on an existing subscription</summary>
        Task<bool> SetSubscriptionMutedAsync(string userId, string targetType, string targetId, bool isMuted);

        /// <summary>Delete subscriptions whose TargetId is in the provided set</summary>
        /// <param name="targetType">Scope to a specific target type</param>
        Task<int> DeleteSubscriptionsByTargetIdsAsync(string targetType, IReadOnlyCollection<string> targetIds);

        /// <summary>Get all subscriptions belonging to a user</summary>
        Task<List<NotificationSubscription>> GetUserSubscriptionsAsync(string userId);
    }

    /// <summary>
    /// Valid notification priority values
    /// </summary>
    public static class NotificationPriorities
    {
        /// <summary>
        /// The priority parameters in INotificationService are plain strings, so the compiler
        /// accepts any value; these three lowercase strings are the ones listed as valid. Pass the
        /// constants rather than retyping the literals, because a differently cased or misspelled
        /// string still compiles.
        /// </summary>
        public const string Low = "low";
        /// <summary>
        /// Normal is the default priority for NotifyAsync, NotifySubscribersAsync and
        /// NotifyItemSubscribersAsync. As a const used as an optional-parameter default, its value
        /// is copied into each calling assembly at compile time, so changing it reaches existing
        /// callers only after they are rebuilt.
        /// </summary>
        public const string Normal = "normal";
        /// <summary>
        /// These are strings, not enum members, so they carry no numeric order; sorted as strings
        /// they come out high, low, normal, which does not rank by priority.
        /// </summary>
        public const string High = "high";
    }
}

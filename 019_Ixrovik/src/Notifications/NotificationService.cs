/*
 * Creates a stored notification record for each recipient and pushes it to that user over a
 * realtime channel, and forwards read-state and subscription calls unchanged to the two stores.
 * Delivery works in layers: NotifyItemSubscribersAsync gathers subscribers of an item and its
 * ancestors and keeps only those with read access, NotifySubscribersAsync gathers the subscribers
 * of any other target, and both pass the final user list to NotifyAsync. NotifyAsync writes or
 * refreshes each recipient's stored record before trying the realtime push, so a failed push is
 * only logged and leaves the stored record in place. Item export filters can cancel notifications
 * for an item before any subscriber is looked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sitecore.Data.Items;
using Sitecore.Security.AccessControl;
using Sitecore.Security.Accounts;
using Ixrovik.Export;

namespace Ixrovik.Notifications
{
    public class NotificationService : INotificationService
    {
        private readonly NotificationStore _notificationStore;
        private readonly SubscriptionStore _subscriptionStore;
        private readonly ITraceLog _traceLog;
        private readonly IEnumerable<IItemExportFilter> _itemFilters;

        public NotificationService(
            NotificationStore notificationStore,
            SubscriptionStore subscriptionStore,
            ITraceLog traceLog,
            IEnumerable<IItemExportFilter> itemFilters)
        {
            _notificationStore = notificationStore;
            _subscriptionStore = subscriptionStore;
            _traceLog = traceLog;
            // A null filter collection is replaced with an empty sequence, so
            // ShouldSkipNotificationsForItem can always iterate over it.
            _itemFilters = itemFilters ?? Enumerable.Empty<IItemExportFilter>();
        }

        /// <summary>
        /// Returns the number of distinct recipients whose record was created or updated; realtime
        /// delivery does not affect this count. Recipients are de-duplicated case-insensitively and
        /// blanks are dropped, so ["editor", "EDITOR", " "] yields one record and a result of 1.
        /// The context is serialized once and shared by all records, while the realtime message
        /// carries the original object.
        /// </summary>
        public async Task<int> NotifyAsync(string type, string title, string message, object context, IEnumerable<string> recipientUserIds, string priority = "normal", string deduplicationKey = null)
        {
            if (recipientUserIds == null) return 0;

            var recipients = recipientUserIds.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (recipients.Count == 0) return 0;

            var contextJson = context != null ? JsonConvert.SerializeObject(context) : null;
            int sent = 0;

            foreach (var userId in recipients)
            {
                // Without a key, every call adds a new record. With a key, a record the store
                // returns for this user and key is refreshed in place instead.
                var existing = string.IsNullOrWhiteSpace(deduplicationKey)
                    ? null
                    : await _notificationStore.FindUnreadByDeduplicationKeyAsync(userId, deduplicationKey);

                var createdAt = DateTime.UtcNow;
                var record = existing ?? new NotificationRecord
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    Type = type,
                    Priority = priority,
                    Title = title,
                    Message = message,
                    ContextJson = contextJson,
                    DeduplicationKey = deduplicationKey,
                    IsRead = false,
                    CreatedAt = createdAt
                };

                if (existing == null)
                {
                    await _notificationStore.CreateAsync(record);
                }
                else
                {
                    // Overwrites every field except Id and UserId and resets IsRead and CreatedAt,
                    // so a repeated event shows as new and unread again while keeping its id.
                    record.Type = type;
                    record.Priority = priority;
                    record.Title = title;
                    record.Message = message;
                    record.ContextJson = contextJson;
                    record.DeduplicationKey = deduplicationKey;
                    record.IsRead = false;
                    record.CreatedAt = createdAt;
                    await _notificationStore.UpdateAsync(record);
                }

                sent++;

                // The push runs after storage, and its errors are caught for each recipient
                // separately, so one failed push neither stops the loop nor lowers the returned
                // count.
                try
                {
                    await SendRealtimeNotificationAsync(userId, record, context);
                }
                catch (Exception wsEx)
                {
                    _traceLog.Warn<NotificationService>($"Failed to send realtime notification to {userId}: " + wsEx.Message);
                }
            }

            return sent;
        }

        public async Task<int> NotifySubscribersAsync(string targetType, string targetId, string type, string title, string message, object context, string excludeUserId = null, string priority = "normal", string deduplicationKey = null)
        {
            // Subscribers are looked up by target and notification type, and the same type string
            // is also used as the record type.
            var users = await _subscriptionStore.GetSubscribersAsync(targetType, targetId, type);
            if (!string.IsNullOrWhiteSpace(excludeUserId))
            {
                // The excluded user is removed by a case-insensitive name match before delivery.
                users = users.Where(u => !string.Equals(u, excludeUserId, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            return await NotifyAsync(type, title, message, context, users, priority, deduplicationKey);
        }

        /// <summary>
        /// Returns 0 for a null item or when any export filter skips the item. Recipients are the
        /// item's direct subscribers plus those found for its ancestors, both queries using the
        /// item's language. The two lists are merged without duplicates, the excluded user is
        /// removed, and the result is reduced to users who can read this item.
        /// </summary>
        public async Task<int> NotifyItemSubscribersAsync(Item item, string type, string title, string message, object context, string excludeUserId = null, string priority = "normal", string deduplicationKey = null)
        {
            if (item == null) return 0;

            if (ShouldSkipNotificationsForItem(item)) return 0;

            // Item targets are matched by the GUID string in Guid's default format, lower-case and
            // without braces.
            var targetId = item.ID.Guid.ToString();
            var itemLanguage = item.Language?.Name;

            var direct = await _subscriptionStore.GetSubscribersAsync("item", targetId, type, itemLanguage: itemLanguage);

            // Walks up to the root, collecting each ancestor's GUID, nearest parent first; for
            // example /sitecore/content/Home/Page gives three ids: Home, content and sitecore.
            var ancestorIds = new List<string>();
            var current = item.Parent;
            while (current != null)
            {
                ancestorIds.Add(current.ID.Guid.ToString());
                current = current.Parent;
            }

            var fromAncestors = await _subscriptionStore.GetSubscribersForAncestorsAsync("item", ancestorIds, type, itemLanguage: itemLanguage);

            var recipients = direct.Concat(fromAncestors).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (!string.IsNullOrWhiteSpace(excludeUserId))
            {
                recipients = recipients.Where(u => !string.Equals(u, excludeUserId, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Read access is checked for each recipient against the item itself. A user that
            // cannot be found is skipped, and a user whose check throws is skipped with a warning.
            var filtered = new List<string>();
            foreach (var recipient in recipients)
            {
                try
                {
                    var user = User.FromName(recipient, false);
                    if (user == null)
                    {
                        continue;
                    }

                    if (AuthorizationManager.IsAllowed(item, AccessRight.ItemRead, user))
                        filtered.Add(recipient);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<NotificationService>($"Item read permission check failed for {recipient}: " + ex.Message);
                }
            }

            return await NotifyAsync(type, title, message, context, filtered, priority, deduplicationKey);
        }

        /// <summary>
        /// A filter that throws is logged and treated as not skipping, so the remaining filters
        /// still run; the first filter that returns true ends the loop.
        /// </summary>
        private bool ShouldSkipNotificationsForItem(Item item)
        {
            foreach (var filter in _itemFilters)
            {
                try
                {
                    if (filter.ShouldSkipItem(item)) return true;
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<NotificationService>($"Item notification filter failed for {item?.Paths?.Path ?? item?.ID.ToString() ?? "unknown"}: {ex.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the event user:notification to one user, with a payload built from the stored
        /// record plus the caller's context object before serialization. The work is done
        /// synchronously and a completed task is returned; Priority falls back to "normal" and an
        /// unset CreatedAt falls back to the current UTC time.
        /// </summary>
        private static Task SendRealtimeNotificationAsync(string userId, NotificationRecord record, object context)
        {
            Websockets.SendMessageToUser(
                "user:notification",
                new
                {
                    id = record.Id,
                    type = record.Type,
                    priority = record.Priority ?? "normal",
                    title = record.Title,
                    message = record.Message,
                    context = context,
                    createdAt = record.CreatedAt == default(DateTime) ? DateTime.UtcNow : record.CreatedAt
                },
                userId);

            return Task.CompletedTask;
        }

        public Task<List<NotificationRecord>> GetNotificationsAsync(string userId, bool unreadOnly, int skip, int take)
        {
            // The read and read-state methods pass their arguments straight to the notification
            // store.
            return _notificationStore.GetForUserAsync(userId, unreadOnly, skip, take);
        }

        public Task<int> GetUnreadCountAsync(string userId)
        {
            return _notificationStore.GetUnreadCountAsync(userId);
        }

        public Task<bool> MarkReadAsync(Guid notificationId, string userId)
        {
            return _notificationStore.MarkReadAsync(notificationId, userId);
        }

        public Task<int> MarkAllReadAsync(string userId)
        {
            return _notificationStore.MarkAllReadAsync(userId);
        }

        /// <summary>
        /// Deletes the user's subscriptions first and then their notifications; if the first delete
        /// throws, the second one does not run.
        /// </summary>
        public async Task ClearUserStateAsync(string userId)
        {
            await _subscriptionStore.DeleteForUserAsync(userId);
            await _notificationStore.DeleteForUserAsync(userId);
        }

        public Task<NotificationSubscription> SubscribeAsync(string userId, string targetType, string targetId, bool includeDescendants = false, bool isAuto = false, string language = null, IEnumerable<string> eventTypes = null)
        {
            // The subscription methods pass their values to the subscription store unchanged; no
            // normalization of target type or event types happens here.
            return _subscriptionStore.SubscribeAsync(userId, targetType, targetId, includeDescendants, isAuto, language, eventTypes);
        }

        public Task<bool> UnsubscribeAsync(string userId, string targetType, string targetId)
        {
            return _subscriptionStore.UnsubscribeAsync(userId, targetType, targetId);
        }

        public Task<bool> SetSubscriptionMutedAsync(string userId, string targetType, string targetId, bool isMuted)
        {
            return _subscriptionStore.SetMutedAsync(userId, targetType, targetId, isMuted);
        }

        public Task<int> DeleteSubscriptionsByTargetIdsAsync(string targetType, IReadOnlyCollection<string> targetIds)
        {
            return _subscriptionStore.DeleteByTargetIdsAsync(targetType, targetIds);
        }

        public Task<List<NotificationSubscription>> GetUserSubscriptionsAsync(string userId)
        {
            return _subscriptionStore.GetUserSubscriptionsAsync(userId);
        }
    }
}

/*
 * Creates per-user notification records, either new ones or by reviving an unread record that
 * shares a deduplication key, and pushes each one to the user over a websocket channel. Subscriber
 * delivery gathers unmuted subscribers of a target, drops the acting user, keeps only accounts
 * that pass a read check for that target type, and hands the rest to NotifyAsync. Item targets
 * take their own path: the store must be listed, export filters may suppress the item, and
 * ancestor subscriptions are merged with direct ones before item read, feedback visibility and an
 * optional caller predicate are applied. Inbox and subscription methods delegate to the two
 * stores.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Newtonsoft.Json;

namespace Ixrovik.Notifications;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Export;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.Models;
using Ixrovik.Tasks;
using Ixrovik.Users;

public class NotificationService : INotificationService {
    /// <summary>
    /// When null, the listed-store check in the item path is skipped entirely. When set, the store
    /// id must appear in its Stores.
    /// </summary>
    private readonly IContentStores? _stores;
    /// <summary>
    /// Maps a user id to the subject whose roles, email and administrator flag feed the access
    /// checks. A null result means the recipient is skipped.
    /// </summary>
    private readonly Func<string, ContentSubject?> _describeAccount;
    private readonly NotificationStore _notificationStore;
    private readonly SubscriptionStore _subscriptionStore;
    private readonly ITraceLog _traceLog;
    /// <summary>
    /// An empty set means ShouldSkipNotificationsForItem never suppresses an item and never reads
    /// the item row.
    /// </summary>
    private readonly IEnumerable<IItemExportFilter> _itemFilters;
    /// <summary>
    /// Each factory is optional and is invoked on every authorization check rather than at
    /// construction. When a factory is null, CanAccessTargetAsync returns false for its target
    /// type, so nobody is notified for it.
    /// </summary>
    private readonly Func<ITaskService>? _taskServiceFactory;
    private readonly Func<ReviewStore>? _reviewStoreFactory;
    private readonly Func<IAgentRepository>? _agentRepositoryFactory;
    private readonly Func<IAgentVisibilityService>? _agentVisibilityServiceFactory;

    /// <summary>
    /// Acting subject under which subscription matching reads the item hierarchy.
    /// </summary>
    private static readonly ActingSubject SubscriptionMatching = new(
        ActingSubjectKind.System,
        null,
        "notification subscription matching");

    public NotificationService(
        NotificationStore notificationStore,
        SubscriptionStore subscriptionStore,
        ITraceLog traceLog,
        IEnumerable<IItemExportFilter> itemFilters,
        Func<ITaskService>? taskServiceFactory = null,
        Func<ReviewStore>? reviewStoreFactory = null,
        Func<IAgentRepository>? agentRepositoryFactory = null,
        Func<IAgentVisibilityService>? agentVisibilityServiceFactory = null,
        IContentStores? stores = null,
        Func<string, ContentSubject?>? describeAccount = null) {
        _describeAccount = describeAccount ?? ContentSubjects.DescribeAccount;
        _stores = stores;
        _notificationStore = notificationStore;
        _subscriptionStore = subscriptionStore;
        _traceLog = traceLog;
        // The sequence is materialized once so later enumerations see a fixed set. A null sequence
        // becomes empty.
        _itemFilters = itemFilters?.ToArray() ?? Enumerable.Empty<IItemExportFilter>();
        _taskServiceFactory = taskServiceFactory;
        _reviewStoreFactory = reviewStoreFactory;
        _agentRepositoryFactory = agentRepositoryFactory;
        _agentVisibilityServiceFactory = agentVisibilityServiceFactory;
    }

    // --- Event Delivery ---

    public async Task<int> NotifyAsync(
        string type,
        string title,
        string message,
        object? context,
        IEnumerable<string> recipientUserIds,
        string priority = NotificationPriorities.Normal,
        string? deduplicationKey = null) {
        // A null recipient list returns 0 without touching either store.
        if (recipientUserIds == null) {
            return 0;
        }

        // Blank ids are dropped and case-insensitive duplicates collapse to the first spelling.
        // For example, "a", "A" and " " leave only "a", so one record is written.
        var users = recipientUserIds
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (users.Count == 0) {
            return 0;
        }

        // The context is serialized once and the same JSON and store id are shared by every
        // recipient's record.
        var contextStoreId = NotificationTargetIdentity.ContextStore(context);
        var contextJson = context == null ? null : JsonConvert.SerializeObject(context);
        var sent = 0;

        foreach (var userId in users) {
            // Dedup: find existing unread notification with matching key.
            NotificationRecord? record;
            // Deduplication applies only when the key is non-blank. The lookup is scoped to this
            // user, the key and the context store, and considers unread records only.
            if (!string.IsNullOrWhiteSpace(deduplicationKey)) {
                record = await _notificationStore.FindUnreadByDeduplicationKeyAsync(userId, deduplicationKey, contextStoreId);
            } else {
                record = null;
            }

            var now = DateTime.UtcNow;
            if (record == null) {
                record = new NotificationRecord {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    Type = type,
                    Priority = priority,
                    Title = title,
                    Message = message,
                    ContextJson = contextJson,
                    ContextStoreId = contextStoreId,
                    DeduplicationKey = deduplicationKey,
                    IsRead = false,
                    CreatedAt = now
                };
                await _notificationStore.CreateAsync(record);
            }
            else {
                // The existing record keeps its Id but is overwritten and marked unread, with
                // CreatedAt reset to now. Repeated events with the same key therefore leave one
                // unread record per user instead of piling up.
                record.Type = type;
                record.Priority = priority;
                record.Title = title;
                record.Message = message;
                record.ContextJson = contextJson;
                record.ContextStoreId = contextStoreId;
                record.DeduplicationKey = deduplicationKey;
                record.IsRead = false;
                record.CreatedAt = now;
                await _notificationStore.UpdateAsync(record);
            }

            // Counts persisted records. It is incremented before the push, so a failed push does
            // not lower the returned count.
            sent++;

            // Realtime push via WebSocket if user is connected.
            try {
                // A push failure is logged and swallowed, so the remaining recipients are still
                // processed.
                await SendRealtimeNotificationAsync(userId, record, context);
            }
            catch (Exception ex) {
                _traceLog.Warn<NotificationService>("Failed to send realtime notification to " + userId + ": " + ex.Message);
            }
        }

        return sent;
    }

    public async Task<int> NotifySubscribersAsync(
        string targetType,
        string targetId,
        string type,
        string title,
        string message,
        object? context,
        string? excludeUserId = null,
        string priority = NotificationPriorities.Normal,
        string? deduplicationKey = null,
        string? targetStoreId = null) {
        // From here on, the normalized type and id produced by NotificationTargetIdentity are used
        // instead of the raw arguments.
        var subjectIdentity = NotificationTargetIdentity.Create(targetType, targetId, targetStoreId);
        var normalizedTargetType = subjectIdentity.TargetType;
        var normalizedTargetId = subjectIdentity.TargetId;

        // Item notifications are delivered through the ancestor-aware path,
        // after its export filters are evaluated against the current contract
        // coordinate.
        if (normalizedTargetType == "item") {
            // An item that cannot be resolved yields 0. Otherwise the resolved row's store, id,
            // locale and version replace the caller's values.
            var itemRow = ResolveItem(targetStoreId, normalizedTargetId);
            return itemRow is null
                ? 0
                : await NotifyItemSubscribersAsync(
                    itemRow.StoreId, itemRow.ItemId, itemRow.Locale, itemRow.Version,
                    type, title, message, context, excludeUserId, priority, deduplicationKey);
        }

        // Target types with no default event types are treated as unsupported. A blank id also
        // returns 0 before any store is read.
        if (NotificationEventTypes.GetDefaultEventTypesForTarget(normalizedTargetType).Count == 0 || string.IsNullOrWhiteSpace(normalizedTargetId)) {
            return 0;
        }

        // Collect all subscribers.
        var subscriberIds = await _subscriptionStore.GetSubscribersAsync(normalizedTargetType, normalizedTargetId, eventType: type, unmutedOnly: true, targetStoreId: targetStoreId);

        // Exclusion is case-insensitive, so "Bob" excludes "bob".
        if (!string.IsNullOrWhiteSpace(excludeUserId)) {
            subscriberIds = subscriberIds
                .Where(u => !string.Equals(u, excludeUserId, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Check target read permission for each subscriber.
        var authorizedUsers = new List<string>();
        // Duplicates are collapsed before authorization so each account is checked only once.
        var recipientIds = subscriberIds.Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var candidateUserId in recipientIds) {
            try {
                // An exception for one candidate is caught below and only drops that candidate, so
                // the other candidates are still checked.
                var subject = _describeAccount(candidateUserId);
                if (subject is null) {
                    continue;
                }

                // Blank and duplicate role names are removed before they are passed to the target
                // checks.
                var roleNames = subject.RoleNames.Where(role => !string.IsNullOrWhiteSpace(role))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (await CanAccessTargetAsync(normalizedTargetType, normalizedTargetId, candidateUserId, subject.Email, roleNames, subject.IsAdministrator, targetStoreId)) {
                    authorizedUsers.Add(candidateUserId);
                }
            }
            catch (Exception ex) {
                _traceLog.Warn<NotificationService>("Notification target authorization failed for " + candidateUserId + ": " + ex.Message);
            }
        }

        // NotifyAsync removes duplicates again, but by now the list already has unique, authorized
        // ids.
        return await NotifyAsync(type, title, message, context, authorizedUsers, priority, deduplicationKey);
    }

    public async Task<bool> CanAccessTargetAsync(
        string targetType,
        string targetId,
        string userId,
        string? userEmail = null,
        IEnumerable<string>? roleNames = null,
        bool isAdministrator = false,
        string? targetStoreId = null) {
        // Type matching is trimmed and case-insensitive, so " Project " selects the "project"
        // branch. Ids are trimmed but keep their case.
        var normalizedTargetType = (targetType ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedTargetId = (targetId ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(normalizedTargetId) || string.IsNullOrWhiteSpace(userId)) {
            return false;
        }

        try {
            // The result is discarded; the call only validates the target. If it throws, the catch
            // below reports no access.
            NotificationTargetIdentity.Create(normalizedTargetType, normalizedTargetId, targetStoreId);

            switch (normalizedTargetType) {
                case "item":
                    var item = ResolveItem(targetStoreId, normalizedTargetId);
                    // Only an explicit true grants access. The row must also resolve, and the
                    // check uses the row's own locale and version.
                    return item is not null &&
                        ContractAccess.MayReadItemAs(item.StoreId, item.ItemId, item.Locale, item.Version, userId) == true;

                case "project":
                    // A non-GUID id or a missing task service factory denies access without
                    // calling any service.
                    if (!Guid.TryParse(normalizedTargetId, out var projectId) || _taskServiceFactory is null) {
                        return false;
                    }

                    var projectResult = await _taskServiceFactory()
                        .GetProjectAsync(projectId, userId, roleNames ?? Enumerable.Empty<string>());
                    // Access means the project lookup for this user and role set returned a
                    // project.
                    return projectResult?.Project is not null;

                case "review":
                    if (!Guid.TryParse(normalizedTargetId, out var reviewId) || _reviewStoreFactory is null) {
                        return false;
                    }

                    var reviewStore = _reviewStoreFactory();
                    var review = await reviewStore.GetReviewAsync(reviewId);
                    // Assignments are loaded only when the review exists; otherwise
                    // CanAccessReview receives null for both.
                    var assignments = review == null
                        ? null
                        : await reviewStore.GetAssignmentsAsync(reviewId);
                    return ReviewAuthorizationService.CanAccessReview(review, assignments, userId, userEmail, isAdministrator);

                case "agent-run":
                    if (!Guid.TryParse(normalizedTargetId, out var agentRunId) ||
                        _agentRepositoryFactory is null ||
                        _agentVisibilityServiceFactory is null) {
                        return false;
                    }

                    // A missing agent run denies access before the visibility service is created.
                    var agent = await _agentRepositoryFactory().GetAgentAsync(agentRunId, false, false);
                    if (agent is null) {
                        return false;
                    }

                    var accessLevel = await _agentVisibilityServiceFactory()
                        .GetAccessLevelAsync(agent, userId, roleNames ?? Enumerable.Empty<string>(), isAdministrator, null, null);
                    // This is an enum comparison, so View and every level ordered above it grant
                    // access.
                    return accessLevel >= AgentAccessLevel.View;

                default:
                    return false;
            }
        }
        catch (Exception ex) {
            // Every exception in any branch is logged and turned into false.
            _traceLog.Warn<NotificationService>($"Failed to authorize notification target {normalizedTargetType}/{normalizedTargetId} for {userId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Notify all subscribers who have permission to read an item state.
    /// Consults direct subscriptions, auto-subscriptions,
    /// and ancestor include-descendants subscriptions, while preserving the
    /// caller's store, copy, rendered version, and named-user grants.
    /// </summary>
    public Task<int> NotifyItemSubscribersAsync(
        ContentItemDescriptor item,
        string type,
        string title,
        string message,
        object? context,
        string? excludeUserId = null,
        string priority = NotificationPriorities.Normal,
        string? deduplicationKey = null,
        string? feedbackAuthor = null) => item is null
        ? Task.FromResult(0)
        : NotifyItemSubscribersAsync(
            item.StoreId, item.Id, item.LanguageName, item.Version,
            type, title, message, context, excludeUserId,
            priority, deduplicationKey, feedbackAuthor);

    /// <summary>
    /// Delegates with a null admitRecipient, so no caller predicate is applied.
    /// </summary>
    public Task<int> NotifyItemSubscribersAsync(
        string storeId,
        Guid itemId,
        string locale,
        int version,
        string type,
        string title,
        string message,
        object? context,
        string? excludeUserId = null,
        string priority = NotificationPriorities.Normal,
        string? deduplicationKey = null,
        string? feedbackAuthor = null) =>
        NotifyItemSubscribersAsync(storeId, itemId, locale, version,
            type, title, message, context, excludeUserId,
            priority, deduplicationKey, feedbackAuthor,
            admitRecipient: null);

    /// <summary>
    /// Notifies readers of an item state. When a feedback author is given,
    /// recipients are further limited by the feedback visibility policy.
    /// </summary>
    public async Task<int> NotifyItemSubscribersAsync(
        string storeId,
        Guid itemId,
        string locale,
        int version,
        string type,
        string title,
        string message,
        object? context,
        string? excludeUserId,
        string priority,
        string? deduplicationKey,
        string? feedbackAuthor,
        Func<string, Task<bool>>? admitRecipient) {
        // A blank store id returns 0 before the store list or subscriptions are read.
        if (string.IsNullOrWhiteSpace(storeId)) {
            return 0;
        }

        // A declared registration that is no longer listed cannot name an
        // honest audience. Without registered stores there is no finite surface
        // on which a subscriber could read the item.
        if (_stores is not null &&
            (_stores.Stores is null ||
             !_stores.Stores.Any(listed =>
                listed is not null && string.Equals(listed.Id, storeId, StringComparison.Ordinal)))) {
            return 0;
        }

        // Binding happens before the filter check, so the context later serialized and pushed
        // carries this store, item, locale and version.
        NotificationTargetIdentity.RequireStore(storeId);
        context = NotificationTargetIdentity.BindItemContext(context, storeId, itemId, locale, version);

        // A single filter hit suppresses the notification for every subscriber.
        if (ShouldSkipNotificationsForItem(storeId, itemId, locale, version)) {
            return 0;
        }

        // Guid.ToString() uses the hyphenated "D" form, the same form ReadAncestorIds emits.
        // Direct and ancestor lookups therefore compare ids in the same text format.
        var encodedItemId = itemId.ToString();
        var itemLanguage = locale;

        // Direct subscribers (explicit or auto).
        var direct = await _subscriptionStore.GetSubscribersAsync("item", encodedItemId, eventType: type, unmutedOnly: true, language: itemLanguage, targetStoreId: storeId);

        // Ancestor subscribers (include-descendants).
        var ancestorIds = ReadAncestorIds(storeId, itemId);

        // Ancestor lookups use the same event type, language and store filters as the direct
        // lookup.
        var ancestor = await _subscriptionStore.GetSubscribersForAncestorsAsync("item", ancestorIds, eventType: type, unmutedOnly: true, language: itemLanguage, targetStoreId: storeId);

        // A user subscribed both directly and through an ancestor receives one notification.
        var recipients = direct.Concat(ancestor)
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Exclude the actor from their own notifications.
        if (!string.IsNullOrWhiteSpace(excludeUserId)) {
            recipients = recipients
                .Where(u => !string.Equals(u, excludeUserId, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Read-permission filter: only notify users who can read the target item.
        var filtered = new List<string>();
        foreach (var recipient in recipients) {
            try {
                // Accounts that cannot be described are dropped before any permission call.
                var subject = _describeAccount(recipient);
                if (subject is null) {
                    continue;
                }
                // Read access is checked for this exact locale and version, not just for the item
                // id.
                if (ContractAccess.MayReadItemAs(storeId, itemId, locale, version, recipient) != true) {
                    continue;
                }
                // Feedback visibility applies only when an author is given. It combines the
                // administrator flag and the recipient's edit right on this item state.
                if (feedbackAuthor is not null &&
                    !FeedbackVisibilityPolicy.IsVisible(
                        subject.IsAdministrator,
                        ContractAccess.MayEditAs(storeId, itemId, locale, version, recipient) == true,
                        false,
                        feedbackAuthor,
                        recipient)) {
                    continue;
                }
                // The caller's predicate runs last, so it is only invoked for recipients who
                // already passed the read and feedback checks.
                if (admitRecipient is not null && !await admitRecipient(recipient).ConfigureAwait(false)) {
                    continue;
                }
                filtered.Add(recipient);
            }
            catch (Exception ex) {
                // A failing check drops that recipient only, and the loop continues.
                _traceLog.Warn<NotificationService>("Item read permission check failed for " + recipient + ": " + ex.Message);
            }
        }

        // The bound context is passed on, so stored and pushed notifications reference the item
        // coordinate.
        return await NotifyAsync(type, title, message, context, filtered, priority, deduplicationKey);
    }

    /// <summary>
    /// Resolves a notification target identifier to its item row. Only GUID
    /// targets denote item rows.
    /// </summary>
    internal ContractRow? ResolveItem(string? storeId, string targetId) {
        // Guid.Parse throws when the normalized target id is not a GUID.
        var typed = NotificationTargetIdentity.Create("item", targetId, storeId);
        var id = Guid.Parse(typed.TargetId);
        // The row is described with no locale or version. The Is check then passes the row's own
        // locale and a null version, so it confirms only the store and id match.
        var row = ContractRowReads.Describe(storeId, id, null, null);
        return row is not null && row.Is(storeId, id, row.Locale, null) ? row : null;
    }

    /// <summary>
    /// Reads ancestor identifiers through the declared hierarchy of the item.
    /// Cycles and empty identifiers end the consumed slice.
    /// </summary>
    internal IReadOnlyCollection<string> ReadAncestorIds(string storeId, Guid itemId) {
        var ancestors = new List<string>();
        IReadOnlyList<Guid>? hierarchy;
        // The hierarchy is read under the system subject so ancestor listing does not depend on
        // the current caller's rights. The scope ends right after the read.
        using (new ActingSubjectOverrideScope(SubscriptionMatching)) {
            hierarchy = ContractBrowseTree.AncestorIdsOf(storeId, itemId);
        }
        if (hierarchy is null) {
            return ancestors;
        }

        // Seeding with the item itself stops the walk if the item lists itself. For example,
        // ancestors A, B, A, C yield only A and B, and A, empty, C yields only A.
        var walked = new HashSet<Guid> { itemId };
        foreach (var ancestorId in hierarchy) {
            if (ancestorId == Guid.Empty || !walked.Add(ancestorId)) {
                break;
            }

            // Ids are emitted in the hyphenated "D" form to match the stored subscription targets.
            ancestors.Add(ancestorId.ToString("D"));
        }

        return ancestors;
    }

    private bool ShouldSkipNotificationsForItem(string storeId, Guid itemId, string locale, int version) {
        // Without filters nothing is skipped, and the item row is not read.
        if (!_itemFilters.Any())
            return false;

        // An empty item id, a missing row, or a row that does not match the coordinate counts as
        // skipped. A blank locale accepts whatever locale the row has.
        var row = itemId == Guid.Empty
            ? null
            : ContractRowReads.Describe(storeId, itemId, locale, version);
        if (row is null || !row.Is(storeId, itemId, string.IsNullOrWhiteSpace(locale) ? row.Locale : locale, version)) {
            return true;
        }

        // The coordinate is built from the row's values, so filters see the resolved locale and
        // place rather than the caller's arguments.
        var coordinate = new ExportItemCoordinate(
            row.StoreId, row.ItemId, row.Locale, row.Version, row.Place);

        // The first filter returning true suppresses the item. A throwing filter is logged and
        // ignored, so it neither suppresses the item nor stops later filters.
        foreach (var filter in _itemFilters)
            try {
                if (filter.ShouldSkipItem(coordinate))
                    return true;
            }
            catch (Exception ex) {
                _traceLog.Warn<NotificationService>("Item notification filter failed for " + (coordinate.Place ?? coordinate.ItemId.ToString()) + ": " + ex.Message);
            }

        return false;
    }

    private static Task SendRealtimeNotificationAsync(string userId, NotificationRecord record, object? context) {
        // A null priority falls back to Normal, and a default CreatedAt is replaced with the
        // current time. Context is the live object, not the stored JSON.
        var payload = new RealtimeNotificationPayload
        {
            Id = record.Id,
            NotificationType = record.Type,
            Priority = record.Priority ?? NotificationPriorities.Normal,
            Title = record.Title,
            Message = record.Message,
            Context = context,
            CreatedAt = record.CreatedAt == default ? DateTime.UtcNow : record.CreatedAt
        };

        // Reuse existing WebSocket infrastructure.
        Websockets.SendMessageToUser("user:notification", payload, userId);
        // The send call is synchronous here, so the returned task is already complete and any
        // exception surfaces to the caller's try block.
        return Task.CompletedTask;
    }

    // --- Notification Inbox Queries ---

    public Task<List<NotificationRecord>> GetNotificationsAsync(string userId, bool unreadOnly, int skip, int take) => _notificationStore.GetForUserAsync(userId, unreadOnly, skip, take);

    /// <summary>
    /// The count comes straight from the store, so records revived by deduplication are counted
    /// again as unread.
    /// </summary>
    public Task<int> GetUnreadCountAsync(string userId) => _notificationStore.GetUnreadCountAsync(userId);

    public Task<bool> MarkReadAsync(Guid notificationId, string userId) => _notificationStore.MarkReadAsync(notificationId, userId);

    public Task<int> MarkAllReadAsync(string userId) => _notificationStore.MarkAllReadAsync(userId);

    /// <summary>
    /// Subscriptions are deleted first. If that call throws, the user's notifications are left in
    /// place.
    /// </summary>
    public async Task ClearUserStateAsync(string userId) {
        await _subscriptionStore.DeleteForUserAsync(userId);
        await _notificationStore.DeleteForUserAsync(userId);
    }

    // --- Subscriptions ---

    public Task<NotificationSubscription> SubscribeAsync(string userId, string targetType, string targetId, bool includeDescendants = false, bool isAuto = false, string? language = null, IEnumerable<string>? eventTypes = null, string? targetStoreId = null) => _subscriptionStore.SubscribeAsync(userId, targetType, targetId, includeDescendants, isAuto, language, eventTypes, targetStoreId);

    public Task<bool> UnsubscribeAsync(string userId, string targetType, string targetId, string? targetStoreId = null) => _subscriptionStore.UnsubscribeAsync(userId, targetType, targetId, targetStoreId);

    public Task<bool> SetSubscriptionMutedAsync(string userId, string targetType, string targetId, bool isMuted, string? targetStoreId = null) => _subscriptionStore.SetMutedAsync(userId, targetType, targetId, isMuted, targetStoreId);

    /// <summary>
    /// Removes subscriptions for many targets of one type at once and returns the store's count.
    /// </summary>
    public Task<int> DeleteSubscriptionsByTargetIdsAsync(string targetType, IReadOnlyCollection<string> targetIds, string? targetStoreId = null) => _subscriptionStore.DeleteByTargetIdsAsync(targetType, targetIds, targetStoreId);

    public Task<List<NotificationSubscription>> GetUserSubscriptionsAsync(string userId) => _subscriptionStore.GetUserSubscriptionsAsync(userId);
}

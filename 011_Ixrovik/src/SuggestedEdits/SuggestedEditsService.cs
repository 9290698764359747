/*
 * Manages suggested edits attached to one exact page coordinate: store, item id, language and
 * version. Each write first resolves that coordinate and checks the edit's scope and read access.
 * The store call follows. When something is saved or removed, a message goes to the page's
 * editors, and subscribers are notified if a notification service was supplied. Read methods run
 * store rows through PersonReadPrefetch. The list methods also drop rows whose page or target the
 * ambient user cannot read, or that FeedbackVisibilityPolicy hides, and copy the resolved page and
 * target names onto the rows they keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Security;
using Ixrovik.Notifications;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Services;
using Ixrovik.Security;

namespace Ixrovik.SuggestedEdits
{
    public class SuggestedEditsService
    {
        private readonly SuggestedEditsStore _suggestedEditsStore;
        private readonly CommentsStore _commentsStore;
        private readonly EventBroadcaster _eventBroadcaster;
        /// <summary>
        /// Optional; when null, saves and deletes still broadcast but send no subscriber
        /// notifications.
        /// </summary>
        private readonly INotificationService? _notificationService;

        /// <summary>
        /// Default row limit passed to the store by GetSuggestedEditsForSubtreeAsync.
        /// </summary>
        public const int SubtreeFeedbackTake = 1000;

        public SuggestedEditsService(
            SuggestedEditsStore suggestedEditsStore,
            CommentsStore commentsStore,
            EventBroadcaster eventBroadcaster,
            INotificationService? notificationService = null)
        {
            _suggestedEditsStore = suggestedEditsStore;
            _commentsStore = commentsStore;
            _eventBroadcaster = eventBroadcaster;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Maps a resolved page row to the descriptor that addresses broadcasts; the item id is
        /// sent as a string.
        /// </summary>
        private static ItemDescriptor ToBroadcastDescriptor(ContractRow item)
        {
            return new ItemDescriptor { Id = item.ItemId.ToString(), Name = item.Name, Path = item.Place, Version = item.Version, Language = item.Locale, Database = item.StoreId };
        }

        /// <summary>
        /// Create and update both send the same "suggested-edit-updated" message type, carrying the
        /// page coordinate and the suggestion id.
        /// </summary>
        private void BroadcastSuggestedEditsUpdated(ContractRow mainItem, SuggestedEdit suggestedEdit)
        {
            _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(mainItem), new Message { Type = "suggested-edit-updated", Payload = CreateFeedbackInvalidation(mainItem, suggestedEdit.Id) });
        }

        /// <summary>
        /// Passes the expected timestamp, status, actor and ownership flag to the store, which
        /// decides whether the update applies. Broadcasts and notifications follow only when it
        /// reports a change, so a false result causes no side effects here.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> TryUpdateSuggestedEditAsync(string mainItemStore, Guid mainItemId, string mainItemLanguage, int mainItemVersion, SuggestedEdit edit, DateTime expectedUpdated, string expectedStatus, string actor, bool canOverrideOwnership)
        {
            // Runs before any store call; an unresolved coordinate throws
            // InvalidOperationException and a scope or access mismatch throws from
            // RequireEditScope.
            var mainItem = RequireMainItem(mainItemStore, mainItemId, mainItemLanguage, mainItemVersion);
            RequireEditScope(edit, mainItem);
            var changed = await _suggestedEditsStore.TryUpdateSuggestedEditAsync(edit, expectedUpdated, expectedStatus, actor, canOverrideOwnership);
            if (changed) AfterSuggestedEditSaved(mainItem, edit);
            return changed;
        }

        /// <summary>
        /// Same guard-then-save flow as the update, without the expected-state arguments.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> TryCreateSuggestedEditAsync(string mainItemStore, Guid mainItemId, string mainItemLanguage, int mainItemVersion, SuggestedEdit edit)
        {
            var mainItem = RequireMainItem(mainItemStore, mainItemId, mainItemLanguage, mainItemVersion);
            RequireEditScope(edit, mainItem);
            var changed = await _suggestedEditsStore.TryCreateSuggestedEditAsync(edit);
            if (changed) AfterSuggestedEditSaved(mainItem, edit);
            return changed;
        }

        /// <summary>
        /// All four coordinate parts must resolve to a row; a null from Resolve becomes an
        /// InvalidOperationException.
        /// </summary>
        private ContractRow RequireMainItem(string mainItemStore, Guid mainItemId, string mainItemLanguage, int mainItemVersion)
        {
            return SuggestedEditIdentity.Resolve(mainItemStore, mainItemId, mainItemLanguage, mainItemVersion)
                ?? throw new InvalidOperationException("The exact suggestion page coordinate could not be resolved.");
        }

        /// <summary>
        /// Broadcast comes first, then the notification. The author display name falls back to the
        /// author and then to "Someone", and the place falls back to the page name. The key
        /// "feedback:suggestion:{id}" is built from the suggestion id.
        /// </summary>
        private void AfterSuggestedEditSaved(ContractRow mainItem, SuggestedEdit edit)
        {
            BroadcastSuggestedEditsUpdated(mainItem, edit);
            if (_notificationService != null)
            {
                _notificationService.NotifyItemSubscribersAsync(
                    mainItem.StoreId,
                    mainItem.ItemId,
                    mainItem.Locale,
                    mainItem.Version,
                    "feedback",
                    $"Suggestion updated: {mainItem.Name}",
                    $"{edit.AuthorDisplayName ?? edit.Author ?? "Someone"} updated feedback on {mainItem.Place ?? mainItem.Name}",
                    new ItemFeedbackSuggestionNotificationContext
                    {
                        TargetType = "item",
                        ContextStoreId = mainItem.StoreId,
                        TargetId = mainItem.ItemId.ToString(),
                        ItemId = mainItem.ItemId.ToString(),
                        ItemPath = mainItem.Place,
                        Language = mainItem.Locale,
                        Version = mainItem.Version,
                        FeedbackType = "suggestion",
                        SuggestedEditId = edit.Id.ToString(),
                    },
                    ContentSubjects.DescribeAmbient()?.UserName,
                    "normal",
                    $"feedback:suggestion:{edit.Id}",
                    edit.Author);
            }
        }

        /// <summary>
        /// The version may be null here, unlike the write methods. Store rows are materialized to a
        /// list before the prefetch step.
        /// </summary>
        public async System.Threading.Tasks.Task<List<SuggestedEdit>> GetSuggestedEditsByMainItemAsync(string mainItemStore, Guid mainItemId, string mainItemLanguage, int? mainItemVersion, Guid? reviewId = null)
        {
            return await PersonReadPrefetch.StoredAsync((await _suggestedEditsStore.GetSuggestedEditsByMainItemAsync(mainItemStore, mainItemId, mainItemLanguage, mainItemVersion, reviewId)).ToList(), default);
        }

        public async System.Threading.Tasks.Task DeleteSuggestedEditAsync(string mainItemStore, Guid mainItemId, string mainItemLanguage, int mainItemVersion, Guid id)
        {
            var mainItem = RequireMainItem(mainItemStore, mainItemId, mainItemLanguage, mainItemVersion);
            // The suggestion is loaded by id and checked against the resolved page before anything
            // is deleted.
            var edit = await PersonReadPrefetch.StoredAsync(await _suggestedEditsStore.GetSuggestedEditByIdAsync(id), default);
            RequireEditScope(edit, mainItem);
            // Comments attached to the suggestion are removed before the suggestion itself.
            await _commentsStore.DeleteCommentsBySuggestedEditIdAsync(edit);
            await _suggestedEditsStore.DeleteSuggestedEditAsync(edit);


            // The deletion message uses the id argument rather than a field of the loaded edit.
            _eventBroadcaster.SendMessageToPageEditors(ToBroadcastDescriptor(mainItem), new Message { Type = "suggested-edit-deleted", Payload = CreateFeedbackInvalidation(mainItem, id) });

            if (_notificationService != null && edit != null)
            {
                _notificationService.NotifyItemSubscribersAsync(
                    mainItem.StoreId,
                    mainItem.ItemId,
                    mainItem.Locale,
                    mainItem.Version,
                    "feedback",
                    $"Suggestion removed: {mainItem.Name}",
                    $"Feedback was removed from {mainItem.Place ?? mainItem.Name}",
                    new ItemFeedbackSuggestionNotificationContext
                    {
                        TargetType = "item",
                        TargetId = mainItem.ItemId.ToString(),
                        ItemId = mainItem.ItemId.ToString(),
                        ItemPath = mainItem.Place,
                        Language = mainItem.Locale,
                        Version = mainItem.Version,
                        FeedbackType = "suggestion",
                        SuggestedEditId = id.ToString(),
                    },
                    ContentSubjects.DescribeAmbient()?.UserName,
                    "normal",
                    $"feedback:suggestion:{id}",
                    edit.Author);
            }
        }

        public async System.Threading.Tasks.Task<SuggestedEdit?> GetSuggestedEditByIdAsync(Guid id)
        {
            return await PersonReadPrefetch.StoredAsync(await _suggestedEditsStore.GetSuggestedEditByIdAsync(id), default);
        }

        /// <summary>
        /// Asks the store for up to three times take rows and returns at most take after filtering.
        /// For example, take 10 scans up to 30 rows and stops at the tenth kept row.
        /// </summary>
        public async System.Threading.Tasks.Task<List<SuggestedEdit>> GetLatestSuggestedEditsAsync(DateTime since, int take, string? language = null, string? userName = null)
        {
            var results = await PersonReadPrefetch.StoredAsync(await _suggestedEditsStore.GetLatestSuggestedEditsAsync(since, take * 3), default);
            var filtered = new List<SuggestedEdit>();
            var user = ContentSubjects.DescribeAmbient();
            // An explicit non-blank userName wins; otherwise the ambient user's name is used, and
            // it is null when there is no ambient user.
            userName = !string.IsNullOrWhiteSpace(userName) ? userName : user?.UserName;

            foreach (var item in results)
            {
                // A null or blank language means no filter. Otherwise the match is ordinal, so it
                // is case-sensitive.
                if (!string.IsNullOrWhiteSpace(language) && !string.Equals(item.MainItemLanguage, language, StringComparison.Ordinal)) continue;

                // Rows that are not qualified skip page resolution and are kept only when
                // CanReadLegacyAudit allows them; they still count toward take.
                if (!SuggestedEditIdentity.IsQualified(item))
                {
                    if (SuggestedEditIdentity.CanReadLegacyAudit(item, userName, user?.IsAdministrator ?? false))
                        filtered.Add(item);
                    if (filtered.Count >= take) break;
                    continue;
                }
                var mainItemRow = SuggestedEditIdentity.Resolve(item.MainItemStore, item.MainItemId, item.MainItemLanguage, item.MainItemVersion);
                // Precedence groups this as user == null || (!IsAdministrator && !Read).
                // Administrators skip the page read check, but a missing page or ambient user
                // always drops the row.
                if (mainItemRow == null || user == null || !user.IsAdministrator && !Can(mainItemRow, ContentAccessRight.Read)) continue;
                // The second argument is whether the user may edit the page, and the last two
                // compare the row's author with the resolved userName.
                if (!FeedbackVisibilityPolicy.IsVisible(
                        user.IsAdministrator,
                        Can(mainItemRow, ContentAccessRight.Write),
                        false,
                        item.Author,
                        userName)) continue;

                var target = SuggestedEditIdentity.Resolve(item.TargetStore, item.ItemId, item.ItemLanguage, item.ItemVersion);
                // The target read check applies to administrators too.
                if (target == null || !Can(target, ContentAccessRight.Read)) continue;
                if (target != null) item.ItemName = target.Name;
                // Names are copied onto the returned row objects.
                item.MainItemName = mainItemRow.Name;
                filtered.Add(item);
                if (filtered.Count >= take) break;
            }

            return filtered;
        }

        /// <summary>
        /// Checks writability first, then requires all four page coordinates of the edit to equal
        /// the resolved page, throwing ArgumentException on any difference. Finally it resolves the
        /// target and throws UnauthorizedAccessException unless both page and target are readable.
        /// </summary>
        private void RequireEditScope(SuggestedEdit edit, ContractRow page)
        {
            SuggestedEditIdentity.RequireWritable(edit);
            if (edit.MainItemStore != page.StoreId || edit.MainItemId != page.ItemId || edit.MainItemLanguage != page.Locale || edit.MainItemVersion != page.Version)
                throw new ArgumentException("Suggestion page scope does not match the authorized page.");
            var target = SuggestedEditIdentity.Resolve(edit.TargetStore, edit.ItemId, edit.ItemLanguage, edit.ItemVersion);
            if (target == null || !Can(page, ContentAccessRight.Read) || !Can(target, ContentAccessRight.Read))
                throw new UnauthorizedAccessException("Suggestion page and target must both be readable.");
        }

        /// <summary>
        /// A null answer from ContractAccess counts as false through GetValueOrDefault. Any right
        /// other than Read or Write throws ArgumentOutOfRangeException.
        /// </summary>
        private static bool Can(ContractRow item, ContentAccessRight right) => right switch
        {
            ContentAccessRight.Read => ContractAccess.MayReadAt(item.StoreId, item.ItemId, item.Locale, item.Version, null).GetValueOrDefault(),
            ContentAccessRight.Write => ContractAccess.MayEdit(item.StoreId, item.ItemId, item.Locale, item.Version, null).GetValueOrDefault(),
            _ => throw new ArgumentOutOfRangeException(nameof(right), right, "Suggested edits ask Read and Write only."),
        };
        
        /// <summary>
        /// Returns an empty list when there is no ambient user or no scopes. Here take limits the
        /// store query only; the filtered result can be shorter.
        /// </summary>
        public async System.Threading.Tasks.Task<List<SuggestedEdit>> GetSuggestedEditsForSubtreeAsync(
            IReadOnlyList<CollectionItem> scopes,
            string? userName = null,
            int take = SubtreeFeedbackTake)
        {
            var result = new List<SuggestedEdit>();
            var user = ContentSubjects.DescribeAmbient();
            if (user == null || scopes == null || scopes.Count == 0) return result;
            // Same name fallback as GetLatestSuggestedEditsAsync, except this method has already
            // returned when there is no ambient user.
            userName = string.IsNullOrWhiteSpace(userName) ? user.UserName : userName;

            var rows = await PersonReadPrefetch.StoredAsync((await _suggestedEditsStore.GetSuggestedEditsForScopesAsync(scopes, take)).ToList(), default);

            foreach (var se in rows)
            {
                // Unlike GetLatestSuggestedEditsAsync, rows that are not qualified are always
                // dropped here.
                if (!SuggestedEditIdentity.IsQualified(se)) continue;
                var mainItem = SuggestedEditIdentity.Resolve(se.MainItemStore, se.MainItemId, se.MainItemLanguage, se.MainItemVersion);
                // Administrators bypass only the page read check; the target read check below
                // still applies to them.
                if (mainItem == null || !user.IsAdministrator && !Can(mainItem, ContentAccessRight.Read)) continue;
                if (!FeedbackVisibilityPolicy.IsVisible(
                        user.IsAdministrator,
                        Can(mainItem, ContentAccessRight.Write),
                        false,
                        se.Author,
                        userName)) continue;

                var target = SuggestedEditIdentity.Resolve(se.TargetStore, se.ItemId, se.ItemLanguage, se.ItemVersion);
                if (target == null || !Can(target, ContentAccessRight.Read)) continue;
                se.ItemName = target.Name;
                se.MainItemName = mainItem.Name;
                result.Add(se);
            }

            return result;
        }

        /// <summary>
        /// Builds the message payload: the page's four coordinate parts plus the id of the
        /// suggestion that changed.
        /// </summary>
        private static FeedbackInvalidationPayload CreateFeedbackInvalidation(ContractRow mainItem, Guid feedbackId)
        {
            return new FeedbackInvalidationPayload
            {
                MainItemId = mainItem.ItemId,
                MainItemStore = mainItem.StoreId,
                MainItemLanguage = mainItem.Locale,
                MainItemVersion = mainItem.Version,
                FeedbackId = feedbackId,
            };
        }
    }


}

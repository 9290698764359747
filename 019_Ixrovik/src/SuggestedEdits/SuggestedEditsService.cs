/*
 * Sits between the controller and SuggestedEditsStore. It persists and queries suggested edits,
 * then tells open page editors about changes and, when a notification service is present, notifies
 * the main item's subscribers. Writes follow a fixed order: store first, then broadcast, then
 * notify. The recent-edits query filters the stored rows by language and read access and fills in
 * current item names.
 */
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Operations;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Security.Accounts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Ixrovik.SuggestedEdits
{
    public class SuggestedEditsService
    {
        private readonly SuggestedEditsStore _suggestedEditsStore;
        private readonly EventBroadcaster _eventBroadcaster;
        /// <summary>
        /// Optional: when it is not supplied it stays null, and no subscriber notifications are
        /// sent.
        /// </summary>
        private readonly INotificationService _notificationService;

        public SuggestedEditsService(SuggestedEditsStore suggestedEditsStore, EventBroadcaster eventBroadcaster, INotificationService notificationService = null)
        {
            _suggestedEditsStore = suggestedEditsStore;
            _eventBroadcaster = eventBroadcaster;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Sends the whole edit to the page editors of the main item under the
        /// "suggested-edit-updated" type.
        /// </summary>
        private void BroadcastSuggestedEditsUpdated(Item mainItem, SuggestedEdit suggestedEdit)
        {
            _eventBroadcaster.SendMessageToPageEditors(new ItemDescriptor(mainItem), new Message()
            {
                Type = "suggested-edit-updated",
                Payload = new SuggestedEditPayload()
                {
                    SuggestedEdit = suggestedEdit
                }
            });
        }

        public async Task CreateOrUpdateSuggestedEditAsync(Item mainItem, SuggestedEdit edit)
        {
            // The edit is written before the broadcast, so anyone reacting to the message can
            // already read it back from the store.
            await _suggestedEditsStore.CreateOrUpdateSuggestedEditAsync(edit);
            BroadcastSuggestedEditsUpdated(mainItem, edit);

            // The author shown falls back from AuthorDisplayName to Author to "Someone". The final
            // key "feedback:suggestion:{id}" is built the same way in DeleteSuggestedEditAsync, so
            // both notifications are keyed to one suggestion.
            if (_notificationService != null)
                _notificationService.NotifyItemSubscribersAsync(
                    mainItem, "feedback",
                    $"Suggestion updated: {mainItem.Name}",
                    $"{edit.AuthorDisplayName ?? edit.Author ?? "Someone"} updated feedback on {mainItem.Paths?.Path ?? mainItem.Name}",
                    new
                    {
                        Kind = "item",
                        Id = mainItem.ID.Guid.ToString(),
                        ItemId = mainItem.ID.Guid.ToString(),
                        ItemPath = mainItem.Paths?.Path,
                        Language = mainItem.Language?.Name,
                        EntityType = "suggestion",
                        EntityId = edit.Id.ToString()
                    },
                    Context.User?.Name, "normal",
                    $"feedback:suggestion:{edit.Id}");
        }

        public async Task<List<SuggestedEdit>> GetSuggestedEditsByMainItemAsync(Item mainItem, Guid? reviewId = null)
        {
            // Matches on the main item's GUID, language name and version number, so edits on other
            // versions of the same item are excluded.
            var edits = (await _suggestedEditsStore.GetSuggestedEditsByMainItemAsync(mainItem.ID.Guid, mainItem.Language.Name, mainItem.Version.Number, reviewId)).ToList();
            return edits;
        }

        public async Task DeleteSuggestedEditAsync(Item mainItem, Guid id)
        {
            await _suggestedEditsStore.DeleteSuggestedEditAsync(id);
            // The deleted broadcast carries only the Id, because the edit no longer exists in the
            // store.
            _eventBroadcaster.SendMessageToPageEditors(new ItemDescriptor(mainItem), new Message()
            {
                Type = "suggested-edit-deleted",
                Payload = new SuggestedEditDeletedPayload() { Id = id }
            });

            if (_notificationService != null)
                _notificationService.NotifyItemSubscribersAsync(
                    mainItem, "feedback",
                    $"Suggestion removed: {mainItem.Name}",
                    $"Feedback was removed from {mainItem.Paths?.Path ?? mainItem.Name}",
                    new
                    {
                        Kind = "item",
                        Id = mainItem.ID.Guid.ToString(),
                        ItemId = mainItem.ID.Guid.ToString(),
                        ItemPath = mainItem.Paths?.Path,
                        Language = mainItem.Language?.Name,
                        EntityType = "suggestion",
                        EntityId = id.ToString()
                    },
                    Context.User?.Name, "normal",
                    $"feedback:suggestion:{id}");
        }

        public async Task<SuggestedEdit> GetSuggestedEditByIdAsync(Guid id)
        {
            var edit = await _suggestedEditsStore.GetSuggestedEditByIdAsync(id);
            return edit;
        }

        public async Task<List<SuggestedEdit>> GetLatestSuggestedEditsAsync(DateTime since, int take, string language = null)
        {
            // Fetches three times the requested count because entries are later dropped for
            // language, missing items or read access. For example, take 50 reads up to 150 rows
            // and stops once 50 are accepted; the result can still hold fewer than take.
            var latest = await _suggestedEditsStore.GetLatestSuggestedEditsAsync(since, take * 3);

            var result = new List<SuggestedEdit>();
            foreach (var edit in latest)
            {
                // A blank language means no filter, and matching ignores case, so "EN" matches
                // "en".
                if (!string.IsNullOrWhiteSpace(language) &&
                    !string.Equals(edit.MainItemLanguage, language, StringComparison.OrdinalIgnoreCase))
                    continue;
                var db = Factory.GetDatabase("master");
                var mainItem = db.GetItem(edit.MainItemId.ToString(), Language.Parse(edit.MainItemLanguage), Sitecore.Data.Version.Parse(edit.MainItemVersion));
                if (mainItem == null)
                    continue;
                // Administrators skip the read check, while other users see only main items they
                // can read.
                if (!Context.User.IsAdministrator && !mainItem.Access.CanRead())
                    continue;

                // ItemName is refreshed only when the item still exists, otherwise the stored name
                // is kept. MainItemName is always refreshed from the resolved item.
                var item = db.GetItem(edit.ItemId.ToString(), mainItem.Language);
                if (item != null)
                    edit.ItemName = item.Name;
                edit.MainItemName = mainItem.Name;
                result.Add(edit);

                if (result.Count >= take)
                    break;
            }

            return result;
        }
    }
}

/*
 * Persists review comments through CommentsStore and enriches them with names looked up in the
 * Sitecore master database. The enrichment covers the field, item and main item names of a
 * comment, and the name, path and template of each related item. After writes it pushes a
 * "comment-updated" or "comment-deleted" message to page editors of the comment's main item via
 * EventBroadcaster. Create/update and delete also notify the main item's "feedback" subscribers
 * when a notification service was supplied. A comment language of "*" is resolved as "en" wherever
 * a main item is looked up. Names stay unset when the referenced item cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Links;
using Sitecore.Globalization;
using Sitecore.Workflows;
using Sitecore.Data.Fields;

namespace Ixrovik.Reviews
{
    public class CommentsService
    {
        /// <summary>
        /// Label/colour pair produced by GetAvailableTags from the configured tag items.
        /// </summary>
        public class CommentTag
        {
            public string Label { get; set; }
            public string Color { get; set; }

        }

        private readonly CommentsStore _commentsStore;
        private readonly EventBroadcaster _eventBroadcaster;
        /// <summary>
        /// Resolved once in the constructor and shared by all methods except
        /// GetCommentsForMainItemAsync, which fetches the database itself.
        /// </summary>
        private readonly Database _masterDb;
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// Optional; when null, create/update and delete skip subscriber notifications entirely.
        /// </summary>
        private readonly Notifications.INotificationService _notificationService;

        public CommentsService(CommentsStore commentsStore, EventBroadcaster eventBroadcaster, IxrovikSettings ixrovikSettings, Notifications.INotificationService notificationService = null)
        {
            _commentsStore = commentsStore;
            _eventBroadcaster = eventBroadcaster;
            _masterDb = Database.GetDatabase("master");
            _ixrovikSettings = ixrovikSettings;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Steps run in a fixed order: store write, related items, tags, name lookup, broadcast,
        /// notify. The names are filled after saving, so only the broadcast payload and the
        /// caller's object carry them.
        /// </summary>
        public async Task CreateOrUpdateCommentAsync(Item mainItem, Comment comment)
        {
            await _commentsStore.CreateOrUpdateCommentAsync(comment);

            // Handle related items separately
            if (comment.RelatedItems?.Any() == true)
            {
                // Populate related item details before saving
                foreach (var relatedItem in comment.RelatedItems)
                {
                    // Fills name, path and template before the save so those values are part of
                    // what is passed to the store.
                    PopulateRelatedItemInfo(relatedItem, _masterDb);
                }
                // Only reached when the list has at least one entry; an empty list skips this
                // call.
                await _commentsStore.UpdateCommentRelatedItemsAsync(comment.Id, comment.RelatedItems, comment.Author);
            }

            // Handle tags
            if (comment.RelatedItems != null)
            {
                // Runs whenever RelatedItems is non-null, including an empty list, unlike the
                // related-item block above.
                await _commentsStore.UpdateCommentTagsAsync(comment.Id, comment.RelatedItems, comment.Author);
            }

            AddNamesToComment(comment, _masterDb);

            _eventBroadcaster.SendMessageToPageEditors(new ItemDescriptor(mainItem), new Message
            {
                Type = "comment-updated",
                Payload = new Ixrovik.Models.CommentPayload { Comment = comment }
            });

            // Notify subscribers
            if (_notificationService != null)
            {
                // Unresolving leaves IsResolved false, so it is reported as "Comment updated" too.
                string action = comment.IsResolved ? "Comment resolved" : "Comment updated";
                // The dedup key depends only on the comment id, so update and delete notifications
                // for one comment share the same key.
                await _notificationService.NotifyItemSubscribersAsync(mainItem, "feedback",
                    $"{action}: {mainItem.Name}",
                    $"{comment.AuthorDisplayName ?? comment.Author ?? "Someone"} updated feedback on {mainItem.Paths?.Path ?? mainItem.Name}",
                    new
                    {
                        type = "item",
                        id = mainItem.ID.Guid.ToString(),
                        itemId = mainItem.ID.Guid.ToString(),
                        path = mainItem.Paths?.Path,
                        language = mainItem.Language?.Name,
                        targetType = "comment",
                        targetId = comment.Id.ToString()
                    },
                    Sitecore.Context.User?.Name,
                    dedupKey: $"feedback:comment:{comment.Id}");
            }
        }

        /// <summary>
        /// Fills FieldName, ItemName and MainItemName in place. ItemName is looked up without a
        /// version, while MainItemName uses the comment's language and version.
        /// </summary>
        private static void AddNamesToComment(Comment comment, Database masterDb)
        {
            // Populate field name if we have FieldId
            if (comment.FieldId.HasValue)
            {
                // Skipped when FieldId is null; if the field item is missing, FieldName keeps
                // whatever value it had.
                var fieldItem = masterDb.GetItem(ID.Parse(comment.FieldId));
                if (fieldItem != null)
                    comment.FieldName = fieldItem.Name;
            }

            // Populate item name
            var language = comment.Language == "*"? Language.Parse("en") : Language.Parse(comment.Language);

            // Example: Language "*" with ItemId X looks up X in "en" at its default version.
            var defaultItem = masterDb.GetItem(ID.Parse(comment.ItemId), language);
            if (defaultItem != null)
                comment.ItemName = defaultItem.Name;

            // Populate main item name
            var mainItem = masterDb.GetItem(ID.Parse(comment.MainItemId), language, Sitecore.Data.Version.Parse(comment.Version));
            if (mainItem != null)
                comment.MainItemName = mainItem.Name;
        }

        /// <summary>
        /// Looks the item up without language or version; a missing item leaves all three fields
        /// unchanged.
        /// </summary>
        private static void PopulateRelatedItemInfo(CommentRelatedItem relatedItem, Database masterDb)
        {
            var item = masterDb.GetItem(ID.Parse(relatedItem.ItemId));
            if (item != null)
            {
                relatedItem.ItemName = item.Name;
                relatedItem.ItemPath = item.Paths.FullPath;
                relatedItem.TemplateName = item.TemplateName;
            }
        }

        /// <summary>
        /// Queries by the main item's ID, language name and version number, forwarding reviewId and
        /// the share flag to the store.
        /// </summary>
        public async Task<List<Comment>> GetCommentsForMainItemAsync(Item mainItem, Guid? reviewId = null, bool shareCommentsAndSuggestions = false)
        {
            var masterDb = Database.GetDatabase("master");
            var comments = (await _commentsStore.GetCommentsByMainItemIdAndLanguageWithRelatedItemsAsync(mainItem.ID.Guid, mainItem.Language.Name, mainItem.Version.Number, reviewId, shareCommentsAndSuggestions)).ToList();

            // Populate names for all comments and their related items
            foreach (var comment in comments)
            {
                // The inner loop below assumes each returned comment has a non-null RelatedItems
                // list.
                AddNamesToComment(comment, masterDb);

                // Load all related items for this comment
                foreach (var relatedItem in comment.RelatedItems)
                {
                    PopulateRelatedItemInfo(relatedItem, masterDb);
                }
            }
            return comments;
        }

        public async Task<List<Comment>> GetLatestCommentsAsync(DateTime since, int take, string language = null)
        {
            // Over-fetches three times the requested count to leave room for comments dropped by
            // the filters below. Example: take 50 reads up to 150 rows. If more than 100 of them
            // are filtered out, fewer than 50 are returned.
            var latest = (await _commentsStore.GetLatestCommentsAsync(since, take * 3)).ToList();
            var result = new List<Comment>();
            // The language filter compares the raw stored value, so "*" comments pass only when no
            // language is given or "*" itself is requested.
            foreach (var comment in latest)
            {
                // Filter by optional language (comment.Language matches 'en', 'da', etc.)
                if (!string.IsNullOrWhiteSpace(language) && !string.Equals(comment.Language, language, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Validate the referenced item exists and user can read
                var languageToFetch = comment.Language == "*" ? Language.Parse("en") : Language.Parse(comment.Language);
                // Comments whose main item version or language no longer exists are skipped.
                var mainItem = _masterDb.GetItem(ID.Parse(comment.MainItemId), languageToFetch, Sitecore.Data.Version.Parse(comment.Version));
                if (mainItem == null) continue;

                // Administrators bypass the read check; everyone else sees only comments on items
                // they can read.
                if (!Sitecore.Context.User.IsAdministrator && !mainItem.Access.CanRead())
                    continue;

                AddNamesToComment(comment, _masterDb);
                result.Add(comment);
                // Stops as soon as take comments are kept, so later rows are neither looked up nor
                // enriched.
                if (result.Count >= take) break;
            }

            return result;
        }

        public async Task<Comment> GetCommentByIdAsync(Guid commentId)
        {
            var comment = await _commentsStore.GetCommentByIdAsync(commentId);
            return comment;
        }

        /// <summary>
        /// Deletes first, then broadcasts and notifies, so listeners act after the store has
        /// removed the comment.
        /// </summary>
        public async Task DeleteCommentAsync(Item mainItem, Guid commentId)
        {
            await _commentsStore.DeleteCommentAsync(commentId);

            _eventBroadcaster.SendMessageToPageEditors(new ItemDescriptor(mainItem), new Message
            {
                Type = "comment-deleted",
                Payload = new Ixrovik.Models.CommentDeletedPayload { CommentId = commentId }
            });

            // Notify subscribers
            if (_notificationService != null)
            {
                await _notificationService.NotifyItemSubscribersAsync(mainItem, "feedback",
                    $"Comment removed: {mainItem.Name}",
                    $"Feedback was removed from {mainItem.Paths?.Path ?? mainItem.Name}",
                    new
                    {
                        type = "item",
                        id = mainItem.ID.Guid.ToString(),
                        itemId = mainItem.ID.Guid.ToString(),
                        path = mainItem.Paths?.Path,
                        language = mainItem.Language?.Name,
                        targetType = "comment",
                        targetId = commentId.ToString()
                    },
                    Sitecore.Context.User?.Name,
                    dedupKey: $"feedback:comment:{commentId}");
            }
        }

        /// <summary>
        /// Each tag's label falls back to the tag item's name and its colour to the grey "#6b7280"
        /// when the field is empty.
        /// </summary>
        public IEnumerable<CommentTag> GetAvailableTags(Item contextItem)
        {
            var tagItems = _ixrovikSettings.GetCommentsTags(contextItem);
            var tags = new List<CommentTag>();

            foreach (var tagItem in tagItems)
            {
                var label = tagItem["Label"];
                if (string.IsNullOrEmpty(label))
                    label = tagItem.Name;

                var color = tagItem["Color"];
                if (string.IsNullOrEmpty(color))
                    color = "#6b7280";

                tags.Add(new CommentTag
                {
                    Label = label,
                    Color = color
                });
            }

            return tags;
        }

        public async Task<List<Comment>> GetCommentsByRelatedItemAsync(Item item)
        {
            // Returns comments linked to this item as a related item, enriched the same way as
            // GetCommentsForMainItemAsync.
            var comments = await _commentsStore.GetCommentsByRelatedItemAsync(item.ID.Guid);

            // Populate names for all comments and their related items
            foreach (var comment in comments)
            {
                AddNamesToComment(comment, _masterDb);

                // Load all related items for this comment
                foreach (var relatedItem in comment.RelatedItems)
                {
                    PopulateRelatedItemInfo(relatedItem, _masterDb);
                }
            }

            return comments;
        }

        /// <summary>
        /// Silently returns when the comment does not exist or the item is already linked.
        /// Otherwise it appends a new entry stamped with createdBy and UTC time and saves the whole
        /// list back.
        /// </summary>
        public async Task AddRelatedItemToCommentAsync(Guid commentId, Guid itemId, string createdBy)
        {
            var comment = await _commentsStore.GetCommentByIdAsync(commentId);
            if (comment == null) return;

            // Get existing related items
            comment.RelatedItems = await _commentsStore.GetCommentRelatedItemsAsync(commentId);

            // Check if already exists
            if (comment.RelatedItems.Any(ri => ri.ItemId == itemId))
                return;

            // Add new related item
            var newRelatedItem = new CommentRelatedItem
            {
                ItemId = itemId,
                Created = DateTime.UtcNow,
                CreatedBy = createdBy
            };

            // Added before the save so the complete list, not just the new entry, is passed to the
            // store.
            comment.RelatedItems.Add(newRelatedItem);

            // Save the related items
            await _commentsStore.UpdateCommentRelatedItemsAsync(commentId, comment.RelatedItems, createdBy);

            // Populate the new related item info before returning
            PopulateRelatedItemInfo(newRelatedItem, _masterDb);

            // Send message to notify other tabs about the comment update
            var mainItemLanguage = comment.Language == "*" ? Language.Parse("en") : Language.Parse(comment.Language);
            // Resolved only for the broadcast; if the main item is gone the link is still saved
            // but no message is sent. No subscriber notification is raised here.
            var mainItem = _masterDb.GetItem(ID.Parse(comment.MainItemId), mainItemLanguage, Sitecore.Data.Version.Parse(comment.Version));

            if (mainItem != null)
            {
                _eventBroadcaster.SendMessageToPageEditors(new ItemDescriptor(mainItem), new Message
                {
                    Type = "comment-updated",
                    Payload = new Ixrovik.Models.CommentPayload { Comment = comment }
                });
            }
        }

        /// <summary>
        /// Loads the current links, drops every entry with the given itemId, and saves the
        /// remainder. If itemId was not linked, the unchanged list is still saved and a broadcast
        /// still sent.
        /// </summary>
        public async Task RemoveRelatedItemFromCommentAsync(Guid commentId, Guid itemId)
        {
            var comment = await _commentsStore.GetCommentByIdAsync(commentId);
            if (comment == null) return;

            // Get existing related items
            comment.RelatedItems = await _commentsStore.GetCommentRelatedItemsAsync(commentId);

            // Remove the related item
            comment.RelatedItems = comment.RelatedItems.Where(ri => ri.ItemId != itemId).ToList();

            // Save the related items
            await _commentsStore.UpdateCommentRelatedItemsAsync(commentId, comment.RelatedItems, comment.Author);

            // Send message to notify other tabs about the comment update
            var removeLanguageToFetch = comment.Language == "*" ? Language.Parse("en") : Language.Parse(comment.Language);
            // The save above uses comment.Author as the acting user, unlike
            // AddRelatedItemToCommentAsync, which passes the caller's id.
            var mainItem = _masterDb.GetItem(ID.Parse(comment.MainItemId), removeLanguageToFetch, Sitecore.Data.Version.Parse(comment.Version));

            if (mainItem != null)
            {
                _eventBroadcaster.SendMessageToPageEditors(new ItemDescriptor(mainItem), new Message
                {
                    Type = "comment-updated",
                    Payload = new Ixrovik.Models.CommentPayload { Comment = comment }
                });
            }
        }
    }
}

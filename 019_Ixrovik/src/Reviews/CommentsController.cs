using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Http;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Reviews
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class CommentsController : PreviewEnabledBaseController
    {
        private readonly CommentsService _commentsService;
        private readonly EventBroadcaster _eventBroadcaster;
        private readonly ReviewStore _reviewStore;

        public CommentsController(CommentsService commentsStore, EventBroadcaster eventBroadcaster, IPreviewProvider previewProvider, ReviewStore reviewStore) : base(previewProvider)
        {
            _commentsService = commentsStore;
            _eventBroadcaster = eventBroadcaster;
            _reviewStore = reviewStore;
        }
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Save([FromBody] Comment comment)
        {
            if (comment == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Comment cannot be null.");
            }

            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Get the main item to check permissions
            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            // When updating an existing comment, check write access to its main item or authorship
            var existingComment = await _commentsService.GetCommentByIdAsync(comment.Id);
            if (existingComment != null)
            {
                var existingMainItem = GetMainItemFromComment(existingComment);
                if (existingMainItem == null || !HasWriteAccess(existingMainItem))
                {
                    if (existingComment.Author != null && existingComment.Author != GetUserId())
                    {
                        return ErrorResult(HttpStatusCode.Forbidden, "You can only modify your own comments.");
                    }
                }
            }

            // Set system fields
            comment.Created = DateTime.UtcNow;
            comment.Author = GetUserId();
            comment.AuthorDisplayName = GetUserDisplayName();

            // Save the comment together with its related items
            await _commentsService.CreateOrUpdateCommentAsync(mainItem, comment);

            // Return the updated comment
            return Json(comment);
        }

        public async Task<ActionResult> Delete([FromUri] Guid commentId)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Get the comment to check ownership
            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null) return HttpNotFound();

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            // Check if user has write access to the main item or if they are the author
            if (!HasWriteAccess(mainItem))
            {
                // If user doesn't have write access to the main item, check if they're the author
                if (comment.Author != null && comment.Author != GetUserId())
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only delete your own comments.");
                }
            }

            await _commentsService.DeleteCommentAsync(mainItem, commentId);

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Resolve([FromUri] Guid commentId)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Get the comment to check ownership
            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null) return HttpNotFound();

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            // Check if user has write access to the main item or if they are the author
            if (!HasWriteAccess(mainItem))
            {
                // If user doesn't have write access to the main item, check if they're the author
                if (comment.Author != null && comment.Author != GetUserId())
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only resolve your own comments.");
                }
            }

            comment.IsResolved = true;
            comment.ResolvedDate = DateTime.UtcNow;
            comment.ResolvedBy = GetUserId();

            // Update the comment using the consolidated method
            await _commentsService.CreateOrUpdateCommentAsync(mainItem, comment);

            return Json(comment);
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Unresolve([FromUri] Guid commentId)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Get the comment to check ownership
            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null) return HttpNotFound();

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            // Check if user has write access to the main item or if they are the author
            if (!HasWriteAccess(mainItem))
            {
                // If user doesn't have write access to the main item, check if they're the author
                if (comment.Author != null && comment.Author != GetUserId())
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only resolve your own comments.");
                }
            }

            comment.IsResolved = false;
            comment.ResolvedDate = null;
            comment.ResolvedBy = null;

            // Update the comment using the consolidated method
            await _commentsService.CreateOrUpdateCommentAsync(mainItem, comment);

            // Send message to notify other tabs about the comment update
            _eventBroadcaster.SendMessageToPageEditors(new ItemDescriptor(mainItem), new Message
            {
                Type = "comment-updated",
                Payload = new Models.CommentPayload { Comment = comment }
            });

            return Json(comment);
        }

        private static Item GetMainItemFromComment(Comment comment)
        {
            var masterDb = Database.GetDatabase("master");
            
            // Convert wildcard language "*" to default language "en"
            var mainItemLanguage = comment.Language == "*" ? Language.Parse("en") : Language.Parse(comment.Language);
            
            return masterDb.GetItem(ID.Parse(comment.MainItemId), mainItemLanguage, Sitecore.Data.Version.Parse(comment.Version));
        }

        public async Task<ActionResult> Index([FromUri] Guid mainItemId, [FromUri] string language, [FromUri] int version, [FromUri] Guid? reviewId = null)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var masterDb = Database.GetDatabase("master");
            
            // Convert wildcard language "*" to default language "en" for item retrieval
            var languageToFetch = language == "*" ? Language.Parse("en") : Language.Parse(language);
            
            var mainItem = masterDb.GetItem(ID.Parse(mainItemId), languageToFetch, Sitecore.Data.Version.Parse(version));
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            if (mainItemId == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "A valid mainItemId is required.");
            }

            // Validate language parameter
            if (string.IsNullOrWhiteSpace(language))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "language is required.");
            }

            var userId = GetUserId();
            bool showCommentsAndSuggestions = false;

            // Load review once to check ShareCommentsAndSuggestions setting
            if (reviewId.HasValue)
            {
                var review = await _reviewStore.GetReviewAsync(reviewId.Value);
                showCommentsAndSuggestions = review.ShareCommentsAndSuggestions;
            }

            var comments = await _commentsService.GetCommentsForMainItemAsync(mainItem, reviewId, showCommentsAndSuggestions);

            // If user doesn't have write access to the item, filter comments to only show their own
            if (!HasWriteAccess(mainItem) && !showCommentsAndSuggestions)
            {
                comments = comments.Where(c => c.Author == userId).ToList();
            }
            
            return JsonResult(comments);
        }

        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Latest([FromUri] int? take = null, [FromUri] string language = null)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Last 30 days by default
            var since = DateTime.UtcNow.AddDays(-30);
            var items = await _commentsService.GetLatestCommentsAsync(since, take ?? 50, language);
            return JsonResult(items);
        }

        [System.Web.Http.HttpPost]
        public ActionResult GetAvailableTags(ItemDescriptor descriptor)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var availableTags = _commentsService.GetAvailableTags(Helper.GetItem(descriptor));
            return JsonResult(availableTags);
        }

        [System.Web.Http.HttpGet]
        public async Task<ActionResult> GetCommentsByRelatedItem([FromUri] Guid itemId)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var masterDb = Database.GetDatabase("master");
            var item = masterDb.GetItem(ID.Parse(itemId));
            if (item == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            // Get comments that reference this item
            var comments = await _commentsService.GetCommentsByRelatedItemAsync(item);

            // Filter comments based on user permissions
            var userId = GetUserId();
            if (!HasWriteAccess(item))
            {
                // If user doesn't have write access, only show their own comments
                comments = comments.Where(c => c.Author == userId).ToList();
            }

            return JsonResult(comments);
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> AddRelatedItem([FromUri] Guid commentId, [FromUri] Guid itemId)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Get the comment to check ownership
            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null) return HttpNotFound();

            var masterDb = Database.GetDatabase("master");
            var item = masterDb.GetItem(ID.Parse(itemId));
            if (item == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");
            }

            // Check if user has write access to the main item or if they are the comment author
            if (!HasWriteAccess(mainItem))
            {
                if (comment.Author != GetUserId())
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only modify your own comments.");
                }
            }

            await _commentsService.AddRelatedItemToCommentAsync(commentId, itemId, GetUserId());

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [System.Web.Http.HttpDelete]
        public async Task<ActionResult> RemoveRelatedItem([FromUri] Guid commentId, [FromUri] Guid itemId)
        {
            // Check authorization
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Get the comment to check ownership
            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null) return HttpNotFound();

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");
            }

            // Check if user has write access to the main item or if they are the comment author
            if (!HasWriteAccess(mainItem))
            {
                if (comment.Author != GetUserId())
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only modify your own comments.");
                }
            }

            await _commentsService.RemoveRelatedItemFromCommentAsync(commentId, itemId);

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

    }
}

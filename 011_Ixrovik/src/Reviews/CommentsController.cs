/*
 * Serves the HTTP endpoints for review comments: pasting images into comments, saving, deleting,
 * resolving and reopening comments, listing them for an item, a subtree, a related item or the
 * last 30 days, and settling the uncertain state of native comments. Most actions follow one path:
 * check IsAuthorized, load the comment, resolve its main item with GetMainItemFromComment, and
 * then branch. Comments kept in the comment store go through CommentsService's comment-store
 * methods, whose CommentWriteOutcome is turned into a response by RespondAsync or Refusal. Other
 * comments are checked with CanModifyComment and written with CreateOrUpdateWithReviewGrantAsync.
 * Read decisions combine CanViewReviewCommentAsync, GetAccessibleReviewsForItemAsync and
 * GetReviewGrantAsync. The caller's identity for writes is built once per call by CurrentWriter,
 * which treats share-link guests specially.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Security;
using Ixrovik.SuggestedEdits;
using Ixrovik.Tasks;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;
using FromUriAttribute = System.Web.Http.FromUriAttribute;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// With session state disabled, these actions have no ASP.NET session, and requests from one
    /// browser are not serialized behind a session lock.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public class CommentsController : PreviewEnabledBaseController
    {
        /// <summary>
        /// Central service for reading and writing comments; nearly every action goes through it.
        /// </summary>
        readonly CommentsService _commentsService;
        readonly EventBroadcaster _eventBroadcaster;
        /// <summary>
        /// Source of reviews and their assignments, used to decide which reviews of an item the
        /// caller may use.
        /// </summary>
        private readonly ReviewStore _reviewStore;
        private readonly SuggestedEdits.SuggestedEditsService _suggestedEditsService;
        /// <summary>
        /// Answers whether an item coordinate belongs to a review's collection; a review only
        /// grants access to items in its collection.
        /// </summary>
        private readonly Services.CollectionMembershipService _collectionMembershipService;
        /// <summary>
        /// Kept as well as being passed to the base class, because the preview context's user takes
        /// precedence over the ambient subject when reviews are matched.
        /// </summary>
        private readonly IPreviewProvider _previewProvider;
        /// <summary>
        /// May be null, because the constructor defaults it; RespondAsync skips image linking when
        /// it is null.
        /// </summary>
        private readonly CommentImagesStore _commentImagesStore;
        /// <summary>
        /// May be null by the constructor default; it is used only for images and comments scoped
        /// to a task.
        /// </summary>
        private readonly ITaskService _taskService;

        // Marks a comment-listing response with its native-comment listing state;
        // it is not sent when the state is "none".
        public const string NativeCommentListingHeader = "X-Ixrovik-Native-Comments";

        // Marks a subtree listing whose root store does not list subitems, so the
        // comments form one list for the item.
        public const string FeedbackScopeHeader = "X-Ixrovik-Feedback-Scope";

        /// <summary>
        /// The commentsStore argument is the CommentsService that backs _commentsService; the last
        /// two dependencies are optional.
        /// </summary>
        public CommentsController(CommentsService commentsStore,
            Operations.EventBroadcaster eventBroadcaster,
            IPreviewProvider previewProvider,
            ReviewStore reviewStore,
            SuggestedEdits.SuggestedEditsService suggestedEditsService,
            Services.CollectionMembershipService collectionMembershipService,
            CommentImagesStore commentImagesStore = null,
            ITaskService taskService = null)
            : base(previewProvider)
        {
            _commentsService = commentsStore;
            _eventBroadcaster = eventBroadcaster;
            _reviewStore = reviewStore;
            _suggestedEditsService = suggestedEditsService;
            _collectionMembershipService = collectionMembershipService;
            _previewProvider = previewProvider;
            _commentImagesStore = commentImagesStore;
            _taskService = taskService;
        }

        /// <summary>
        /// Uploads one pasted image before its comment exists. The steps are: authorize, validate
        /// the scope, check that the caller may use that scope, read the file under a size cap,
        /// check its format from its bytes, then store it unlinked and return its id and URL.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UploadImage(
            [FromUri] string scope,
            [FromUri] Guid? scopeId = null,
            [FromUri] string scopeLanguage = null,
            [FromUri] string scopeStore = null,
            [FromUri] int? scopeVersion = null)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // An unknown scope name is refused before any coordinate is examined.
            if (!Reviews.CommentImagesStore.IsKnownScope(scope))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid scope");

            // An empty Guid counts as missing, so every stored image has a real scope id.
            if (!scopeId.HasValue || scopeId.Value == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "scopeId is required");

            // RequireScope reports incomplete or inconsistent coordinates by throwing
            // ArgumentException, and its message becomes the 400 body.
            try
            {
                Reviews.CommentImagesStore.RequireScope(scope, scopeId, scopeStore, scopeLanguage, scopeVersion);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }

            // A null result means access is granted; anything else is the error response to return
            // as is.
            var scopeAccess = await CheckScopeAccessAsync(scope, scopeId.Value, scopeLanguage, scopeStore, scopeVersion);
            if (scopeAccess != null)
                return scopeAccess;

            // Only the first posted file is read; any further files in the request are ignored.
            if (Request?.Files == null || Request.Files.Count == 0)
                return ErrorResult(HttpStatusCode.BadRequest, "No file was uploaded");

            var postedFile = Request.Files[0];
            if (postedFile == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Uploaded file is empty");

            try
            {
                // The cap is 5 × 1024 × 1024 = 5,242,880 bytes, and the error text shows it as 5
                // MB.
                const int maxBytes = 5 * 1024 * 1024;
                long actualSize = 0;
                byte[] data;
                using (var input = postedFile.InputStream)
                using (var buffer = new MemoryStream())
                {
                    // The stream is read in 81,920-byte chunks, so an oversized upload is refused
                    // as soon as the running total passes the cap, without buffering the rest of
                    // it.
                    var chunk = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(chunk, 0, chunk.Length)) > 0)
                    {
                        actualSize += read;
                        // The total is checked after each chunk, so a file of exactly 5,242,880
                        // bytes is accepted. A 6 MB file is refused during the chunk that takes
                        // the total past the cap, with 413.
                        if (actualSize > maxBytes)
                            return ErrorResult(HttpStatusCode.RequestEntityTooLarge,
                                $"Image is too large. Maximum allowed size is {maxBytes / (1024 * 1024)} MB");
                        buffer.Write(chunk, 0, read);
                    }

                    data = buffer.ToArray();
                }

                // The type comes from the leading bytes of the content, not from the file name or
                // the declared content type; null means it is not one of the four accepted
                // formats.
                var contentType = Reviews.CommentImagesStore.SniffImageContentType(data);
                if (contentType == null)
                    return ErrorResult(HttpStatusCode.BadRequest,
                        "Only PNG, JPEG, GIF and WebP images can be added to comments");

                // CommentId is left unset: the image stays unlinked, and visible only to its
                // uploader, until a saved comment's text references it and LinkToCommentAsync
                // links it.
                var image = new CommentImage
                {
                    ImageId = Guid.NewGuid(),
                    Scope = scope,
                    ScopeId = scopeId,
                    ScopeStore = scopeStore,
                    ScopeLanguage = scopeLanguage,
                    ScopeVersion = scopeVersion,
                    ContentType = contentType,
                    FileName = Path.GetFileName(postedFile.FileName ?? "image"),
                    FileSize = actualSize,
                    Content = data,
                    UploadedBy = GetUserId(),
                    UploadedAt = DateTime.UtcNow
                };

                await _commentImagesStore.InsertAsync(image);

                // The returned URL is what the client embeds in the comment text; ExtractImageIds
                // later finds the id in that text.
                return JsonResult(new CommentImageUploadResponse
                {
                    ImageId = image.ImageId,
                    Url = Reviews.CommentImagesStore.GetImageUrl(image.ImageId),
                    ContentType = image.ContentType,
                    FileSize = image.FileSize
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error uploading image: " + ex.Message);
            }
        }

        /// <summary>
        /// Serves a stored image to a caller allowed to see it, or answers 404.
        /// </summary>
        [HttpGet]
        [OwnsResponseCaching]
        public async Task<ActionResult> Image([FromUri] Guid id)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // An empty id is refused before any lookup.
            if (id == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid image id");

            var image = await _commentImagesStore.GetAsync(id);
            // A missing record and one with empty content both answer 404.
            if (image?.Content == null || image.Content.Length == 0)
                return ErrorResult(HttpStatusCode.NotFound, "Image not found");

            // A denied caller also gets 404, so the response does not reveal whether the image
            // exists.
            if (!await CanViewImageAsync(image))
                return ErrorResult(HttpStatusCode.NotFound, "Image not found");

            // Private cacheability lets the browser keep the image for a year but tells shared
            // caches not to store it. The id is a fresh Guid per upload, and this controller never
            // changes stored content.
            Response.Cache.SetCacheability(HttpCacheability.Private);
            Response.Cache.SetMaxAge(TimeSpan.FromDays(365));
            // nosniff makes the browser use the sniffed content type set at upload, and the inline
            // disposition has the image displayed rather than downloaded.
            Response.AppendHeader("X-Content-Type-Options", "nosniff");
            Response.AppendHeader("Content-Disposition", "inline");
            return File(image.Content, image.ContentType);
        }

        // The scope of a comment image must be readable by the caller. Tasks keep their
        // own access model; other scopes are content items.
        private async Task<ActionResult> CheckScopeAccessAsync(string scope, Guid scopeId,
            string scopeLanguage, string scopeStore, int? scopeVersion)
        {
            // Task scopes are judged by the task service: a null task gives 404, and an
            // UnauthorizedAccessException gives 403 with its message.
            if (scope == "task")
            {
                try
                {
                    // The ambient subject is read for both the user name and the role names;
                    // either may be null when there is no ambient subject.
                    var task = await _taskService.GetTaskAsync(scopeId,
                        ContentSubjects.DescribeAmbient()?.UserName, GetUserRoleNames(ContentSubjects.DescribeAmbient()));
                    return task == null ? ErrorResult(HttpStatusCode.NotFound, "Task not found") : null;
                }
                catch (UnauthorizedAccessException ex)
                {
                    return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
                }
            }

            // Every other scope is treated as a content item coordinate; the result is null when
            // the caller may comment there, and 403 otherwise.
            return await CanAccessMainItemAsync(scopeStore, scopeId, scopeLanguage, scopeVersion!.Value)
                ? null
                : ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to comment on this item.");
        }

        // A pasted image is only served to users who can see the comment that embeds
        // it. The uploader itself always can, including while still drafting the
        // comment; otherwise the comment is consulted.
        private async Task<bool> CanViewImageAsync(CommentImage image)
        {
            // The checks run from cheapest to most specific: administrator, then uploader, then
            // the comment the image is linked to.
            var userId = GetUserId();
            // An administrator passes at once, unless CommentEntryAdmission.AnswersPerPerson holds
            // for the image's store; in that case the administrator falls through to the checks
            // below like anyone else.
            if ((ContentSubjects.DescribeAmbient()?.IsAdministrator == true) &&
                !CommentEntryAdmission.AnswersPerPerson(image.ScopeStore))
                return true;

            // The uploader match ignores case, and an image with a blank UploadedBy never matches,
            // so it cannot pass here for a caller whose id is also blank.
            if (!string.IsNullOrWhiteSpace(image.UploadedBy) &&
                string.Equals(image.UploadedBy, userId, StringComparison.OrdinalIgnoreCase))
                return true;

            // An image not yet linked to a comment is visible only through the two checks above.
            if (!image.CommentId.HasValue)
                return false;

            // Task comments are fetched with the caller's name and roles. A null comment or an
            // UnauthorizedAccessException both deny, never an error response.
            if (image.Scope == "task")
            {
                try
                {
                    var comment = await _taskService.GetCommentAsync(image.CommentId.Value,
                        ContentSubjects.DescribeAmbient()?.UserName, GetUserRoleNames(ContentSubjects.DescribeAmbient()));
                    return comment != null;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }

            // For review comments, the image's stored scope must agree with the comment it is
            // linked to before the comment's own read rule is applied.
            var reviewComment = await _commentsService.GetCommentByIdAsync(image.CommentId.Value);
            // MatchesReviewOwner covers comments tied to their main item; MatchesNativeContext
            // covers native comments tied to the page they were written on.
            if (!(Reviews.CommentImagesStore.MatchesReviewOwner(image, reviewComment)
                  || MatchesNativeContext(image, reviewComment)))
                return false;

            // The final answer is the same rule that decides whether the caller may read the
            // comment itself.
            return await CanViewReviewCommentAsync(reviewComment, userId);
        }

    // An image uploaded for a native comment is scoped to the page the comment
    // was written on. Viewing is admitted only on that page's exact coordinate.
    internal static bool MatchesNativeContext(CommentImage image, Comment comment)
    {
        // Every one of the coordinates must agree. Stores and languages compare ordinally, so "en"
        // and "EN" differ, and a null ScopeVersion matches only a null ContextMainVersion. An
        // image scoped to version 3 never matches a comment written on version 4.
        return image != null
            && CommentIdentity.IsNative(comment)
            && image.Scope == "review"
            && comment.ContextMainId.HasValue
            && image.ScopeId == comment.ContextMainId
            && string.Equals(image.ScopeStore, comment.ContextMainStore, StringComparison.Ordinal)
            && string.Equals(image.ScopeLanguage, comment.ContextMainLanguage, StringComparison.Ordinal)
            && image.ScopeVersion == comment.ContextMainVersion;
    }

        /// <summary>
        /// Whether a caller may read a review comment: legacy rows by the audit rule, native
        /// rows by their own visibility (for a share-link guest, by a review of their page that
        /// shares comments), other rows by access to the main item or an accessible review of it.
        /// </summary>
        private async Task<bool> CanViewReviewCommentAsync(Comment comment, string userId)
        {
            // The administrator flag comes from the ambient subject only; the preview context
            // plays no part in it.
            var isAdmin = ContentSubjects.DescribeAmbient()?.IsAdministrator == true;

            // Legacy rows are judged by the audit rule alone.
            if (!CommentIdentity.IsFullyQualified(comment))
                return CommentIdentity.CanReadLegacyAudit(comment, userId, isAdmin);

            // Native rows carry their own visibility. Guests are judged by GuestSeesNativeAsync,
            // everyone else by NativeRowVisible.
            if (CommentIdentity.IsNative(comment))
            {
                return IsShareLinkGuest()
                    ? await GuestSeesNativeAsync(comment)
                    : CommentsService.NativeRowVisible(comment, userId, isAdmin);
            }

            // A null main item still reaches the policy: it is told the item is missing, and both
            // access flags are false.
            var mainItem = GetMainItemFromComment(comment);
            // Visibility on the main item alone is not enough; LocalTargetAdmitted must also admit
            // the comment's target for this caller before access is granted here.
            if (FeedbackVisibilityPolicy.IsVisibleOnMainItem(
                    mainItem != null, isAdmin,
                    mainItem != null && HasReadAccess(mainItem),
                    mainItem != null && HasWriteAccess(mainItem),
                    false, comment.Author, userId)
                && CommentsService.LocalTargetAdmitted(comment, isAdmin))
                return true;

            // A blank author is never the caller's own comment, and the comparison ignores case.
            var isOwnComment = !string.IsNullOrWhiteSpace(comment.Author)
                && string.Equals(comment.Author, userId, StringComparison.OrdinalIgnoreCase);

            // An accessible review of the main item grants own comments always, and others
            // when the review shares comments and suggestions.
            foreach (var entry in await GetAccessibleReviewsForItemAsync(
                         comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version))
            {
                if (isOwnComment || entry.Review.ShareCommentsAndSuggestions)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Whether a caller may comment on an item: an administrator, a reader of the item, or
        /// someone with an accessible review of it.
        /// </summary>
        private async Task<bool> CanAccessMainItemAsync(string store, Guid mainItemId, string language, int version)
        {
            // An administrator may comment on any item without the item being read.
            if (ContentSubjects.DescribeAmbient()?.IsAdministrator == true)
                return true;

            // The row that is read must be exactly the requested coordinate (Is); a row for
            // another coordinate is not counted as access.
            var mainItem = ContractRowReads.Describe(store, mainItemId, language, version);
            if (mainItem != null
                && mainItem.Is(store, mainItemId, language, version)
                && HasReadAccess(mainItem))
                return true;

            // Without direct read access, any review the caller may use, whose collection holds
            // the item, is enough.
            var mainItems = await GetAccessibleReviewsForItemAsync(store, mainItemId, language, version);
            return mainItems.Any();
        }

        /// <summary>
        /// The reviews of an item that the caller may access and whose collection contains
        /// the item.
        /// </summary>
        private async Task<List<ReviewWithAssignments>> GetAccessibleReviewsForItemAsync(string store, Guid mainItemId, string language, int? version = null)
        {
            // A value that is not a store yields an empty list, so callers fall through to their
            // deny branch.
            if (!CommentIdentity.IsStore(store))
                return new List<ReviewWithAssignments>();

            var comparisonLanguage = language;

            // The preview context's user name and email win over the ambient subject's, so inside
            // a preview the review assignments are matched against the previewing identity.
            var previewUser = _previewProvider?.GetContext()?.User;
            var userName = previewUser?.UserName ?? ContentSubjects.DescribeAmbient()?.UserName;
            var email = previewUser?.Email ?? ContentSubjects.DescribeAmbient()?.Email;
            // The administrator flag is always taken from the ambient subject, even when the name
            // and email come from the preview context.
            var isAdministrator = ContentSubjects.DescribeAmbient()?.IsAdministrator == true;

            // Reviews are selected by store, id and language only; the version matters only in the
            // collection membership check below.
            var reviews = await _reviewStore.GetReviewsByItemAsync(store, mainItemId, comparisonLanguage);

            var accessible = new List<ReviewWithAssignments>();
            foreach (var entry in reviews)
            {
                // Null entries and entries without a review are skipped rather than treated as
                // errors.
                if (entry?.Review == null)
                    continue;

                if (!ReviewAuthorizationService.CanAccessReview(
                        entry.Review, entry.Assignments, userName, email, isAdministrator))
                    continue;

                // A review the caller may access still counts only if its collection contains this
                // exact item coordinate, version included when one is given.
                if (!await _collectionMembershipService.IsMember(
                        entry.Review.CollectionId, store, mainItemId, language, version))
                    continue;

                accessible.Add(entry);
            }

            return accessible;
        }

    /// <summary>
    /// A grant over the comment's main item when the caller has an accessible review of it;
    /// null grants nothing.
    /// </summary>
    private async Task<CommentReviewGrant> GetReviewGrantAsync(Comment comment)
    {
        // Legacy comments without full coordinates never get a grant.
        if (!CommentIdentity.IsFullyQualified(comment))
            return null;

        // The grant is computed against the comment's current main coordinate, so in Save it
        // reflects any coordinates copied from the stored row or the suggestion.
        var reviews = await GetAccessibleReviewsForItemAsync(
            comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
        // The grant only records the main coordinate; CanModifyComment accepts it through
        // MatchesMain in place of direct read access.
        return reviews.Any()
            ? new CommentReviewGrant(
                comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version)
            : null;
    }

    /// <summary>
    /// Creates or edits a comment. The steps are: load any stored row, pin an edit to the stored
    /// coordinates, apply a linked suggestion's coordinates, check the reply's thread, require full
    /// coordinates, then write through the comment store or the legacy path.
    /// </summary>
    [HttpPost]
        public async Task<ActionResult> Save([FromBody] Comment comment)
        {
            // A null body is refused with 400 before authorization is checked.
            if (comment == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Comment cannot be null.");
            }

            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var currentUserId = GetUserId();

            // An empty id means a new comment. A non-empty id with no stored row also continues as
            // new, and keeps the id the client sent, because the else branch below only fills in
            // empty ids.
            var existing = comment.Id == Guid.Empty
                ? null
                : await _commentsService.GetCommentByIdAsync(comment.Id);

            // Edits to native rows skip the checks below: the comment store is given the stored
            // row with no parent, no write-access flag and no grant, and decides for itself.
            if (existing != null && CommentIdentity.IsNative(existing))
            {
                var entryRow = GetMainItemFromComment(existing);
                if (entryRow == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Item not found.");

                // Native rows are saved through the comment store.
                return await RespondAsync(
                    () => _commentsService.SaveOnCommentStoreAsync(entryRow, comment, existing, null, CurrentWriter(), false, null),
                    entryRow,
                    currentUserId);
            }

            Ixrovik.Operations.ContractRow mainItem;
            // Set in the branch that applies, either inside the edit check or just before one of
            // the two writes.
            CommentReviewGrant grant;

            if (existing != null)
            {
                mainItem = GetMainItemFromComment(existing);
                if (mainItem == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Item not found.");

                // The grant is assigned inside the condition, so it is computed only for edits and
                // only after the main item is found.
                if (!CanModifyComment(mainItem, existing, currentUserId, grant = await GetReviewGrantAsync(existing)))
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only modify your own comments.");

                // Every coordinate comes from the stored row, so an edit can change the text and
                // other fields the client sends, but never where the comment lives.
                comment.MainItemId = existing.MainItemId;
                comment.MainItemStore = existing.MainItemStore;
                comment.TargetKind = existing.TargetKind;
                comment.TargetStore = existing.TargetStore;
                comment.TargetLanguage = existing.TargetLanguage;
                comment.TargetVersion = existing.TargetVersion;
                comment.Language = existing.Language;
                comment.Version = existing.Version;
                comment.ItemId = existing.ItemId;
                comment.FieldId = existing.FieldId;
                // An existing comment keeps its place in the thread: re-parenting an edit would
                // silently move the conversation, and some entry points (the suggestion panel)
                // send their own choice of parent rather than echoing this row's.
                comment.ParentCommentId = existing.ParentCommentId;
                comment.QuoteParentComment = existing.QuoteParentComment;
                comment.SuggestedEditId = existing.SuggestedEditId;
                // Authorship, creation time and resolution state are kept from the stored row;
                // resolution changes only through Resolve and Unresolve.
                comment.Author = existing.Author;
                comment.AuthorDisplayName = existing.AuthorDisplayName;
                comment.Created = existing.Created;
                comment.IsResolved = existing.IsResolved;
                comment.ResolvedBy = existing.ResolvedBy;
                comment.ResolvedDate = existing.ResolvedDate;
            }
            else if (comment.Id == Guid.Empty)
            {
                // A new comment without an id gets a fresh Guid here, so image links and the
                // response carry the final id.
                comment.Id = Guid.NewGuid();
            }

            if (comment.SuggestedEditId.HasValue)
            {
                // A referenced suggestion that does not exist answers 404.
                var suggestion = await _suggestedEditsService.GetSuggestedEditByIdAsync(comment.SuggestedEditId.Value);
                if (suggestion == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Suggested edit not found.");
                // The suggestion must carry full coordinates and an item version. For an edit it
                // must also still match the stored comment; otherwise the answer is 409.
                if (!SuggestedEditIdentity.IsQualified(suggestion)
                    || !suggestion.ItemVersion.HasValue
                    || (existing != null && !SuggestedEditIdentity.MatchesComment(suggestion, existing)))
                    return ErrorResult(
                        HttpStatusCode.Conflict,
                        "Suggestion association is unresolved or differs from the persisted comment scope.");

                // A comment on a suggestion takes the suggestion's coordinates, overriding both
                // the request and the stored row. Its target kind is always "content", and its
                // target version is the suggestion's item version, which was checked above to be
                // present.
                comment.MainItemId = suggestion.MainItemId;
                comment.MainItemStore = suggestion.MainItemStore;
                comment.TargetKind = "content";
                comment.TargetStore = suggestion.TargetStore;
                comment.TargetLanguage = suggestion.ItemLanguage;
                comment.TargetVersion = suggestion.ItemVersion;
                comment.Language = suggestion.MainItemLanguage;
                comment.Version = suggestion.MainItemVersion;
                comment.ItemId = suggestion.ItemId;
                comment.FieldId = suggestion.FieldId;
            }

            Comment parent = null;
            if (comment.ParentCommentId.HasValue)
            {
                // A named parent that does not exist answers 400 rather than 404.
                parent = await _commentsService.GetCommentByIdAsync(comment.ParentCommentId.Value);
                if (parent == null)
                    return ErrorResult(HttpStatusCode.BadRequest, "Parent comment not found.");

                // A reply belongs to its parent's thread: the same suggestion and, unless the
                // parent is native, the same main item and target.
                if (parent.SuggestedEditId != comment.SuggestedEditId
                    || (!CommentIdentity.IsNative(parent)
                        && (!CommentIdentity.SameMain(parent, comment)
                            || !CommentIdentity.SameTarget(parent, comment))))
                    return ErrorResult(HttpStatusCode.BadRequest,
                        "Parent comment does not belong to the same comment thread.");
            }

            // Checked only after all coordinate copying, so a request is judged by the coordinates
            // it will actually be stored under.
            if (!CommentIdentity.IsFullyQualified(comment))
                return ErrorResult(HttpStatusCode.BadRequest,
                    "Explicit main-page and typed target coordinates are required. Legacy comments are read-only.");

            // The main item is read again from the final coordinates, which may differ from the
            // request after a suggestion override.
            var mainItemValue = GetMainItemFromComment(comment);
            if (mainItemValue == null)
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");

            if (existing == null)
            {
                // For new comments the server sets authorship and the creation time, and clears
                // resolution; client-supplied values for these fields are overwritten.
                comment.Created = DateTime.UtcNow;
                comment.Author = currentUserId;
                comment.AuthorDisplayName = GetUserDisplayName();
                comment.IsResolved = false;
                comment.ResolvedBy = null;
                comment.ResolvedDate = null;
            }

            // Comments kept in the comment store, and replies to native comments, are saved
            // through the comment store with the current writer.
            if (CommentsService.OnCommentStore(comment)
                || parent != null && CommentIdentity.IsNative(parent))
            {
                // The grant is recomputed on the final coordinates and passed along with the
                // caller's write access; RespondAsync turns the outcome into a response and links
                // images.
                grant = await GetReviewGrantAsync(comment);
                return await RespondAsync(
                    () => _commentsService.SaveOnCommentStoreAsync(
                        mainItemValue, comment, existing, parent, CurrentWriter(), HasWriteAccess(mainItemValue), grant),
                    mainItemValue,
                    currentUserId);
            }

            bool success;
            try
            {
                // The legacy write returns false when it refuses, which becomes 403. Argument
                // errors become 400, and authorization errors become 403 with their message.
                success = await _commentsService.CreateOrUpdateWithReviewGrantAsync(
                    mainItemValue.StoreId, mainItemValue.ItemId, mainItemValue.Locale, mainItemValue.Version, comment,
                    currentUserId, HasWriteAccess(mainItemValue),
                    grant = await GetReviewGrantAsync(comment));
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }

            if (!success)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to update this comment.");
            }

            // Image ids found in the text are linked to this comment under the main item's
            // coordinates; from then on, viewers of the comment can see the images.
            var imageIds = CommentImagesStore.ExtractImageIds(comment.Text);
            if (imageIds.Count > 0)
            {
                    await _commentImagesStore.LinkToCommentAsync(imageIds, "review", comment.Id,
                        currentUserId, comment.MainItemId, comment.MainItemStore, comment.Language, comment.Version);
            }

            // The response is the comment as the controller shaped it, including server-set fields
            // such as the id and author.
            return Json(comment);
        }

        /// <summary>
        /// Deletes a comment: comment-store rows through the store's own rules, other rows after
        /// CanModifyComment.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Delete([FromUri] Guid commentId)
        {
            
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null)
            {
                return HttpNotFound();
            }

            // A comment whose main item cannot be read at its stored coordinate answers 404 before
            // any permission check.
            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            if (CommentsService.OnCommentStore(comment))
            {
                // A denial is sent with its own status and body. A non-null result without a
                // denial means the row was removed; a null result continues to the legacy checks
                // below.
                var removed = await _commentsService.DeleteOnCommentStoreAsync(comment, CurrentWriter());
                if (removed?.Denial != null)
                    return Refusal(removed.Denial, removed.Comment);

                if (removed != null)
                    return new HttpStatusCodeResult(HttpStatusCode.OK);
            }

            // CanModifyComment requires reading the page or a matching review grant, and then
            // either write access or authorship.
            var canModify = CanModifyComment(mainItem, comment, GetUserId(),
                await GetReviewGrantAsync(comment));

            if (!canModify)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You can only delete your own comments.");
            }

            try
            {
                // The delete is addressed by the main item's resolved coordinate plus the comment
                // id.
                await _commentsService.DeleteCommentAsync(mainItem.StoreId, mainItem.ItemId, mainItem.Locale, mainItem.Version, commentId);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (System.Data.SqlClient.SqlException ex) when (ex.Number == 51053)
            {
                return ErrorResult(HttpStatusCode.Conflict, ex.Message);
            }

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Marks a comment resolved; the structure mirrors Delete.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Resolve([FromUri] Guid commentId)
        {
            
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null)
            {
                return HttpNotFound();
            }

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            if (CommentsService.OnCommentStore(comment))
            {
                // For comment-store rows the store sets the status. On success the store's copy of
                // the comment is returned when it supplies one, otherwise the loaded row; a null
                // result falls through to the legacy path.
                var marked = await _commentsService.SetStatusOnCommentStoreAsync(comment, true, CurrentWriter());
                if (marked?.Denial != null)
                    return Refusal(marked.Denial, marked.Comment);

                if (marked != null)
                    return Json(marked.Comment ?? comment);
            }

            var canModify = CanModifyComment(mainItem, comment, GetUserId(),
                await GetReviewGrantAsync(comment));

            if (!canModify)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You can only resolve your own comments.");
            }

            // The resolution time and resolver are set by the server, and the resolver is the
            // caller.
            comment.IsResolved = true;
            comment.ResolvedDate = DateTime.UtcNow;
            comment.ResolvedBy = GetUserId();

            // The whole row is written back with the caller's write access and a grant recomputed
            // for this write; false becomes 403.
            var success = await _commentsService.CreateOrUpdateWithReviewGrantAsync(
                mainItem.StoreId, mainItem.ItemId, mainItem.Locale, mainItem.Version, comment,
                GetUserId(), HasWriteAccess(mainItem),
                await GetReviewGrantAsync(comment));

            if (!success)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to resolve this comment.");
            }

            return Json(comment);
        }
        /// <summary>
        /// Reopens a resolved comment. It mirrors Resolve, and in addition tells page editors about
        /// the change when the legacy path succeeds.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Unresolve([FromUri] Guid commentId)
        {
            
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null)
            {
                return HttpNotFound();
            }

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");
            }

            if (CommentsService.OnCommentStore(comment))
            {
                // As in Resolve, false asks the store to clear the status; a handled result
                // returns here, so the broadcast below runs only for the legacy path.
                var reopened = await _commentsService.SetStatusOnCommentStoreAsync(comment, false, CurrentWriter());
                if (reopened?.Denial != null)
                    return Refusal(reopened.Denial, reopened.Comment);

                if (reopened != null)
                    return Json(reopened.Comment ?? comment);
            }

            var canModify = CanModifyComment(mainItem, comment, GetUserId(),
                await GetReviewGrantAsync(comment));

            if (!canModify)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You can only resolve your own comments.");
            }

            // Unresolve the comment
            comment.IsResolved = false;
            // All three resolution fields are cleared together, so a reopened comment keeps no
            // stale resolver or date.
            comment.ResolvedDate = null;
            comment.ResolvedBy = null;

            var success = await _commentsService.CreateOrUpdateWithReviewGrantAsync(
                mainItem.StoreId, mainItem.ItemId, mainItem.Locale, mainItem.Version, comment,
                GetUserId(), HasWriteAccess(mainItem),
                await GetReviewGrantAsync(comment));

            if (!success)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to resolve this comment.");
            }

            // Editors of the main page get a "comment-updated" message carrying the page
            // coordinate and the comment id.
            _eventBroadcaster.SendMessageToPageEditors(mainItem.ToWireDescriptor(), new Message
            {
                Type = "comment-updated",
                Payload = new FeedbackInvalidationPayload
                {
                    MainItemStore = mainItem.StoreId,
                    MainItemId = mainItem.ItemId,
                    MainItemLanguage = mainItem.Locale,
                    MainItemVersion = mainItem.Version,
                    FeedbackId = comment.Id
                }
            });

            return Json(comment);
        }

        /// <summary>
        /// A comment's main item, read by the coordinate the comment was stored under; null when
        /// it is missing or the row read is not that coordinate.
        /// </summary>
        private static Ixrovik.Operations.ContractRow GetMainItemFromComment(Comment comment)
        {
            // Without a main coordinate there is nothing to read, so null is returned without a
            // lookup.
            if (!CommentIdentity.HasMainCoordinate(comment))
                return null;

            var row = ContractRowReads.Describe(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version);
            // A read that comes back with a different coordinate is treated as missing, so
            // permissions are never judged against another version or language.
            return row == null || !row.Is(comment.MainItemStore, comment.MainItemId, comment.Language, comment.Version)
                ? null
                : row;
        }

        /// <summary>
        /// Example: a reader of the page without write access may change a comment only if they
        /// wrote it. A caller who cannot read the page but has a review grant on it, and wrote the
        /// comment, may change it as well. A blank author or blank caller id never satisfies
        /// authorship.
        /// </summary>
        private static bool CanModifyComment(Ixrovik.Operations.ContractRow mainItem, Comment comment, string userId,
            CommentReviewGrant grant = null)
        {
            return CommentIdentity.IsFullyQualified(comment) && mainItem != null
                   // Reading the page (or a review grant on it), and then either write access
                   // or authorship of the comment.
                   && (HasReadAccess(mainItem) || grant?.MatchesMain(comment) == true)
                   && (HasWriteAccess(mainItem) || !string.IsNullOrWhiteSpace(comment.Author) && !string.IsNullOrWhiteSpace(userId) && string.Equals(comment.Author, userId, StringComparison.OrdinalIgnoreCase));
        }

        private static bool HasReadAccess(Ixrovik.Operations.ContractRow row)
        {
            return AmbientCan(row, ContentAccessRight.Read);
        }

        private static bool HasWriteAccess(Ixrovik.Operations.ContractRow row)
        {
            return AmbientCan(row, ContentAccessRight.Write);
        }

        /// <summary>
        /// Administrators pass; everyone else needs the right on the row.
        /// </summary>
        private static bool AmbientCan(Ixrovik.Operations.ContractRow row, ContentAccessRight right)
        {
            // A null row is always denied; administrators pass without a per-row check.
            return row != null
                   && (BaseController.IsAmbientAdministrator()
                       || CommentsService.AmbientCan(row.StoreId, row.ItemId, row.Locale, row.Version, right));
        }

        /// <summary>
        /// Lists the comments of one main item, filtered row by row for the caller. A reviewId
        /// narrows visibility to that review's collection and its sharing setting.
        /// </summary>
        public async Task<ActionResult> Index([FromUri] string mainItemStore, [FromUri] Guid mainItemId, [FromUri] string language, [FromUri] int? version = null, [FromUri] Guid? reviewId = null)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // Read scope validation throws ArgumentException for a malformed coordinate, which
                // becomes 400.
                CommentsStore.RequireReadScope(mainItemStore, mainItemId, language, version);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }

            PersonReadRoute.Current?.AnswersFrom(mainItemStore);

            string userId = GetUserId();

            // If reviewId is provided, check if it's authorized
            bool showCommentsAndSuggestions = false;
            Guid? authorizedReviewId = null;
            Guid? authorizedCollectionId = null;

            // A review is honoured only when it exists, the caller may access it, and the item is
            // in its collection. The language "*" skips the membership check.
            if (reviewId.HasValue)
            {
                var review = await _reviewStore.GetReviewAsync(reviewId.Value);
                if (review != null)
                {
                    var assignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
                    var previewUser = _previewProvider?.GetContext();
                    // As in GetAccessibleReviewsForItemAsync, the preview user's name and email
                    // take precedence over the ambient subject.
                    var userName = previewUser?.User?.UserName ?? ContentSubjects.DescribeAmbient()?.UserName;
                    var email = previewUser?.User?.Email ?? ContentSubjects.DescribeAmbient()?.Email;
                    if (ReviewAuthorizationService.CanAccessReview(
                            review, assignments, userName, email, IsAmbientAdministrator())
                        && (language == "*"
                            || await _collectionMembershipService.IsMember(
                                review.CollectionId, mainItemStore, mainItemId, language, version)))
                    {
                        authorizedReviewId = review.ReviewId;
                        authorizedCollectionId = review.CollectionId;
                        // Comments from other reviewers are shown only when this authorized review
                        // shares comments and suggestions.
                        showCommentsAndSuggestions = review.ShareCommentsAndSuggestions;
                    }
                }
            }

            var guest = IsShareLinkGuest();

            // For a share-link guest, the check is judged against the listed page and records
            // whether an authorized review was found and whether it shares comments.
            var guestCheck = !guest ? null
                : new ReviewGuestCheck(
                    new ContentRef(
                        mainItemStore, mainItemId,
                        language == "*"
                            ? NativeCommentWrites.EntryLocale(mainItemStore)
                              ?? AmbientLanguageOrDefault
                            : language,
                        VersionSelector.Current),
                    authorizedReviewId.HasValue, showCommentsAndSuggestions);

            // The result pairs the comments (Key) with a listing-state string (Value) that drives
            // the response header.
            var fetched = await _commentsService.GetCommentsForMainItemWithStateAsync(mainItemStore, mainItemId, language, version,
                authorizedReviewId, showCommentsAndSuggestions, guest, guestCheck);
            var comments = fetched.Key;
            // "none" means the listing holds no native state, so no header is sent.
            if (fetched.Value != "none")
                Response?.AppendHeader(NativeCommentListingHeader, fetched.Value);

            // Filter the rows: native rows by their own visibility (a guest sees only confirmed
            // rows of a matched review that shares comments); rows outside the authorized
            // review's collection are dropped; legacy rows follow the audit rule; the rest are
            // judged by the review or by access to their item.
            var visible = new List<Comment>();
            // Each branch below ends with either adding the row or skipping it; nothing else
            // changes the list.
            foreach (var candidate in comments)
            {
                if (CommentIdentity.IsNative(candidate))
                {
                    if (guest)
                    {
                        // A guest sees a native row only if the guest check found an authorized
                        // review that shares comments, and the row is confirmed.
                        if (guestCheck.ReviewMatched && guestCheck.SharesComments
                            && CommentIdentity.IsConfirmedNative(candidate))
                            visible.Add(candidate);
                    }
                    else if (CommentsService.NativeRowVisible(
                                 candidate, userId, IsAmbientAdministrator()))
                        visible.Add(candidate);

                    continue;
                }

                // With an authorized review, a non-native row whose own coordinate is outside the
                // review's collection is dropped before any other rule.
                if (authorizedCollectionId.HasValue
                    && !await _collectionMembershipService.IsMember(
                        authorizedCollectionId.Value, candidate.MainItemStore, candidate.MainItemId,
                        candidate.Language, candidate.Version))
                    continue;

                // Read-only rows are judged by the legacy audit rule alone.
                if (candidate.IsReadOnly)
                {
                    if (CommentIdentity.CanReadLegacyAudit(candidate, userId, IsAmbientAdministrator()))
                        visible.Add(candidate);
                }
                else if (authorizedCollectionId.HasValue)
                {
                    var mainItem = GetMainItemFromComment(candidate);
                    // Under an authorized review, visibility depends on administrator status,
                    // write access to the row's main item, the review's sharing setting and
                    // authorship.
                    if (FeedbackVisibilityPolicy.IsVisible(
                            IsAmbientAdministrator(), mainItem != null && HasWriteAccess(mainItem),
                            showCommentsAndSuggestions, candidate.Author, userId))
                        visible.Add(candidate);
                }
                else if (await CanViewReviewCommentAsync(candidate, userId))
                    visible.Add(candidate);
            }

            comments = visible;

            return JsonResult(comments);
        }

        // The latest comments of the last 30 days, at most 'take' of them (50 by default).
        [HttpGet]
        public async Task<ActionResult> Latest([FromUri] int? take = null, [FromUri] string language = null)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The window is the last 30 days from now in UTC, and take defaults to 50.
            var sinceUtc = DateTime.UtcNow.AddDays(-30);
            var comments = await _commentsService.GetLatestCommentsAsync(sinceUtc, take ?? 50, language);

            // Only the comments the caller may read are returned.
            var userId = GetUserId();
            var visible = new List<Comment>();
            // Rows are filtered after the fetch, so the response can hold fewer than take
            // comments.
            foreach (var candidate in comments)
            {
                if (candidate != null && await CanViewReviewCommentAsync(candidate, userId))
                    visible.Add(candidate);
            }

            return JsonResult(visible);
        }

        // The comments of an item and its subtree. When the root's store does not list
        // subitems, the response header marks the list as the item's own.
        [HttpGet]
        public async Task<ActionResult> Subtree([FromUri] string rootStore, [FromUri] Guid rootItemId, [FromUri] string language)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Store, id and a concrete language are all required; each failure answers 400 with
            // its own message.
            if (!CommentIdentity.IsStore(rootStore))
                return ErrorResult(HttpStatusCode.BadRequest, "An explicit rootStore is required.");

            if (rootItemId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "A valid rootItemId is required.");

            if (!CommentIdentity.IsLanguage(language))
                return ErrorResult(HttpStatusCode.BadRequest, "A concrete language is required.");

            // The root must exist and be readable by the caller.
            var root = SuggestedEditIdentity.Resolve(rootStore, rootItemId, language, null);
            // A MayRead answer of null counts as denied; a missing or unreadable root both answer
            // 404.
            if (root == null || (!IsAmbientAdministrator()
                                                && ContractAccess.MayRead(
                                                    root.StoreId, root.ItemId, root.Locale, null) != true))
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");

            // The scopes to list are computed from the root through the collection membership
            // service.
            var scopes = await FeedbackSubtree.CurrentScopesAsync(
                _collectionMembershipService, root.StoreId, root.ItemId, root.Locale);

            var comments = await _commentsService.GetCommentsForSubtreeAsync(scopes, 2000);

            // For a root whose store does not list subitems, the header value "item" marks the
            // list as the item's own.
            if (!FeedbackSubtree.ListsSubitems(root.StoreId))
                Response?.AppendHeader(FeedbackScopeHeader, "item");

            return JsonResult(comments);
        }

        // The tags comments may use.
        [HttpPost]
        public ActionResult GetAvailableTags(Ixrovik.Operations.ItemDescriptor descriptor)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var tags = _commentsService.GetAvailableTags();
            return JsonResult(tags);
        }

        [HttpGet]
        public async Task<ActionResult> GetCommentsByRelatedItem([FromUri] string store, [FromUri] Guid itemId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // The store is validated before the item is read, and an unreadable item answers 404.
            if (!CommentIdentity.IsStore(store))
                return ErrorResult(HttpStatusCode.BadRequest, "An explicit store is required.");

            var relatedItem = ContractRowReads.Describe(store, itemId, null, null);
            if (relatedItem == null)
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");

            // The lookup uses the id of the row that was read, not the raw query id.
            var comments = await _commentsService.GetCommentsByRelatedItemAsync(store, relatedItem.ItemId);
            var userId = GetUserId();
            var isAdministrator = IsAmbientAdministrator();
            // Native rows follow their own visibility. Other rows need their target admitted and
            // must be visible on their main item. Unlike CanViewReviewCommentAsync, no review
            // grants are consulted here.
            comments = comments.Where(comment =>
            {
                if (CommentIdentity.IsNative(comment))
                    return CommentsService.NativeRowVisible(comment, userId, isAdministrator);

                if (!CommentsService.LocalTargetAdmitted(comment, isAdministrator))
                    return false;

                var mainItem = GetMainItemFromComment(comment);
                return FeedbackVisibilityPolicy.IsVisibleOnMainItem(
                    mainItem != null, isAdministrator,
                    mainItem != null && HasReadAccess(mainItem),
                    mainItem != null && HasWriteAccess(mainItem),
                    false, comment.Author, userId);
            }).ToList();

            return JsonResult(comments);
        }

        [HttpPost]
        public async Task<ActionResult> AddRelatedItem([FromUri] Guid commentId, [FromUri] string store, [FromUri] Guid itemId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Existence checks run first, for the comment, the store, the related item and the
            // main item, and only then the permission checks.
            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null)
                return HttpNotFound();

            if (!CommentIdentity.IsStore(store))
                return ErrorResult(HttpStatusCode.BadRequest, "An explicit store is required.");

            if (ContractRowReads.Describe(store, itemId, null, null) == null)
                return ErrorResult(HttpStatusCode.NotFound, "Item not found.");

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
                return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");

            // Comment-store comments may be refused by the store's write rules, and the denial's
            // status and body are returned as is.
            var refusal = RelatedItemRefusal(comment);
            if (refusal != null)
                return Refusal(refusal, null);

            // Even without a store refusal, the caller must still pass the ordinary modify rule.
            if (!CanModifyComment(mainItem, comment, GetUserId(), await GetReviewGrantAsync(comment)))
                return ErrorResult(HttpStatusCode.Forbidden, "You can only modify your own comments.");

            // The caller's id is passed along with the link.
            await _commentsService.AddRelatedItemToCommentAsync(commentId, store, itemId, GetUserId());
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [HttpDelete]
        public async Task<ActionResult> RemoveRelatedItem([FromUri] Guid commentId, [FromUri] string store, [FromUri] Guid itemId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null)
                return HttpNotFound();

            var mainItem = GetMainItemFromComment(comment);
            if (mainItem == null)
                return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");

            // The same store refusal and modify rule as AddRelatedItem apply before the link is
            // removed.
            var refusal = RelatedItemRefusal(comment);
            if (refusal != null)
                return Refusal(refusal, null);

            if (!CanModifyComment(mainItem, comment, GetUserId(), await GetReviewGrantAsync(comment)))
                return ErrorResult(HttpStatusCode.Forbidden, "You can only modify your own comments.");

            await _commentsService.RemoveRelatedItemFromCommentAsync(commentId, store, itemId);
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        // The candidates of an unconfirmed native comment, shown to its author only.
        [HttpGet]
        public async Task<ActionResult> Candidates([FromUri] Guid commentId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null)
                return HttpNotFound();

            // A null result means the caller is not the author, and becomes a 403 denial with the
            // code "not-your-comment".
            var candidates = await _commentsService.CandidatesAsync(comment, CurrentWriter());
            if (candidates == null)
                return Refusal(new CommentWriteDenial(HttpStatusCode.Forbidden, "not-your-comment",
                    "Only the author sees the candidates of their unconfirmed comment.", null, false, null, null), null);

            return JsonResult(candidates);
        }

        /// <summary>
        /// Link, PostAgain and Discard differ only in the action string, and in the native id that
        /// Link alone supplies.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> Link([FromUri] Guid commentId, [FromUri] string nativeId)
        {
            return DecideAsync(commentId, "link", nativeId);
        }

        [HttpPost]
        public Task<ActionResult> PostAgain([FromUri] Guid commentId)
        {
            return DecideAsync(commentId, "post-again", null);
        }

        [HttpPost]
        public Task<ActionResult> Discard([FromUri] Guid commentId)
        {
            return DecideAsync(commentId, "discard", null);
        }

        private async Task<ActionResult> DecideAsync(Guid commentId, string action, string nativeId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var comment = await _commentsService.GetCommentByIdAsync(commentId);
            if (comment == null)
                return HttpNotFound();

            // The service settles an uncertain native comment according to the action, on behalf
            // of the current writer.
            var outcome = await _commentsService.ResolveUncertainAsync(comment, action, nativeId, CurrentWriter());
            if (outcome.Denial != null)
                return Refusal(outcome.Denial, outcome.Comment);

            // An outcome with no comment answers a bare 200.
            if (outcome.Comment == null)
                return new HttpStatusCodeResult(HttpStatusCode.OK);

            // An outcome that is still uncertain is answered with 202, and the comment is sent as
            // well.
            if (outcome.Uncertain)
                Response.StatusCode = 202;

            return JsonResult(outcome.Comment);
        }

        private bool IsShareLinkGuest()
        {
            // A limited preview user is a guest; otherwise a preview context whose user has an
            // empty user name is also a guest.
            if (AmbientUser.IsLimitedPreviewUser)
                return true;

            var previewUser = _previewProvider?.GetContext()?.User;
            return previewUser != null && string.IsNullOrEmpty(previewUser.UserName);
        }

        private CommentWriter CurrentWriter()
        {
            var guest = IsShareLinkGuest();
            var subject = ContentSubjects.DescribeAmbient();
            // A guest is never given the acting subject or the administrator flag, whatever the
            // ambient subject says.
            return new CommentWriter(GetUserId(), GetUserDisplayName(), guest ? null : subject?.Acting(), guest,
                !guest && (subject?.IsAdministrator ?? false));
        }

        private ContentResult Refusal(CommentWriteDenial denial, Comment comment)
        {
            // TrySkipIisCustomErrors keeps IIS from replacing the JSON denial body with its own
            // error page for the non-2xx status.
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)denial.Status;
            return JsonResult(denial.ToResponse(comment));
        }

        private CommentWriteDenial RelatedItemRefusal(Comment comment)
        {
            // Comments outside the comment store are never refused here, so they go straight to
            // CanModifyComment.
            if (!CommentsService.OnCommentStore(comment))
                return null;

            var writer = CurrentWriter();
            // A share-link guest may not change related items of a native comment; the denial
            // carries the code "guest-native-write".
            if (writer.IsShareLinkGuest && CommentIdentity.IsNative(comment))
                return new CommentWriteDenial(HttpStatusCode.Forbidden, "guest-native-write",
                    "This comment is kept in the content store, where share-link reviewers cannot write.", null, false, null, null);

            // Any other refusal comes from the store's general write rule, and null means none.
            return CommentsService.WriteRefusal(comment, writer);
        }

        /// <summary>
        /// Runs a comment-store write and maps the outcome. Exceptions become 400 or 403, a denial
        /// is returned as is, an unsaved result becomes 403, and on success any referenced images
        /// are linked.
        /// </summary>
        private async Task<ActionResult> RespondAsync(Func<Task<CommentWriteOutcome>> write,
            Ixrovik.Operations.ContractRow page, string userId)
        {
            CommentWriteOutcome outcome;
            try
            {
                outcome = await write();
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }

            if (outcome.Denial != null)
                return Refusal(outcome.Denial, outcome.Comment);

            // Any outcome that is not saved, or that has no comment, is answered with a generic
            // 403.
            if (!outcome.Saved || outcome.Comment == null)
                return ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to update this comment.");

            var saved = outcome.Comment;
            var imageIds = CommentImagesStore.ExtractImageIds(saved.Text);
            // Image linking is skipped when no images are referenced or when there is no image
            // store.
            if (imageIds.Count > 0 && _commentImagesStore != null)
            {
                // Images of a native comment are scoped to the page it was written on.
                if (CommentIdentity.IsNative(saved) && saved.ContextMainId.HasValue)
                    await _commentImagesStore.LinkToCommentAsync(imageIds, "review", saved.Id, userId,
                        saved.ContextMainId, saved.ContextMainStore, saved.ContextMainLanguage, saved.ContextMainVersion);
                else
                    await _commentImagesStore.LinkToCommentAsync(imageIds, "review", saved.Id, userId,
                        page.ItemId, page.StoreId, page.Locale, page.Version);
            }

            // A saved but still uncertain write answers 202 with the saved comment.
            if (outcome.Uncertain)
                Response.StatusCode = 202;

            return Json(saved);
        }

        // A share-link guest sees a confirmed native comment when a review of the page it
        // was written on is accessible and shares comments.
        private async Task<bool> GuestSeesNativeAsync(Comment comment)
        {
            // An unconfirmed row, or one without a full page context, is never shown to a guest.
            if (!CommentIdentity.IsConfirmedNative(comment)
                || !comment.ContextMainId.HasValue
                || comment.ContextMainStore == null
                || comment.ContextMainLanguage == null)
                return false;

            var reviews = await GetAccessibleReviewsForItemAsync(comment.ContextMainStore,
                comment.ContextMainId.Value, comment.ContextMainLanguage, comment.ContextMainVersion);
            // Any one accessible review of that page that shares comments is enough.
            return reviews.Any(entry => entry.Review.ShareCommentsAndSuggestions);
        }

        /// <summary>
        /// Read-only: how a comment over these coordinates would be written. Answers any
        /// eligible signed-in caller and changes nothing — it intends no write and asks for
        /// none, so it carries no grant and reveals nothing the item's own read admission did
        /// not. The identity the Connect panel shows is the one the write path will name, by
        /// construction rather than by a mirrored predicate in the chrome.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Eligibility(
            [FromUri] string mainItemStore, [FromUri] Guid mainItemId, [FromUri] string language,
            [FromUri] int? version = null,
            [FromUri] string targetKind = null, [FromUri] string targetStore = null, [FromUri] Guid? itemId = null,
            [FromUri] string targetLanguage = null, [FromUri] Guid? parentCommentId = null)
        {
            // Signed-in callers only, and a concrete page coordinate is required.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (!CommentIdentity.IsStore(mainItemStore) || mainItemId == Guid.Empty
                || !CommentIdentity.IsLanguage(language))
                return ErrorResult(HttpStatusCode.BadRequest,
                    "An explicit page coordinate (store, id, concrete language) is required.");

            // An empty kind means "content"; any value other than "content" or "component" answers
            // 400.
            var kind = string.IsNullOrWhiteSpace(targetKind)
                ? "content" : targetKind;
            if (kind != "content"
                && kind != "component")
                return ErrorResult(HttpStatusCode.BadRequest,
                    "targetKind is 'content' or 'component'.");

            // The same defaulting the write path applies, so the answer names the store the
            // write would land in: a content target lives in the page's own store.
            var probe = new Comment
            {
                MainItemStore = mainItemStore,
                MainItemId = mainItemId,
                Language = language,
                Version = version ?? 0,
                TargetKind = kind,
                TargetStore = kind == "component"
                    ? mainItemStore
                    : string.IsNullOrWhiteSpace(targetStore) ? mainItemStore : targetStore,
                ItemId = itemId ?? mainItemId,
                TargetLanguage = string.IsNullOrWhiteSpace(targetLanguage) ? language : targetLanguage,
                TargetVersion = version ?? 0
            };

            Comment parent = null;
            if (parentCommentId.HasValue)
            {
                // A missing parent answers 404.
                parent = await _commentsService.GetCommentByIdAsync(parentCommentId.Value);
                if (parent == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Parent comment not found.");
            }

            var writer = CurrentWriter();
            string componentEntryId = null;
            // Promotion is tried only for a top-level component comment whose page row can be
            // read.
            if (parent == null && probe.TargetKind == "component")
            {
                // The same promotion the write path performs, so the panel names the entry the
                // post would create rather than inventing one to announce.
                var main = GetMainItemFromComment(probe);
                if (main != null)
                {
                    var promoted = await _commentsService.OnComponentEntryAsync(main, probe, writer);
                    // The service hands back the same probe instance when nothing is promoted, so
                    // a reference check tells the two cases apart. The entry id is then formatted
                    // as a hyphenated Guid.
                    if (!ReferenceEquals(promoted, probe))
                    {
                        probe = promoted;
                        componentEntryId = probe.ItemId?.ToString("D");
                    }
                }
            }

            // The answer is computed from the probe, the parent and the current writer.
            var eligibility = CommentsService.EligibilityOf(probe, parent, writer);
            // A native row's target is its own entry id: the panel promises exactly where a
            // post lands.
            if (eligibility.Residence == "native")
                eligibility.ComponentEntryId = componentEntryId;

            // The Connect panel names the system the server reports for the store, so the
            // chrome carries no account identifier the server cannot attest.
            if (eligibility.NativeComments)
            {
                // The account link is looked up by the connect store when there is one, otherwise
                // by the eligibility store. A missing link leaves the system name and URL null.
                var link = await CommentAccountLinks.ForStoreAsync(
                    eligibility.Connect?.Store ?? eligibility.Store);
                eligibility.SystemName = link?.SystemName;
                if (eligibility.Connect != null)
                {
                    eligibility.Connect.SystemName = link?.SystemName;
                    eligibility.Connect.Url = link?.Url;
                }
            }

            return JsonResult(eligibility);
        }
    }
}

/*
 * Serves the HTTP endpoints for content reviews: creating them, changing their items, reviewers
 * and settings, sending invitations, recording item and final decisions, unlocking
 * secret-protected reviews, reporting status and deleting them. Most actions first check
 * authorization through the base controller, then map the request into ReviewService options or
 * store calls, and return JSON or an error status code. An item decision flows into
 * UpdateReviewFinalDecisionAsync, which recomputes the review outcome from the latest
 * master-database versions and then fires triggers, notifications, optional workflow execution and
 * broadcasts. Limited preview users may only reach reviews assigned to their email, and they need
 * an unlock cookie from Unlock when the review has a secret. The trigger and notification services
 * are optional, and each use of them is skipped when they are null.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.SuggestedEdits;
using Ixrovik.Triggers;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Security.Accounts;
using Sitecore.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Session state is disabled for every action here, so none of them can read or write the
    /// ASP.NET session. Concurrent requests from one browser are also not serialized by the session
    /// lock. Per-reviewer state such as unlock status travels in cookies instead.
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class ReviewsController : BaseController
    {
        /// <summary>
        /// Holds the items of a review's collection, which a review points to by CollectionId. The
        /// status, decision, broadcast, trigger and delete code all read the collection items
        /// through this store.
        /// </summary>
        private readonly ItemCollectionStore _collectionStore;
        /// <summary>
        /// Stores reviews, assignments and per-item decisions. Most actions load the review or
        /// assignment from here first, so an unknown id becomes 404 before anything is changed.
        /// </summary>
        private readonly ReviewStore _reviewStore;
        /// <summary>
        /// Creates and lists reviews, sends invitations and applies the UpdateReviewOptions-based
        /// edits used by the item, reviewer and settings endpoints.
        /// </summary>
        private readonly ReviewService _reviewService;
        /// <summary>
        /// Supplies the per-item status string. "Approved" and "Rejected" are compared exactly, and
        /// any other value is treated as pending by both decision calculations.
        /// </summary>
        private readonly ItemApprovalService _approvalService;
        private readonly ReviewWorkflowService _workflowService;
        /// <summary>
        /// Supplies the preview context. A null context means a normal editor session, and a
        /// context whose User has no UserName marks a limited preview reviewer identified by its
        /// Email.
        /// </summary>
        private readonly IPreviewProvider _previewProvider;
        private readonly EventBroadcaster _eventBroadcaster;
        private readonly ReviewerSettingsService _reviewerSettingsService;
        private readonly CommentsStore _commentsStore;
        private readonly SuggestedEditsStore _suggestedEditsStore;
        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// Optional. When it is null, no review-completed trigger is fired.
        /// </summary>
        private readonly IAgentTriggerService _triggerService;
        /// <summary>
        /// Optional. When it is null, no subscriptions, invitation notices or decision notices are
        /// sent, and subscription cleanup on delete is skipped.
        /// </summary>
        private readonly INotificationService _notificationService;

        /// <summary>
        /// Stores the injected dependencies without checking them. The last two parameters default
        /// to null, so the controller can be built where triggers or notifications are not
        /// registered, and every use of them checks for null first.
        /// </summary>
        public ReviewsController(
            ItemCollectionStore collectionStore,
            ReviewStore reviewStore,
            ReviewService reviewService,
            ItemApprovalService approvalService,
            ReviewWorkflowService workflowService,
            IPreviewProvider previewProvider,
            EventBroadcaster eventBroadcaster,
            ReviewerSettingsService reviewerSettingsService,
            CommentsStore commentsStore,
            SuggestedEditsStore suggestedEditsStore,
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            IAgentTriggerService triggerService = null,
            INotificationService notificationService = null)
        {
            _collectionStore = collectionStore;
            _reviewStore = reviewStore;
            _reviewService = reviewService;
            _approvalService = approvalService;
            _workflowService = workflowService;
            _previewProvider = previewProvider;
            _eventBroadcaster = eventBroadcaster;
            _reviewerSettingsService = reviewerSettingsService;
            _commentsStore = commentsStore;
            _suggestedEditsStore = suggestedEditsStore;
            _traceLog = traceLog;
            _ixrovikSettings = ixrovikSettings;
            _triggerService = triggerService;
            _notificationService = notificationService;
        }

        /// <summary>
        /// List all reviews for an item
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Index(
            [System.Web.Http.FromUri] string itemId,
            [System.Web.Http.FromUri] string language)
        {
            // Authorization comes first, so an unauthorized caller gets a bare 401 before any
            // parameter is looked at.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Both query values are mandatory here; an empty language is rejected, whereas the
            // reviewer endpoints fall back to "en".
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(language))
                return ErrorResult(HttpStatusCode.BadRequest, "itemId and language are required");

            try
            {
                // TryParse keeps a malformed id on the 400 path rather than the generic 500 catch;
                // for example, "abc" gives "Invalid itemId format".
                if (!Guid.TryParse(itemId, out var itemGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid itemId format");

                // Reviews are looked up by the parsed item GUID together with the raw language
                // string exactly as the caller sent it.
                var reviews = await _reviewStore.GetReviewsByItemAsync(itemGuid, language);
                return JsonResult(reviews);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching reviews: " + ex.Message);
            }
        }

        /// <summary>
        /// Create a new review
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Create([System.Web.Http.FromBody] CreateReviewRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Validate license
            try
            {
                // The license check runs after authorization but before the body is validated, so
                // an unlicensed install answers 403 even for malformed bodies. Only
                // UnauthorizedAccessException is mapped to 403; any other exception from this call
                // is outside the try and leaves the method.
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            var languages = request.Languages;
            // A review needs at least one reviewer and at least one language. Title, Items,
            // expiry, secret and the other options are passed on without checks here, and Items
            // may be null.
            if (request.Reviewers == null || !request.Reviewers.Any() || languages == null || !languages.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                // Validate that any reviewer lacking a precomputed UserName has a
                // configured sender email; otherwise we'd skip them silently after
                // having already created DB rows they can't use.
                var senderEmail = _ixrovikSettings?.GetInvitationFromEmailAddress();
                // The sender address comes from the configured invitation address, or else from
                // the current user's profile email. Invite uses the same order, so creation
                // validates the same sender that invitations will later use.
                if (string.IsNullOrWhiteSpace(senderEmail))
                    senderEmail = Sitecore.Context.User?.Profile?.Email;
                // This runs before anything is written. If it throws an ArgumentException, the
                // catch below answers 400 with that message; any other exception becomes 500.
                _reviewService.ResolveInvitationSenderEmailOrThrow(senderEmail);

                // The reviewers are copied into the service's own type. This same list is reused
                // after creation to subscribe the reviewers who have a user name.
                var reviewers = request.Reviewers.Select(r => new ReviewService.ReviewerInfo
                {
                    Name = r.Name,
                    Email = r.Email,
                    UserName = r.UserName
                }).ToList();

                // Note: The request can contain one OR more items
                // We don't need to create a separate review for each item
                var options = new ReviewService.CreateReviewOptions
                {
                    Title = request.Title,
                    Items = request.Items?.Select(i => new ReviewService.ItemWithSubtree
                    {
                        Descriptor = i.Descriptor,
                        IncludeSubitems = i.IncludeSubitems
                    }).ToList(),
                    Reviewers = reviewers,
                    Languages = request.Languages,
                    ExpirationUtc = request.ExpirationUtc,
                    Secret = request.Secret,
                    RequiredApprovals = request.RequiredApprovals,
                    UpdateWorkflowOnCompletion = request.UpdateWorkflowOnCompletion,
                    ShareCommentsAndSuggestions = request.ShareCommentsAndSuggestions
                };

                // The current user's name is recorded as the creator. DeleteReview and
                // UpdateSettings later compare against exactly this string for their ownership
                // checks.
                var result = await _reviewService.CreateReviewAsync(options, Sitecore.Context.User.Name);

                // Auto-subscribe review creator for notifications when the review is created.
                if (_notificationService != null)
                {
                    // Subscriptions use the target type "review" and the review GUID's string form
                    // as the target id. CleanupReviewSubscriptionsAsync deletes by the same pair,
                    // so both places must keep this format.
                    await _notificationService.SubscribeAsync(
                        Sitecore.Context.User.Name,
                        "review",
                        result.ReviewId.ToString());

                    foreach (var reviewer in reviewers)
                    {
                        // Only reviewers with an account user name can be subscribed. Email-only
                        // reviewers, such as preconfigured ones whose UserName is null, get no
                        // notification subscription.
                        if (!string.IsNullOrWhiteSpace(reviewer.UserName))
                        {
                            await _notificationService.SubscribeAsync(
                                reviewer.UserName,
                                "review",
                                result.ReviewId.ToString());
                        }
                    }
                }

                // Only the new id is returned. SubscribeAsync is not guarded separately, so an
                // exception from it reaches the generic catch and gives 500 after the review has
                // already been created.
                return JsonResult(new ReviewIdResponse { ReviewId = result.ReviewId.ToString() });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error creating review: " + ex.Message);
            }
        }

        /// <summary>
        /// Add items to an existing review
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> AddItems([System.Web.Http.FromBody] AddItemsRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Validate license
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // Check for preview users - they cannot modify reviews
            var previewContext = _previewProvider.GetContext();
            // A limited preview user is recognised by three conditions together: a preview context
            // exists, its user has no UserName, and the signed-in account is named
            // "Preview_Links". Such users are refused before the review is even loaded.
            bool isPreviewUser = previewContext != null &&
                                  previewContext.User.UserName == null &&
                                  Sitecore.Context.User.Name == "Preview_Links";
                if (isPreviewUser)
                    return ErrorResult(HttpStatusCode.Forbidden, "Limited preview users cannot modify reviews");

            try
            {
                // Guid.Parse throws a FormatException on a malformed id, and the generic catch
                // turns that into 500, not 400.
                var reviewId = Guid.Parse(request.ReviewId);
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Only ItemsToAdd is set, so this call sends no reviewer, language or setting
                // changes to UpdateReviewAsync. A null Items list is passed on as null.
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewId,
                    ItemsToAdd = request.Items?.Select(i => new ReviewService.ItemWithSubtree
                    {
                        Descriptor = i.Descriptor,
                        IncludeSubitems = i.IncludeSubitems
                    }).ToList()
                };

                await _reviewService.UpdateReviewAsync(options, Sitecore.Context.User.Name);

                if (_notificationService != null && options.ReviewersToAdd != null)
                {
                    foreach (var reviewer in options.ReviewersToAdd)
                    {
                        if (!string.IsNullOrWhiteSpace(reviewer.UserName))
                        {
                            await _notificationService.SubscribeAsync(
                                reviewer.UserName,
                                "review",
                                reviewId.ToString());
                        }
                    }
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (InvalidOperationException ex)
            {
                // Any InvalidOperationException from the update is answered with 404 and the
                // exception's message.
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error adding items: " + ex.Message);
            }
        }

        /// <summary>
        /// Remove items from an existing review
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> RemoveItems([System.Web.Http.FromBody] RemoveItemsRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Validate license
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // Check for preview users - they cannot modify reviews
            var previewContext = _previewProvider.GetContext();
            bool isPreviewUser = previewContext != null &&
                                  previewContext.User.UserName == null &&
                                  Sitecore.Context.User.Name == "Preview_Links";
                if (isPreviewUser)
                    return ErrorResult(HttpStatusCode.Forbidden, "Limited preview users cannot modify reviews");

            try
            {
                var reviewId = Guid.Parse(request.ReviewId);
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Only each entry's Id is forwarded for removal; a null Items list becomes a null
                // removal list.
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewId,
                    ItemIdsToRemove = request.Items?.Select(i => i.Id).ToList()
                };

                await _reviewService.UpdateReviewAsync(options, Sitecore.Context.User.Name);

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (InvalidOperationException ex)
            {
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error removing items: " + ex.Message);
            }
        }

        /// <summary>
        /// Add new reviewers to an existing review
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> AddReviewers([System.Web.Http.FromBody] AddReviewersRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Validate license
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // A non-empty Reviewers list and a review id are required. The entries themselves are
            // forwarded without checking their names or emails.
            if (request == null || string.IsNullOrEmpty(request.ReviewId) ||
                request.Reviewers == null || !request.Reviewers.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var reviewId = Guid.Parse(request.ReviewId);
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // The reviewer fields are mapped the same way as in Create: name, email and an
                // optional user name. No notification subscriptions are made in this action.
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewId,
                    ReviewersToAdd = request.Reviewers.Select(r => new ReviewService.ReviewerInfo
                    {
                        Name = r.Name,
                        Email = r.Email,
                        UserName = r.UserName
                    }).ToList()
                };

                await _reviewService.UpdateReviewAsync(options, Sitecore.Context.User.Name);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (InvalidOperationException ex)
            {
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error adding reviewers: " + ex.Message);
            }
        }

        /// <summary>
        /// Remove a reviewer from an existing review
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> RemoveReviewer([System.Web.Http.FromBody] RemoveReviewerRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Validate license
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            if (request == null || string.IsNullOrEmpty(request.AssignmentId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                // The assignment is loaded to learn its review and reviewer email, because
                // UpdateReviewOptions removes reviewers by email rather than by assignment id.
                var assignmentId = Guid.Parse(request.AssignmentId);
                var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                if (assignment == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Assignment not found");

                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = assignment.ReviewId,
                    ReviewerEmailsToRemove = new List<string> { assignment.ReviewerEmail }
                };

                await _reviewService.UpdateReviewAsync(options, Sitecore.Context.User.Name);
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (InvalidOperationException ex)
            {
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error removing reviewer: " + ex.Message);
            }
        }

        /// <summary>
        /// Get preconfigured reviewers for an item
        /// </summary>
        [System.Web.Http.HttpGet]
        public ActionResult Reviewers(
            [System.Web.Http.FromUri] string itemId,
            [System.Web.Http.FromUri] string language)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrEmpty(itemId))
                return ErrorResult(HttpStatusCode.BadRequest, "itemId is required");

            try
            {
                if (!Guid.TryParse(itemId, out var itemGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid itemId format");

                // A blank or missing language falls back to "en". Both the settings item and its
                // children are then read in that language.
                var lang = !string.IsNullOrWhiteSpace(language) ? Language.Parse(language) : Language.Parse("en");

                var allReviewers = new List<ReviewerDto>();
                var reviewerEmailSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Reviewer entries are the children of the settings item that use this template.
                // Only those children count, and each one is read through the two field ids below.
                var reviewerTemplateId = new Sitecore.Data.ID("{8DC062E0-699D-4E7B-BD21-48FDA7950624}");
                var nameFieldId = new Sitecore.Data.ID("{AC9C8CA6-82A4-4BF6-BBAD-B8944F963D60}"); // PersonName
                var emailFieldId = new Sitecore.Data.ID("{FA217682-5123-44D2-9956-DBCB0B12337D}"); // Email

                // The service picks the settings item that applies to this item. When there is
                // none, the endpoint returns an empty list rather than an error.
                var reviewerSettings = _reviewerSettingsService.GetReviewerSettingsFor(itemGuid);
                if (reviewerSettings != null)
                {
                    var database = reviewerSettings.Database;
                    // The settings item is re-read in the requested language, so its children and
                    // field values come from that language version. If that lookup returns null,
                    // the item as the service returned it is used.
                    var settingsInLanguage = database.GetItem(reviewerSettings.ID, lang) ?? reviewerSettings;

                    var reviewerItems = settingsInLanguage.Children
                        .Where(i => i.TemplateID == reviewerTemplateId)
                        .Select(i =>
                        {
                            // Each child is likewise re-read in the requested language. If that
                            // gives null, the child as it was enumerated is used.
                            var itemInLanguage = i.Database.GetItem(i.ID, lang);
                            return itemInLanguage ?? i;
                        })
                        .ToList();

                    foreach (var reviewerItem in reviewerItems)
                    {
                        var nameField = reviewerItem.Fields[nameFieldId];
                        var emailField = reviewerItem.Fields[emailFieldId];

                        string name = nameField?.Value ?? string.Empty;
                        string email = emailField?.Value ?? string.Empty;

                        // A reviewer needs both a non-blank name and a non-blank email; entries
                        // missing either one are skipped silently.
                        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email))
                        {
                            if (reviewerEmailSet.Add(email))
                            {
                                allReviewers.Add(new ReviewerDto { Name = name, Email = email });
                            }
                        }
                    }
                }

                return JsonResult(allReviewers);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error getting reviewers: " + ex.Message);
            }
        }

        /// <summary>
        /// Get preconfigured reviewers for multiple items (for modal when muli getting reviewers)
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult GetPreconfiguredReviewers([System.Web.Http.FromBody] GetPreconfiguredReviewersRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // A non-empty list of item ids is required. The language applies to every item, and a
            // blank language falls back to "en".
            if (request == null || request.ItemIds == null || !request.ItemIds.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var allReviewers = new List<ReviewerInfo>();
                var reviewerTemplateId = new Sitecore.Data.ID("{8DC062E0-699D-4E7B-BD21-48FDA7950624}");
                var nameFieldId = new Sitecore.Data.ID("{AC9C8CA6-82A4-4BF6-BBAD-B8944F963D60}"); // PersonName
                var emailFieldId = new Sitecore.Data.ID("{FA217682-5123-44D2-9956-DBCB0B12337D}"); // Email

                var language = !string.IsNullOrWhiteSpace(request.Language) ? Language.Parse(request.Language) : Language.Parse("en");

                // Process each item ID
                foreach (var itemIdString in request.ItemIds)
                {
                    // Blank or malformed ids are skipped instead of failing the request, so a list
                    // holding only bad ids returns an empty array.
                    if (string.IsNullOrEmpty(itemIdString) || !Guid.TryParse(itemIdString, out var itemGuid))
                        continue;

                    // Get context-specific reviewer settings for this item
                    var reviewerSettings = _reviewerSettingsService.GetReviewerSettingsFor(itemGuid);
                    if (reviewerSettings == null)
                        continue;

                    var database = reviewerSettings.Database;
                    // Each item's settings item and its reviewer children are resolved in the
                    // chosen language, with the same fallback to the unlocalized item as the
                    // single-item endpoint.
                    var settingsInLanguage = database.GetItem(reviewerSettings.ID, language) ?? reviewerSettings;

                    // Get all reviewer items from this settings folder
                    var reviewerItems = settingsInLanguage.Children
                        .Where(i => i.TemplateID == reviewerTemplateId)
                        .Select(i =>
                        {
                            var itemInLanguage = i.Database.GetItem(i.ID, language);
                            return itemInLanguage ?? i;
                        })
                        .ToList();

                    // Extract reviewer info and merge (avoiding duplicates by email)
                    foreach (var reviewerItem in reviewerItems)
                    {
                        var nameField = reviewerItem.Fields[nameFieldId];
                        var emailField = reviewerItem.Fields[emailFieldId];

                        string name = nameField?.Value ?? string.Empty;
                        string email = emailField?.Value ?? string.Empty;

                        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email))
                        {
                            // Check if this reviewer already exists (by email)
                            var existingReviewer = allReviewers.FirstOrDefault(r =>
                                string.Equals(r.Email, email, StringComparison.OrdinalIgnoreCase));

                            // The returned entries carry a null UserName, so Create will not
                            // subscribe these reviewers to notifications.
                            if (existingReviewer == null)
                            {
                                // Add new reviewer
                                allReviewers.Add(new ReviewerInfo
                                {
                                    Name = name,
                                    Email = email,
                                    UserName = null // Preconfigured reviewers don't have UserName
                                });
                            }
                            // If reviewer already exists, skip (avoid duplicates)
                        }
                    }
                }

                return JsonResult(allReviewers);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error getting preconfigured reviewers: " + ex.Message);
            }
        }

        /// <summary>
        /// Send invitation emails
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Invite([System.Web.Http.FromBody] InviteRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.AssignmentIds == null || !request.AssignmentIds.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // Every id is parsed with Guid.Parse, so one malformed id fails the whole request with
            // 500 before any invitation is sent.
            try
            {
                // Get all assignment GUIDs
                var assignmentIds = request.AssignmentIds.Select(Guid.Parse).ToList();

                // Get the first assignment to validate and get the review ID
                var firstAssignment = await _reviewStore.GetAssignmentByIdAsync(assignmentIds.First());
                // The review id is taken from the first assignment alone; the other ids are not
                // compared against it here. A missing first assignment gives 400, not 404.
                if (firstAssignment == null)
                    return ErrorResult(HttpStatusCode.BadRequest, "Assignment not found");

                var reviewId = firstAssignment.ReviewId;

                // Get fromEmail from settings or use current user's email
                var fromEmail = _ixrovikSettings?.GetInvitationFromEmailAddress();
                // The sender address follows the same order as in Create: the configured address
                // first, then the current user's profile email. A still-empty value is passed on
                // as it is.
                if (string.IsNullOrWhiteSpace(fromEmail))
                    fromEmail = Sitecore.Context.User?.Profile?.Email;

                // Send invitations for multiple assignments
                var result = await _reviewService.SendInvitationsAsync(reviewId, assignmentIds, fromEmail);

                if (_notificationService != null)
                {
                    // Notices go to every requested assignment that has a user name, whether or
                    // not its invitation is listed in result.SuccessfulAssignmentIds. Each
                    // assignment is reloaded from the store, and email-only assignments are
                    // skipped.
                    foreach (var assignmentId in assignmentIds)
                    {
                        var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                        if (string.IsNullOrWhiteSpace(assignment?.ReviewerUserName))
                        {
                            continue;
                        }

                        await _notificationService.SubscribeAsync(
                            assignment.ReviewerUserName,
                            "review",
                            reviewId.ToString());

                        // The in-app notice goes to this one user only, with priority "high" and
                        // the review id both in the text and in the data object.
                        await _notificationService.NotifyAsync(
                            "review-invitation",
                            "Review invitation",
                            $"You were invited to review {reviewId}.",
                            new { reviewId = reviewId.ToString() },
                            new[] { assignment.ReviewerUserName },
                            "high",
                            null);
                    }
                }

                // If any invitations failed, include errors in the response
                if (result.SuccessfulAssignmentIds.Count == 0 && result.Errors.Any())
                {
                    // Only a total failure is reported as an error: zero successes together with
                    // at least one error. For example, 3 ids with 2 sent and 1 failing return
                    // Success true, SuccessfulCount 2 and that one message in Errors.
                    var errorMessages = string.Join("; ", result.Errors);
                    return ErrorResult(HttpStatusCode.InternalServerError, errorMessages);
                }

                return JsonResult(new BulkAssignmentResponse
                {
                    Success = true,
                    SuccessfulCount = result.SuccessfulAssignmentIds.Count,
                    Errors = result.Errors
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error sending invitation: " + ex.Message);
            }
        }


        /// <summary>
        /// Set final decision for a review (soft sets FinalDecisionDate)
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> SetFinalDecision([System.Web.Http.FromBody] FinalDecisionRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Decision may be any non-empty string. Only a case-insensitive "Approved" can run
            // workflow below, and NotifyReviewDecisionAsync reports every other value as a
            // rejection.
            if (request == null || string.IsNullOrEmpty(request.ReviewId) || string.IsNullOrEmpty(request.Decision))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var reviewId = Guid.Parse(request.ReviewId);
                // The review is read before the decision is stored, so UpdateWorkflowOnCompletion
                // below comes from this earlier snapshot.
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // The decision is stored with the current UTC time, then the trigger and the
                // notification run in that order. The trigger helper catches its own errors, but
                // an exception from NotifyReviewDecisionAsync reaches the outer catch as 500 after
                // the decision has already been saved.
                await _reviewStore.SetFinalDecisionAsync(reviewId, request.Decision, DateTime.UtcNow);
                await FireReviewCompletedTriggerAsync(reviewId, request.Decision, "ReviewsController.SetFinalDecision");
                await NotifyReviewDecisionAsync(reviewId, request.Decision);

                // If approved, update workflow on approved items
                if (request.Decision.Equals("Approved", StringComparison.OrdinalIgnoreCase) && review.UpdateWorkflowOnCompletion)
                {
                    try
                    {
                        // Workflow results never change the response. The success and failure
                        // counts are logged as info, and any per-item errors are logged as one
                        // joined warning.
                        var workflowSummary = await _workflowService.ExecuteWorkflowOnApprovedItems(reviewId);
                        _traceLog.Info<ReviewsController>($"Workflow execution for review {reviewId}: {workflowSummary.SuccessCount} succeeded, {workflowSummary.FailureCount} failed");
                        if (workflowSummary.Errors.Any())
                        {
                            _traceLog.Warn<ReviewsController>($"Workflow execution errors for review {reviewId}: {string.Join("; ", workflowSummary.Errors)}");
                        }
                    }
                    catch (Exception workflowEx)
                    {
                        _traceLog.Error<ReviewsController>($"Error executing workflow actions for review {reviewId}: {workflowEx.Message}", workflowEx);
                    }
                }

                // Broadcast review update to all connected reviewers
                try
                {
                    // The broadcast comes last, so clients that refetch status see the stored
                    // decision and any workflow changes. A failed broadcast is only logged.
                    await BroadcastReviewUpdatedAsync(reviewId);
                }
                catch (Exception broadcastEx)
                {
                    _traceLog.Warn<ReviewsController>($"Failed to broadcast review update for {reviewId}: {broadcastEx.Message}");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error setting final decision: " + ex.Message);
            }
        }

        /// <summary>
        /// Set approval status for an item assignment
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> SetItemDecision([System.Web.Http.FromBody] SetItemDecisionRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // AssignmentId, ItemId and Decision are required. ItemLanguage and ItemVersion are
            // passed through exactly as sent, even when null.
            if (request == null || string.IsNullOrEmpty(request.AssignmentId) ||
                string.IsNullOrEmpty(request.ItemId) ||
                string.IsNullOrEmpty(request.Decision))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                var assignmentId = Guid.Parse(request.AssignmentId);

                // Preview users may only record decisions on their own assignment
                var previewContext = _previewProvider.GetContext();
                bool isPreviewUser = previewContext != null &&
                                      previewContext.User.UserName == null &&
                                      Sitecore.Context.User.Name == "Preview_Links";
                // For a limited preview user, the assignment must exist and its ReviewerEmail must
                // equal the preview user's email exactly, since == compares with case.
                if (isPreviewUser)
                {
                    var ownAssignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                    if (ownAssignment == null || ownAssignment.ReviewerEmail != previewContext.User.Email)
                        return ErrorResult(HttpStatusCode.Forbidden, "You are not assigned to this review");
                }

                // The decision is stamped with the current UTC time. ItemId goes through
                // Guid.Parse, so a malformed value ends in the generic 500 catch.
                await _reviewStore.AddOrUpdateDecisionAsync(new ReviewDecision
                {
                    AssignmentId = assignmentId,
                    ItemId = Guid.Parse(request.ItemId),
                    ItemLanguage = request.ItemLanguage,
                    ItemVersion = request.ItemVersion,
                    Decision = request.Decision,
                    DecisionDate = DateTime.UtcNow
                });

                // Update final decision if all pages are approved/rejected
                await UpdateReviewFinalDecisionAsync(assignmentId);

                // Broadcast review update to all connected reviewers
                var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                // After the recalculation, the assignment is loaded again only to find which
                // review to broadcast. If it is gone, nothing is broadcast but the response is
                // still success.
                if (assignment != null)
                {
                    try
                    {
                        await BroadcastReviewUpdatedAsync(assignment.ReviewId);
                    }
                    catch (Exception broadcastEx)
                    {
                        _traceLog.Warn<ReviewsController>($"Failed to broadcast review update for {assignment.ReviewId}: {broadcastEx.Message}");
                    }
                }

                // Workflow execution is triggered at the review level when the final decision is "Approved"
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error setting item decision: " + ex.Message);
            }
        }

        /// <summary>
        /// Update final decision based on item statuses and versions
        /// FinalDecisionDate represents when all pages were decided (current UTC time, not a hard date)
        /// </summary>
        private async Task UpdateReviewFinalDecisionAsync(Guid assignmentId)
        {
            // This runs after each item decision has been stored. A missing assignment or review
            // ends the method quietly and leaves the stored final decision as it was.
            var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
            if (assignment == null)
                return;

            var reviewId = assignment.ReviewId;
            var review = await _reviewStore.GetReviewAsync(reviewId);
            if (review == null)
                return;

            var items = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
            // With an empty collection the decision is cleared, but the date is set to now,
            // whereas an undecided outcome at the end stores a null date.
            if (!items.Any())
            {
                // No items, clear decision
                await _reviewStore.SetFinalDecisionAsync(reviewId, null, DateTime.UtcNow);
                return;
            }

            var assignments = await _reviewStore.GetAssignmentsAsync(reviewId);
            bool hasRejectedPage = false;
            bool allPagesApproved = true;
            // Each item is read at its latest version in the master database, and that version's
            // number is what the approval status is requested for.
            var masterDb = Sitecore.Data.Database.GetDatabase("master");

            foreach (var collectionItem in items)
            {
                try
                {
                    // Convert "*" to actual language, or parse the language code
                    Language languageToFetch;
                    // A "*" entry is resolved to the context language, or to "en" when that is
                    // null or reading it throws. The raw "*" is still what gets passed to the
                    // approval service below.
                    if (collectionItem.Language == "*")
                    {
                        // "*" means "any language" - use context language or default to "en"
                        try
                        {
                            languageToFetch = Sitecore.Context.Language ?? Language.Parse("en");
                        }
                        catch
                        {
                            languageToFetch = Language.Parse("en");
                        }
                    }
                    else
                    {
                        languageToFetch = Language.Parse(collectionItem.Language);
                    }

                    var item = masterDb.GetItem(new Sitecore.Data.ID(collectionItem.ItemId), languageToFetch, Sitecore.Data.Version.Latest);
                    // An item that cannot be loaded, for example one deleted or absent in that
                    // language, blocks approval but does not count as a rejection.
                    if (item == null)
                    {
                        allPagesApproved = false; // Missing item means not all approved
                        continue;
                    }

                    var version = item.Version.Number;
                    // The last argument is false here and true in CalculateReviewStatusAsync. The
                    // returned string is compared exactly, so a lowercase "approved" would count
                    // as pending.
                    var status = await _approvalService.GetApprovalStatusForReviewAsync(
                        review.ReviewId, collectionItem.ItemId, collectionItem.Language, version, false);

                    if (status == "Rejected")
                    {
                        hasRejectedPage = true;
                        allPagesApproved = false;
                        break; // Early exit - if one page is rejected, final decision is rejected
                    }
                    else if (status == "Approved")
                    {
                        // Item is approved, continue checking others
                    }
                    else
                    {
                        allPagesApproved = false; // Pending or other status means not all approved
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one item is logged and treated as not approved. One broken
                    // item therefore keeps the review undecided instead of stopping the
                    // recalculation.
                    _traceLog.Warn<ReviewsController>($"Error calculating status for item {collectionItem.ItemId} in review {review.ReviewId}: {ex.Message}");
                    allPagesApproved = false;
                }
            }

            // Final decision logic:
            // - If any page is rejected → Decision = "Rejected", FinalDecisionDate = DateTime.UtcNow
            // - If all pages are approved → Decision = "Approved", FinalDecisionDate = DateTime.UtcNow
            // - Otherwise → Decision = null, FinalDecisionDate = null
            string finalDecision = null;
            DateTime? finalDecisionDate = null;

            // Example: items marked Approved, Pending and Approved leave both flags false, so the
            // decision and the date are both stored as null. Approved followed by Rejected stops
            // at the second item and stores "Rejected" with the current time.
            if (hasRejectedPage)
            {
                finalDecision = "Rejected";
                finalDecisionDate = DateTime.UtcNow; // Mark when rejection occurred
            }
            else if (allPagesApproved)
            {
                finalDecision = "Approved";
                finalDecisionDate = DateTime.UtcNow; // Mark when all pages were approved
            }
            // If finalDecision is null, we clear both decision and date

            await _reviewStore.SetFinalDecisionAsync(reviewId, finalDecision, finalDecisionDate);
            // The trigger and the notice fire on every recalculation that ends in a decision. A
            // further item decision on an already approved review therefore fires them again.
            if (!string.IsNullOrWhiteSpace(finalDecision))
            {
                await FireReviewCompletedTriggerAsync(reviewId, finalDecision, "ReviewsController.UpdateReviewFinalDecisionAsync");
                await NotifyReviewDecisionAsync(reviewId, finalDecision);
            }

            // If approved, update workflow on approved items
            if (finalDecision != null && finalDecision.Equals("Approved", StringComparison.OrdinalIgnoreCase) && review.UpdateWorkflowOnCompletion)
            {
                // As in SetFinalDecision, workflow runs only for a case-insensitive "Approved" on
                // reviews with UpdateWorkflowOnCompletion, and its failures are only logged.
                try
                {
                    var workflowSummary = await _workflowService.ExecuteWorkflowOnApprovedItems(reviewId);
                    _traceLog.Info<ReviewsController>($"Workflow execution for review {reviewId}: {workflowSummary.SuccessCount} succeeded, {workflowSummary.FailureCount} failed");
                    if (workflowSummary.Errors.Any())
                    {
                        _traceLog.Warn<ReviewsController>($"Workflow execution errors for review {reviewId}: {string.Join("; ", workflowSummary.Errors)}");
                    }
                }
                catch (Exception workflowEx)
                {
                    _traceLog.Error<ReviewsController>($"Error executing workflow actions for review {reviewId}: {workflowEx.Message}", workflowEx);
                }
            }
        }

        /// <summary>
        /// Validate and store secret in cookie for preview users
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Unlock([System.Web.Http.FromBody] UnlockReviewRequest request)
        {
            // A review id and a secret are required up front, even for callers who end up in a
            // branch that never compares the secret.
            if (request == null || string.IsNullOrEmpty(request.ReviewId) || string.IsNullOrEmpty(request.Secret))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                if (!Guid.TryParse(request.ReviewId, out var reviewId))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid reviewId");

                ReviewAssignment assignmentFromCookie = null;
                // The assignment cookie holds an assignment id. It authorizes this call only when
                // that assignment belongs to the requested review, so a cookie for an assignment
                // of review A does not open review B.
                var assignmentCookie = Request.Cookies["ixrovik-review-assignment"];
                if (assignmentCookie != null && Guid.TryParse(assignmentCookie.Value, out var assignmentId))
                {
                    assignmentFromCookie = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                }

                var hasMatchingAssignmentCookie = assignmentFromCookie != null && assignmentFromCookie.ReviewId == reviewId;
                // Authorization is checked after the cookie is read, so a reviewer without a
                // normal session can still reach this endpoint through a matching cookie.
                if (!IsAuthorized() && !hasMatchingAssignmentCookie)
                {
                    return new HttpUnauthorizedResult();
                }

                var review = await _reviewStore.GetReviewAsync(reviewId);

                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Expiry wins over all other checks. An expired review reports Expired with
                // SecretValid false and sets no cookie, whatever secret was sent.
                if (review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow)
                {
                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = false,
                        RequiresSecret = true,
                        Expired = true
                    });
                }

                var previewContext = _previewProvider.GetContext();
                bool isPreviewUser = previewContext != null &&
                                      previewContext.User.UserName == null &&
                                      Sitecore.Context.User.Name == "Preview_Links";

                if (isPreviewUser)
                {
                    var assignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
                    // A preview user is matched to an assignment by exact, case-sensitive email
                    // equality with the preview context's user; without a match the answer is 403.
                    var assignment = assignments.FirstOrDefault(a => a.ReviewerEmail == previewContext.User.Email);

                    if (assignment == null)
                        return ErrorResult(HttpStatusCode.Forbidden, "You are not assigned to this review");

                    // No stored hash means the review is open. The response reports valid without
                    // requiring a secret, and no cookie is set.
                    if (string.IsNullOrEmpty(review.SecretHash))
                    {
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = true,
                            RequiresSecret = false,
                            Expired = false
                        });
                    }

                    string providedHash;
                    // The secret is hashed with SHA-256 over its UTF-8 bytes and Base64-encoded,
                    // giving a 44-character string that must equal the stored SecretHash exactly.
                    // Any code that writes the hash has to use the same encoding, or no secret
                    // will ever match.
                    using (var sha256 = SHA256.Create())
                    {
                        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(request.Secret));
                        providedHash = Convert.ToBase64String(hashBytes);
                    }

                    if (providedHash != review.SecretHash)
                    {
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = false,
                            RequiresSecret = true,
                            Expired = false
                        });
                    }

                    // The token is generated for this review and the matched assignment. Status
                    // and All validate the cookie with the same review and assignment ids, so both
                    // values have to correspond to what is used here.
                    string unlockToken = ReviewUnlockCookieHelper.GenerateUnlockToken(review.ReviewId, assignment.AssignmentId);
                    string cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
                    // The cookie is HttpOnly, marked Secure only when this request came over
                    // HTTPS, and sent with SameSite Lax. Its name is derived from the review id.
                    var cookie = new HttpCookie(cookieName, unlockToken)
                    {
                        HttpOnly = true,
                        Secure = Request.IsSecureConnection,
                        SameSite = SameSiteMode.Lax
                    };

                    Response.Cookies.Add(cookie);

                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = true,
                        RequiresSecret = true,
                        Expired = false
                    });
                }

                // A cookie holder who is not a preview user goes through the same hash comparison,
                // but the token is tied to the assignment named in the cookie.
                if (hasMatchingAssignmentCookie)
                {
                    if (string.IsNullOrEmpty(review.SecretHash))
                    {
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = true,
                            RequiresSecret = false,
                            Expired = false
                        });
                    }

                    string providedHash;
                    using (var sha256 = SHA256.Create())
                    {
                        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(request.Secret));
                        providedHash = Convert.ToBase64String(hashBytes);
                    }

                    if (providedHash != review.SecretHash)
                    {
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = false,
                            RequiresSecret = true,
                            Expired = false
                        });
                    }

                    string unlockToken = ReviewUnlockCookieHelper.GenerateUnlockToken(review.ReviewId, assignmentFromCookie.AssignmentId);
                    string cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
                    var cookie = new HttpCookie(cookieName, unlockToken)
                    {
                        HttpOnly = true,
                        Secure = Request.IsSecureConnection,
                        SameSite = SameSiteMode.Lax
                    };

                    Response.Cookies.Add(cookie);

                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = true,
                        RequiresSecret = true,
                        Expired = false
                    });
                }

                // An authenticated account other than "Preview_Links" needs no secret and gets no
                // cookie; the secret it sent is ignored.
                if (Sitecore.Context.User != null && Sitecore.Context.User.IsAuthenticated &&
                    Sitecore.Context.User.Name != "Preview_Links")
                {
                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = true,
                        RequiresSecret = false,
                        Expired = false
                    });
                }

                // Every remaining caller is told the secret is required and not valid, without the
                // sent secret being compared.
                return JsonResult(new SecretValidationResponse
                {
                    SecretValid = false,
                    RequiresSecret = true,
                    Expired = false
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error unlocking review: " + ex.Message);
            }
        }

        /// <summary>
        /// Get review status for polling
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Status(string reviewId)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (string.IsNullOrEmpty(reviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "ReviewId is required");

            try
            {
                // Guid.Parse means a malformed id gives 500 through the catch, not 400.
                var review = await _reviewStore.GetReviewAsync(Guid.Parse(reviewId));
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                var previewContext = _previewProvider.GetContext();
                bool isPreviewUser = previewContext != null &&
                                      previewContext.User.UserName == null &&
                                      Sitecore.Context.User.Name == "Preview_Links";

                // Check if reviewer is assigned to this review (only for preview users)
                ReviewAssignment currentAssignment = null;
                // A preview user must be assigned by exact email match. The first matching
                // assignment is the one used below for the page-level unlock check.
                if (isPreviewUser)
                {
                    var userAssignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
                    currentAssignment = userAssignments.FirstOrDefault(a =>
                        a.ReviewerEmail == previewContext.User.Email);
                    if (currentAssignment == null)
                        return ErrorResult(HttpStatusCode.Forbidden, "You are not assigned to this review");
                }

                var isExpired = review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow;
                // Expiry cuts off only preview users. They get the review header with IsExpired
                // true and empty assignment and item lists, while other users still get full data
                // with IsExpired set.
                if (isExpired && isPreviewUser)
                {
                    return JsonResult(new ReviewStatusResponse
                    {
                        Review = new ReviewDetailDto
                        {
                            ReviewId = review.ReviewId.ToString(),
                            CollectionId = review.CollectionId.ToString(),
                            Title = review.Title,
                            Language = review.Language,
                            CreatedBy = review.CreatedBy,
                            CreatedAt = review.CreatedAt,
                            FinalDecision = review.FinalDecision,
                            FinalDecisionDate = review.FinalDecisionDate,
                            ExpiresAtUtc = review.ExpiresAtUtc,
                            IsExpired = true,
                            RequiresSecret = !string.IsNullOrEmpty(review.SecretHash),
                            RequiredApprovals = review.RequiredApprovals ?? 0,
                            UpdateWorkflowOnCompletion = review.UpdateWorkflowOnCompletion,
                            ShareCommentsAndSuggestions = review.ShareCommentsAndSuggestions
                        },
                        Assignments = new List<object>(),
                        Items = new List<object>(),
                        Expired = true
                    });
                }

                // requiresSecret is true only for preview users on reviews with a stored hash, so
                // editors always see the items. The top-level RequiresSecret reflects this value,
                // while the review DTO's RequiresSecret reports whether a hash exists at all.
                bool requiresSecret = isPreviewUser && !string.IsNullOrEmpty(review.SecretHash);
                bool secretValidated = false;

                if (isPreviewUser && requiresSecret && currentAssignment != null)
                {
                    var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
                    var cookie = Request.Cookies[cookieName];
                    if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
                    {
                        secretValidated = ReviewUnlockCookieHelper.ValidateUnlockToken(
                            review.ReviewId,
                            currentAssignment.AssignmentId,
                            cookie.Value);
                    }
                }

                // Items are hidden only when the caller is a preview user, the review has a secret
                // and the cookie did not validate. Assignments and decisions are still returned in
                // that case.
                var shouldHideItems = isPreviewUser && requiresSecret && !secretValidated;

                var items = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                var assignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
                // All decisions for the review are loaded once, then filtered per assignment and
                // per item below, rather than queried once per assignment.
                var allDecisions = await _reviewStore.GetDecisionsForReviewAsync(review.ReviewId);

                var assignmentData = new List<object>();
                foreach (var assignment in assignments)
                {
                    var assignmentDecisions = allDecisions
                        .Where(d => d.AssignmentId == assignment.AssignmentId)
                        .Select(d => new AssignmentDecisionDto
                        {
                            ItemId = d.ItemId.ToString(),
                            ItemLanguage = d.ItemLanguage,
                            ItemVersion = d.ItemVersion ?? 0,
                            Decision = d.Decision,
                            DecisionDate = d.DecisionDate
                        })
                        .ToList();

                    bool assignmentSecretValidated = false;
                    // SecretValidated is computed only for assignments with the preview user's
                    // email. Every other assignment reports false, and for non-preview callers all
                    // of them report false.
                    if (isPreviewUser && requiresSecret && assignment.ReviewerEmail == previewContext?.User?.Email)
                    {
                        var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
                        var cookie = Request.Cookies[cookieName];
                        if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
                        {
                            assignmentSecretValidated = ReviewUnlockCookieHelper.ValidateUnlockToken(
                                review.ReviewId,
                                assignment.AssignmentId,
                                cookie.Value);
                        }
                    }

                    assignmentData.Add(new AssignmentDataDto
                    {
                        AssignmentId = assignment.AssignmentId.ToString(),
                        ReviewerName = assignment.ReviewerName,
                        ReviewerEmail = assignment.ReviewerEmail,
                        ReviewerUserName = assignment.ReviewerUserName,
                        InvitationSentDate = assignment.InvitationSentDate,
                        AssignedBy = assignment.AssignedBy,
                        AssignedAt = assignment.AssignedAt,
                        Decisions = assignmentDecisions,
                        SecretValidated = assignmentSecretValidated
                    });
                }

                var itemsList = items.ToList();

                // Get unique languages from review items
                var languages = new List<string>();
                // This builds the language filter for the count queries: null for "*" (no filter),
                // the distinct item languages for "mixed", and otherwise just the review's own
                // language.
                if (review.Language == "*")
                {
                    languages = null;
                }
                else if (review.Language == "mixed")
                {
                    languages = itemsList.Select(i => i.Language).Distinct().ToList();
                }
                else
                {
                    languages = new List<string> { review.Language };
                }

                // Get comment and suggestion counts per item once (for all items at once)
                // Use batch methods that group by ItemId + ItemLanguage to avoid cross-item inflation
                var commentCountsPerItem = new Dictionary<string, int>();
                var suggestionCountsPerItem = new Dictionary<string, int>();
                // Count failures are logged, and any dictionary not yet filled stays empty. The
                // affected items then report zero comments or suggestions instead of failing the
                // request.
                try
                {
                    if (itemsList.Any())
                    {
                        commentCountsPerItem = await _commentsStore.GetCommentCountsPerItemAsync(
                            itemsList,
                            languages,
                            review.CreatedAt);

                        suggestionCountsPerItem = await _suggestedEditsStore.GetSuggestedEditCountsPerItemAsync(
                            itemsList,
                            languages,
                            review.CreatedAt);
                    }
                }
                catch (Exception countEx)
                {
                    _traceLog.Error<ReviewsController>($"Error getting comment/suggestion counts for review {review.ReviewId}: {countEx.Message}", countEx);
                }

                var database = Sitecore.Data.Database.GetDatabase("master");

                var itemData = new List<object>();
                if (!shouldHideItems)
                {
                    foreach (var item in items)
                    {
                        // Convert "*" to current language or "en", otherwise use the actual language
                        Language languageToFetch;
                        // As in the final-decision logic, "*" becomes the context language or
                        // "en". This lookup passes no version, and it serves only the item's name
                        // and path.
                        if (item.Language == "*")
                        {
                            try
                            {
                                languageToFetch = Sitecore.Context.Language ?? Language.Parse("en");
                            }
                            catch
                            {
                                languageToFetch = Language.Parse("en");
                            }
                        }
                        else
                        {
                            languageToFetch = Language.Parse(item.Language);
                        }

                        var sitecoreItem = database.GetItem(new Sitecore.Data.ID(item.ItemId), languageToFetch);

                        // An item that cannot be loaded still appears in the list, with an empty
                        // name and path.
                        string itemName = sitecoreItem?.Name ?? string.Empty;
                        string itemPath = sitecoreItem?.Paths.Path ?? string.Empty;

                        // Decisions are matched on item id and the raw language string, so for a
                        // "*" entry only decisions saved with ItemLanguage "*" are counted.
                        int decisionsCount = allDecisions.Count(d => d.ItemId == item.ItemId && d.ItemLanguage == item.Language);

                        // Look up counts from dictionaries (O(1) lookup with correct item-language key)
                        var itemKey = $"{item.ItemId}-{item.Language}";
                        // The key is the item GUID in its default string form, a hyphen, then the
                        // language, for example "{guid}-en". Counts are found only when the stores
                        // build their keys the same way; otherwise they read as zero.
                        int commentsCount = commentCountsPerItem.ContainsKey(itemKey)
                            ? commentCountsPerItem[itemKey]
                            : 0;
                        int suggestionsCount = suggestionCountsPerItem.ContainsKey(itemKey)
                            ? suggestionCountsPerItem[itemKey]
                            : 0;

                        itemData.Add(new ReviewItemDataDto
                        {
                            ItemId = item.ItemId.ToString(),
                            Language = item.Language,
                            IncludeSubitems = item.IncludeSubitems,
                            Name = itemName,
                            Path = itemPath,
                            DecisionsCount = decisionsCount,
                            CommentsCount = commentsCount,
                            SuggestionsCount = suggestionsCount
                        });
                    }
                }

                var response = new ReviewStatusResponse
                {
                    Review = new ReviewDetailDto
                    {
                        ReviewId = review.ReviewId.ToString(),
                        CollectionId = review.CollectionId.ToString(),
                        Title = review.Title,
                        Language = review.Language,
                        CreatedBy = review.CreatedBy,
                        CreatedAt = review.CreatedAt,
                        FinalDecision = review.FinalDecision,
                        FinalDecisionDate = review.FinalDecisionDate,
                        ExpiresAtUtc = review.ExpiresAtUtc,
                        IsExpired = isExpired,
                        RequiresSecret = !string.IsNullOrEmpty(review.SecretHash),
                        RequiredApprovals = review.RequiredApprovals ?? 0,
                        UpdateWorkflowOnCompletion = review.UpdateWorkflowOnCompletion,
                        ShareCommentsAndSuggestions = review.ShareCommentsAndSuggestions
                    },
                    Assignments = assignmentData,
                    Items = itemData,
                    RequiresSecret = requiresSecret,
                    SecretValidated = secretValidated
                };

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching status: " + ex.Message);
            }
        }

        /// <summary>
        /// Calculate review status from items and assignments
        /// Returns "Rejected" if any item is rejected, "Approved" if all items are approved (with completed assignments), null otherwise
        /// </summary>
        private async Task<string> CalculateReviewStatusAsync(Review review, IEnumerable<Ixrovik.Services.CollectionItem> items)
        {
            // Each item is counted as approved, rejected or pending. Missing items and lookup
            // errors count as pending, so one such item prevents "Approved".
            if (items == null || !items.Any())
                return null;

            var masterDb = Sitecore.Data.Database.GetDatabase("master");
            var itemsList = items.ToList();
            // Example: four items with three Approved and one that cannot be loaded give
            // approvedCount 3 and pendingCount 1, so the result is null. A single Rejected returns
            // "Rejected" whatever the other items are.
            int approvedCount = 0;
            int rejectedCount = 0;
            int pendingCount = 0;

            foreach (var collectionItem in itemsList)
            {
                try
                {
                    // Convert "*" to actual language, or parse the language code
                    Language languageToFetch;
                    if (collectionItem.Language == "*")
                    {
                        // "*" means "any language" - use context language or default to "en"
                        try
                        {
                            languageToFetch = Sitecore.Context.Language ?? Language.Parse("en");
                        }
                        catch
                        {
                            languageToFetch = Language.Parse("en");
                        }
                    }
                    else
                    {
                        languageToFetch = Language.Parse(collectionItem.Language);
                    }

                    var item = masterDb.GetItem(new Sitecore.Data.ID(collectionItem.ItemId), languageToFetch, Sitecore.Data.Version.Latest);
                    if (item == null)
                    {
                        pendingCount++;
                        continue;
                    }

                    var version = item.Version.Number;

                    // Unlike UpdateReviewFinalDecisionAsync, this passes true as the last argument
                    // and does not stop at the first rejection, so every item is looked up.
                    var status = await _approvalService.GetApprovalStatusForReviewAsync(
                        review.ReviewId, collectionItem.ItemId, collectionItem.Language, version, true);

                    if (status == "Rejected")
                    {
                        rejectedCount++;
                    }
                    else if (status == "Approved")
                    {
                        approvedCount++;
                    }
                    else
                    {
                        pendingCount++;
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<ReviewsController>($"Error calculating status for item {collectionItem.ItemId} in review {review.ReviewId}: {ex.Message}");
                    pendingCount++;
                }
            }

            // Rejected takes precedence
            if (rejectedCount > 0)
                return "Rejected";

            // Approved only if all items are approved and there are no pending items
            if (approvedCount > 0 && pendingCount == 0 && rejectedCount == 0 && approvedCount == itemsList.Count)
                return "Approved";

            // In progress or other status
            return null;
        }

        /// <summary>
        /// List all reviews (optionally filtered by language and path)
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> All(string language = null, string path = null)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // The service applies the language and path filters. This action only narrows the
                // list by access and adds the secret state.
                var reviews = await _reviewService.ListReviewsAsync(language, path);

                // Filter reviews based on user access
                var reviewList = new List<object>();
                var previewContext = _previewProvider.GetContext();
                bool isPreviewUser = previewContext != null &&
                                      previewContext.User.UserName == null &&
                                      Sitecore.Context.User.Name == "Preview_Links";

                IEnumerable<ReviewAssignment> userAssignments = null;
                if (isPreviewUser)
                {
                    // A preview user sees only reviews they hold an assignment for, found by their
                    // email. ReviewId arrives as a string and is parsed for the comparison, so a
                    // non-GUID id fails the whole listing with 500.
                    userAssignments = await _reviewStore.GetAssignmentsByEmailAsync(previewContext.User.Email);
                    var assignedReviewIds = new HashSet<Guid>(userAssignments.Select(a => a.ReviewId));
                    reviews = reviews.Where(r => assignedReviewIds.Contains(Guid.Parse(r.ReviewId))).ToList();
                }

                foreach (var review in reviews)
                {
                    bool requiresSecret = isPreviewUser && review.RequiresSecret;
                    bool secretValidated = false;
                    if (isPreviewUser && userAssignments != null && requiresSecret)
                    {
                        // The assignment is found by comparing the GUID's string form with the
                        // listed ReviewId, which matches only when both use the same format and
                        // letter case.
                        var assignment = userAssignments.FirstOrDefault(a => a.ReviewId.ToString() == review.ReviewId);
                        if (assignment != null)
                        {
                            var cookieName = ReviewUnlockCookieHelper.GetCookieName(Guid.Parse(review.ReviewId));
                            var cookie = Request.Cookies[cookieName];
                            if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
                            {
                                secretValidated = ReviewUnlockCookieHelper.ValidateUnlockToken(
                                    Guid.Parse(review.ReviewId),
                                    assignment.AssignmentId,
                                    cookie.Value);
                            }
                        }
                    }

                    // For non-preview callers, RequiresSecret and SecretValidated are always
                    // false, as computed above. The remaining fields are copied from the service's
                    // list entry unchanged.
                    reviewList.Add(new ReviewListItemDto
                    {
                        ReviewId = review.ReviewId,
                        Title = review.Title,
                        Language = review.Language,
                        CreatedBy = review.CreatedBy,
                        CreatedAt = review.CreatedAt,
                        ReviewersCount = review.ReviewersCount,
                        PagesCount = review.PagesCount,
                        CommentsCount = review.CommentsCount,
                        SuggestionsCount = review.SuggestionsCount,
                        FinalDecision = review.FinalDecision,
                        FinalDecisionDate = review.FinalDecisionDate,
                        Status = review.Status,
                        ExpiresAtUtc = review.ExpiresAtUtc,
                        IsExpired = review.IsExpired,
                        RequiresSecret = requiresSecret,
                        SecretValidated = secretValidated,
                        RequiredApprovals = review.RequiredApprovals,
                        UpdateWorkflowOnCompletion = review.UpdateWorkflowOnCompletion
                    });
                }

                return JsonResult(reviewList);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching reviews: " + ex.Message);
            }
        }


        /// <summary>
        /// Delete a review (only by the creator or administrators)
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> DeleteReview([System.Web.Http.FromBody] DeleteReviewRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // Check for preview users - they cannot delete reviews
            var previewContext = _previewProvider.GetContext();
            // Here the third preview condition is PreviewUserHelper.IsPreviewUserLoggedIn rather
            // than a comparison with the "Preview_Links" account name.
            bool isPreviewUser = previewContext != null && previewContext.User.UserName == null && PreviewUserHelper.IsPreviewUserLoggedIn();
            if (isPreviewUser)
                return ErrorResult(HttpStatusCode.Forbidden, "Limited preview users cannot delete reviews");


            try
            {
                var reviewId = Guid.Parse(request.ReviewId);
                // The review is loaded first for the ownership test, which admits the creator or
                // an administrator. Loading it also keeps its CollectionId, which is still needed
                // after the review row is deleted.
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Check if user is the creator or an administrator
                if (review.CreatedBy != Sitecore.Context.User.Name && !Sitecore.Context.User.IsAdministrator)
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review owner or administrators can delete reviews");

                // Delete the review (this will cascade delete assignments and decisions)
                await _reviewStore.DeleteReviewAsync(reviewId);
                // Subscription cleanup only logs its failures, so the review is deleted even if
                // its subscriptions could not be removed.
                await CleanupReviewSubscriptionsAsync(reviewId);

                // Delete the review's collection items
                var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                // The collection's items are removed first and the collection itself last. An
                // empty collection skips the removal call.
                if (collectionItems.Any())
                {
                    await _collectionStore.RemoveItemsAsync(review.CollectionId, collectionItems);
                }

                // Finally, delete the collection itself
                await _collectionStore.DeleteCollectionAsync(review.CollectionId);

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting review: " + ex.Message);
            }
        }

        /// <summary>
        /// Delete multiple reviews (only by the creator or administrators)
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> DeleteReviews([System.Web.Http.FromBody] DeleteReviewsRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || request.ReviewIds == null || request.ReviewIds.Count == 0)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            var previewContext = _previewProvider.GetContext();
            bool isPreviewUser = previewContext != null && previewContext.User.UserName == null && PreviewUserHelper.IsPreviewUserLoggedIn();
            if (isPreviewUser)
                return ErrorResult(HttpStatusCode.Forbidden, "Limited preview users cannot delete reviews");

            try
            {
                // Each id is handled in its own try, so one failure does not stop the others.
                // Blank ids are skipped without adding an error.
                int deletedCount = 0;
                var errors = new List<string>();

                // Process each review individually
                foreach (var reviewIdStr in request.ReviewIds)
                {
                    if (string.IsNullOrEmpty(reviewIdStr))
                        continue;

                    try
                    {
                        var reviewId = Guid.Parse(reviewIdStr);
                        var review = await _reviewStore.GetReviewAsync(reviewId);
                        if (review == null)
                        {
                            errors.Add($"Review {reviewIdStr} not found");
                            continue;
                        }

                        // Check if user is the creator or an administrator
                        if (review.CreatedBy != Sitecore.Context.User.Name && !Sitecore.Context.User.IsAdministrator)
                        {
                            errors.Add($"Only the review owner or administrators can delete review {reviewIdStr}");
                            continue;
                        }

                        // Delete the review (this will cascade delete assignments and decisions)
                        await _reviewStore.DeleteReviewAsync(reviewId);
                        await CleanupReviewSubscriptionsAsync(reviewId);

                        // Delete the review's collection items
                        var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                        if (collectionItems.Any())
                        {
                            await _collectionStore.RemoveItemsAsync(review.CollectionId, collectionItems);
                        }

                        // Finally, delete the collection itself
                        await _collectionStore.DeleteCollectionAsync(review.CollectionId);

                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Error deleting review {reviewIdStr}: {ex.Message}");
                    }
                }

                // The request fails only if nothing was deleted and there were errors; otherwise
                // it returns Success true and the errors are not reported. For example, ids A
                // (missing), B and C give success, while A alone gives 500 with "Review A not
                // found".
                if (errors.Any() && deletedCount == 0)
                {
                    return ErrorResult(HttpStatusCode.InternalServerError,
                        string.Join("; ", errors));
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting reviews: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the notification subscriptions whose target is this review, matching the
        /// "review" type and GUID string used when subscribing. Failures are logged as warnings and
        /// never thrown.
        /// </summary>
        private async Task CleanupReviewSubscriptionsAsync(Guid reviewId)
        {
            if (_notificationService == null)
                return;

            try
            {
                await _notificationService.DeleteSubscriptionsByTargetIdsAsync(
                    "review",
                    new[] { reviewId.ToString() });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ReviewsController>(
                    $"Failed to clean notification subscriptions for deleted review {reviewId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Update review settings (secret, required approvals, workflow)
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> UpdateSettings([System.Web.Http.FromBody] UpdateReviewSettingsRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // Languages are mandatory on every settings update and are always passed to the
            // service. The client therefore has to resend the current languages even when changing
            // only another setting.
            if (request.Languages == null || !request.Languages.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Languages are required");

            try
            {
                var reviewId = Guid.Parse(request.ReviewId);
                // Only the exact creator name may change settings, and administrators are not
                // exempt. This check runs before the preview-user test.
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Only the review owner can update settings
                if (review.CreatedBy != Sitecore.Context.User.Name)
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator can update review settings");

                // Check for preview users - they cannot modify reviews
                var previewContext = _previewProvider.GetContext();
                bool isPreviewUser = previewContext != null &&
                                      previewContext.User.UserName == null &&
                                      PreviewUserHelper.IsPreviewUserLoggedIn();
                if (isPreviewUser)
                    return ErrorResult(HttpStatusCode.Forbidden, "Limited preview users cannot modify reviews");

                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewId,
                    Languages = request.Languages
                };

                // Only update secret if specified (null means no change)
                // Pass empty string to clear it, otherwise pass the secret (will be hashed)
                if (request.RemoveSecret == true)
                {
                    options.Secret = ""; // Empty string signals "remove secret"
                }
                else if (request.Secret != null)
                {
                    // A Secret value is used only when RemoveSecret is not true; for example,
                    // RemoveSecret true with Secret "abc" clears the secret.
                    options.Secret = request.Secret;
                }

                // Only update required approvals if specified
                if (request.RequiredApprovals.HasValue)
                {
                    // RequiredApprovals must lie between 1 and the current number of assignments;
                    // for example, with 3 reviewers, 4 gives 400 and 3 is accepted. Leaving it out
                    // keeps the stored value.
                    if (request.RequiredApprovals.Value < 1)
                        return ErrorResult(HttpStatusCode.BadRequest, "RequiredApprovals must be at least 1");

                    // Validate that RequiredApprovals doesn't exceed number of reviewers
                    var assignments = await _reviewStore.GetAssignmentsAsync(reviewId);
                    var reviewerCount = assignments.Count();
                    if (request.RequiredApprovals.Value > reviewerCount)
                        return ErrorResult(HttpStatusCode.BadRequest, $"RequiredApprovals ({request.RequiredApprovals.Value}) cannot exceed the number of reviewers ({reviewerCount})");

                    options.RequiredApprovals = request.RequiredApprovals.Value;
                }

                // Update workflow setting
                options.UpdateWorkflowOnCompletion = request.UpdateWorkflowOnCompletion;

                // Update comment and suggestion sharing setting
                options.ShareCommentsAndSuggestions = request.ShareCommentsAndSuggestions;

                // The two flags are copied on every call, while Secret and RequiredApprovals are
                // set only when supplied.
                await _reviewService.UpdateReviewAsync(options, Sitecore.Context.User.Name);

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (InvalidOperationException ex)
            {
                // Errors from the service are mapped as follows: InvalidOperationException to 404,
                // ArgumentException to 400, and anything else to 500.
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error updating review settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Get invitation link for administrators
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> GetInvitationLink([System.Web.Http.FromBody] GetInvitationLinkRequest request)
        {
            // The caller needs both general authorization and administrator rights. The admin
            // check comes before the request is validated, so a non-admin gets 403 even for an
            // empty body.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Check if user is administrator
            if (!Sitecore.Context.User.IsAdministrator)
                return ErrorResult(HttpStatusCode.Forbidden, "Only administrators can get invitation links");

            if (request == null || string.IsNullOrEmpty(request.AssignmentId))
                return ErrorResult(HttpStatusCode.BadRequest, "AssignmentId is required");

            try
            {
                var assignmentId = Guid.Parse(request.AssignmentId);
                var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                if (assignment == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Assignment not found");

                // Generate token if it doesn't exist
                if (assignment.LinkToken == null)
                {
                    // A link token is created once per assignment and stored before it is used.
                    // Later calls reuse it, so the link stays the same for as long as the stored
                    // token does.
                    var linkToken = Guid.NewGuid();
                    await _reviewStore.SetAssignmentLinkTokenAsync(assignmentId, linkToken);
                    assignment.LinkToken = linkToken;
                }

                // Construct magic link: {hostname}/ixrovik/review-preview-login?token={linkToken}
                var baseUrl = _ixrovikSettings?.GetInvitationBaseUrl();
                // Without a configured base URL, the link uses this request's scheme, host and any
                // non-default port, with no path, as GetLeftPart(UriPartial.Authority) returns
                // them.
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    // Fallback to current request URL
                    baseUrl = Request.Url.GetLeftPart(UriPartial.Authority);
                }

                // The token in the query string is the only credential in the link. It is written
                // in the GUID's default string form.
                var magicLinkUrl = $"{baseUrl}/ixrovik/review-preview-login?token={assignment.LinkToken.Value}";

                return JsonResult(new InvitationLinkResponse
                {
                    InvitationLink = magicLinkUrl,
                    AssignmentId = assignmentId.ToString(),
                    ReviewId = assignment.ReviewId.ToString()
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error getting invitation link: " + ex.Message);
            }
        }

        /// <summary>
        /// Broadcast review updates to all connected reviewers via WebSocket
        /// </summary>
        private async Task BroadcastReviewUpdatedAsync(Guid reviewId)
        {
            // The review is reloaded only for its CollectionId; if it has been deleted, nothing is
            // broadcast.
            var review = await _reviewStore.GetReviewAsync(reviewId);
            if (review == null)
                return;

            // Broadcast to all connected websocket clients (for mobile/review sites)
            Websockets.BroadcastMessageToEveryone("reviews-updated", new { reviewId = reviewId.ToString() });

            // Also broadcast to Sitecore Page Editor if any item in the collection is being edited
            var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
            // Page-editor messages are sent per item. Here "*" always maps to "en" rather than the
            // context language used elsewhere, and the master database is looked up on every
            // iteration.
            foreach (var collectionItem in collectionItems)
            {
                try
                {
                    var database = Sitecore.Data.Database.GetDatabase("master");
                    var itemLanguage = collectionItem.Language == "*"
                        ? Language.Parse("en")
                        : Language.Parse(collectionItem.Language);

                    var item = database.GetItem(new Sitecore.Data.ID(collectionItem.ItemId), itemLanguage);
                    // Items that are not found are skipped, and any exception for one item is
                    // swallowed so the remaining items still get their message.
                    if (item == null)
                        continue;

                    // Broadcast to page editors viewing this item
                    _eventBroadcaster.SendMessageToPageEditors(
                        new ItemDescriptor(item),
                        new Operations.Message
                        {
                            Type = "reviews-updated",
                            Payload = new { reviewId = reviewId.ToString() }
                        }
                    );
                }
                catch
                {
                    // Ignore errors for individual items (e.g., if item doesn't exist in editing mode)
                    // The websocket broadcast above ensures all reviewers get the update
                }
            }
        }

        /// <summary>
        /// Fires "review-completed" with the outcome, the caller's source tag and the acting user's
        /// name. It returns without doing anything when no trigger service exists or the decision
        /// is blank, and it logs failures rather than throwing them.
        /// </summary>
        private async Task FireReviewCompletedTriggerAsync(Guid reviewId, string decision, string source)
        {
            if (_triggerService == null || string.IsNullOrWhiteSpace(decision))
                return;

            try
            {
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return;

                // Collect all item paths in this review for path-scoped trigger matching
                var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                var itemPaths = new List<string>();
                var db = Sitecore.Data.Database.GetDatabase("master");
                foreach (var ci in collectionItems)
                {
                    try
                    {
                        // Each item's path is read from master in its language, with "*" resolved
                        // to the context language or "en". Items that fail or have no path are
                        // skipped.
                        var lang = ci.Language == "*" ? (Sitecore.Context.Language ?? Language.Parse("en")) : Language.Parse(ci.Language);
                        var item = db.GetItem(new Sitecore.Data.ID(ci.ItemId), lang);
                        if (!string.IsNullOrWhiteSpace(item?.Paths?.Path))
                            itemPaths.Add(item.Paths.Path);
                    }
                    catch { }
                }

                // ItemPath carries only the first collected path; the full set goes into Metadata.
                var eventData = new TriggerEventData
                {
                    TriggerName = "review-completed",
                    OccurredAtUtc = DateTime.UtcNow,
                    Source = source,
                    UserId = Sitecore.Context.User?.Name,
                    ReviewId = reviewId,
                    ReviewOutcome = decision,
                    ItemPath = itemPaths.FirstOrDefault()
                };

                // Store all item paths in metadata for path-scoped trigger matching
                if (itemPaths.Any())
                    eventData.Metadata["itemPaths"] = string.Join("|", itemPaths.Distinct(StringComparer.OrdinalIgnoreCase));

                // Example: paths "/a", "/A" and "/b" are stored as "/a|/b", because duplicates are
                // removed case-insensitively and the first one is kept. With no paths, the
                // metadata key is not set.
                await _triggerService.FireTriggerAsync("review-completed", eventData);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ReviewsController>($"Failed to fire review-completed trigger for review {reviewId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends one decision notice to all subscribers of the review, passing the current user's
        /// name along. Nothing here catches exceptions, so they reach the caller.
        /// </summary>
        private async Task NotifyReviewDecisionAsync(Guid reviewId, string decision)
        {
            if (_notificationService == null || string.IsNullOrWhiteSpace(decision))
                return;

            var normalized = decision.Trim();
            var isApproved = string.Equals(normalized, "Approved", StringComparison.OrdinalIgnoreCase);
            // Any decision other than a case-insensitive "Approved" is reported as a rejection.
            // For example, "  APPROVED " is trimmed to "APPROVED" and yields type
            // "review-completed" with the message "Review {id} was approved.", while "Deferred"
            // would yield "review-rejected".
            var type = isApproved ? "review-completed" : "review-rejected";
            var title = isApproved ? "Review approved" : "Review rejected";
            var message = $"Review {reviewId} was {normalized.ToLowerInvariant()}.";

            await _notificationService.NotifySubscribersAsync(
                "review",
                reviewId.ToString(),
                type,
                title,
                message,
                new { reviewId = reviewId.ToString(), decision = normalized },
                Sitecore.Context.User?.Name,
                "high",
                null);
        }
    }
}

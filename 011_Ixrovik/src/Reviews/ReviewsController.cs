/*
 * Serves the review endpoints behind the editor UI: it creates and deletes reviews, adds and
 * removes items and reviewers, sends invitations, records item and final decisions, lists reviews,
 * and unlocks secret-protected reviews. Almost every action follows the same order: an
 * authorization check, a rejection of limited preview callers for writes, a license check for
 * structural edits, request validation, then a load of the review and a creator-or-administrator
 * check before the stores or ReviewService are touched. Item decisions feed
 * UpdateReviewFinalDecisionAsync, which recomputes the aggregate verdict and then fires the
 * trigger, notification and workflow steps shared with SetFinalDecision. After most writes,
 * editors get a data-free "reviews-updated" message and refetch under their own identity. Access
 * for email-only preview users depends on signed assignment cookies and per-review unlock cookies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Operations;
using Ixrovik.Content.Security;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.SuggestedEdits;
using Ixrovik.Users;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;
using FromUriAttribute = System.Web.Http.FromUriAttribute;
using ReviewerDto = Ixrovik.Models.ReviewerDto;
using SuccessResponse = Ixrovik.Models.SuccessResponse;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Session state is disabled, so ASP.NET does not take its per-session lock, and parallel calls
    /// from one browser are not queued behind each other; no action here may read or write Session.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public class ReviewsController : BaseController
    {
        /// <summary>
        /// Holds the collection that backs each review; review.CollectionId keys every item lookup,
        /// removal and deletion in this controller.
        /// </summary>
        private readonly ItemCollectionStore _collectionStore;
        /// <summary>
        /// Checks whether a store, item, language and version tuple belongs to a collection, and
        /// expands stored memberships (including subitems) into concrete items for final-decision
        /// math.
        /// </summary>
        private readonly CollectionMembershipService _membershipService;
        private readonly ReviewStore _reviewStore;
        private readonly ReviewService _reviewService;
        private readonly ItemApprovalService _approvalService;
        private readonly ReviewWorkflowService _workflowService;
        /// <summary>
        /// Supplies the preview context. When its user has a null UserName, the caller is treated
        /// as an email-only preview reviewer identified by that context's Email.
        /// </summary>
        private readonly IPreviewProvider _previewProvider;
        private readonly EventBroadcaster _eventBroadcaster;
        private readonly ReviewerSettingsService _reviewerSettingsService;
        private readonly CommentsStore _commentsStore;
        private readonly SuggestedEditsStore _suggestedEditsStore;
        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// May be null; FireReviewCompletedTriggerAsync returns at once when it is.
        /// </summary>
        private readonly Triggers.IAgentTriggerService _triggerService;
        /// <summary>
        /// May be null; every subscribe, notify and cleanup call below is guarded by a null check,
        /// so reviews still work without notifications.
        /// </summary>
        private readonly INotificationService _notificationService;
        /// <summary>
        /// When GetSelfOnlyReviewer returns a reviewer for the current user, preconfigured reviewer
        /// lists come back empty and Invite returns the magic links to the caller.
        /// </summary>
        private readonly Users.IReviewInvitationPolicy _invitationPolicy;

        /// <summary>
        /// The last four parameters are optional. A missing invitation policy or membership service
        /// is replaced by a default instance, while a missing trigger or notification service stays
        /// null and turns those features off.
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
            Ixrovik.Triggers.IAgentTriggerService triggerService = null,
            INotificationService notificationService = null,
            IReviewInvitationPolicy invitationPolicy = null,
            CollectionMembershipService membershipService = null)
        {
            // The default policy is CollaborativeReviewInvitationPolicy, so a host that injects
            // nothing gets that policy's self-only behaviour.
            _invitationPolicy = invitationPolicy ?? new CollaborativeReviewInvitationPolicy();
            _collectionStore = collectionStore;
            // The fallback membership service wraps the same collectionStore instance that the
            // controller uses directly, so both read one source of collection items.
            _membershipService = membershipService ?? new CollectionMembershipService(collectionStore);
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
        /// Gets all review tables (reviews) for a specific item.
        /// This is useful when an item has multiple reviews assigned to it.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Index([FromUri] string itemId, [FromUri] string language, [FromUri] string storeId = null)
        {
            // Index returns each review on the item that the caller may access, together with the
            // assignments the caller is allowed to see.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // storeId is checked with IsNullOrWhiteSpace, so a blank "  " store is rejected, while
            // itemId and language are only checked for null or empty here.
            if (String.IsNullOrEmpty(itemId) || String.IsNullOrEmpty(language) || String.IsNullOrWhiteSpace(storeId))
                return ErrorResult(HttpStatusCode.BadRequest, "storeId, itemId and language are required");

            try
            {
                // Parsing happens inside the try block, but it returns a 400 itself instead of
                // throwing, so a bad id never reaches the 500 catch.
                if (!Guid.TryParse(itemId, out Guid itemGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid itemId format");

                // Results are scoped by store, item and language. The same item GUID in another
                // store or language yields a different set.
                var reviews = await _reviewStore.GetReviewsByItemAsync(storeId, itemGuid, language);

                // Limited preview callers take their identity from the preview context; everyone
                // else uses AmbientUser. The administrator flag below always comes from
                // AmbientUser.
                var previewContext = _previewProvider.GetContext();
                var isLimitedPreviewUser = PreviewUserHelper.IsPreviewUserLoggedIn();
                var userName = isLimitedPreviewUser
                    ? previewContext?.User?.UserName
                    : AmbientUser.UserName;
                var userEmail = isLimitedPreviewUser
                    ? previewContext?.User?.Email
                    : AmbientUser.Email;

                // Entries with a null Review are dropped before projection. CanAccessReview
                // decides visibility from the review, its assignments and the chosen name and
                // email.
                var reviewIndexDtos = reviews
                    .Where(entry => entry?.Review != null
                        && ReviewAuthorizationService.CanAccessReview(
                            entry.Review,
                            entry.Assignments,
                            userName,
                            userEmail,
                            AmbientUser.IsAdministrator))
                    .Select(entry => new ReviewIndexItemDto
                    {
                        Review = new ReviewDetailDto
                        {
                            ReviewId = entry.Review.ReviewId.ToString(),
                            CollectionId = entry.Review.CollectionId.ToString(),
                            Title = entry.Review.Title,
                            Language = entry.Review.Language,
                            CreatedBy = entry.Review.CreatedBy,
                            CreatedAt = entry.Review.CreatedAt,
                            FinalDecision = entry.Review.FinalDecision,
                            FinalDecisionDate = entry.Review.FinalDecisionDate,
                            ExpiresAtUtc = entry.Review.ExpiresAtUtc,
                            IsExpired = entry.Review.ExpiresAtUtc.HasValue && entry.Review.ExpiresAtUtc.Value < DateTime.UtcNow,
                            RequiresSecret = !string.IsNullOrEmpty(entry.Review.SecretHash),
                            RequiredApprovals = entry.Review.RequiredApprovals ?? 0,
                            UpdateWorkflowOnCompletion = entry.Review.UpdateWorkflowOnCompletion,
                            ShareCommentsAndSuggestions = entry.Review.ShareCommentsAndSuggestions
                        },
                        // Drop assignments the caller should not see. Limited preview callers
                        // (a single preview email standing in for many reviewers) get a review
                        // assigned to that email back, but only with the matching assignment
                        // expanded, not the whole reviewer roster.
                        Assignments = (entry.Assignments ?? new List<ReviewAssignment>())
                            .Where(assignment => !isLimitedPreviewUser
                                || ReviewAuthorizationService.AssignmentMatchesUser(
                                    assignment,
                                    userName,
                                    userEmail))
                            .Select(assignment => new ReviewIndexAssignmentDto
                            {
                                AssignmentId = assignment.AssignmentId.ToString(),
                                ReviewId = assignment.ReviewId.ToString(),
                                ReviewerEmail = assignment.ReviewerEmail,
                                ReviewerName = assignment.ReviewerName,
                                ReviewerUserName = assignment.ReviewerUserName,
                                InvitationSentDate = assignment.InvitationSentDate,
                                AssignedBy = assignment.AssignedBy,
                                AssignedAt = assignment.AssignedAt
                            })
                            .ToList()
                    })
                    .ToList();

                // An item with no accessible reviews yields an empty JSON array, not a 404.
                return JsonResult(reviewIndexDtos);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching reviews: " + ex.Message);
            }
        }

        /// <summary>
        /// Create validates the request, creates the review through ReviewService, subscribes the
        /// creator and each reviewer with a user name to "review" notifications, and broadcasts an
        /// invalidation. It returns only the new review id.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Create([FromBody] CreateReviewRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            // Limited preview users are rejected before the license check, so they get a 403 with
            // the preview message even when the license is valid.
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            // EnsureValidLicense signals failure with UnauthorizedAccessException. The message is
            // logged but only a generic "License validation failed" 403 goes back to the client.
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // The license check runs before this null check, so an unlicensed call with an empty
            // body still yields 403, not 400.
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            var languages = request.Languages;

            // At least one reviewer and one language are required. A null Reviewers list makes the
            // comparison false, which counts as missing.
            if (request.Reviewers?.Any() != true
                || languages == null || !languages.Any())
            {

                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            }

            try
            {
                // Runs before anything is stored. If no invitation sender can be resolved the call
                // throws, CreateReviewAsync is never reached, and the request ends in the generic
                // 500 branch because that exception is not an ArgumentException.
                _reviewService.ResolveInvitationSenderEmailOrThrow();

                // The reviewer list is materialized once, so the same objects go to
                // CreateReviewOptions and to the subscription loop below.
                var reviewers = request.Reviewers.Select(r => new ReviewService.ReviewerInfo
                {
                    Name = r.Name,
                    Email = r.Email,
                    UserName = r.UserName
                }).ToList();

                // Items stays null when the request has none. Each entry keeps its descriptor and
                // whether its subitems are included.
                var options = new ReviewService.CreateReviewOptions
                {
                    Title = request.Title,
                    Reviewers = reviewers,
                    Languages = languages,
                    Items = request.Items?.Select(i => new ReviewService.ItemWithSubtree
                    {
                        Descriptor = i.Descriptor,
                        IncludeSubitems = i.IncludeSubitems
                    }).ToList(),
                    ExpirationUtc = request.ExpirationUtc,
                    Secret = request.Secret,
                    RequiredApprovals = request.RequiredApprovals,
                    UpdateWorkflowOnCompletion = request.UpdateWorkflowOnCompletion,
                    ShareCommentsAndSuggestions = request.ShareCommentsAndSuggestions
                };

                // ArgumentException from here maps to 400 with its message; any other failure maps
                // to 500.
                var result = await _reviewService.CreateReviewAsync(options, AmbientUser.UserName);

                // The creator is subscribed first and then each reviewer. A reviewer without a
                // user name (email-only) is skipped because subscriptions are keyed by user id.
                if (_notificationService != null)
                {
                    await _notificationService.SubscribeAsync(
                        userId: AmbientUser.UserName,
                        targetType: "review",
                        targetId: result.ReviewId.ToString());

                    foreach (var reviewer in reviewers)
                    {
                        if (string.IsNullOrWhiteSpace(reviewer.UserName))
                            continue;

                        await _notificationService.SubscribeAsync(
                            userId: reviewer.UserName,
                            targetType: "review",
                            targetId: result.ReviewId.ToString());
                    }
                }

           

                // The review already exists at this point, so a failed broadcast is only logged
                // and the client still gets the new id.
                try
                {
                    await BroadcastReviewUpdatedAsync(result.ReviewId);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<ReviewsController>($"Failed to broadcast new review {result.ReviewId}: {ex.Message}");
                }

                return JsonResult(new ReviewIdResponse
                {
                    ReviewId = result.ReviewId.ToString()
                });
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
        /// Reports whether an invitation sender is configured. A missing configuration appears as
        /// Configured false with the exception message, not as an error status; other exception
        /// types are not caught here.
        /// </summary>
        [HttpGet]
        public ActionResult InvitationSenderStatus()
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                _reviewService.ResolveInvitationSenderEmailOrThrow();
                return JsonResult(new InvitationSenderStatusResponse { Configured = true });
            }
            catch (InvalidOperationException ex)
            {
                return JsonResult(new InvitationSenderStatusResponse
                {
                    Configured = false,
                    Message = ex.Message
                });
            }
        }

        /// <summary>
        /// Returns the display path of an exact item version only when the row matches the
        /// requested tuple and the caller may read it; otherwise null.
        /// </summary>
        internal static string ReadReviewSelectionPath(ItemDescriptor coordinate)
        {
            // Rejects a null descriptor, a non-GUID or empty-GUID id, a blank database or
            // language, the "*" language wildcard, and a negative version.
            if (coordinate == null || !Guid.TryParse(coordinate.Id, out var itemId) || itemId == Guid.Empty
                || string.IsNullOrWhiteSpace(coordinate.Database)
                || string.IsNullOrWhiteSpace(coordinate.Language)
                || coordinate.Language == "*"
                || coordinate.Version < 0)
                return null;
            // ContractRowReads.Describe can resolve to a row other than the one asked for. Is()
            // confirms that database, id, language and version all match exactly before the path
            // is used.
            var row = ContractRowReads.Describe(coordinate.Database, itemId, coordinate.Language, coordinate.Version);
            // The readability check uses the row's own StoreId and Locale. Only an explicit true
            // from MayReadPair lets the path through; false or null hides it.
            if (row == null || !row.Is(coordinate.Database, itemId, coordinate.Language, coordinate.Version) || ContractAccess.MayReadPair(row.StoreId, itemId, row.Locale) != true)
                return null;

            return row.Place;
        }

        /// <summary>
		/// AI-generated short name for a review. Takes the selected items / languages / counts
		/// and asks the default chat model for a concise descriptive title. Falls back to a
		/// derived default if the AI service isn't reachable so the UI never blocks on this.
		/// </summary>
		[HttpPost]
		public async System.Threading.Tasks.Task<ActionResult> SuggestReviewName(
			[FromBody] SuggestReviewNameRequest request)
		{
			// SuggestReviewName builds a prompt from readable item paths, languages and the
			// reviewer count, asks the default chat model for a name, and falls back to
			// FallbackReviewName on any gap or error.
			if (!IsAuthorized())
				return new HttpUnauthorizedResult();

			// A null Items list is a 400. An empty list is allowed and produces "(unspecified)"
			// items in the prompt.
			if (request == null || request.Items == null)
				return ErrorResult(HttpStatusCode.BadRequest, "Store-qualified items are required.");

			try
			{
				// Only paths the caller can read go into the prompt. Unreadable or invalid
				// coordinates are dropped silently, not reported.
				var itemDescriptions = new System.Collections.Generic.List<string>();
                if (request.Items != null)
                {
                    // At most the first eight coordinates are inspected. With 12 items, items 9 to
                    // 12 never reach the model or the fallback name.
                    foreach (var coordinate in request.Items.Take(8))
                    {
                        var path = ReadReviewSelectionPath(coordinate);
                        if (path != null)
                            itemDescriptions.Add(path);
                    }
                }

				// Paths are joined with a newline and bullet indent to match the "\n  - " prefix
				// in the user message. Two paths "/a" and "/b" become "/a\n  - /b".
				var itemsSummary = itemDescriptions.Count > 0
					? string.Join("\n  - ", itemDescriptions)
					: "(unspecified)";
				var languages = request.Languages != null && request.Languages.Count > 0
					? string.Join(", ", request.Languages)
					: "(unspecified)";
				// IncludeSubitems only adds " (including subitems)" to the prompt heading; it does
				// not change which paths are read.
				var subitems = request.IncludeSubitems ? " (including subitems)" : "";

				// Try to use the AI service. If anything goes wrong, we fall back to a
				// derived name so this endpoint never errors out on the client.
				var model = Ixrovik.Ai.AiHelper.GetDefaultAgentProfile()?.GetModel();
				// A missing default agent profile or model leaves ai null, which selects the
				// fallback path below.
				Ixrovik.Ai.Clients.ChatGptApiClient ai = model != null
					? Ixrovik.Ai.Clients.ChatGptApiClient.Create(model, _traceLog)
					: null;

				// A missing model is logged as a warning and still answers 200 with a derived
				// name, so the client never sees an error for this.
				if (ai == null)
				{
					_traceLog.Warn<ReviewsController>("SuggestReviewName: no default chat model configured; returning fallback name.");
					return JsonResult(new SuggestReviewNameResponse
					{
						Name = FallbackReviewName(itemDescriptions, request.Languages)
					});
				}

				// The system message fixes the output format (3 to 6 words, no quotes or trailing
				// period). The user message carries items, languages and reviewer count.
				var messages = new System.Collections.Generic.List<Ixrovik.Ai.Clients.ChatMessage>
				{
					new Ixrovik.Ai.Clients.ChatMessage
					{
						Role = "system", Name = "System",
						Content = "You generate short, descriptive names for content review requests. " +
							"Given the items under review and the target languages, produce a concise name (3-6 words max) " +
							"that captures the gist. Plain text only — no quotes, no punctuation at the start/end, no trailing period. " +
							"Return ONLY the name."
					},
					new Ixrovik.Ai.Clients.ChatMessage
					{
						Role = "user", Name = "User",
						Content = "Items under review" + subitems + ":\n  - " + itemsSummary + "\n\n" +
							"Languages: " + languages + "\n\n" +
							"Number of reviewers: " + request.ReviewerCount + "\n\n" +
							"Generate a short name for this review."
					}
				};

				// Cheap chat completion — small max tokens keeps latency low and cost trivial.
				var response = await ai.GetResponse(model, messages, null, null, maxTokens: 40);
				// A null response or null Content leaves name null, which the next checks turn
				// into the fallback name.
				var name = response?.Content?.Trim();
				// Strip stray quotes the model occasionally adds despite the instruction.
				if (!string.IsNullOrWhiteSpace(name))
					name = name.Trim('"', '\'', ' ', '.');

				// Trimming can leave nothing, for example a reply of just "\"...\"", so emptiness
				// is checked again after the trim.
				if (string.IsNullOrWhiteSpace(name))
					name = FallbackReviewName(itemDescriptions, request.Languages);

				// Hard cap so the input field stays usable.
				if (name.Length > 80)
					name = name.Substring(0, 80).TrimEnd();

				// Over-long replies are cut to 80 characters and trailing whitespace is removed; a
				// 95-character reply becomes at most 80 characters.
				return JsonResult(new SuggestReviewNameResponse { Name = name });
			}
			catch (Exception ex)
			{
				// Any failure, including the model call, logs and returns a name. Because null
				// paths are passed, this branch always answers "Content Review".
				_traceLog.Error<ReviewsController>("SuggestReviewName failed: " + ex.Message, ex);
				return JsonResult(new SuggestReviewNameResponse
				{
					Name = FallbackReviewName(null, request?.Languages)
				});
			}
		}

		/// <summary>
		/// Cheap deterministic fallback used when the AI service is unavailable. Picks the
		/// last segment of the first item path and the first language code.
		/// </summary>
		private static string FallbackReviewName(System.Collections.Generic.List<string> itemPaths, System.Collections.Generic.List<string> languages)
		{
			// Takes the last '/' segment of the first path and up to three languages. For
			// "/content/home/about" with en, de, fr, es it returns "about Review (en/de/fr)".
			var itemSegment = "";
            if (itemPaths != null && itemPaths.Count > 0)
            {
                // A path ending in '/' yields an empty last segment, which fails the whitespace
                // checks below and leads to "Content Review".
                var parts = itemPaths[0]?.Split('/');
                itemSegment = (parts != null && parts.Length > 0) ? parts.Last() : null;
            }

			// Only the first three languages are kept, joined by '/'. An empty or null list leaves
			// langSegment null.
			var langSegment = (languages != null && languages.Count > 0)
				? string.Join("/", languages.Take(3))
				: null;

			// The language part is used only together with an item segment. Languages alone never
			// appear in the name.
			if (!string.IsNullOrWhiteSpace(itemSegment) && !string.IsNullOrWhiteSpace(langSegment))
				return itemSegment + " Review (" + langSegment + ")";
			if (!string.IsNullOrWhiteSpace(itemSegment))
				return itemSegment + " Review";
			// Reached when no usable item segment exists, whatever the languages.
			return "Content Review";
		}



		/// <summary>
		/// Adds items to an existing review.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> AddItems([FromBody] AddItemsRequest request)
        {
            // AddItems appends items to a review that the caller created or, as an administrator,
            // manages; existing items are left in place.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            // This guard, the license check and the creator-or-administrator check repeat across
            // every structural edit in this controller, in this same order.
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            // A failed license gives 403 before the body is validated, matching Create.
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // Only the review id is required here. A null or empty Items list still reaches
            // UpdateReviewAsync with ItemsToAdd null.
            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                // Parsing is inside the try block but returns 400 directly.
                if (!Guid.TryParse(request.ReviewId, out var reviewIdGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid reviewId");

                // Get the review scoped by ID
                var review = await _reviewStore.GetReviewAsync(reviewIdGuid);
                // The review is loaded to read CreatedBy for the permission check;
                // UpdateReviewAsync loads it again by id.
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Verify user has permission (is creator or admin)
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator or an administrator can add review items");

                // Only ItemsToAdd is set, so the other update fields stay at their defaults for
                // UpdateReviewAsync.
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewIdGuid,
                    ItemsToAdd = request.Items?.Select(i => new ReviewService.ItemWithSubtree
                    {
                        Descriptor = i.Descriptor,
                        IncludeSubitems = i.IncludeSubitems
                    }).ToList()
                };
                // InvalidOperationException from the service maps to 404 with its message;
                // anything else maps to 500.
                await _reviewService.UpdateReviewAsync(options, AmbientUser.UserName);

                // Auto-subscribe new reviewers added to this review to task notifications.
                if (_notificationService != null && options.ReviewersToAdd != null)
                {
                    foreach (var reviewer in options.ReviewersToAdd)
                    {
                        if (string.IsNullOrWhiteSpace(reviewer.UserName))
                            continue;

                        await _notificationService.SubscribeAsync(
                            userId: reviewer.UserName,
                            targetType: "review",
                            targetId: reviewIdGuid.ToString());
                    }
                }
                // No broadcast is sent after adding items, unlike Create and the decision
                // endpoints.
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (InvalidOperationException ex)
            {
                return ErrorResult(HttpStatusCode.NotFound, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error adding items: " + ex.Message);
            }
        }


		/// <summary>
		/// Removes items from an existing review.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> RemoveItems([FromBody] RemoveItemsRequest request)
        {
            // RemoveItems takes exact item tuples out of a review's collection, under the same
            // guards as AddItems.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // Items may be null, which leaves ItemsToRemove null.
            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                if (!Guid.TryParse(request.ReviewId, out var reviewIdGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid reviewId");

                // Get the review scoped by ID
                var review = await _reviewStore.GetReviewAsync(reviewIdGuid);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Verify user has permission (is creator or admin)
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator or an administrator can remove review items");

                // Each descriptor is mapped straight to a CollectionItem. Guid.Parse throws on a
                // malformed id, and that ends in the generic 500 branch, not a 400.
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewIdGuid,
                    ItemsToRemove = request.Items?.Select(i => new CollectionItem
                    {
                        Store = i.Database,
                        ItemId = Guid.Parse(i.Id),
                        Language = i.Language,
                        ItemVersion = i.Version
                    }).ToList()
                };
                // Removal matches on store, item id, language and version as passed; no
                // readability or membership check runs here.
                await _reviewService.UpdateReviewAsync(options, AmbientUser.UserName);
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
		/// Adds reviewers to an existing review without removing existing reviewers.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> AddReviewers([FromBody] AddReviewersRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // AddReviewers needs at least one reviewer. Existing assignments are kept because only
            // ReviewersToAdd is set.
            if (request == null || string.IsNullOrEmpty(request.ReviewId) || request.Reviewers == null || !request.Reviewers.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                if (!Guid.TryParse(request.ReviewId, out var reviewIdGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid reviewId");

                // Get the review scoped by ID
                var review = await _reviewStore.GetReviewAsync(reviewIdGuid);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Verify user has permission (is creator or admin)
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator or an administrator can add reviewers");

                // Call UpdateReviewAsync with ReviewersToAdd
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewIdGuid,
                    ReviewersToAdd = request.Reviewers.Select(r => new ReviewService.ReviewerInfo
                    {
                        Name = r.Name,
                        Email = r.Email,
                        UserName = r.UserName
                    }).ToList()
                };
                // ArgumentException (for example a reviewer the service rejects) maps to 400;
                // InvalidOperationException maps to 404.
                await _reviewService.UpdateReviewAsync(options, AmbientUser.UserName);

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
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
        /// Removes a reviewer from an existing review.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RemoveReviewer([FromBody] RemoveReviewerRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<ReviewsController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // RemoveReviewer is keyed by assignment id, and the owning review is found from the
            // assignment itself, so the client does not send a review id.
            if (request == null || string.IsNullOrEmpty(request.AssignmentId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                if (!Guid.TryParse(request.AssignmentId, out var assignmentIdGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid assignmentId");

                // Get the assignment to find the reviewer's email
                var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentIdGuid);

                // An unknown assignment is a 404 before any review lookup.
                if (assignment == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Assignment not found");

                // The permission check uses the review that owns the assignment, so a caller
                // cannot remove a reviewer from a review they do not manage by passing its
                // assignment.
                var review = await _reviewStore.GetReviewAsync(assignment.ReviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Verify user has permission (is creator or admin)
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator or an administrator can remove reviewers");

                // Call UpdateReviewAsync with ReviewerEmailsToRemove
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = assignment.ReviewId,
                    ReviewerEmailsToRemove = new List<string> { assignment.ReviewerEmail }
                };
                // Removal is by the assignment's email. Every assignment on that review with that
                // email is handed to the service as one removal.
                await _reviewService.UpdateReviewAsync(options, AmbientUser.UserName);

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
        /// Gets preconfigured reviewers for the specified content that can be added to the review.
        /// Returns reviewers from settings configuration files that apply to the content.
        /// </summary>
        [HttpGet]
        public ActionResult Reviewers([FromUri] string store, [FromUri] string itemId,
            [FromUri] string language, [FromUri] int? version = null)
        {
            // Reviewers returns the preconfigured reviewer group for one exact, readable item
            // version.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (String.IsNullOrEmpty(itemId))
                return ErrorResult(HttpStatusCode.BadRequest, "itemId is required");

            try
            {

                if (!Guid.TryParse(itemId, out var itemGuid))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid itemId format");
                // Store and language must pass CommentIdentity, and a version is mandatory:
                // version=null or a negative version is a 400 even though the parameter is
                // optional in the signature.
                if (!CommentIdentity.IsStore(store) || !CommentIdentity.IsLanguage(language) || version == null || version < 0)
                    return ErrorResult(HttpStatusCode.BadRequest, "An explicit store, locale and exact version are required.");
                // The parsed GUID is formatted back to a string, so ReadReviewerSelection always
                // sees the canonical GUID form.
                var selection = ReadReviewerSelection(new ReviewerSelection
                {
                    Id = itemGuid.ToString(),
                    Database = store,
                    Language = language,
                    Version = version
                });
                // A missing row and a row the caller cannot read give the same 403, so callers
                // cannot tell the two cases apart.
                if (selection == null || !CommentsService.AmbientCan(selection.StoreId, selection.ItemId, selection.Locale, selection.Version, ContentAccessRight.Read))
                    return ErrorResult(HttpStatusCode.Forbidden, "Item is unavailable or unreadable.");

                // When the policy names a self-only reviewer for this user, no preconfigured
                // reviewers are offered and an empty list is returned.
                var invitationSender = _invitationPolicy.GetSelfOnlyReviewer(AmbientUser.UserName);
                if (invitationSender != null)
                    return JsonResult(new List<ReviewerInfo>());

                var result = new List<object>();
                var seenEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Get reviewer group for the exact content item. Nested reviewer
                // configuration must not cross stores or delivery languages.
                var group = _reviewerSettingsService.GetReviewerGroupFor(
                    selection.StoreId, selection.ItemId, selection.Locale);
                // The group lookup uses the resolved row's store, item and locale, not the raw
                // query values.
                if (group != null)
                {
                    foreach (var reviewer in group.Reviewers)
                    {
                        var name = reviewer.Name ?? string.Empty;
                        var email = reviewer.Email ?? string.Empty;
                        // Entries missing either a name or an email are skipped, so the client
                        // only gets complete reviewers.
                        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email) && seenEmails.Add(email))
                        {
                            result.Add(new ReviewerDto { Name = name, Email = email });
                        }
                    }
                }

                // Returns ReviewerDto objects. GetPreconfiguredReviewers returns ReviewerInfo
                // objects with a null UserName for the same data.
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error getting reviewers: " + ex.Message);
            }
        }

        /// <summary>
		/// Gets preconfigured reviewers for a list of items and aggregates them into a deduplicated list.
		/// </summary>
		[HttpPost]
        public ActionResult GetPreconfiguredReviewers([FromBody] GetPreconfiguredReviewersRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // GetPreconfiguredReviewers merges reviewer groups over several exact items into one
            // list without duplicates.
            if (request == null || request.Items == null || !request.Items.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // The self-only check runs before any item is resolved, so a self-only user gets an
            // empty list even for invalid items.
            var invitationSender = _invitationPolicy.GetSelfOnlyReviewer(AmbientUser.UserName);
            if (invitationSender != null)
                return JsonResult(new List<ReviewerInfo>());

            try
            {
                var result = new List<ReviewerInfo>();

                // Items are processed in order, and reviewers keep the order of first appearance
                // across all groups.
                foreach (var item in request.Items)
                {
                    var selection = ReadReviewerSelection(item);
                    // A single unavailable or unreadable item fails the whole request with 403;
                    // reviewers from earlier items are discarded.
                    if (selection == null || !CommentsService.AmbientCan(selection.StoreId, selection.ItemId, selection.Locale, selection.Version, ContentAccessRight.Read))
                        return ErrorResult(HttpStatusCode.Forbidden, "An exact selected item is unavailable or unreadable.");

                    // Get reviewer group for the exact item tuple. Nested group lookup
                    // must not accept a homonymous item from another store or language.
                    var group = _reviewerSettingsService.GetReviewerGroupFor(
                        selection.StoreId, selection.ItemId, selection.Locale);
                    if (group != null)
                    {
                        foreach (var reviewer in group.Reviewers)
                        {
                            var name = reviewer.Name ?? string.Empty;
                            var email = reviewer.Email ?? string.Empty;
                            // Duplicate detection scans the result list with a case-insensitive
                            // email match, so the cost grows with the number of reviewers gathered
                            // so far.
                            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email) && result.FirstOrDefault(r => string.Equals(r.Email, email, StringComparison.OrdinalIgnoreCase)) == null)
                            {
                                // UserName is left null because group entries carry only name and
                                // email.
                                result.Add(new ReviewerInfo
                                {
                                    Name = name,
                                    Email = email,
                                    UserName = null
                                });
                            }
                        }
                    }
                }

                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error getting preconfigured reviewers: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves an exact item row for reviewer lookups. Unlike ReadReviewSelectionPath, it does
        /// not check read access; callers do that with AmbientCan.
        /// </summary>
        internal static Ixrovik.Operations.ContractRow ReadReviewerSelection(ReviewerSelection descriptor)
        {
            // A null version is rejected explicitly, and so are a negative version, a non-GUID or
            // empty GUID, and a store or language that CommentIdentity does not accept.
            if (descriptor == null || !CommentIdentity.IsStore(descriptor.Database) || !CommentIdentity.IsLanguage(descriptor.Language) || descriptor.Version == null || descriptor.Version < 0
                || !Guid.TryParse(descriptor.Id, out var itemId) || itemId == Guid.Empty)
                return null;

            var row = ContractRowReads.Describe(
                descriptor.Database, itemId, descriptor.Language, descriptor.Version);
            // The row is returned only if Is() confirms an exact match on all four parts; a near
            // match yields null.
            return row == null || !row.Is(descriptor.Database, itemId, descriptor.Language, descriptor.Version)
                ? null
                : row;
        }

     
		/// <summary>
		/// Invite sends invitations for a set of assignments that must all belong to one review the
		/// caller manages, adds in-app notifications, and may return magic links.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> Invite([FromBody] InviteRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            // An empty or missing AssignmentIds list is a 400.
            if (request == null || request.AssignmentIds == null || request.AssignmentIds.Count == 0)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                // Find the review this assignment belongs to
                var assignmentIds = new List<Guid>();
                // Any unparsable id rejects the whole request before any store access.
                foreach (var idStr in request.AssignmentIds)
                {
                    if (!Guid.TryParse(idStr, out var assignmentIdGuid))
                        return ErrorResult(HttpStatusCode.BadRequest, "Invalid assignmentId");
                    assignmentIds.Add(assignmentIdGuid);
                }
                // Duplicate ids are removed, so ["a","a","b"] loads two assignments and sends two
                // invitations.
                assignmentIds = assignmentIds.Distinct().ToList();

                // The first id decides which review is checked for permission, so it must exist; a
                // missing first assignment is a 400, not a 404.
                var firstAssignment = await _reviewStore.GetAssignmentByIdAsync(assignmentIds[0]);
                if (firstAssignment == null)
                    return ErrorResult(HttpStatusCode.BadRequest, "Assignment not found");

                // Every later assignment is compared against this review id below.
                var reviewId = firstAssignment.ReviewId;

                // Get the review scoped by ID
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Verify user has permission (is creator or admin)
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator or an administrator can send invitations");

                // The remaining assignments are loaded one at a time; any missing one rejects the
                // request before anything is sent.
                var assignments = new List<ReviewAssignment> { firstAssignment };
                foreach (var idStr in assignmentIds.Skip(1))
                {
                    var nextAssignment = await _reviewStore.GetAssignmentByIdAsync(idStr);
                    if (nextAssignment == null)
                        return ErrorResult(HttpStatusCode.BadRequest, "Assignment not found");
                    assignments.Add(nextAssignment);
                }

                // Prevents mixing assignments from another review under the permission granted for
                // the first review.
                if (!ReviewMutationPolicy.AssignmentsBelongToReview(reviewId, assignments.Select(assignment => assignment.ReviewId)))
                    return ErrorResult(HttpStatusCode.BadRequest, "All assignments must belong to the same review");

                ReviewService.SendInvitationsResult result;
                // Only the rate-limit exception is caught here. Other failures go to the outer
                // catch and become a 500.
                try
                {
                    result = await _reviewService.SendInvitationsAsync(reviewId, assignmentIds, null, AmbientUser.UserName);
                }
                catch (ReviewInvitationRateLimitException rateLimited)
                {
                    // Retry-After carries the wait in seconds from the exception, and the status
                    // is 429.
                    Response.AppendHeader("Retry-After", rateLimited.RetryAfterSeconds.ToString());
                    return ErrorResult(HttpStatusCode.TooManyRequests, rateLimited.Message);
                }

                // In-app notifications are built from the loaded assignments, not from result, so
                // each assignment with a user name is subscribed and notified before the send
                // outcome is checked below.
                if (_notificationService != null)
                {
                    var reviewTaskTarget = DescribeReview(review?.Title, reviewId);
                    var senderDisplayName = GetCurrentUserDisplayName();
                    // Without a sender display name the message omits the sender: "You were
                    // invited to review 'Spring copy'." versus "Dana invited you to review 'Spring
                    // copy'."
                    var invitationMessage = string.IsNullOrWhiteSpace(senderDisplayName)
                        ? $"You were invited to review {reviewTaskTarget}."
                        : $"{senderDisplayName} invited you to review {reviewTaskTarget}.";

                    // Assignments without a user name are email-only reviewers and get no in-app
                    // subscription or notification.
                    foreach (var assignment in assignments)
                    {
                        if (string.IsNullOrWhiteSpace(assignment?.ReviewerUserName))
                            continue;

                        await _notificationService.SubscribeAsync(
                            userId: assignment.ReviewerUserName,
                            targetType: "review",
                            targetId: reviewId.ToString());

                        await _notificationService.NotifyAsync(
                            type: "review-invitation",
                            title: "Review invitation",
                            message: invitationMessage,
                            context: new ReviewNotificationContext
                            {
                                ReviewId = reviewId.ToString()
                            },
                            recipientUserIds: new[] { assignment.ReviewerUserName },
                            priority: "high");
                    }
                }

                // The request is reported as a failure only when nothing succeeded and there are
                // errors. A partial success returns 200 with the errors listed.
                if (result.SuccessfulAssignmentIds.Count == 0 && result.Errors.Any())
                {
                    var errorSummary = string.Join("; ", result.Errors);
                    return ErrorResult(HttpStatusCode.InternalServerError, errorSummary);
                }

                // Links stay null unless the policy names a self-only reviewer for the caller;
                // only then does the response expose magic links.
                List<ReviewInvitationLink> invitationLinks = null;
                if (_invitationPolicy.GetSelfOnlyReviewer(AmbientUser.UserName) != null)
                {
                    // Each link is paired with its reviewer email by assignment id. TryGetValue
                    // leaves email null when ReviewerEmails has no entry.
                    invitationLinks = result.MagicLinks
                        .Select(kv =>
                        {
                            // Include reviewer email so the frontend can display
                            // magic links per reviewer instead of relying on input order
                            result.ReviewerEmails.TryGetValue(kv.Key, out var email);
                            return new ReviewInvitationLink
                            {
                                AssignmentId = kv.Key.ToString(),
                                ReviewerEmail = email,
                                Url = kv.Value
                            };
                        })
                        .ToList();
                }

                // SuccessfulCount reflects actual sends, which can be lower than the number of
                // assignments requested.
                return JsonResult(new BulkAssignmentResponse
                {
                    Success = true,
                    SuccessfulCount = result.SuccessfulAssignmentIds.Count,
                    Errors = result.Errors,
                    InvitationLinks = invitationLinks
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error sending invitation: " + ex.Message);
            }
        }


		/// <summary>
		/// Sets the final decision for a review (approve or reject).
		/// Only the review creator or an administrator can set the final decision.
		/// The final decision is the aggregated result of all item decisions.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> SetFinalDecision([FromBody] FinalDecisionRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            // Decision text is validated before the review id is parsed, so a bad decision is a
            // 400 even for a malformed review id.
            if (request == null || string.IsNullOrEmpty(request.ReviewId) || string.IsNullOrEmpty(request.Decision))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            // TryParseDecision yields a ReviewDecisionValue. Its ToString form is what gets stored
            // and sent to triggers and notifications.
            if (!ReviewMutationPolicy.TryParseDecision(request.Decision, out var decision))
                return ErrorResult(HttpStatusCode.BadRequest, "Decision must be Approved or Rejected");

            try
            {
                if (!Guid.TryParse(request.ReviewId, out var reviewId))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid reviewId");

                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Verify user has permission (is creator or admin)
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator or an administrator can set the final decision");

                // decisionValue is the enum name, for example "Approved", and matches the strings
                // that UpdateReviewFinalDecisionAsync writes.
                var decisionValue = decision.ToString();

                // The decision is stored first. Trigger, notification, workflow and broadcast
                // follow, so a failure after this point leaves the decision saved.
                await _reviewStore.SetFinalDecisionAsync(reviewId, decisionValue, DateTime.UtcNow);

                // The trigger helper swallows its own errors. NotifyReviewDecisionAsync does not,
                // so a notification failure reaches the outer catch and returns 500 after the
                // decision is already stored.
                await FireReviewCompletedTriggerAsync(reviewId, decisionValue, "ReviewsController.SetFinalDecision");
                await NotifyReviewDecisionAsync(reviewId, decisionValue);

                // Execute workflow actions on approved items if enabled
                if (decision == ReviewDecisionValue.Approved && review.UpdateWorkflowOnCompletion)
                {
                    // Workflow actions run only for an approval on a review with
                    // UpdateWorkflowOnCompletion. Their failures are logged and never change the
                    // response.
                    try
                    {
                        var workflowSummary = await _workflowService.ExecuteWorkflowOnApprovedItems(reviewId);
                        _traceLog.Info<ReviewsController>($"Workflow execution for review {reviewId}: {workflowSummary.SuccessCount} succeeded, {workflowSummary.FailureCount} failed");

                        // Log any workflow errors but don't fail the review decision
                        if (workflowSummary.Errors.Any())
                        {
                            _traceLog.Warn<ReviewsController>($"Workflow execution errors for review {reviewId}: {string.Join("; ", workflowSummary.Errors)}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log workflow execution errors but don't fail the review decision
                        _traceLog.Error<ReviewsController>($"Error executing workflow actions for review {reviewId}: {ex.Message}", ex);
                    }
                }

                // A failed broadcast is logged only; the decision stays saved and the client gets
                // success.
                try
                {
                    await BroadcastReviewUpdatedAsync(reviewId);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<ReviewsController>($"Failed to broadcast review update for {reviewId}: {ex.Message}");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error setting final decision: " + ex.Message);
            }
        }

        /// <summary>
		/// Sets or updates a decision for a specific item within an assignment.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> SetItemDecision([FromBody] SetItemDecisionRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // Store, item language and version are required. "*" as a language is rejected, and a
            // null ItemVersion is accepted and means an unversioned membership.
            if (request == null || string.IsNullOrEmpty(request.AssignmentId) || string.IsNullOrEmpty(request.ItemId) || string.IsNullOrWhiteSpace(request.ItemLanguage) || string.IsNullOrWhiteSpace(request.Store) || request.ItemLanguage == "*" || request.ItemVersion < 0 || string.IsNullOrEmpty(request.Decision))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");
            // The decision text is parsed before any GUID parsing or store access.
            if (!ReviewMutationPolicy.TryParseDecision(request.Decision, out var decision))
                return ErrorResult(HttpStatusCode.BadRequest, "Decision must be Approved or Rejected");

            try
            {
                if (!Guid.TryParse(request.AssignmentId, out var assignmentId))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid assignmentId");
                if (!Guid.TryParse(request.ItemId, out var itemId))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid itemId");

                // The assignment and its review are both required; either missing gives 404.
                var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                if (assignment == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Assignment not found");
                var review = await _reviewStore.GetReviewAsync(assignment.ReviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // These start as the assignment's own reviewer identity and are replaced by the
                // caller's identity in the non-preview branch.
                var assignedUserName = assignment.ReviewerUserName;
                var assignedEmail = assignment.ReviewerEmail;
                // A limited preview caller must present the signed "ixrovik-review-assignment"
                // cookie. It has to validate and match both this assignment id and the
                // assignment's review id, or the request is 403.
                if (PreviewUserHelper.IsPreviewUserLoggedIn())
                {
                    var assignmentCookie = System.Web.HttpContext.Current?.Request.Cookies["ixrovik-review-assignment"];
                    if (assignmentCookie == null
                        || !ReviewUnlockCookieHelper.TryValidateAssignmentCookie(assignmentCookie.Value, out var signedAssignment)
                        || !ReviewMutationPolicy.SignedAssignmentMatchesReview(assignmentId, assignment.ReviewId, signedAssignment))
                        return ErrorResult(HttpStatusCode.Forbidden, "The signed review assignment does not authorize this decision");
                    // With a valid signed cookie, the assignment's own identity is passed to
                    // CanSubmitItemDecision, so the cookie check above is what ties the preview
                    // caller to this assignment.
                    assignedUserName = assignment.ReviewerUserName;
                    assignedEmail = assignment.ReviewerEmail;
                }
                else
                {
                    // Non-preview callers use the preview context identity when one is present and
                    // fall back to AmbientUser field by field.
                    var previewContext = _previewProvider.GetContext();
                    assignedUserName = previewContext?.User?.UserName ?? AmbientUser.UserName;
                    assignedEmail = previewContext?.User?.Email ?? AmbientUser.Email;
                }

                // Only the reviewer's user name and email are copied into the access model that
                // CanSubmitItemDecision compares against.
                var accessAssignment = new ReviewAccessAssignment
                {
                    ReviewerUserName = assignment.ReviewerUserName,
                    ReviewerEmail = assignment.ReviewerEmail
                };
                // The administrator flag comes from AmbientUser, so an administrator may set
                // decisions on any assignment.
                if (!ReviewMutationPolicy.CanSubmitItemDecision(accessAssignment, assignedUserName, assignedEmail, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the assigned reviewer or an administrator can set this decision");

                // Verify this item belongs to the same review for this language
                var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                // For a null requested version, only unversioned collection entries count, so a
                // null version cannot match a collection entry pinned to version 3.
                if (request.ItemVersion == null)
                    collectionItems = collectionItems.Where(item => !item.ItemVersion.HasValue);
                // The item must be a member of the review's collection for exactly this store,
                // language and version; otherwise 400.
                if (!_membershipService.IsMember(
                    collectionItems, request.Store, itemId, request.ItemLanguage, request.ItemVersion))
                    return ErrorResult(HttpStatusCode.BadRequest, "Item does not belong to the assignment's review");

                // One decision record per assignment and item tuple. AddOrUpdateDecisionAsync
                // replaces an earlier decision for the same tuple.
                var decisionRecord = new ReviewDecision
                {
                    AssignmentId = assignmentId,
                    Store = request.Store,
                    ItemId = itemId,
                    ItemLanguage = request.ItemLanguage,
                    ItemVersion = request.ItemVersion,
                    Decision = decision.ToString(),
                    DecisionDate = DateTime.UtcNow
                };

                // The decision is saved before the aggregate is recomputed, so
                // UpdateReviewFinalDecisionAsync sees it.
                await _reviewStore.AddOrUpdateDecisionAsync(decisionRecord);

                // Update final decision on review if all items in the review now have decisions
                await UpdateReviewFinalDecisionAsync(assignmentId);

                // A broadcast failure is logged and does not undo the saved decision or the
                // recomputed final decision.
                try
                {
                    await BroadcastReviewUpdatedAsync(assignment.ReviewId);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<ReviewsController>($"Failed to broadcast review update for {assignment.ReviewId}: {ex.Message}");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error setting item decision: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks if all decisions for all reviewers in a review are complete,
        /// and updates the final decision accordingly.
        /// </summary>
        private async Task UpdateReviewFinalDecisionAsync(Guid assignmentId)
        {
            // Get the review from the assignment
            var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);

            // Recomputes the review's final decision from scratch each time. A missing assignment
            // or review ends the call without writing anything.
            if (assignment == null)
                return;

            var reviewId = assignment.ReviewId;
            var review = await _reviewStore.GetReviewAsync(reviewId);
            if (review == null)
                return;

            // Get all items in this review's collection
            var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
            // An empty collection clears the final decision, so a review whose items were all
            // removed shows no verdict.
            if (!collectionItems.Any())
            {
                // No items yet, clear final decision
                await _reviewStore.SetFinalDecisionAsync(reviewId, null, DateTime.UtcNow);
                return;
            }

            // expandedItems is the concrete item list after subitem expansion; it, not the raw
            // collection, drives the verdict.
            IReadOnlyList<CollectionItem> expandedItems;
            try
            {
                // Validation and expansion must both succeed. If either throws, the membership is
                // incomplete and no verdict is trusted.
                ItemCollectionStore.ValidateItems(collectionItems);
                expandedItems = await _membershipService.ExpandMembershipsAsync(
                    collectionItems, true);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ReviewsController>(
                    $"Cannot resolve complete review membership for {reviewId}: {ex.Message}");
                // On failure the final decision is cleared, not left as it was, and the method
                // stops before triggers or workflows.
                await _reviewStore.SetFinalDecisionAsync(reviewId, null);
                return;
            }

            // The context is built from both the raw and the expanded items, and each
            // per-coordinate status query below reads from it.
            var context = await _approvalService.CreateReviewContextAsync(
                review, collectionItems, expandedItems);
            // Rejection wins: one rejected coordinate makes the review Rejected, whatever the
            // other items say.
            var foundRejection = false;
            // Starts true only when there is at least one expanded item, so an empty expansion can
            // never count as approved.
            var allApproved = expandedItems.Count > 0;
            foreach (var item in expandedItems)
            {
                try
                {
                    // An item can resolve to several locale and version coordinates, and each one
                    // must be approved. An item that resolves to none leaves allApproved
                    // unchanged.
                    foreach (var coordinate in ReviewContentCoordinates.Resolve(item))
                    {
                        var itemStatus = _approvalService.GetApprovalStatusForReview(
                            context, item.Store, item.ItemId,
                            coordinate.Locale, coordinate.Version,
                            includeReviewFinalDecision: false);
                        // The break only leaves this item's coordinate loop; the outer loop still
                        // visits the remaining items.
                        if (itemStatus == "Rejected")
                        {
                            foundRejection = true;
                            allApproved = false;
                            break;
                        }

                        // Any status other than "Approved", including null or a pending value,
                        // keeps the review undecided unless a rejection is found.
                        if (itemStatus != "Approved")
                        {
                            allApproved = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A status failure for one item is logged and counts as not approved, so the
                    // review cannot become Approved while that item errors.
                    _traceLog.Warn<ReviewsController>($"Error calculating status for item {item.ItemId} in review {review.ReviewId}: {ex.Message}");
                    allApproved = false;
                }
            }

            // Both stay null when there is no rejection and not everything is approved, and that
            // null is written as the current verdict.
            string finalDecision = null;
            DateTime? decisionDate = null;

            // Example: three items with statuses Approved, Rejected, pending give Rejected;
            // Approved, Approved, pending give null; all three Approved give Approved.
            if (foundRejection)
            {
                finalDecision = "Rejected";
                decisionDate = DateTime.UtcNow;
            }
            else if (allApproved)
            {
                finalDecision = "Approved";
                decisionDate = DateTime.UtcNow;
            }

            // Always written, so a pending state clears any earlier final decision on this review.
            await _reviewStore.SetFinalDecisionAsync(reviewId, finalDecision, decisionDate);

            // Triggers and subscriber notifications fire only when a verdict was reached, using
            // the same strings as SetFinalDecision.
            if (!String.IsNullOrWhiteSpace(finalDecision))
            {
                await FireReviewCompletedTriggerAsync(reviewId, finalDecision, "ReviewsController.UpdateReviewFinalDecisionAsync");
                await NotifyReviewDecisionAsync(reviewId, finalDecision);
            }

            // Execute workflow actions on approved items if enabled
            if (!String.IsNullOrWhiteSpace(finalDecision)
                && finalDecision.Equals("Approved", StringComparison.OrdinalIgnoreCase)
                && review.UpdateWorkflowOnCompletion)
            {
                try
                {
                    var workflowSummary = await _workflowService.ExecuteWorkflowOnApprovedItems(reviewId);
                    _traceLog.Info<ReviewsController>($"Workflow execution for review {reviewId}: {workflowSummary.SuccessCount} succeeded, {workflowSummary.FailureCount} failed");

                    // Log any workflow errors but don't fail the review decision
                    if (workflowSummary.Errors.Any())
                    {
                        _traceLog.Warn<ReviewsController>($"Workflow execution errors for review {reviewId}: {string.Join("; ", workflowSummary.Errors)}");
                    }
                }
                catch (Exception ex)
                {
                    // Log workflow execution errors but don't fail the review decision
                    _traceLog.Error<ReviewsController>($"Error executing workflow actions for review {reviewId}: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Pairs a listed review with the caller's own assignment and the secret flags computed for
        /// that caller, and feeds CreateReviewListItemDto.
        /// </summary>
        private sealed class ReviewListProjection
        {
            public ReviewService.ReviewListItem Review { get; set; }
            /// <summary>
            /// Null when the caller has no assignment on the review; the DTO then reports a null
            /// decision count.
            /// </summary>
            public ReviewAssignment CurrentAssignment { get; set; }
            public bool RequiresSecret { get; set; }
            /// <summary>
            /// True only when a valid unlock cookie for this review and assignment was found; Mine
            /// always sets false.
            /// </summary>
            public bool SecretValidated { get; set; }
        }

		/// <summary>
		/// Validates the secret for a review and sets a cookie if valid.
		/// This allows limited preview users to access reviews after entering the correct secret.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> Unlock([FromBody] UnlockReviewRequest request)
        {
            // Unlock deliberately has no IsAuthorized gate at the top, because preview reviewers
            // may arrive with only a signed assignment cookie. The body and secret are checked
            // first.
            if (request == null || string.IsNullOrEmpty(request.ReviewId) || string.IsNullOrEmpty(request.Secret))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                if (!Guid.TryParse(request.ReviewId, out var reviewId))
                    return ErrorResult(HttpStatusCode.BadRequest, "Invalid reviewId");

                // Some team reviewers use a signed assignment cookie. This does not
                // grant access to every assignment; it only identifies the signed
                // assignment so a correct secret can unlock that one review.
                ReviewAssignment assignmentFromCookie = null;
                // The signed assignment cookie counts only if it validates and names this exact
                // review; a cookie for another review is ignored.
                var assignmentCookie = Request.Cookies["ixrovik-review-assignment"];
                if (assignmentCookie != null
                    && ReviewUnlockCookieHelper.TryValidateAssignmentCookie(assignmentCookie.Value, out var signedAssignment)
                    && signedAssignment.ReviewId == reviewId)
                {
                    assignmentFromCookie = await _reviewStore.GetAssignmentByIdAsync(signedAssignment.AssignmentId);
                }

                // The assignment id from the cookie is reloaded, and the stored assignment must
                // still belong to this review.
                var hasMatchingAssignmentCookie = assignmentFromCookie != null
                    && assignmentFromCookie.ReviewId == reviewId;

                // Without normal authorization, a matching signed assignment is the only way in;
                // otherwise the result is 401.
                if (!IsAuthorized() && !hasMatchingAssignmentCookie)
                    return new HttpUnauthorizedResult();

                // Get the review by ID
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Check if review is expired
                if (review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow)
                {
                    // An expired review always reports Expired with SecretValid false, before any
                    // identity or secret check.
                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = false,
                        RequiresSecret = true,
                        Expired = true
                    });
                }

                var previewContext = _previewProvider.GetContext();
                // Matches an email-only preview caller: a preview context whose user has no user
                // name, while the ambient user name is a preview account.
                if (previewContext != null && previewContext.User.UserName == null && PreviewUserHelper.IsPreviewUserName(AmbientUser.UserName))
                {
                    // The preview caller's assignment is found by email, and the first match is
                    // used for the unlock token.
                    var assignment = (await _reviewStore.GetAssignmentsAsync(review.ReviewId))
                        .FirstOrDefault(a =>
                            ReviewAuthorizationService.EmailMatches(a.ReviewerEmail, previewContext.User.Email));

                    if (assignment == null)
                        return ErrorResult(HttpStatusCode.Forbidden, "You are not assigned to this review");

                    // If no secret is required, unlock directly by validating the caller as an assigned preview user
                    if (string.IsNullOrEmpty(review.SecretHash))
                    {
                        // Without a stored secret hash, an assigned preview user is unlocked at
                        // once and no cookie is set.
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = true,
                            RequiresSecret = false,
                            Expired = false
                        });
                    }

                    // Validate secret for preview users
                    string secretHashToCheck;
                    // The stored SecretHash is compared as Base64 of the SHA-256 of the UTF-8
                    // secret; a 32-byte digest gives a 44-character string ending in '='.
                    using (var sha256 = SHA256.Create())
                    {
                        var secretBytes = Encoding.UTF8.GetBytes(request.Secret);
                        var hashBytes = sha256.ComputeHash(secretBytes);
                        secretHashToCheck = Convert.ToBase64String(hashBytes);
                    }

                    // An ordinal string comparison against the stored hash; a wrong secret returns
                    // SecretValid false with 200, not an error status.
                    if (secretHashToCheck != review.SecretHash)
                    {
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = false,
                            RequiresSecret = true,
                            Expired = false
                        });
                    }

                    // Secret is valid for this assignment, set unlock cookie
                    var assignmentId = assignment.AssignmentId;
                    // The unlock token binds review and assignment, and the cookie name is per
                    // review. Status and All later validate it against the same assignment id.
                    var unlockToken = ReviewUnlockCookieHelper.GenerateUnlockToken(review.ReviewId, assignmentId);
                    var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
                    // HttpOnly keeps the token away from page scripts; Secure is set only on HTTPS
                    // requests; SameSite Lax still sends it on top-level navigations from other
                    // sites.
                    var cookie = new System.Web.HttpCookie(cookieName, unlockToken)
                    {
                        HttpOnly = true,
                        Secure = Request.IsSecureConnection,
                        SameSite = System.Web.SameSiteMode.Lax
                    };
                    Response.Cookies.Add(cookie);

                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = true,
                        RequiresSecret = true,
                        Expired = false
                    });
                }

                // For the signed team invitation, use the assignment from the cookie.
                if (hasMatchingAssignmentCookie)
                {
                    // The signed-cookie path repeats the preview logic, but the assignment comes
                    // from the cookie instead of an email lookup.
                    if (string.IsNullOrEmpty(review.SecretHash))
                    {
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = true,
                            RequiresSecret = false,
                            Expired = false
                        });
                    }

                    // The hash here must be computed exactly as in the preview branch, or the two
                    // unlock paths would disagree on the same secret.
                    string secretHashToCheck;
                    using (var sha256 = SHA256.Create())
                    {
                        var secretBytes = Encoding.UTF8.GetBytes(request.Secret);
                        var hashBytes = sha256.ComputeHash(secretBytes);
                        secretHashToCheck = Convert.ToBase64String(hashBytes);
                    }

                    if (secretHashToCheck != review.SecretHash)
                    {
                        return JsonResult(new SecretValidationResponse
                        {
                            SecretValid = false,
                            RequiresSecret = true,
                            Expired = false
                        });
                    }

                    // Secret is valid
                    var unlockToken = ReviewUnlockCookieHelper.GenerateUnlockToken(review.ReviewId, assignmentFromCookie.AssignmentId);
                    var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);

                    var cookie = new System.Web.HttpCookie(cookieName, unlockToken)
                    {
                        HttpOnly = true,
                        Secure = Request.IsSecureConnection,
                        SameSite = System.Web.SameSiteMode.Lax
                    };

                    Response.Cookies.Add(cookie);

                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = true,
                        RequiresSecret = true,
                        Expired = false
                    });
                }


                // Authenticated non-preview users are unlocked only after CanAccessReview, and no
                // secret is asked of them.
                if (AmbientUser.IsAuthenticated
                    && !PreviewUserHelper.IsPreviewUserName(AmbientUser.UserName))
                {
                    var assignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
                    // Access is decided from all assignments on the review plus the ambient name,
                    // email and administrator flag.
                    if (!ReviewAuthorizationService.CanAccessReview(
                        review,
                        assignments,
                        AmbientUser.UserName,
                        AmbientUser.Email,
                        AmbientUser.IsAdministrator))
                        return ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to access this review");

                    // Non-preview callers with access are unlocked directly.
                    return JsonResult(new SecretValidationResponse
                    {
                        SecretValid = true,
                        RequiresSecret = false,
                        Expired = false
                    });
                }

                // No secret provided or secret invalid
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
        /// Copies a listed review into its DTO and attaches the caller's decision count from the
        /// batch lookup.
        /// </summary>
        private ReviewListItemDto CreateReviewListItemDto(
            ReviewListProjection projection,
            IReadOnlyDictionary<Guid, int> decisionCounts)
        {
            var review = projection.Review;
            int? decisionsCount = null;
            if (projection.CurrentAssignment != null)
            {
                // A caller with an assignment but no recorded decisions gets 0, not null. With
                // counts {A: 4}, assignment A shows 4, assignment B shows 0, and no assignment
                // shows null.
                decisionsCount = decisionCounts.TryGetValue(projection.CurrentAssignment.AssignmentId, out var count)
                    ? count
                    : 0;
            }

            return new ReviewListItemDto
            {
                ReviewId = review.ReviewId,
                Title = review.Title,
                Language = review.Language,
                Languages = review.Languages,
                CreatedBy = review.CreatedBy,
                CreatedAt = review.CreatedAt,
                ReviewersCount = review.ReviewersCount,
                Reviewers = review.Reviewers?.Select(reviewer => new ReviewListReviewerDto
                {
                    Name = reviewer.Name,
                    Email = reviewer.Email,
                    UserName = reviewer.UserName
                }).ToList(),
                PagesCount = review.PagesCount,
                CurrentUserDecisionsCount = decisionsCount,
                CommentsCount = review.CommentsCount,
                SuggestionsCount = review.SuggestionsCount,
                FinalDecision = review.FinalDecision,
                FinalDecisionDate = review.FinalDecisionDate,
                Status = review.Status,
                ExpiresAtUtc = review.ExpiresAtUtc,
                IsExpired = review.IsExpired,
                RequiresSecret = projection.RequiresSecret,
                SecretValidated = projection.SecretValidated,
                RequiredApprovals = review.RequiredApprovals,
                UpdateWorkflowOnCompletion = review.UpdateWorkflowOnCompletion
            };
        }

        /// <summary>
		/// Retrieves status for a review.
		/// </summary>
		[HttpGet]
        public async Task<ActionResult> Status(string reviewId)
        {
            // Status returns a review with its assignments, per-assignment decisions and items
            // with counts, trimmed for preview users who are expired or have not unlocked.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (String.IsNullOrEmpty(reviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "ReviewId is required");

            try
            {
                // Guid.Parse throws on a malformed id, which ends in the generic 500 branch
                // instead of a 400.
                var review = await _reviewStore.GetReviewAsync(Guid.Parse(reviewId));
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                var previewContext = _previewProvider.GetContext();
                // Same email-only preview test as Unlock: a preview context user with no user name
                // and a preview ambient user name.
                var isPreviewUser = previewContext != null && previewContext.User.UserName == null && PreviewUserHelper.IsPreviewUserName(AmbientUser.UserName);
                var assignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);

                ReviewAssignment previewAssignment = null;
                if (isPreviewUser)
                {
                    // A preview caller must have an assignment matching their email; others are
                    // checked with CanAccessReview.
                    previewAssignment = assignments
                        .FirstOrDefault(a => ReviewAuthorizationService.EmailMatches(a.ReviewerEmail, previewContext.User.Email));

                    if (previewAssignment == null)
                        return ErrorResult(HttpStatusCode.Forbidden, "You are not assigned to this review");
                }
                else if (!ReviewAuthorizationService.CanAccessReview(
                    review,
                    assignments,
                    AmbientUser.UserName,
                    AmbientUser.Email,
                    AmbientUser.IsAdministrator))
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You are not allowed to access this review");
                }

                // Expiry is computed against the current UTC time, as in Index.
                var isExpired = review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow;

                // If expired and user is preview, return minimal info
                if (isExpired && isPreviewUser)
                {
                    // Expired reviews give preview users only the header fields, with empty
                    // assignment and item lists. Non-preview callers still get full data.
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

                // Check if secret validation is required and validated
                // Note: We only check the secret for the current user's assignment, not all assignments
                var requiresSecret = isPreviewUser && !string.IsNullOrEmpty(review.SecretHash);
                // requiresSecret is true only for preview callers on a review with a stored hash;
                // other callers never need a secret here.
                var secretValidated = false;
                // Only the preview caller's own assignment is checked against the per-review
                // unlock cookie.
                if (isPreviewUser && requiresSecret && previewAssignment != null)
                {
                    var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
                    var cookie = Request.Cookies[cookieName];
                    if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
                    {
                        secretValidated = ReviewUnlockCookieHelper.ValidateUnlockToken(review.ReviewId, previewAssignment.AssignmentId, cookie.Value);
                    }
                }

                // If preview user and not validated, hide items and assignments unless user is one of the assignees
                var shouldHideItems = isPreviewUser && requiresSecret && !secretValidated;

                // Get collection items for this review (explicitly saved for this language)
                var items = await Ixrovik.Content.PersonReadPrefetch.StoredAsync(await _collectionStore.GetCollectionItemsAsync(review.CollectionId));

                // Get all decisions for all assignments
                var allDecisions = await Ixrovik.Content.PersonReadPrefetch.StoredAsync(await _reviewStore.GetDecisionsForReviewAsync(review.ReviewId));

                // Build assignment data with decisions
                var assignmentData = new List<object>();
                foreach (var assignment in assignments)
                {
                    // Decisions are grouped per assignment from one preloaded list, so the store
                    // is not queried once per reviewer.
                    var decisions = allDecisions
                        .Where(d => d.AssignmentId == assignment.AssignmentId)
                        .Select(d => new AssignmentDecisionDto
                        {
                            ItemId = d.ItemId.ToString(),
                            Store = d.Store,
                            ItemLanguage = d.ItemLanguage,
                            ItemVersion = d.ItemVersion,
                            Decision = d.Decision,
                            DecisionDate = d.DecisionDate
                        })
                        .ToList();

                    // Check if secret is validated for this specific assignment only
                    // Secret validation should not be shared across different email addresses
                    var assignmentSecretValidated = false;
                    // Each assignment reports SecretValidated only if it is the preview caller's
                    // own assignment and the cookie token matches that assignment id; other
                    // reviewers always show false.
                    if (isPreviewUser && requiresSecret)
                    {
                        // Only check if this is the logged-in preview user's assignment
                        if (ReviewAuthorizationService.EmailMatches(assignment.ReviewerEmail, previewContext?.User?.Email))
                        {
                            var cookieName = ReviewUnlockCookieHelper.GetCookieName(review.ReviewId);
                            var cookie = Request.Cookies[cookieName];
                            if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
                            {
                                assignmentSecretValidated = ReviewUnlockCookieHelper.ValidateUnlockToken(review.ReviewId, assignment.AssignmentId, cookie.Value);
                            }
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
                        Decisions = decisions,
                        SecretValidated = assignmentSecretValidated
                    });
                }

                var itemsList = items.ToList();
                var languages = new List<string>();
                // "*" means all languages and passes null to the count queries; "mixed" uses the
                // distinct item languages; any other value is a single language.
                if (review.Language == "*")
                    languages = null; // Review is in all languages
                else if (review.Language == "mixed")
                    languages = itemsList.Select(i => i.Language).Distinct().ToList(); // Each item has its own language
                else
                    languages = new List<string> { review.Language }; // Review is in a specific language

                // Single source of truth for per-item comment/suggestion counts.
                var commentCountsPerItem = new Dictionary<string, int>();
                var suggestionCountsPerItem = new Dictionary<string, int>();
                // Count failures are logged, and the maps stay empty, so items report null counts
                // instead of failing the request.
                try
                {
                    if (itemsList.Any())
                    {
                        commentCountsPerItem = await _commentsStore.GetCommentCountsPerItemAsync(itemsList, languages, review.CreatedAt);
                        suggestionCountsPerItem = await _suggestedEditsStore.GetSuggestedEditCountsPerItemAsync(itemsList, languages, review.CreatedAt);
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error<ReviewsController>($"Error getting comment/suggestion counts for review {review.ReviewId}: {ex.Message}", ex);
                }

                var itemData = new List<object>();
                // When the secret is required but not validated, items are left out while
                // assignments are still returned.
                if (!shouldHideItems)
                {
                    foreach (var item in items)
                    {
                        var itemLanguage = item.Language;

                        // If a language is defined, try to get the version for that language.
                        // A stale version path is an owner defect; never retarget the named item.
                        ContractRow itemVersion;
                        // Row lookup runs inside the scope returned by SystemContentScope.Enter,
                        // which is disposed at the end of the block.
                        using (SystemContentScope.Enter())
                        {
                            itemVersion = string.IsNullOrWhiteSpace(item.Store)
                                || itemLanguage == "*"
                                ? null : ContractRowReads.Describe(
                                    item.Store, item.ItemId,
                                    itemLanguage, item.ItemVersion);
                            // A row that does not exactly match the stored store, item, language
                            // and version is discarded, so name and path become empty strings
                            // instead of showing another item.
                            if (itemVersion != null && !itemVersion.Is(
                                item.Store, item.ItemId, item.Language, item.ItemVersion))
                                itemVersion = null;
                        }

                        // Items without a store or with the "*" language skip the lookup and also
                        // get empty name and path.
                        var itemName = itemVersion?.Name ?? string.Empty;
                        var itemPath = itemVersion?.Place ?? string.Empty;

                        // Items without a store get a null key and therefore null comment and
                        // suggestion counts.
                        var itemKey = string.IsNullOrWhiteSpace(item.Store)
                            ? null : CommentCountKey.For(item);
                        // Counts decisions across all reviewers. Language matches exactly unless
                        // the item is "*". A null version on either side matches any version, so
                        // an unversioned item counts decisions on versions 1 and 2 alike.
                        var decisionsCount = string.IsNullOrWhiteSpace(item.Store)
                            ? 0 : allDecisions.Count(d =>
                                d.Store == item.Store
                                && d.ItemId == item.ItemId
                                && (d.ItemLanguage == item.Language
                                    || item.Language == "*")
                                && (item.ItemVersion == null
                                    || d.ItemVersion == null
                                    || d.ItemVersion == item.ItemVersion));
                        // A missing key gives null, not 0, so the client can tell "not counted"
                        // from "zero comments".
                        int? commentsCount = (itemKey != null && commentCountsPerItem.TryGetValue(itemKey, out var cc))
                            ? cc
                            : (int?)null;
                        int? suggestionsCount = (itemKey != null && suggestionCountsPerItem.TryGetValue(itemKey, out var sc))
                            ? sc
                            : (int?)null;

                        itemData.Add(new ReviewItemDataDto
                        {
                            ItemId = item.ItemId.ToString(),
                            Store = item.Store,
                            ItemVersion = item.ItemVersion,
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

                // RequiresSecret on the nested review reflects any stored hash, while the
                // top-level RequiresSecret is the caller-specific flag computed above.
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
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching status: " + ex.Message);
            }
        }


        /// <summary>
        /// Gets reviews assigned to the current user.
        /// Returns reviews where the user is the creator or has been assigned as a reviewer.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Mine([FromUri] bool excludeFinished = true)
        {
            // Mine lists reviews that the caller created or is assigned to; excludeFinished
            // defaults to true.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // Name and email are trimmed before matching. With neither present, an empty list
                // is returned without loading reviews.
                var userName = AmbientUser.UserName?.Trim();
                var userEmail = AmbientUser.Email?.Trim();
                if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(userEmail))
                {
                    return JsonResult(new List<ReviewListItemDto>());
                }

                // Get all reviews with decisions
                var allReviews = await _reviewService.ListReviewsAsync(null, null);
                var visibleReviews = new List<ReviewListProjection>();

                // Every review is loaded and then filtered in memory; the null arguments mean no
                // language or path filter.
                foreach (var review in allReviews)
                {
                    // Apply filters
                    if (excludeFinished && (!string.IsNullOrEmpty(review.FinalDecision) || !string.IsNullOrEmpty(review.Status) || review.IsExpired))
                        continue;

                    var assignments = review.Assignments;
                    // Summary access uses CreatedBy and the assignment list. The administrator
                    // flag is passed, so administrators can see reviews they neither created nor
                    // review.
                    if (!ReviewAuthorizationService.CanAccessReviewSummary(
                        review.CreatedBy,
                        assignments,
                        userName,
                        userEmail,
                        AmbientUser.IsAdministrator))
                        continue;

                    // The first assignment matching the caller's name or email becomes the current
                    // one for decision counts.
                    var currentAssignment = assignments?.FirstOrDefault(assignment =>
                        ReviewAuthorizationService.AssignmentMatchesUser(assignment, userName, userEmail));

                    visibleReviews.Add(new ReviewListProjection
                    {
                        Review = review,
                        CurrentAssignment = currentAssignment,
                        RequiresSecret = review.RequiresSecret,
                        SecretValidated = false
                    });
                }

                // Decision counts for all current assignments are fetched in one batch call.
                var assignmentIds = visibleReviews
                    .Where(projection => projection.CurrentAssignment != null)
                    .Select(projection => projection.CurrentAssignment.AssignmentId);
                var decisionCounts = await _reviewStore.GetDecisionCountsForAssignmentsAsync(assignmentIds);

                var reviewData = visibleReviews.Select(projection =>
                {
                    return CreateReviewListItemDto(projection, decisionCounts);
                }).ToList();

                return JsonResult(reviewData);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching my reviews: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets all reviews, optionally filtered by language and path.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> All(string language = null, string path = null)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // All applies the optional language and path filters in ListReviewsAsync before
                // access filtering.
                var allReviews = await _reviewService.ListReviewsAsync(language, path);
                var reviews = allReviews.ToList();
                var visibleReviews = new List<ReviewListProjection>();

                // Check if current user is a limited preview user (email-only access)
                var previewContext = _previewProvider.GetContext();
                // Email-only preview callers see only reviews assigned to their email and never
                // the full list.
                var isPreviewUser = previewContext != null && previewContext.User.UserName == null && PreviewUserHelper.IsPreviewUserName(AmbientUser.UserName);
                
                // For preview users, get filtered reviews by email
                IEnumerable<ReviewAssignment> previewAssignments = null;
                Dictionary<Guid, List<ReviewAssignment>> previewAssignmentsByReview = null;
                var isAdministrator = AmbientUser.IsAdministrator;
                
                // Preview assignments are loaded once by email and grouped by review id, so each
                // review's lookup below is a dictionary hit.
                if (isPreviewUser)
                {
                    previewAssignments = (await _reviewStore.GetAssignmentsByEmailAsync(previewContext.User.Email)).ToList();
                    previewAssignmentsByReview = previewAssignments
                        .GroupBy(assignment => assignment.ReviewId)
                        .ToDictionary(group => group.Key, group => group.ToList());
                    
                    // Filter reviews to only those assigned to the preview user's email
                    var assignedReviewIds = new HashSet<Guid>(previewAssignments.Select(a => a.ReviewId));
                    // The review list is cut down to reviews where the preview email has an
                    // assignment before the main loop runs.
                    reviews = reviews.Where(r => assignedReviewIds.Contains(Guid.Parse(r.ReviewId))).ToList();
                }

                foreach (var review in reviews)
                {
                    if (!Guid.TryParse(review.ReviewId, out var reviewIdGuid))
                        continue;

                    // Preview callers only see their own assignments; other callers get the
                    // review's full assignment list.
                    var assignments = isPreviewUser
                        ? previewAssignmentsByReview.TryGetValue(reviewIdGuid, out var matchingAssignments)
                            ? matchingAssignments
                            : Enumerable.Empty<ReviewAssignment>()
                        : review.Assignments;

                    // Administrators and preview callers skip this check. Everyone else needs
                    // summary access, and false is passed because the administrator case was
                    // already handled.
                    if (!isPreviewUser && !isAdministrator && !ReviewAuthorizationService.CanAccessReviewSummary(
                        review.CreatedBy,
                        assignments,
                        AmbientUser.UserName,
                        AmbientUser.Email,
                        false))
                        continue;

                    // For preview callers the first of their own assignments is used, since all of
                    // them already match their email.
                    var currentAssignment = isPreviewUser
                        ? assignments.FirstOrDefault()
                        : assignments.FirstOrDefault(assignment =>
                            ReviewAuthorizationService.AssignmentMatchesUser(
                                assignment,
                                AmbientUser.UserName,
                                AmbientUser.Email));

                    // The secret matters only to preview callers, and SecretValidated needs a
                    // valid per-review unlock cookie bound to the current assignment.
                    var requiresSecret = isPreviewUser && review.RequiresSecret;
                    var secretValidated = false;
                    if (isPreviewUser && previewAssignments != null && requiresSecret)
                    {
                        var previewAssignment = currentAssignment;
                        if (previewAssignment != null)
                        {
                            var cookieName = ReviewUnlockCookieHelper.GetCookieName(reviewIdGuid);
                            var cookie = Request.Cookies[cookieName];
                            if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
                            {
                                secretValidated = ReviewUnlockCookieHelper.ValidateUnlockToken(reviewIdGuid, previewAssignment.AssignmentId, cookie.Value);
                            }
                        }
                    }

                    visibleReviews.Add(new ReviewListProjection
                    {
                        Review = review,
                        CurrentAssignment = currentAssignment,
                        RequiresSecret = requiresSecret,
                        SecretValidated = secretValidated
                    });
                }

                var assignmentIds = visibleReviews
                    .Where(projection => projection.CurrentAssignment != null)
                    .Select(projection => projection.CurrentAssignment.AssignmentId);
                var decisionCounts = await _reviewStore.GetDecisionCountsForAssignmentsAsync(assignmentIds);

                var reviewData = visibleReviews.Select(projection =>
                {
                    return CreateReviewListItemDto(projection, decisionCounts);
                }).ToList();

                return JsonResult(reviewData);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error fetching reviews: " + ex.Message);
            }
        }

        /// <summary>
		/// Deletes a review.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> DeleteReview([FromBody] DeleteReviewRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                // Guid.Parse throws on a malformed id, which ends in the generic 500 branch.
                var reviewId = Guid.Parse(request.ReviewId);
                var review = await _reviewStore.GetReviewAsync(reviewId);

                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Only the creator or an administrator may delete. Assigned reviewers get a 403.
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review owner or administrators can delete reviews");


                // Delete review from Reviews table
                await _reviewStore.DeleteReviewAsync(reviewId);
                // The review row is removed before its subscriptions and collection. If a later
                // step throws, the review is already gone and the rest is left in place.
                await CleanupReviewSubscriptionsAsync(reviewId);

                // Delete collection items and collection
                var reviewItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                if (reviewItems.Any())
                {
                    await _collectionStore.RemoveItemsAsync(review.CollectionId, reviewItems);
                }
                // The collection is deleted after its items are removed, and only when the
                // collection had items does RemoveItemsAsync run.
                await _collectionStore.DeleteCollectionAsync(review.CollectionId);



                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting review: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes multiple reviews.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteReviews([FromBody] DeleteReviewsRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            if (request == null || request.ReviewIds == null || request.ReviewIds.Count == 0)
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            try
            {
                // Counts reviews actually deleted; skipped, missing, forbidden or failed ids only
                // add to errors.
                var deletedCount = 0;
                var errors = new List<string>();

                foreach (var reviewIdStr in request.ReviewIds)
                {
                    // Blank ids are skipped silently and add nothing to errors.
                    if (string.IsNullOrEmpty(reviewIdStr))
                        continue;

                    try
                    {
                        // A malformed id throws here and is recorded as a per-review error, so the
                        // loop goes on with the next id.
                        var reviewId = Guid.Parse(reviewIdStr);
                        var review = await _reviewStore.GetReviewAsync(reviewId);

                        if (review == null)
                        {
                            errors.Add($"Review {reviewIdStr} not found");
                            continue;
                        }

                        if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                        {
                            errors.Add($"Only the review owner or administrators can delete review {reviewIdStr}");
                            continue;
                        }

                        // Delete review from Reviews table
                        await _reviewStore.DeleteReviewAsync(reviewId);
                        await CleanupReviewSubscriptionsAsync(reviewId);

                        // Delete collection items and collection
                        var reviewItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                        if (reviewItems.Any())
                        {
                            await _collectionStore.RemoveItemsAsync(review.CollectionId, reviewItems);
                        }
                        await _collectionStore.DeleteCollectionAsync(review.CollectionId);

                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Error deleting review {reviewIdStr}: {ex.Message}");
                    }
                }

                // The call fails only when nothing was deleted. With 3 ids, 2 deleted and 1
                // forbidden, the result is success and the error is not returned.
                if (errors.Any() && deletedCount == 0)
                {
                    return ErrorResult(HttpStatusCode.InternalServerError, string.Join("; ", errors));
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Error deleting reviews: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes every "review" subscription for a deleted review. Failures are logged only, so a
        /// deletion never fails on notification cleanup.
        /// </summary>
        private async Task CleanupReviewSubscriptionsAsync(Guid reviewId)
        {
            if (_notificationService == null)
                return;

            try
            {
                await _notificationService.DeleteSubscriptionsByTargetIdsAsync(
                    targetType: "review",
                    targetIds: new[] { reviewId.ToString() });
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ReviewsController>(
                    $"Failed to clean notification subscriptions for deleted review {reviewId}: {ex.Message}");
            }
        }

		/// <summary>
		/// Updates review settings (languages, secret, required approvals, workflow and sharing options).
		/// Only the review creator or an administrator can update settings.
		/// </summary>
		[HttpPost]
        public async Task<ActionResult> UpdateSettings([FromBody] UpdateReviewSettingsRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();
            var previewMutationError = RejectLimitedPreviewMutation();
            if (previewMutationError != null)
                return previewMutationError;

            if (request == null || string.IsNullOrEmpty(request.ReviewId))
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid request");

            // Languages must be sent on every settings update, even when only the secret or
            // approvals change.
            if (request.Languages == null || !request.Languages.Any())
                return ErrorResult(HttpStatusCode.BadRequest, "Languages are required");

            try
            {
                // Guid.Parse throws on a malformed id, which ends in the generic 500 branch.
                var reviewId = Guid.Parse(request.ReviewId);

                // Get the review scoped by ID
                var review = await _reviewStore.GetReviewAsync(reviewId);
                if (review == null)
                    return ErrorResult(HttpStatusCode.NotFound, "Review not found");

                // Verify user has permission (is creator or admin)
                if (!ReviewAccessMatcher.CanManageReview(review.CreatedBy, AmbientUser.UserName, AmbientUser.IsAdministrator))
                    return ErrorResult(HttpStatusCode.Forbidden, "Only the review creator or an administrator can update review settings");

                // Validate RequiredApprovals if provided
                if (request.RequiredApprovals.HasValue)
                {
                    // RequiredApprovals, when given, must be between 1 and the current number of
                    // assignments. With 3 assignments, 4 is a 400 and 3 is accepted.
                    if (request.RequiredApprovals.Value < 1)
                        return ErrorResult(HttpStatusCode.BadRequest, "RequiredApprovals must be at least 1");

                    // Validate against reviewer count
                    var reviewAssignments = await _reviewStore.GetAssignmentsAsync(reviewId);
                    if (request.RequiredApprovals.Value > reviewAssignments.Count())
                        return ErrorResult(HttpStatusCode.BadRequest, $"RequiredApprovals ({request.RequiredApprovals.Value}) cannot exceed the number of reviewers ({reviewAssignments.Count()})");
                }

                // Determine secret to send to service
                // null => DoNotTouch, "" => RemoveSecret, else change secret
                string secretOption = null;
                // RemoveSecret takes priority over Secret. The service reads null as unchanged, ""
                // as remove, and any other value as a new secret.
                if (request.RemoveSecret == true)
                {
                    secretOption = ""; // RemoveSecret
                }
                else if (request.Secret != null)
                {
                    secretOption = request.Secret; // ChangeSecret
                }

                // Unset optional fields from the request pass through as they are, so only
                // provided values should change in UpdateReviewAsync.
                var options = new ReviewService.UpdateReviewOptions
                {
                    ReviewId = reviewId,
                    Languages = request.Languages,
                    Secret = secretOption,
                    RequiredApprovals = request.RequiredApprovals,
                    UpdateWorkflowOnCompletion = request.UpdateWorkflowOnCompletion,
                    ShareCommentsAndSuggestions = request.ShareCommentsAndSuggestions
                };
                await _reviewService.UpdateReviewAsync(options, AmbientUser.UserName);

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (InvalidOperationException ex)
            {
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
        /// Returns null for normal callers so an action can continue, or a ready 403 result for
        /// limited preview users, who may read but never change reviews.
        /// </summary>
        private ActionResult RejectLimitedPreviewMutation()
        {
            if (!PreviewUserHelper.IsPreviewUserLoggedIn())
                return null;

            return ErrorResult(HttpStatusCode.Forbidden, "Limited preview users cannot modify reviews");
        }

        private async Task BroadcastReviewUpdatedAsync(Guid reviewId)
        {
            // A review that no longer exists, for example after deletion, sends nothing.
            var review = await _reviewStore.GetReviewAsync(reviewId);
            if (review == null)
                return;

            // Reviewer presentation is user-scoped. The shared channel never
            // contains titles, item names or dates; each editor refetches under
            // its own identity.
            Ixrovik.Websockets.BroadcastDataFreeInvalidationToEveryone("reviews-updated");

            // Item-open preflights under the same open editor.
            foreach (var item in await _collectionStore.GetCollectionItemsAsync(review.CollectionId))
            {
                // Failures for one item are swallowed, so the remaining items still get their
                // messages.
                try
                {
                    foreach (var coordinate in ReviewContentCoordinates.Resolve(item))
                        _eventBroadcaster.SendMessageToPageEditors(
                            coordinate.ToWireDescriptor(),
                            new Message { Type = "reviews-updated", Payload = new ReviewInvalidationPayload() });
                }
                catch { }
            }
        }

        /// <summary>
        /// Fires the "review-completed" trigger with the decision, the source label and the acting
        /// user. A missing service or a blank decision does nothing, and failures are logged only.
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

                var items = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                // The event data lists the collection items, and each membership is resolved into
                // its concrete content coordinates.
                var eventData = ReviewCompletedEventProjection.Create(
                    reviewId, decision, source, AmbientUser.UserName,
                    items,
                    membership => ReviewContentCoordinates.Resolve(membership));
                await _triggerService.FireTriggerAsync("review-completed", eventData);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ReviewsController>($"Failed to fire review-completed trigger for review {reviewId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a decision notification to review subscribers other than the acting user.
        /// Exceptions are not caught here and reach the caller.
        /// </summary>
        private async Task NotifyReviewDecisionAsync(Guid reviewId, string decision)
        {
            if (_notificationService == null || string.IsNullOrWhiteSpace(decision))
                return;

            var normalized = decision.Trim();
            // Any decision other than "Approved", ignoring case, is reported as a rejection.
            var type = String.Equals(normalized, "Approved", StringComparison.OrdinalIgnoreCase)
                ? "review-completed"
                : "review-rejected";
            var title = String.Equals(normalized, "Approved", StringComparison.OrdinalIgnoreCase)
                ? "Review approved"
                : "Review rejected";

            var review = await _reviewStore.GetReviewAsync(reviewId);
            // The decision is lowercased for the sentence: title "Spring copy" and "Approved" give
            // "Review 'Spring copy' was approved."
            var message = $"Review {DescribeReview(review?.Title, reviewId)} was {normalized.ToLowerInvariant()}.";
            // excludeUserId keeps the user who made the decision from being notified of it.
            await _notificationService.NotifySubscribersAsync(
                targetType: "review",
                targetId: reviewId.ToString(),
                type: type,
                title: title,
                message: message,
                context: new ReviewDecisionNotificationContext
                {
                    ReviewId = reviewId.ToString(),
                    Decision = normalized
                },
                excludeUserId: AmbientUser.UserName,
                priority: "high");
        }

        /// <summary>
        /// Returns the trimmed title in single quotes, or the bare review GUID when the title is
        /// blank or null.
        /// </summary>
        private static string DescribeReview(string reviewTitle, Guid reviewId)
        {
            if (!String.IsNullOrWhiteSpace(reviewTitle))
                return "'" + reviewTitle.Trim() + "'";
            return reviewId.ToString();
        }

        /// <summary>
        /// Returns AmbientUser.DisplayName; Invite leaves the sender out of the message when this
        /// is blank.
        /// </summary>
        private static string GetCurrentUserDisplayName()
        {
            // Display-only — never fed into UpdatedBy / audit fields.
            return AmbientUser.DisplayName;
        }
    }


}

/*
 * Creates, edits and lists reviews, and emails reviewers their invitations. A review is a row in
 * ReviewStore. It points through CollectionId at an item collection in ItemCollectionStore, which
 * holds one row per item and language pivot, and it has one ReviewAssignment per reviewer.
 * Creation validates reviewers, expands the requested items into language pivots, writes the
 * collection, stores a hash of any secret, then writes the review and its assignments in that
 * order. Updates apply their changes in a fixed sequence against the same stores. Sending
 * invitations authorizes and throttles the whole batch first, then gives each assignment a
 * persisted link token, mails it and notifies page editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using Ixrovik.Hosting;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Users;

        namespace Ixrovik.Reviews
{

    /// <summary>
    /// Keeps no state of its own beyond the injected collaborators; every operation reads and
    /// writes through the two stores, joined by the review's CollectionId.
    /// </summary>
    public class ReviewService
    {
        private readonly ReviewStore _reviewStore;
        private readonly ItemCollectionStore _collectionStore;
        private readonly IPreviewProvider _previewProvider;
        private readonly EventBroadcaster _eventBroadcaster;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Yields the self-only reviewer for a user; when it returns non-null, SendInvitationsAsync
        /// only lets that user invite that single email address, and the result is also handed to
        /// ReviewerListValidator.
        /// </summary>
        private readonly IReviewInvitationPolicy _invitationPolicy;
        /// <summary>
        /// Charged once per SendInvitationsAsync call with the number of assignments that passed
        /// authorization, before any token is written or mail is sent.
        /// </summary>
        private readonly ReviewInvitationThrottle _invitationThrottle;

        public ReviewService(
            ReviewStore reviewStore,
            ItemCollectionStore collectionStore,
            IPreviewProvider previewProvider,
            EventBroadcaster eventBroadcaster,
            IxrovikSettings ixrovikSettings,
            ITraceLog traceLog,
            IReviewInvitationPolicy invitationPolicy = null,
            ReviewInvitationThrottle invitationThrottle = null)
        {
            _reviewStore = reviewStore;
            _collectionStore = collectionStore;
            _previewProvider = previewProvider;
            _eventBroadcaster = eventBroadcaster;
            _ixrovikSettings = ixrovikSettings;
            _traceLog = traceLog;
            // Without an injected policy, CollaborativeReviewInvitationPolicy decides the
            // self-only restriction.
            _invitationPolicy = invitationPolicy ?? new CollaborativeReviewInvitationPolicy();
            // Without an injected throttle, each ReviewService builds its own instance here, so
            // limits are only shared between services that are handed the same throttle.
            _invitationThrottle = invitationThrottle ?? new ReviewInvitationThrottle(50, ReviewInvitationThrottle.DefaultWindow, 300, ReviewInvitationThrottle.DefaultWindow);
        }

        /// <summary>
        /// Read from host settings on every access, with 50 when the setting is absent, and passed
        /// as the cap to each ReviewerListValidator.Validate call.
        /// </summary>
        private static int MaxReviewers => HostSettings.GetIntSetting("Ixrovik.Reviews.MaxReviewers", 50);

        /// <summary>
        /// Null-tolerant and lazy: a null list yields no candidates and null entries are dropped
        /// before copying Name, Email and UserName.
        /// </summary>
        private static IEnumerable<ReviewerCandidate> ToCandidates(IEnumerable<ReviewerInfo> reviewers)
            => (reviewers ?? Enumerable.Empty<ReviewerInfo>())
                .Where(r => r != null)
                .Select(r => new ReviewerCandidate { Name = r.Name, Email = r.Email, UserName = r.UserName });

        /// <summary>
        /// Every write happens in sequence with no rollback. The collection and its items are
        /// written first, then the review row, then one assignment per validated reviewer.
        /// </summary>
        public async Task<ReviewResult> CreateReviewAsync(
            CreateReviewOptions options,
            string createdBy)
        {
            // Reviewers and Languages must both be non-empty; Items may be null or empty, which
            // yields a review over an empty collection.
            if (options == null || options.Reviewers == null || !options.Reviewers.Any() || options.Languages == null || !options.Languages.Any())
            {
                throw new ArgumentException("Invalid options: Reviewers and Languages are required");
            }

            // No existing emails are passed on create (null). The Count of the returned list is
            // what the RequiredApprovals check below compares against.
            var reviewers = ReviewerListValidator.Validate(
                ToCandidates(options.Reviewers),
                _invitationPolicy.GetSelfOnlyReviewer(createdBy),
                null,
                MaxReviewers);

            // Determine review language based on options.Languages:
            // - If only one language, use it
            // - If multiple languages but not wildcard, use "mixed"
            // - If wildcard "*", use "*"
            bool hasWildcard = options.Languages.Contains("*");
            // Worked cases: ["en"] gives "en"; ["en","de"] gives "mixed"; ["en","*"] or ["*"]
            // gives "*", because the wildcard wins over any specific languages listed next to it.
            bool hasMultipleSpecificLanguages = options.Languages.Count > 1 && !hasWildcard;
            string reviewLanguage = hasWildcard
                ? "*"
                : hasMultipleSpecificLanguages
                    ? "mixed"
                    : options.Languages.First();

            // Create collection items for each item and each language
            var collectionItems = new List<CollectionItem>();
            // Entries whose Descriptor is null are skipped silently. For any other entry,
            // Guid.Parse throws FormatException when item.Id is not a GUID, before anything is
            // stored.
            foreach (var itemWithSubtree in (options.Items ?? Enumerable.Empty<ItemWithSubtree>()))
            {
                var item = itemWithSubtree.Descriptor;
                if (item != null)
                {
                    // A wildcard review stores a single "*" row per item, whatever other languages
                    // were listed.
                    if (hasWildcard)
                    {
                        // When wildcard, add one collection item with language = "*"
                        collectionItems.Add(new CollectionItem
                        {
                            ItemId = Guid.Parse(item.Id),
                            Store = item.Database,
                            Language = "*",
                            ItemVersion = item.Version,
                            IncludeSubitems = itemWithSubtree.IncludeSubitems
                        });
                    }
                    else
                    {
                        // Create a collection item for each requested language
                        if (hasMultipleSpecificLanguages)
                        {
                            // One row per item and language: 2 items with Languages ["en","de"]
                            // produce 4 collection items that share ItemId, Store and version.
                            foreach (var lang in options.Languages)
                            {
                                collectionItems.Add(new CollectionItem
                                {
                                    ItemId = Guid.Parse(item.Id),
                                    Store = item.Database,
                                    Language = lang,
                                    ItemVersion = item.Version,
                                    IncludeSubitems = itemWithSubtree.IncludeSubitems
                                });
                            }
                        }
                        else
                        {
                            // Single language
                            collectionItems.Add(new CollectionItem
                            {
                                ItemId = Guid.Parse(item.Id),
                                Store = item.Database,
                                Language = options.Languages.First(),
                                ItemVersion = item.Version,
                                IncludeSubitems = itemWithSubtree.IncludeSubitems
                            });
                        }
                    }
                }
            }
            // The whole item set is validated before the collection is created, so a rejected set
            // leaves nothing written.
            ItemCollectionStore.ValidateItems(collectionItems);
            // The collection is named "Review" when no title is given, while the review row below
            // keeps Title as null.
            var collectionId = await _collectionStore.CreateCollectionAsync(
                options.Title ?? "Review",
                createdBy);

            // An empty item list skips the add call and leaves the new collection empty.
            if (collectionItems.Any())
            {
                await _collectionStore.AddItemsAsync(collectionId, collectionItems);
            }

            // Hash secret if provided
            string secretHash = null;
            // A null or whitespace-only secret means no secret. Otherwise only the Base64 form of
            // the SHA-256 of the UTF-8 bytes is kept, so the plain secret is never stored.
            if (!string.IsNullOrWhiteSpace(options.Secret))
            {
                using (var sha256 = SHA256.Create())
                {
                    var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(options.Secret));
                    secretHash = Convert.ToBase64String(hashBytes);
                }
            }

            var reviewId = Guid.NewGuid();
            // RequiredApprovals defaults to 1. With 3 validated reviewers, a value of 4 throws
            // here; 3 is accepted.
            var requiredApprovals = options.RequiredApprovals ?? 1;
            if (requiredApprovals > reviewers.Count)
            {
                throw new ArgumentException(
                    $"RequiredApprovals ({requiredApprovals}) cannot exceed the number of reviewers ({reviewers.Count})");
            }
            // The remaining flags default to false when null, and ExpiresAtUtc stays null when no
            // expiration is supplied.
            var review = new Review
            {
                ReviewId = reviewId,
                CollectionId = collectionId,
                Title = options.Title,
                Language = reviewLanguage,
                CreatedBy = createdBy,
                CreatedAt = DateTime.UtcNow,
                ExpiresAtUtc = options.ExpirationUtc,
                SecretHash = secretHash,
                RequiredApprovals = requiredApprovals,
                UpdateWorkflowOnCompletion = options.UpdateWorkflowOnCompletion ?? false,
                ShareCommentsAndSuggestions = options.ShareCommentsAndSuggestions ?? false
            };

            // The review row must exist before the assignments that carry its ReviewId are added.
            await _reviewStore.CreateReviewAsync(review);

            // Create assignments for each reviewer
            var assignments = reviewers.Select(r => new ReviewAssignment
            {
                AssignmentId = Guid.NewGuid(),
                ReviewId = reviewId,
                ReviewerEmail = r.Email,
                ReviewerName = r.Name,
                ReviewerUserName = r.UserName,
                AssignedBy = createdBy,
                AssignedAt = DateTime.UtcNow
            }).ToList();

            // Each assignment gets a fresh AssignmentId and the same UTC timestamp source; these
            // IDs are what SendInvitationsAsync later accepts.
            await _reviewStore.AddAssignmentsAsync(assignments);

            // AssignmentIds lists the assignments just created, in the order of the validated
            // reviewer list.
            return new ReviewResult
            {
                ReviewId = reviewId,
                CollectionId = collectionId,
                AssignmentIds = assignments.Select(a => a.AssignmentId).ToList()
            };
        }

        /// <summary>
        /// Validation and reviewer checks run before any write. After that the writes go in this
        /// order: language rebuild, item additions, item removals, reviewer additions, reviewer
        /// removals, settings, collection name. The result lists the assignments as they stand
        /// after all of them.
        /// </summary>
        public async Task<ReviewResult> UpdateReviewAsync(
            UpdateReviewOptions options,
            string updatedBy)
        {
            if (options == null)
            {
                throw new ArgumentException("Options are required");
            }
            // Bare item IDs are refused whenever any are sent, because removal must name the store
            // of each item.
            if (options.ItemIdsToRemove?.Count > 0)
            {
                throw new ArgumentException("Review removal requires store-qualified ItemsToRemove, not bare item IDs.");
            }
            // Store-qualified removals are validated up front, before the review is even loaded.
            ItemCollectionStore.ValidateItems(options.ItemsToRemove);
            // A value below 1 is refused here. The upper bound is checked later against the
            // reviewer count expected after this update.
            if (options.RequiredApprovals.HasValue && options.RequiredApprovals.Value < 1)
            {
                throw new ArgumentException("RequiredApprovals must be at least 1");
            }

            // The review is read once. The ItemsToAdd branch later uses its Language as it was
            // before this call.
            var review = await _reviewStore.GetReviewAsync(options.ReviewId);
            if (review == null)
            {
                throw new InvalidOperationException($"Review not found");
            }

            IReadOnlyList<ReviewerCandidate> reviewersToAdd = null;
            // The validator receives the existing reviewer emails minus those listed in
            // ReviewerEmailsToRemove, matched case-insensitively. A null email is compared as an
            // empty string.
            if (options.ReviewersToAdd != null && options.ReviewersToAdd.Any())
            {
                var existing = (await _reviewStore.GetAssignmentsAsync(review.ReviewId)).ToList();
                var removing = new HashSet<string>(
                    options.ReviewerEmailsToRemove ?? Enumerable.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);
                // A validation failure here stops the update before anything has been written.
                reviewersToAdd = ReviewerListValidator.Validate(
                    ToCandidates(options.ReviewersToAdd),
                    _invitationPolicy.GetSelfOnlyReviewer(updatedBy),
                    existing.Where(a => !removing.Contains(a.ReviewerEmail ?? string.Empty)).Select(a => a.ReviewerEmail),
                    MaxReviewers);
            }

            if (options.RequiredApprovals.HasValue)
            {
                // Worked count: 3 existing reviewers, 1 listed for removal and 2 validated
                // additions give 4, so RequiredApprovals 5 throws and 4 passes.
                var existingAssignments = (await _reviewStore.GetAssignmentsAsync(review.ReviewId)).ToList();
                var emailsToRemove = new HashSet<string>(
                    options.ReviewerEmailsToRemove ?? Enumerable.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);
                var remainingCount = existingAssignments.Count(a => !emailsToRemove.Contains(a.ReviewerEmail ?? string.Empty))
                    + (reviewersToAdd?.Count ?? 0);
                if (options.RequiredApprovals.Value > remainingCount)
                {
                    throw new ArgumentException($"RequiredApprovals ({options.RequiredApprovals.Value}) cannot exceed the number of reviewers ({remainingCount})");
                }
            }

            // Determine review language
            string reviewLanguage = review.Language; // Keep existing language if not specified
            // When Languages is null or empty, the stored language is kept and the collection
            // items are left untouched by this block.
            if (options.Languages != null && options.Languages.Any())
            {
                bool hasWildcard = options.Languages.Contains("*");
                bool hasMultipleSpecificLanguages = options.Languages.Count > 1 && !hasWildcard;
                reviewLanguage = hasWildcard
                    ? "*"
                    : hasMultipleSpecificLanguages
                        ? "mixed"
                        : options.Languages.First();

                // Rebuild the collection items so every item carries the requested language pivots.
                var existingItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                // The full replacement set is built here and swaps in for every existing row in
                // one call after the loop.
                var items = new List<CollectionItem>();

                // Process existing items by (store, item ID) address — source-qualified,
                // so a same-ID item in another content source stays separate. Dedupe by
                // address rather than language so language-set changes still rewrite
                // every pivot correctly.
                foreach (var address in existingItems
                    .Select(i => Tuple.Create(i.Store, i.ItemId))
                    .Distinct()
                    .ToList())
                {
                    // An address is (Store, ItemId). Item A stored as "en" and "de" rows with
                    // Languages ["fr"] collapses to a single "fr" row for A.
                    var itemId = address.Item2;
                    // The first row found for the address supplies IncludeSubitems and ItemVersion
                    // for every new pivot of that address.
                    var cmd = existingItems.FirstOrDefault(
                        i => i.ItemId == itemId && i.Store == address.Item1);
                    // The fallbacks only matter if no row matches; since addresses come from
                    // existingItems, one normally does.
                    var includeSubitems = cmd?.IncludeSubitems ?? false;
                    var itemVersion = cmd?.ItemVersion; // Preserve existing version

                    if (hasWildcard)
                    {
                        items.Add(new CollectionItem
                        {
                            ItemId = itemId,
                            Store = address.Item1,
                            Language = "*",
                            ItemVersion = itemVersion,
                            IncludeSubitems = includeSubitems
                        });
                    }
                    else
                    {
                        // The same expansion as on create: each address gets one row per listed
                        // language.
                        if (hasMultipleSpecificLanguages)
                        {
                            foreach (var lang in options.Languages)
                            {
                                items.Add(new CollectionItem
                                {
                                    ItemId = itemId,
                                    Store = address.Item1,
                                    Language = lang,
                                    ItemVersion = itemVersion,
                                    IncludeSubitems = includeSubitems
                                });
                            }
                        }
                        else
                        {
                            items.Add(new CollectionItem
                            {
                                ItemId = itemId,
                                Store = address.Item1,
                                Language = options.Languages.First(),
                                ItemVersion = itemVersion,
                                IncludeSubitems = includeSubitems
                            });
                        }
                    }
                }

                // This replaces the collection's rows with the rebuilt set, which may have more or
                // fewer rows than before.
                await _collectionStore.ReplaceCollectionItemsAsync(review.CollectionId, items);
            }

            // Add items if provided
            if (options.ItemsToAdd != null && options.ItemsToAdd.Any())
            {
                // Added items are not expanded into pivots. A "*" review stores "*"; any other
                // review stores each descriptor's own Language. The check reads review.Language as
                // loaded at the start of this call, not the reviewLanguage computed above.
                var items = new List<CollectionItem>();
                foreach (var itemWithSubtree in options.ItemsToAdd)
                {
                    var item = itemWithSubtree.Descriptor;
                    if (item != null)
                    {
                        // Respect review language context
                        if (review.Language == "*")
                        {
                            // Wildcard review: add with "*" to allow viewing in any language
                            items.Add(new CollectionItem
                            {
                                ItemId = Guid.Parse(item.Id),
                                Store = item.Database,
                                Language = "*",
                                ItemVersion = item.Version,
                                IncludeSubitems = itemWithSubtree.IncludeSubitems
                            });
                        }
                        else
                        {
                            // Language-specific review: use item's language
                            items.Add(new CollectionItem
                            {
                                ItemId = Guid.Parse(item.Id),
                                Store = item.Database,
                                Language = item.Language,
                                ItemVersion = item.Version,
                                IncludeSubitems = itemWithSubtree.IncludeSubitems
                            });
                        }
                    }
                }

                // Entries with a null Descriptor are skipped, so the add call is skipped when none
                // remain.
                if (items.Any())
                {
                    await _collectionStore.AddItemsAsync(review.CollectionId, items);
                }
            }

            // Remove items if provided
            if (options.ItemsToRemove != null && options.ItemsToRemove.Any())
            {
                // Match by the full collection item identity
                // (store + item + language + version), so removing one language
                // pivot leaves the other pivots of the same item in place.
                var existingItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                // Matching requires all four fields to be equal. Removing (store, A, "de", version
                // 2) leaves the (store, A, "en", version 2) row in place.
                var itemsToRemove = existingItems.Where(
                    ci => options.ItemsToRemove.Any(
                        removeItem => removeItem.Store == ci.Store
                            && removeItem.ItemId == ci.ItemId
                            && removeItem.Language == ci.Language
                            && removeItem.ItemVersion == ci.ItemVersion)).ToList();

                // Removal specs that match no stored row are ignored without error.
                if (itemsToRemove.Any())
                {
                    // Delete decisions for the removed items
                    await _reviewStore.DeleteDecisionsForItemsAsync(review.ReviewId, itemsToRemove);

                    // Decisions for the matched rows are deleted first, then the rows themselves.
                    await _collectionStore.RemoveItemsAsync(review.CollectionId, itemsToRemove);
                }
            }

            // Add reviewers
            if (reviewersToAdd != null && reviewersToAdd.Count > 0)
            {
                // Additions run before removals, and they use the list already validated before
                // any write.
                var newAssignments = reviewersToAdd.Select(r => new ReviewAssignment
                {
                    AssignmentId = Guid.NewGuid(),
                    ReviewId = review.ReviewId,
                    ReviewerEmail = r.Email,
                    ReviewerName = r.Name,
                    ReviewerUserName = r.UserName,
                    AssignedBy = updatedBy,
                    AssignedAt = DateTime.UtcNow
                }).ToList();

                await _reviewStore.AddAssignmentsAsync(newAssignments);
            }

            // Remove reviewers
            if (options.ReviewerEmailsToRemove != null && options.ReviewerEmailsToRemove.Any())
            {
                // The assignments are fetched again here, so they include the ones just added.
                var existingAssignments = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
                // Matching uses List.Contains, which is exact, case-sensitive string equality,
                // unlike the case-insensitive set used for the count check above.
                var assignmentsToRemove = existingAssignments.Where(a =>
                    options.ReviewerEmailsToRemove.Contains(a.ReviewerEmail)).ToList();

                // Each matching assignment is removed with its own store call.
                foreach (var assignment in assignmentsToRemove)
                {
                    await _reviewStore.RemoveAssignmentAsync(assignment.AssignmentId);
                }
            }

            // Hash secret if provided (empty string = clear, null = no change)
            string secretHash = null;
            // The tri-state Secret: null leaves the stored hash alone, empty or whitespace clears
            // it, and any other value is hashed exactly as on create.
            bool updateSecret = false;
            if (options.Secret != null)
            {
                updateSecret = true;
                // updateSecret is what tells the store to write the null hash that clears the
                // secret, as opposed to leaving the secret unchanged.
                if (string.IsNullOrWhiteSpace(options.Secret))
                {
                    secretHash = null; // Clear secret
                }
                else
                {
                    using (var sha256 = SHA256.Create())
                    {
                        var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(options.Secret));
                        secretHash = Convert.ToBase64String(hashBytes);
                    }
                }
            }

            // The newly computed language (or the kept one) and the nullable options are handed
            // over in one settings call.
            await _reviewStore.UpdateReviewSettingsAsync(
                review.ReviewId,
                reviewLanguage,
                secretHash,
                updateSecret,
                options.RequiredApprovals,
                options.UpdateWorkflowOnCompletion,
                options.ShareCommentsAndSuggestions,
                options.Title,
                options.ExpirationUtc);

            // Update review title in collection if it changed
            if (options.Title != null)
            {
                // The collection name follows the title only when a title was sent; a null title
                // leaves both unchanged here.
                await _collectionStore.UpdateCollectionNameAsync(review.CollectionId, options.Title);
            }

            // Return result with current assignments
            var assignmentsResult = await _reviewStore.GetAssignmentsAsync(review.ReviewId);
            // AssignmentIds is re-read after all additions and removals, so it lists every current
            // assignment, not just new ones.
            return new ReviewResult
            {
                ReviewId = review.ReviewId,
                CollectionId = review.CollectionId,
                AssignmentIds = assignmentsResult.Select(a => a.AssignmentId).ToList()
            };
        }

        /// <summary>
        /// The path filter changes where paging happens. With a path, all reviews for the language
        /// are loaded, filtered in memory, then skipped and taken. Without one, the store returns
        /// the page directly.
        /// </summary>
        public async Task<IEnumerable<ReviewListItem>> ListReviewsAsync(
            string language = null,
            string path = null,
            int? limit = null,
            int offset = 0)
        {
            // A negative offset is treated as 0.
            var skip = Math.Max(0, offset);
            // A null or non-positive limit means no upper bound in the path branch.
            var take = limit == null || limit.Value <= 0 ? int.MaxValue : limit.Value;

            Dictionary<Guid, List<CollectionItem>> itemsByCollection;
            List<Review> selectedReviews;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Path-filtered listings scan all reviews and resolve each item's place.
                var filteredReviews = (await _reviewStore.GetAllReviewsAsync(language)).ToList();
                // Items for all candidate collections are fetched in one batch and looked up per
                // review by CollectionId.
                itemsByCollection = await _collectionStore.GetCollectionItemsForCollectionsAsync(
                    filteredReviews.Select(review => review.CollectionId));

                var reviewsMatchingPath = new List<Review>();
                foreach (var review in filteredReviews)
                {
                    var items = itemsByCollection[review.CollectionId];
                    // Containment is checked both ways, ignoring case. Path "/home" matches an
                    // item at "/home/news" (item below the path), and path "/home/news/2" matches
                    // an item at "/home/news" (path below the item).
                    bool anyItemMatchesPath = items.Any(itemRecord =>
                    {
                        try
                        {
                            // A single stored row can resolve to several places; any one of them
                            // matching is enough.
                            return ReviewContentCoordinates.Resolve(itemRecord).Any(
                                item => item.Place.StartsWith(path, StringComparison.OrdinalIgnoreCase)
                                    || path.StartsWith(item.Place, StringComparison.OrdinalIgnoreCase));
                        }
                        catch
                        {
                            // Missing source legitimately fails an item-scoped path filter.
                            return false;
                        }
                    });

                    if (anyItemMatchesPath)
                    {
                        reviewsMatchingPath.Add(review);
                    }
                }

                // Skip and take are applied only after filtering, so offsets count matching
                // reviews, not all reviews.
                selectedReviews = reviewsMatchingPath.Skip(skip).Take(take).ToList();
            }
            else
            {
                // The store pages here using the raw limit and the clamped offset.
                selectedReviews = (await _reviewStore.GetReviewsPageAsync(language, limit, skip)).ToList();
                itemsByCollection = await _collectionStore.GetCollectionItemsForCollectionsAsync(
                    selectedReviews.Select(review => review.CollectionId));
            }

            // Assignments for every selected review are fetched in one batch call.
            var assignmentsByReview = await _reviewStore.GetAssignmentsForReviewsAsync(
                selectedReviews.Select(review => review.ReviewId));
            var result = new List<ReviewListItem>(selectedReviews.Count);
            foreach (var review in selectedReviews)
            {
                // Each selected review is expected to have an entry in both batch dictionaries.
                var assignments = assignmentsByReview[review.ReviewId];
                var items = itemsByCollection[review.CollectionId];
                // Expiry is judged against the current UTC time. A review with no ExpiresAtUtc
                // never counts as expired.
                var isExpired = review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow;
                // Languages lists the distinct non-blank pivot languages, ignoring case.
                // PagesCount is the raw row count: 2 items with 2 languages give 4. The comment
                // and suggestion counts and Status are fixed values. A null RequiredApprovals is
                // reported as 0.
                result.Add(new ReviewListItem
                {
                    Assignments = assignments,
                    ReviewId = review.ReviewId.ToString(),
                    Title = review.Title,
                    Language = review.Language,
                    Languages = items
                        .Select(item => item.Language)
                        .Where(itemLanguage => !string.IsNullOrWhiteSpace(itemLanguage))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    CreatedBy = review.CreatedBy,
                    CreatedAt = review.CreatedAt,
                    ReviewersCount = assignments.Count,
                    Reviewers = assignments.Select(assignment => new ReviewerInfo
                    {
                        Name = assignment.ReviewerName,
                        Email = assignment.ReviewerEmail,
                        UserName = assignment.ReviewerUserName
                    }).ToList(),
                    PagesCount = items.Count,
                    CommentsCount = 0,
                    SuggestionsCount = 0,
                    FinalDecision = review.FinalDecision,
                    FinalDecisionDate = review.FinalDecisionDate,
                    Status = null,
                    ExpiresAtUtc = review.ExpiresAtUtc,
                    IsExpired = isExpired,
                    RequiresSecret = !string.IsNullOrEmpty(review.SecretHash),
                    SecretValidated = false, // Never expose validation status for public listing
                    RequiredApprovals = review.RequiredApprovals ?? 0,
                    UpdateWorkflowOnCompletion = review.UpdateWorkflowOnCompletion
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the store's assignments unchanged; whether a missing review yields an empty list
        /// or an exception is left to the store.
        /// </summary>
        public async Task<IEnumerable<ReviewAssignment>> GetAssignmentsAsync(Guid reviewId)
        {
            return await _reviewStore.GetAssignmentsAsync(reviewId);
        }

        /// <summary>
        /// Resolves (and validates) the From address used for review invitation
        /// emails from the configured address and an optional override.
        /// </summary>
        public string ResolveInvitationSenderEmailOrThrow(string fromEmail = null)
        {
            // The configured address is looked up only when settings exist; otherwise null is
            // passed and Resolve decides from the override alone.
            return ReviewInvitationSender.Resolve(_ixrovikSettings?.GetInvitationFromEmailAddress(), fromEmail);
        }

        /// <summary>
        /// Rejections of single assignments are collected in Errors rather than thrown. The method
        /// throws only for a missing review, a sender address that does not resolve, or whatever
        /// the throttle raises.
        /// </summary>
        public async Task<SendInvitationsResult> SendInvitationsAsync(Guid reviewId, IEnumerable<Guid> assignmentIds, string fromEmail = null, string requestedBy = null)
        {
            // The review must exist before anything else is checked.
            var review = await _reviewStore.GetReviewAsync(reviewId);
            if (review == null)
            {
                throw new InvalidOperationException($"Review not found");
            }

            // Resolve (and validate) the From address before touching any assignment.
            string senderEmail = ResolveInvitationSenderEmailOrThrow(fromEmail);

            // Get the first item from the collection to get path information for the review URL
            ContractRow contextItem = null;
            // Only the first collection row is used, and only to fill the {itemPath} placeholder.
            var collectionItems = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
            var collectionItem = collectionItems.FirstOrDefault();
            if (collectionItem != null)
            {
                try
                {
                    // Resolution failures of these two exception types are logged as warnings and
                    // leave itemPath empty; any other exception type propagates.
                    contextItem = ReviewContentCoordinates.Resolve(collectionItem).FirstOrDefault();
                }
                catch (InvalidOperationException ex)
                {
                    _traceLog.Warn<ReviewService>($"Review invitation has no resolvable content context: {ex.Message}");
                }
                catch (ArgumentException ex)
                {
                    _traceLog.Warn<ReviewService>($"Review invitation has unanchored content context: {ex.Message}");
                }
            }

            // Both templates come from settings when present.
            var subjectTemplate = _ixrovikSettings?.GetInvitationEmailSubject();
            var bodyTemplate = _ixrovikSettings?.GetInvitationEmailBody();
            // Blank or missing templates fall back to built-in text that uses the {reviewTitle},
            // {recipientName}, {previewUrl} and {expiresAt} placeholders.
            if (string.IsNullOrWhiteSpace(subjectTemplate))
            {
                subjectTemplate = "Review invitation: {reviewTitle}";
            }
            if (string.IsNullOrWhiteSpace(bodyTemplate))
            {
                bodyTemplate = "Hello {recipientName},\n\nYou have been invited to review: {reviewTitle}\n\n" +
                   "Click the link below to access the review:\n{previewUrl}\n\n{expiresAt}\n\nBest regards,\nIxrovik Review System";
            }

            var reviewTitle = review.Title ?? "Untitled Review";
            // With no expiration, the {expiresAt} placeholder becomes an empty string.
            var expiresAtText = review.ExpiresAtUtc.HasValue
                ? $"This review expires on {review.ExpiresAtUtc.Value:yyyy-MM-dd HH:mm} UTC."
                : string.Empty;
            // itemPath is empty when the collection has no rows or its first row did not resolve.
            var itemPath = contextItem?.Place ?? string.Empty;

            var errors = new List<string>();
            var successfulAssignments = new List<Guid>();
            var magicLinks = new Dictionary<Guid, string>();
            var reviewerEmails = new Dictionary<Guid, string>();

            // An explicit requestedBy wins over the ambient user. The actor may still be null; it
            // is used both for the restriction lookup and as the throttle key.
            var actor = !string.IsNullOrWhiteSpace(requestedBy)
                ? requestedBy
                : ContentSubjects.DescribeAmbient()?.UserName;
            var restriction = _invitationPolicy.GetSelfOnlyReviewer(actor);
            // The restricted address is normalized once, so each assignment can be compared after
            // the same normalization, ignoring case.
            var restrictedEmail = restriction == null ? null : ReviewerListValidator.NormalizeEmail(restriction.Email);

            // Fetch and authorize every distinct assignment before sending, then
            // count the whole batch against the caller's invitation allowance once.
            var pending = new List<ReviewAssignment>();
            // Duplicate IDs are collapsed, and a null sequence is treated as empty. Missing
            // assignments, assignments from another review and targets outside the restriction
            // each add one error and are skipped.
            foreach (var assignmentId in (assignmentIds ?? Enumerable.Empty<Guid>()).Distinct())
            {
                var assignment = await _reviewStore.GetAssignmentByIdAsync(assignmentId);
                if (assignment == null)
                {
                    errors.Add($"Assignment {assignmentId} not found");
                    continue;
                }
                if (assignment.ReviewId != reviewId)
                {
                    errors.Add($"Assignment {assignmentId} does not belong to review {reviewId}");
                    continue;
                }
                if (restriction != null && !string.Equals(ReviewerListValidator.NormalizeEmail(assignment.ReviewerEmail), restrictedEmail, StringComparison.OrdinalIgnoreCase))
                {
                    // The message distinguishes a restricted account with no email on file from
                    // one limited to a single address.
                    errors.Add(restrictedEmail == null
                        ? $"Invitations from this account cannot be sent: no email address on file (skipped {assignment.ReviewerEmail})"
                        : $"Invitations from this account can only be sent to {restrictedEmail} (skipped {assignment.ReviewerEmail})");
                    continue;
                }
                // Only assignments that passed every check are counted by the throttle and sent
                // below.
                pending.Add(assignment);
            }

            // Runs once for the whole authorized batch, even when the count is 0, and before any
            // token is written or mail is sent.
            _invitationThrottle.Acquire(actor, pending.Count);

            foreach (var assignment in pending)
            {
                var assignmentId = assignment.AssignmentId;
                // Ensure the assignment has a persisted link token so the magic
                // login URL works across stateless servers and redeploys.
                if (assignment.LinkToken == null)
                {
                    // The token is generated only once and persisted, so resending an invitation
                    // reuses the same link.
                    var linkToken = Guid.NewGuid();
                    await _reviewStore.SetAssignmentLinkTokenAsync(assignmentId, linkToken);
                    // The in-memory assignment is updated as well, because the link below reads
                    // the token from it.
                    assignment.LinkToken = linkToken;
                }

                // Passwordless magic-link login requires a resolvable user. If the
                // assignment has no login name yet, look one up by email address.
                if (string.IsNullOrWhiteSpace(assignment.ReviewerUserName))
                {
                    // When no user matches the email, the assignment is left without a user name
                    // and the invitation is still sent.
                    var foundUser = await ReviewerAccounts.FindByEmailAsync(assignment.ReviewerEmail);
                    if (!string.IsNullOrWhiteSpace(foundUser))
                    {
                        await _reviewStore.SetAssignmentReviewerUserNameAsync(assignmentId, foundUser);
                        assignment.ReviewerUserName = foundUser;
                    }
                }

                // The base URL is resolved once per assignment.
                var baseUrl = GetBaseUrl();
                var magicLink = $"{baseUrl}/ixrovik/review-preview-login?token={assignment.LinkToken.Value}";

                // Link and email are recorded before sending, so they appear in the result even
                // when the mail then fails.
                magicLinks[assignmentId] = magicLink;
                reviewerEmails[assignmentId] = assignment.ReviewerEmail;

                // Placeholders are replaced literally in both subject and body; any placeholder
                // not in this list stays in the text as written.
                var subject = subjectTemplate
                    .Replace("{recipientName}", assignment.ReviewerName ?? string.Empty)
                    .Replace("{recipientEmail}", assignment.ReviewerEmail ?? string.Empty)
                    .Replace("{reviewTitle}", reviewTitle)
                    .Replace("{previewUrl}", magicLink)
                    .Replace("{itemPath}", itemPath)
                    .Replace("{expiresAt}", expiresAtText);

                var body = bodyTemplate
                    .Replace("{recipientName}", assignment.ReviewerName ?? string.Empty)
                    .Replace("{recipientEmail}", assignment.ReviewerEmail ?? string.Empty)
                    .Replace("{reviewTitle}", reviewTitle)
                    .Replace("{previewUrl}", magicLink)
                    .Replace("{itemPath}", itemPath)
                    .Replace("{expiresAt}", expiresAtText);

                try
                {
                    // The sent timestamp is stored only after HostMail.Send returns. If storing it
                    // fails, the mail has gone out, but the assignment is reported as an error,
                    // not a success.
                    HostMail.Send(new MailMessage(senderEmail, assignment.ReviewerEmail, subject, body));
                    await _reviewStore.SetAssignmentInvitationSentAsync(assignmentId, DateTime.UtcNow);
                    successfulAssignments.Add(assignmentId);
                }
                catch (Exception ex)
                {
                    var detail = ex.Message;
                    if (ex is System.Net.Mail.SmtpException smtpEx)
                    {
                        detail = smtpEx.Message;
                    }
                    var errorMessage = $"Failed to send invitation email to {assignment.ReviewerEmail}: {detail}";
                    // Every failure is logged with its exception and added to Errors, and the loop
                    // goes on to the next assignment.
                    _traceLog.Error<ReviewService>(errorMessage, ex);
                    errors.Add(errorMessage);
                }
            }

            // The dictionaries hold every authorized assignment, while SuccessfulAssignmentIds
            // holds only those whose send and timestamp both succeeded.
            var result = new SendInvitationsResult
            {
                SuccessfulAssignmentIds = successfulAssignments,
                Errors = errors,
                MagicLinks = magicLinks,
                ReviewerEmails = reviewerEmails
            };

            // Notify page editors that the review changed, once for each
            // successfully sent invitation.
            foreach (var successfulAssignmentId in successfulAssignments)
            {
                // Resolve each item to its own source so a review container can
                // address items from more than one configured source.
                if (await _reviewStore.GetAssignmentByIdAsync(successfulAssignmentId) != null)
                {
                    // For each success, the assignment is re-read and all collection rows are
                    // resolved. With 3 successes and 2 rows that each resolve to one place, 6
                    // "reviews-updated" messages go out.
                    foreach (var invitedItem in await _collectionStore.GetCollectionItemsAsync(review.CollectionId))
                    {
                        try
                        {
                            // Each resolved place gets its own broadcast, addressed by its wire
                            // descriptor.
                            foreach (var resolved in ReviewContentCoordinates.Resolve(invitedItem))
                            {
                                _eventBroadcaster.SendMessageToPageEditors(resolved.ToWireDescriptor(), new Message
                                {
                                    Type = "reviews-updated",
                                    Payload = new ReviewInvalidationPayload()
                                });
                            }
                        }
                        catch
                        {
                            // A missing source or invalid version has no active
                            // preview audience; the persisted invitation remains.
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The configured base URL wins. Next comes the current request's authority, and outside
        /// any request the fixed local fallback.
        /// </summary>
        private string GetBaseUrl()
        {
            var configuredBaseUrl = _ixrovikSettings?.GetInvitationBaseUrl();
            if (!string.IsNullOrWhiteSpace(configuredBaseUrl))
            {
                return configuredBaseUrl;
            }

            if (HttpContext.Current?.Request?.Url == null)
                return "http://localhost";

            // GetLeftPart(Authority) keeps scheme, host and port and drops the path and query of
            // the current request.
            return HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority);
        }


        // DTOs

        public class CreateReviewOptions
        {
            public string Title { get; set; }
            public List<ReviewerInfo> Reviewers { get; set; }
            public List<string> Languages { get; set; }
            public List<ItemWithSubtree> Items { get; set; }
            public DateTime? ExpirationUtc { get; set; }
            public string Secret { get; set; }
            /// <summary>
            /// On create, null means 1 and it must not exceed the validated reviewer count.
            /// </summary>
            public int? RequiredApprovals { get; set; }
            /// <summary>
            /// On create, null means false for this flag and the next.
            /// </summary>
            public bool? UpdateWorkflowOnCompletion { get; set; }
            public bool? ShareCommentsAndSuggestions { get; set; }
        }

        public class ReviewerInfo
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public string UserName { get; set; }
        }

        public class ItemWithSubtree
        {
            /// <summary>
            /// Entries with a null Descriptor are skipped. Otherwise its Id must parse as a GUID,
            /// and its Database becomes the collection row's Store.
            /// </summary>
            public ItemDescriptor Descriptor { get; set; }
            public bool IncludeSubitems { get; set; }
        }

        public class ReviewResult
        {
            public Guid ReviewId { get; set; }
            public Guid CollectionId { get; set; }
            /// <summary>
            /// After create, these are the new assignments; after update, every current assignment
            /// of the review.
            /// </summary>
            public List<Guid> AssignmentIds { get; set; }
        }

        public class UpdateReviewOptions
        {
            public Guid ReviewId { get; set; }
            public string Title { get; set; }
            public List<string> Languages { get; set; }
            public List<ReviewerInfo> ReviewersToAdd { get; set; }
            public List<string> ReviewerEmailsToRemove { get; set; }
            public List<ItemWithSubtree> ItemsToAdd { get; set; }
            /// <summary>
            /// Any non-empty list makes UpdateReviewAsync throw; removals must use ItemsToRemove.
            /// </summary>
            public List<string> ItemIdsToRemove { get; set; }
            /// <summary>
            /// Each entry removes only the stored rows that equal it in store, item ID, language
            /// and version.
            /// </summary>
            public List<CollectionItem> ItemsToRemove { get; set; }
            /// <summary>
            /// Null leaves the secret unchanged, empty or whitespace clears it, and any other value
            /// replaces its hash.
            /// </summary>
            public string Secret { get; set; }
            public int? RequiredApprovals { get; set; }
            public DateTime? ExpirationUtc { get; set; }
            public bool? UpdateWorkflowOnCompletion { get; set; }
            public bool? ShareCommentsAndSuggestions { get; set; }
        }

        public class ReviewListItem
        {
            /// <summary>
            /// Internal, so only code in this assembly can read the raw assignments behind
            /// ReviewersCount and Reviewers.
            /// </summary>
            internal List<ReviewAssignment> Assignments { get; set; }
            public string ReviewId { get; set; }
            public string Title { get; set; }
            /// <summary>
            /// The review-level value ("*", "mixed" or one language), as opposed to Languages,
            /// which lists the pivots actually stored.
            /// </summary>
            public string Language { get; set; }
            public List<string> Languages { get; set; }
            public string CreatedBy { get; set; }
            public DateTime CreatedAt { get; set; }
            public int ReviewersCount { get; set; }
            public List<ReviewerInfo> Reviewers { get; set; }
            /// <summary>
            /// Counts collection rows, so per-language pivots of one item are each counted.
            /// </summary>
            public int PagesCount { get; set; }
            public int CommentsCount { get; set; }
            public int SuggestionsCount { get; set; }
            public string FinalDecision { get; set; }
            public DateTime? FinalDecisionDate { get; set; }
            public string Status { get; set; }
            public DateTime? ExpiresAtUtc { get; set; }
            public bool IsExpired { get; set; }
            public bool RequiresSecret { get; set; }
            /// <summary>
            /// ListReviewsAsync always sets this to false.
            /// </summary>
            public bool SecretValidated { get; set; }
            public int RequiredApprovals { get; set; }
            public bool UpdateWorkflowOnCompletion { get; set; }
        }

        /// <summary>
        /// Every list and dictionary starts empty, so consumers need not null-check them.
        /// </summary>
        public class SendInvitationsResult
        {
            public List<Guid> SuccessfulAssignmentIds { get; set; } = new List<Guid>();
            public List<string> Errors { get; set; } = new List<string>();
            public Dictionary<Guid, string> MagicLinks { get; set; } = new Dictionary<Guid, string>();
            public Dictionary<Guid, string> ReviewerEmails { get; set; } = new Dictionary<Guid, string>();
        }
    }
}

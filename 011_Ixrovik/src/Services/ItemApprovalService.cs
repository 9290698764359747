/*
 * Works out the approval status of one item version, either from a plain existence check or from a
 * review. CreateReviewContextAsync loads a review with its memberships, assignments and decisions
 * once into a ReviewApprovalContext. That context groups decisions by store, item and language, so
 * GetApprovalStatusForReview can evaluate many items against a single load. Results are plain
 * strings: NotFound, NotInReview, Approved, Rejected or Pending, or the review's own final
 * decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.Services
{
    public class ItemApprovalService
    {
        private readonly ReviewStore _reviewStore;
        private readonly CollectionMembershipService _membershipService;

        public ItemApprovalService(ReviewStore reviewStore, CollectionMembershipService membershipService)
        {
            _reviewStore = reviewStore;
            _membershipService = membershipService;
        }

        /// <summary>
        /// Reads the row at the exact (store, item, language, version) coordinate, or null
        /// when no such row exists.
        /// </summary>
        private static ContractRow GetItem(string store, Guid itemId, string language, int version)
        {
            // A wildcard "*" language, a blank store or language, or a negative version is
            // rejected before any read.
            if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(language)
                || language == "*" || version < 0)
            {
                return null;
            }
            var row = ContractRowReads.Describe(store, itemId, language, version);
            // The row must report exactly the requested coordinate; a row for any other coordinate
            // is treated as absent.
            return row != null && row.Is(store, itemId, language, version) ? row : null;
        }

        /// <summary>
        /// Get approval status for an item version.
        /// Returns: "Pending" when the item version exists, otherwise "NotFound".
        /// </summary>
        public async Task<ApprovalStatus> GetApprovalStatusAsync(string store, Guid itemId, string language, int version, string reviewerEmail)
        {
            // This path only checks that the row exists, so it yields NotFound or Pending and
            // never Approved or Rejected.
            var item = GetItem(store, itemId, language, version);
            if (item == null)
            {
                return new ApprovalStatus { Status = "NotFound" };
            }

            return new ApprovalStatus
            {
                ItemId = itemId,
                Store = store,
                Language = language,
                Version = version,
                ReviewerEmail = reviewerEmail,
                Status = "Pending"
            };
        }

        public async Task<string> GetApprovalStatusForReviewAsync(Guid reviewId, string store, Guid itemId, string language, int version, bool includeReviewFinalDecision = true)
        {
            // Decisions are loaded only for this one item, not for the whole collection.
            var context = await CreateReviewContextAsync(reviewId, new[]
            {
                new CollectionItem
                {
                    Store = store,
                    ItemId = itemId,
                    Language = language,
                    ItemVersion = version
                }
            });
            if (context?.Review == null)
            {
                return "NotFound";
            }

            return GetApprovalStatusForReview(context, store, itemId, language, version, includeReviewFinalDecision);
        }

        public async Task<ReviewApprovalContext> CreateReviewContextAsync(
            Guid reviewId,
            IEnumerable<CollectionItem> decisionItems = null)
        {
            var review = await _reviewStore.GetReviewAsync(reviewId);
            if (review == null)
            {
                return null;
            }

            var memberships = await _membershipService.GetMembershipsAsync(review.CollectionId);
            return await CreateReviewContextAsync(review, memberships, decisionItems);
        }

        public async Task<ReviewApprovalContext> CreateReviewContextAsync(
            Review review,
            IEnumerable<CollectionItem> memberships,
            IEnumerable<CollectionItem> decisionItems = null)
        {
            if (review == null)
            {
                return null;
            }

            // Memberships are materialized once because the list is both stored in the context and
            // used as the default decision filter.
            var membershipList = (memberships ?? Enumerable.Empty<CollectionItem>()).ToList();
            var assignmentsTask = _reviewStore.GetAssignmentsAsync(review.ReviewId);
            // Assignments and decisions are fetched concurrently and awaited together. When
            // decisionItems is null, decisions for every membership are loaded.
            var decisionsTask = _reviewStore.GetDecisionsForItemsAsync(review.ReviewId, decisionItems ?? membershipList);
            await Task.WhenAll(assignmentsTask, decisionsTask);

            return new ReviewApprovalContext(
                review,
                membershipList,
                (await assignmentsTask).ToList(),
                (await decisionsTask).ToList());
        }

        public string GetApprovalStatusForReview(
            ReviewApprovalContext context,
            string store,
            Guid itemId,
            string language,
            int version,
            bool includeReviewFinalDecision = true)
        {
            if (context?.Review == null)
            {
                return "NotFound";
            }

            var review = context.Review;
            if (!_membershipService.IsMember(context.Memberships, store, itemId, language, version))
            {
                return "NotInReview";
            }

            // A review without RequiredApprovals needs a single approval.
            int requiredApprovals = review.RequiredApprovals ?? 1;
            int totalAssignments = context.Assignments.Count;

            // The final decision wins only if the item row exists, has statistics, and was last
            // updated on or before the decision date. An item edited after the decision falls
            // through to decision counting.
            if (includeReviewFinalDecision && review.FinalDecision != null && review.FinalDecisionDate.HasValue)
            {
                var item = GetItem(store, itemId, language, version);
                if (item?.Stub.Statistics != null
                    && item.Stub.Statistics.Updated <= review.FinalDecisionDate.Value)
                {
                    return review.FinalDecision;
                }
            }

            // Keeps decisions for this version or with no version. Each assignment counts once,
            // and its version-specific decision is preferred because true sorts first when
            // ordering descending on HasValue.
            var decisions = context.GetDecisions(store, itemId, language)
                .Where(d =>
                    d.ItemVersion == version
                    || d.ItemVersion == null)
                .GroupBy(d => d.AssignmentId)
                .Select(group => group
                    .OrderByDescending(d => d.ItemVersion.HasValue)
                    .First())
                .ToList();

            int approvals = decisions.Count(d => d.Decision == "Approved");
            int decisionCount = decisions.Count;
            // Assignments without a counted decision are treated as still pending.
            int pendingCount = totalAssignments - decisionCount;

            // With 2 approvals required and 3 assignments, an Approved and a Rejected decision
            // give approvals 1 and pending 1; 1 + 1 is not below 2, so the result is Pending.
            if (approvals >= requiredApprovals)
                return "Approved";

            // Rejected means the outcome cannot change: even if every pending assignment approved,
            // the required count would not be reached.
            if (approvals + pendingCount < requiredApprovals)
                return "Rejected";

            return "Pending";
        }
    }

    public sealed class ReviewApprovalContext
    {
        private readonly Dictionary<Tuple<string, Guid, string>, List<ReviewDecision>> _decisionsByItem;

        internal ReviewApprovalContext(
            Review review,
            List<CollectionItem> memberships,
            List<ReviewAssignment> assignments,
            List<ReviewDecision> decisions)
        {
            Review = review;
            Memberships = memberships;
            Assignments = assignments;
            // Decisions with a blank store are dropped. The remaining ones are keyed by a tuple
            // whose string parts compare by ordinal, case-sensitive equality.
            _decisionsByItem = decisions
                .Where(decision => !string.IsNullOrWhiteSpace(decision.Store))
                .GroupBy(decision => Tuple.Create(
                    decision.Store,
                    decision.ItemId,
                    decision.ItemLanguage))
                .ToDictionary(group => group.Key, group => group.ToList());
        }

        public Review Review { get; }
        public IReadOnlyCollection<CollectionItem> Memberships { get; }
        public IReadOnlyCollection<ReviewAssignment> Assignments { get; }

        internal IEnumerable<ReviewDecision> GetDecisions(string store, Guid itemId, string language)
        {
            // An item with no decisions yields an empty sequence, so callers never get null.
            return _decisionsByItem.TryGetValue(
                Tuple.Create(store, itemId, language),
                out var decisions)
                ? decisions
                : Enumerable.Empty<ReviewDecision>();
        }
    }

    /// <summary>
    /// Approval status result
    /// </summary>
    public class ApprovalStatus
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
        public string ReviewerEmail { get; set; }
        public string Status { get; set; } // Approved, Rejected, Pending, NotFound
        public Guid? ReviewId { get; set; }
        public DateTime? DecisionDate { get; set; }
    }
}

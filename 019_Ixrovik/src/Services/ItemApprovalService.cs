using System;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Globalization;
using Ixrovik.Reviews;

namespace Ixrovik.Services
{
	/// <summary>
	/// Per-review approval status for items.
	/// </summary>
	public class ItemApprovalService
	{
		private readonly ReviewStore _reviewStore;
		private readonly CollectionMembershipService _membershipService;
		private readonly Database _masterDb;

		public ItemApprovalService(ReviewStore reviewStore, CollectionMembershipService membershipService)
		{
			_reviewStore = reviewStore;
			_membershipService = membershipService;
			_masterDb = Sitecore.Data.Database.GetDatabase("master");
		}

		/// <summary>
		/// Returns NotFound when the item version does not exist, otherwise a Pending status.
		/// </summary>
		public async Task<ApprovalStatus> GetApprovalStatusAsync(Guid itemId, string language, int version, string reviewerEmail)
		{
			// "*" means any language. The existence check then uses the "en" version, while the
			// result keeps the "*" as passed.
			var languageToFetch = language == "*" ? Language.Parse("en") : Language.Parse(language);
			var item = _masterDb.GetItem(new ID(itemId), languageToFetch, Sitecore.Data.Version.Parse(version));
			// A NotFound result carries no item, language or version values.
			if (item == null) return new ApprovalStatus { Status = "NotFound" };

			var status = new ApprovalStatus
			{
				ItemId = itemId,
				Language = language,
				Version = version,
				ReviewerEmail = reviewerEmail,
				Status = "Pending",
			};

			return status;
		}

		/// <summary>
		/// Returns Pending / Approved / Rejected for an item in the context of a specific review.
		/// </summary>
		public async Task<string> GetApprovalStatusForReviewAsync(Guid reviewId, Guid itemId, string language, int version, bool includeReviewFinalDecision = true)
		{
			var review = await _reviewStore.GetReviewAsync(reviewId);
			if (review == null) return "NotFound";

			if (!await _membershipService.IsMember(review.CollectionId, itemId, language))
				return "NotInReview";

			// A review with no RequiredApprovals needs one approval.
			var requiredApprovals = review.RequiredApprovals ?? 1;
			var assignments = await _reviewStore.GetAssignmentsAsync(reviewId);
			// Each assignment counts as one reviewer who could still decide.
			var totalReviewers = System.Linq.Enumerable.Count(assignments);

			// If review has a final decision and item hasn't changed, respect it
			if (includeReviewFinalDecision && review.FinalDecision != null && review.FinalDecisionDate.HasValue)
			{
				var languageToFetch = language == "*" ? Language.Parse("en") : Language.Parse(language);
				var item = _masterDb.GetItem(new ID(itemId), languageToFetch, Sitecore.Data.Version.Parse(version));
				if (item != null)
				{
					var lastUpdated = item.Statistics.Updated;
                    // The stored final decision wins only if this version has not been updated
                    // since the decision date. A later edit, or a missing item, falls through to
                    // counting decisions.
                    if (lastUpdated <= review.FinalDecisionDate.Value)
					{
						return review.FinalDecision;
					}
				}
			}

			var decisions = await _reviewStore.GetDecisionsForItemAsync(itemId, language, reviewId);
			
			// Filter for relevant decisions (matching version or no version), one per assignment
			var relevantDecisions = System.Linq.Enumerable.Where(decisions, d => d.ItemVersion == version || d.ItemVersion == null)
				.GroupBy(d => d.AssignmentId)
				.Select(g => System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(g, d => d.ItemVersion.HasValue ? 1 : 0))) // Prefer version-specific
				.ToList();

			// Decisions for other versions are dropped. Per assignment, a version-specific
			// decision beats a version-less one: a null-version "Rejected" plus a version-3
			// "Approved" counts as Approved for version 3.
			int approvalCount = relevantDecisions.Count(d => d.Decision == "Approved");
			int reviewersWithDecisions = relevantDecisions.Count;
			int reviewersWithoutDecisions = totalReviewers - reviewersWithDecisions;

			// This is checked first, so reaching the required count wins even when other reviewers
			// rejected.
			if (approvalCount >= requiredApprovals)
			{
				return "Approved";
			}

			// If even with all remaining approvals we can't reach, it's Rejected
			if (approvalCount + reviewersWithoutDecisions < requiredApprovals)
			{
				// Example: 2 required, 3 reviewers, 1 approval and 2 rejections gives 1 + 0 < 2,
				// so Rejected. With 1 approval and 1 undecided reviewer it gives 2, so Pending.
				return "Rejected";
			}

			return "Pending";
		}
	}

	public class ApprovalStatus
	{
		public Guid ItemId { get; set; }
		public string Language { get; set; }
		public int Version { get; set; }
		public string ReviewerEmail { get; set; }
		public string Status { get; set; }
		public Guid? ReviewId { get; set; }
		public DateTime? DecisionDate { get; set; }
	}
}

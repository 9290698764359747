/*
 * Yes/no checks that run before a review change is accepted. They cover who may submit an item
 * decision, whether a signed cookie names the same assignment and review, whether a set of
 * assignments all belong to one review, whether an item is in the review in a given language, and
 * how decision text is parsed. Each method answers from its arguments alone and stores nothing.
 */
namespace Ixrovik.Reviews
{
	public static class ReviewMutationPolicy
	{
		public static bool CanSubmitItemDecision(ReviewAccessAssignment assignment, string userName, string userEmail, bool isAdministrator)
		{
			if (isAdministrator)
				return true;

			return ReviewAccessMatcher.AssignmentMatchesUser(assignment, userName, userEmail);
		}

		public static bool SignedAssignmentMatchesReview(System.Guid assignmentId, System.Guid reviewId, SignedReviewAssignmentCookie signedCookie)
		{
			return signedCookie != null &&
				signedCookie.AssignmentId == assignmentId &&
				signedCookie.ReviewId == reviewId;
		}

		/// <summary>
		/// The sequence is read once into a list. A null or empty input gives false, because
		/// Enumerable.All on no elements would otherwise return true.
		/// </summary>
		public static bool AssignmentsBelongToReview(System.Guid reviewId, System.Collections.Generic.IEnumerable<System.Guid> assignmentReviewIds)
		{
			System.Collections.Generic.List<System.Guid> ids = assignmentReviewIds == null ? null : System.Linq.Enumerable.ToList(assignmentReviewIds);
			return ids != null &&
				ids.Count > 0 &&
				System.Linq.Enumerable.All(ids, id => id == reviewId);
		}

		public static bool ItemBelongsToReview(System.Collections.Generic.IEnumerable<ReviewItemMembership> items, System.Guid itemId, string language)
		{
			if (items == null || string.IsNullOrWhiteSpace(language))
				return false;

			// The language is trimmed and compared case-insensitively, so " en " matches an item
			// stored as "EN". The item id must match exactly, and null entries are skipped.
			return System.Linq.Enumerable.Any(items, item =>
				item != null &&
				item.ItemId == itemId &&
				string.Equals(item.Language, language.Trim(), System.StringComparison.OrdinalIgnoreCase));
		}

		public static bool TryParseDecision(string value, out ReviewDecisionValue decision)
		{
			// The out value is set before any check so it is assigned even when false is returned.
			// Text is trimmed and matched case-insensitively against the enum names, so " rejected
			// " yields Rejected.
			decision = ReviewDecisionValue.Approved;
			string text = value == null ? null : value.Trim();
			if (string.Equals(text, ReviewDecisionValue.Approved.ToString(), System.StringComparison.OrdinalIgnoreCase))
			{
				decision = ReviewDecisionValue.Approved;
				return true;
			}

			if (string.Equals(text, ReviewDecisionValue.Rejected.ToString(), System.StringComparison.OrdinalIgnoreCase))
			{
				decision = ReviewDecisionValue.Rejected;
				return true;
			}

			return false;
		}
	}
}

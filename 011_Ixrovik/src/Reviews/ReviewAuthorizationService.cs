/*
 * Adapts review and assignment entities to ReviewAccessMatcher, which does all of the matching.
 * Each method either passes its arguments through or copies an assignment's reviewer user name and
 * email into a ReviewAccessAssignment before delegating. A null review or null assignment returns
 * false without reaching the matcher.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Decides whether an authenticated delivery recipient may open a review. The match is identity-based.
    /// </summary>
    public static class ReviewAuthorizationService
    {
        public static bool CanAccessReview(Review? review, IEnumerable<ReviewAssignment> assignments, string? userName, string? userEmail, bool isAdministrator)
        {
            if (review == null)
                return false;

            // Only the review's creator is passed on, together with the assignments, the caller's
            // identity and the administrator flag.
            return CanAccessReviewSummary(review.CreatedBy, assignments, userName, userEmail, isAdministrator);
        }

        public static bool CanAccessReviewSummary(string? createdBy, IEnumerable<ReviewAssignment> assignments, string? userName, string? userEmail, bool isAdministrator)
        {
            // A null assignment sequence counts as empty; the Select is lazy, so assignments are
            // copied only as the matcher enumerates them.
            return ReviewAccessMatcher.CanAccessReviewSummary(
                createdBy,
                (assignments ?? Enumerable.Empty<ReviewAssignment>()).Select(assignment => new ReviewAccessAssignment
                {
                    ReviewerUserName = assignment.ReviewerUserName,
                    ReviewerEmail = assignment.ReviewerEmail
                }),
                userName,
                userEmail,
                isAdministrator);
        }

        public static bool AssignmentMatchesUser(ReviewAssignment? assignment, string? userName, string? userEmail)
        {
            if (assignment == null)
                return false;

            // Only the two reviewer identity fields are copied, so no other assignment data takes
            // part in the match.
            return ReviewAccessMatcher.AssignmentMatchesUser(new ReviewAccessAssignment
            {
                ReviewerUserName = assignment.ReviewerUserName,
                ReviewerEmail = assignment.ReviewerEmail
            }, userName, userEmail);
        }

        public static bool UserNameMatches(string? expected, string? actual)
        {
            return ReviewAccessMatcher.UserNameMatches(expected, actual);
        }

        public static bool EmailMatches(string? expected, string? actual)
        {
            return ReviewAccessMatcher.EmailMatches(expected, actual);
        }

        public static string? NormalizeUserName(string? value) => ReviewAccessMatcher.NormalizeUserName(value);
        public static string? NormalizeEmail(string? value) => ReviewAccessMatcher.NormalizeEmail(value);
    }
}

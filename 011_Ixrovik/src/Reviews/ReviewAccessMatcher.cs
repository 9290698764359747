/*
 * Decides who may manage a review or view its summary by comparing user names and emails. Managing
 * needs administrator rights or a creator name match, and the summary also admits anyone matching
 * an assignment's reviewer name or email. Names are trimmed and compared case-insensitively,
 * falling back to the part after the last backslash or slash when only one side carries such a
 * prefix. Emails are trimmed, lowercased and must match whole. Null, empty or whitespace values
 * never match anything, including each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Reviews
{
    public sealed class ReviewAccessAssignment
    {
        public string ReviewerUserName { get; set; }
        public string ReviewerEmail { get; set; }
    }

    public static class ReviewAccessMatcher
    {
        public static bool CanManageReview(string createdBy, string userName, bool isAdministrator)
        {
            return isAdministrator || UserNameMatches(createdBy, userName);
        }

        public static bool CanAccessReviewSummary(
            string createdBy,
            IEnumerable<ReviewAccessAssignment> assignments,
            string userName,
            string userEmail,
            bool isAdministrator)
        {
            if (isAdministrator)
            {
                return true;
            }

            if (UserNameMatches(createdBy, userName))
            {
                return true;
            }

            // A null assignment list counts as empty, so a non-administrator who is not the
            // creator is refused.
            return (assignments ?? Enumerable.Empty<ReviewAccessAssignment>())
                .Any(assignment => AssignmentMatchesUser(assignment, userName, userEmail));
        }

        public static bool AssignmentMatchesUser(ReviewAccessAssignment assignment, string userName, string userEmail)
        {
            if (assignment == null)
            {
                return false;
            }

            // The name is tried first, and the email only when the name fails, so an assignment
            // with just an email can still grant access.
            if (UserNameMatches(assignment.ReviewerUserName, userName))
            {
                return true;
            }

            return EmailMatches(assignment.ReviewerEmail, userEmail);
        }

        public static bool UserNameMatches(string expected, string actual)
        {
            var expectedValue = NormalizeUserName(expected);
            var actualValue = NormalizeUserName(actual);

            // Two blank names are not treated as equal, so a missing creator cannot match a
            // missing user name.
            if (string.IsNullOrEmpty(expectedValue) || string.IsNullOrEmpty(actualValue))
            {
                return false;
            }

            if (string.Equals(expectedValue, actualValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Reached only when the full names differ; when neither name has a prefix, both locals
            // equal their values and the comparison below fails again.
            var expectedLocal = GetLocalUserName(expectedValue);
            var actualLocal = GetLocalUserName(actualValue);

            // Two names that both carry a domain or provider prefix must match in full;
            // the local part alone is only compared when one side has no prefix.
            if (expectedLocal.Length != expectedValue.Length && actualLocal.Length != actualValue.Length)
            {
                return false;
            }

            // Example: DOMAIN\alice against alice gives locals alice and alice and matches, while
            // DOMAIN\alice against bob gives alice and bob and is refused.
            return string.Equals(expectedLocal, actualLocal, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EmailMatches(string expected, string actual)
        {
            var expectedValue = NormalizeEmail(expected);
            var actualValue = NormalizeEmail(actual);
            return !string.IsNullOrEmpty(expectedValue)
                && !string.IsNullOrEmpty(actualValue)
                && string.Equals(expectedValue, actualValue, StringComparison.OrdinalIgnoreCase);
        }

        public static string NormalizeUserName(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public static string NormalizeEmail(string value)
        {
            // Lowercasing makes stored and supplied emails compare equal regardless of case or
            // surrounding spaces.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        private static string GetLocalUserName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // The backslash is checked first, so a/b\c yields c; a separator in the last position
            // is not a split point, so alice\ stays whole.
            var slash = value.LastIndexOf('\\');
            if (slash >= 0 && slash < value.Length - 1)
            {
                return value.Substring(slash + 1);
            }

            // Only reached when there is no usable backslash, e.g. provider/alice yields alice.
            var forwardSlash = value.LastIndexOf('/');
            if (forwardSlash >= 0 && forwardSlash < value.Length - 1)
            {
                return value.Substring(forwardSlash + 1);
            }

            return value;
        }
    }
}

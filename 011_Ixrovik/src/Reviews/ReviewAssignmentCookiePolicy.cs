/*
 * Decides whether the review-assignment scope applies to a request: always for anonymous callers,
 * and for signed-in callers only when the user name or local name is the preview identity.
 */
using System;

namespace Ixrovik.Reviews
{
    public static class ReviewAssignmentCookiePolicy
    {
        public static bool ShouldApplyScope(bool isAuthenticated, string? userName, string? localName, string? previewUserName)
        {
            if (!isAuthenticated)
                return true;
            return IsLimitedPreviewIdentity(userName, localName, previewUserName);
        }

        public static bool IsLimitedPreviewIdentity(string? userName, string? localName, string? previewUserName)
        {
            return IsPreviewUserName(userName, previewUserName) || IsPreviewUserName(localName, previewUserName);
        }

        private static bool IsPreviewUserName(string? userName, string? previewUserName)
        {
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(previewUserName))
                return false;

            // Only the part after the last backslash is compared, so "DOM\Preview" matches a
            // preview name of "Preview", as does "Preview_2" through the underscore prefix; a
            // blank name on either side never matches.
            var slash = userName.LastIndexOf('\\');
            var name = slash < 0 ? userName : userName[(slash + 1)..];
            return string.Equals(name, previewUserName, StringComparison.OrdinalIgnoreCase)
                   || name.StartsWith(previewUserName + "_", StringComparison.OrdinalIgnoreCase);
        }
    }
}

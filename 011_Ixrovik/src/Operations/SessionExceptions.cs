/*
 * Exceptions for session access: one for a session owned by another user, and one for an ended
 * preview review. The second always uses Summary as its message and exposes a code and a header
 * name as constants.
 */
using System;

namespace Ixrovik.Operations
{
    public class SessionOwnershipException : Exception
    {
        public const string ConflictSummary = "Session belongs to a different user";

        public SessionOwnershipException(string message)
            : base(message)
        {
        }
    }

    public class PreviewReviewEndedException : Exception
    {
        public const string Code = "preview-review-ended";

        public const string Summary = "This review no longer exists: it was removed, or your invitation to it was withdrawn. Ask the person who invited you for a new link.";

        public const string HeaderName = "X-Ixrovik-Review-Ended";

        public PreviewReviewEndedException()
            : base(Summary)
        {
        }
    }
}

using System.Security.Claims;

namespace Ixrovik.Users;

/// <summary>Editor-side projection of the server-side build-review restriction.</summary>
public interface IReviewInvitationPolicy
{
    /// <summary>
    /// Returns the self-only review restriction that applies to this user.
    /// </summary>
    ReviewInvitationRestriction GetSelfOnlyReviewer(string userName);
}

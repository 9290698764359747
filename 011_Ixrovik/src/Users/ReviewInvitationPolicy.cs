#nullable disable
namespace Ixrovik.Users;

/// <summary>A discovered reviewer, narrowed to what a review link stores.</summary>
public sealed class ReviewInvitationRestriction
{
    public string Name { get; set; }

    public string Email { get; set; }

    public string UserName { get; set; }
}

/// <summary>Collaborative policy: reviewers are not restricted to the requesting account.</summary>
public sealed class CollaborativeReviewInvitationPolicy : IReviewInvitationPolicy
{
    /// <summary>
    /// Null means no single reviewer is imposed, whatever the user name.
    /// </summary>
    public ReviewInvitationRestriction GetSelfOnlyReviewer(string userName) => null;
}

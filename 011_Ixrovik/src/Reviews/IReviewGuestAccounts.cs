namespace Ixrovik.Reviews;

/// <summary>
/// Accounts of external review guests.
/// </summary>
public interface IReviewGuestAccounts
{
    /// <summary>
    /// Keyed by assignment, so repeated calls for one assignment return the same user name.
    /// </summary>
    string GetOrCreate(Guid assignmentId, string displayName, string email);

    void SignIn(string userName);
}

/// <summary>
/// The review facts a guest's access depends on.
/// </summary>
internal interface IReviewGuestFacts
{
    Task<ReviewAssignment> AssignmentAsync(Guid assignmentId);

    Task<Review> ReviewAsync(Guid reviewId);

    Task<IEnumerable<Ixrovik.Services.CollectionItem>> MembershipsAsync(Guid collectionId);
}

/*
 * Maps each review assignment to one preview user in the ambient user directory and signs users in
 * through the ambient sign-in service; either call throws InvalidOperationException when its
 * service is missing.
 */
namespace Ixrovik.Reviews;

public sealed class DirectoryReviewGuestAccounts : IReviewGuestAccounts
{
    public static readonly DirectoryReviewGuestAccounts Instance = new();

    public string GetOrCreate(System.Guid assignmentId, string displayName, string email)
    {
        var directory = Ixrovik.Users.AmbientUserDirectory.Current ?? throw new System.InvalidOperationException("The runtime identity provider is unavailable.");
        // The key is built from the hyphenated id, so the same assignment always asks for the same
        // user; the async lookup is waited on synchronously.
        return directory.GetOrCreatePreviewUserAsync($"review-assignment:{assignmentId:D}", displayName, email).GetAwaiter().GetResult().UserName;
    }

    public void SignIn(string userName)
    {
        (Ixrovik.Users.AmbientUserDirectory.SignIn ?? throw new System.InvalidOperationException("The runtime sign-in service is unavailable.")).SignIn(userName, false);
    }
}

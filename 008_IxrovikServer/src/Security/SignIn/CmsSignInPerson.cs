namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// What resolving a verified provider identity to a person (epic #377 #408) produced: on success
/// exactly one usable account; otherwise precisely why there is none — more than one account holds
/// the identity, a person's row exists but their account does not (deleted/disabled), or the
/// identity maps to no account and nothing is configured to provision one. Internal: it carries a
/// runtime account, so it never crosses into plugin code (ICmsSignIn.cs).
/// </summary>
internal sealed record CmsSignInPerson(
    RuntimeUserRecord? User,
    int LinkedPeople,
    bool IsHeldByNoAccount = false)
{
    /// <summary>The account the identity maps to, or none when nothing could be resolved or provisioned.</summary>
    internal static CmsSignInPerson Of(RuntimeUserRecord? user)
        => new(user, 0, false);

    /// <summary>The more-than-one-account case: an identity must belong to one person.</summary>
    internal static CmsSignInPerson Ambiguous(int linkedPeople)
        => new(null, linkedPeople);

    /// <summary>The mapped user does not exist or cannot sign in; beyond presentation, no second row names anyone.</summary>
    internal static CmsSignInPerson HeldByNoAccount() => new(null, 1, IsHeldByNoAccount: true);

    /// <summary>
    /// Only Ambiguous produces a count above one; HeldByNoAccount sets one, so it never reads as
    /// ambiguous.
    /// </summary>
    public bool IsAmbiguous => User is null && LinkedPeople > 1;
}

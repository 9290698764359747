namespace Ixrovik.Server.Security.SignIn;

/// <summary>
///  What a sign-out makes known to its participants. <paramref name="SubjectId"/> is the
///  verified claim the sign-out ends for.
/// </summary>
public sealed record SignOutRequest(Guid SubjectId, string? SignedInWith);

/*
 * Defines the read authority vocabularies: a credential's state, how access is granted, the result
 * of verifying a credential, a session's overall outcome, and the proof behind an accepted
 * projection.
 */
namespace Ixrovik.Contentful.ReadAuthority;

public enum ContentfulReadCredentialStatus
{
    Active,
    NotLinked,
    Unavailable,
}

public enum ContentfulReadAccessMode
{
    LinkedUserLink,
    ServiceGrant,
}

/// <summary>
/// The authority probe's VerifyAsync returns one of these values.
/// </summary>
public enum ContentfulReadVerification
{
    Unknown,
    Verified,
    Unauthorized401,
    Forbidden403,
}

public enum ContentfulReadSessionStatus
{
    Authorized,
    IdentityUnknown,
    NotLinked,
    GrantDenied,
    CredentialUnavailable,
    AuthorityUnavailable,
    Unauthorized401,
    Forbidden403,
    Resolved,
}

/// <summary>Explains the verification work done before the projection was accepted.</summary>
public enum ContentfulReadProof
{
    None,
    Cached,
    Renewed,
    Probed,
    ReviewGuest,
}


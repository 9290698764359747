
namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// The CMS account an integration's completion signs in: the verified identity, the CMS user, and the
/// account secret.
/// </summary>
public sealed class CmsSignInAccount
{
    public CmsSignInAccount(CmsSignInIdentity identity, string cmsUserId, string? cmsUserEmail, string secret)
    {
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsUserId);
        // The secret only has to be non-empty, while the user id must not be blank. A whitespace
        // secret is accepted.
        ArgumentException.ThrowIfNullOrEmpty(secret);
        CmsUserId = cmsUserId;
        CmsUserEmail = cmsUserEmail;
        Secret = secret;
    }

    public CmsSignInIdentity Identity { get; }

    public string CmsUserId { get; }

    public string? CmsUserEmail { get; }

    public string Secret { get; }

    /// <summary>The issuer and the CMS user — never the secret.</summary>
    public override string ToString() => Identity.Issuer + " account " + CmsUserId;
}

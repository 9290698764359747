namespace Ixrovik.Contentful.Cma;

/// <summary>The CMA answered 403 <c>AccessDenied</c> for a <em>management</em> resource
/// family: the token cannot read the requested scope. Distinct from
/// <see cref="CmaUnauthorizedException"/>, whose 401 means the token itself is
/// refused.</summary>
public sealed class CmaForbiddenException : Exception
{
    public CmaForbiddenException(CredentialRef credential)
        : base("CMA answered 403 AccessDenied: the credential cannot reach this resource.")
    {
        Credential = credential;
    }

    /// <summary>The credential whose token was refused.</summary>
    public CredentialRef Credential { get; }
}

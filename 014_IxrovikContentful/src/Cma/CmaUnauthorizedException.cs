namespace Ixrovik.Contentful.Cma;

/// <summary>The CMA answered 401 for the resolved credential.</summary>
public sealed class CmaUnauthorizedException : Exception
{
    public CmaUnauthorizedException(CredentialRef credential)
        : base("CMA refused the credential's token with 401.")
    {
        Credential = credential;
    }

    /// <summary>The credential whose token was refused.</summary>
    public CredentialRef Credential { get; }
}

namespace Ixrovik.Contentful.Cma;

/// <summary>The CMA answered 401 for the resolved credential.</summary>
public sealed class CmaUnauthorizedException : Exception
{
    /// <summary>The credential whose token was refused.</summary>
    public CredentialRef Credential { get; }
}

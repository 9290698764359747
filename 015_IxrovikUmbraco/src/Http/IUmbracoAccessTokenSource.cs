namespace Ixrovik.Umbraco.Http;

/// <summary>Where the access tokens for Umbraco's APIs come from.</summary>
public interface IUmbracoAccessTokenSource
{
    UmbracoCredentialKind Kind { get; }

    /// <summary>
    /// Invalidate is given the token that failed, so a stale token can be dropped.
    /// </summary>
    ValueTask<string> GetTokenAsync(CancellationToken cancellationToken);

    bool Invalidate(string token);
}

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Umbraco.Http;

/// <summary>The person's own token, supplied by a delegate: there is no refresh, because a person logs in again when it expires.</summary>
public sealed class UmbracoPersonTokenSource : IUmbracoAccessTokenSource
{
    /// <summary>
    /// Asked again on every call and never cached, so a person's fresh login takes effect at once.
    /// </summary>
    readonly Func<CancellationToken, ValueTask<string?>> _provider;

    /// <summary>
    /// The provider is asked for the token on each call.
    /// </summary>
    public UmbracoPersonTokenSource(Func<CancellationToken, ValueTask<string?>> provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <inheritdoc />
    public UmbracoCredentialKind Kind => UmbracoCredentialKind.Person;

    /// <inheritdoc />
    public async ValueTask<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        // The caller's cancellation reaches the provider directly, since no request here is
        // shared.
        var token = await _provider(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
        {
            // A null or empty token is treated as a missing account link, not as an error in the
            // provider, and no method or path is given because no call was made.
            throw new UmbracoRefusedException(new UmbracoRefusal(
                UmbracoRefusalKind.LinkMissing,
                UmbracoApi.Management,
                Method: "",
                "",
                null,
                Detail: "The person has no linked Umbraco account."));
        }

        // Invalidate returns false, because there is nothing cached to drop and so a retry would
        // get the same token.
        return token;
    }

    /// <inheritdoc />
    public bool Invalidate(string token) => false;
}

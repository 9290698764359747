using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Server.Security;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Protocol;
using Ixrovik.Umbraco.Server.Mounts;
using Ixrovik.Users;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The co-hosted resolution of <see cref="IUmbracoAccessTokenSource"/> — the composition
/// root's hook to the sign-in side's <see cref="UmbracoLinkedPersonTokenSource"/> without
/// the Umbraco content provider naming a sign-in type; and where a mount's refusal is turned
/// into the link holder's own, mount-named, sentence.
/// </summary>
internal sealed class UmbracoPersonCredentials
{
    private readonly ILinkedCmsTokenSource _vault;
    private readonly IUmbracoLinkRecords _records;
    private readonly RotatingCredentialRefresher _refresher;
    private readonly UmbracoBackOfficeClient _client;
    private readonly IUmbracoSignInTargets _targets;

    public UmbracoPersonCredentials(ILinkedCmsTokenSource vault, IUmbracoLinkRecords records,
        RotatingCredentialRefresher refresher, UmbracoBackOfficeClient client, IUmbracoSignInTargets targets)
    {
        _vault = vault;
        _records = records;
        _refresher = refresher;
        _client = client;
        _targets = targets;
    }

    /// <summary>
    /// Each call builds a fresh source bound to one person, link incarnation and mount; the target
    /// keeps only the base URI's scheme, host and port, so a path on the mount's URI never reaches
    /// the sign-in target.
    /// </summary>
    public IUmbracoAccessTokenSource For(Uri baseUri, string scope, string mountKey,
        IxrovikOidcStatus? oidc, ActingSubject person, long linkIncarnation) =>
        new UmbracoLinkedPersonTokenSource(_vault, _records, _refresher, _client,
            new UmbracoSignInTarget(baseUri.GetLeftPart(UriPartial.Authority), scope, mountKey, oidc),
            person, linkIncarnation, () => ServingRefusal(mountKey, scope));

    /// <summary>
    /// Why the mounted installation cannot be reached now, phrased for the link holder:
    /// the targets' own refusal when the mount serves no site, or a mount-named sentence when
    /// the mount now serves another installation; null while it still serves this one.
    /// </summary>
    private string ServingRefusal(string mountKey, string scope)
    {
        // A null result means the mount serves no site; the targets' own log-facing refusal is
        // preferred over the generic sentence.
        var refusal = _targets.ForMount(mountKey, out var logRefusal);
        if (refusal is null)
        {
            return logRefusal
                ?? $"Umbraco mount '{mountKey}' serves no site on this host now.";
        }
        // Scopes compare ordinally, so a mount serving the same installation yields null, meaning
        // no refusal, and any other scope yields the reload sentence with the mount marker
        // appended.
        return string.Equals(refusal.Scope, scope, StringComparison.Ordinal)
            ? null!
            : $"Umbraco mount '{mountKey}' serves another installation now; reload to continue"
                + $"{UmbracoPersonLinkRefusals.MountMarker(mountKey)}.";
    }
}

using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.PackageApi;
using Ixrovik.Umbraco.Protocol;
using Ixrovik.Umbraco.Server.SignIn;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// A linked-person mount's way to each person's own Umbraco account: the mount's client, journal
/// and pace, with the person's linked token in place of the API user's.
/// </summary>
internal sealed class UmbracoPersonConnection(
    HttpClient http,
    Uri origin,
    Guid? installation,
    string mountKey,
    IxrovikOidcStatus? oidc,
    UmbracoCallJournal journal,
    SlidingWindowPacer pacer,
    UmbracoPersonCredentials? credentials) : IUmbracoPersonGateways
{
    /// <summary>The gateways that read and write as one person at one link incarnation.</summary>
    public UmbracoGateways GatewaysFor(ActingSubject person, long linkIncarnation)
    {
        ArgumentNullException.ThrowIfNull(person);
        // A person's token is held under the installation's scope; without one there is no link to read.
        if (credentials is null || installation is not { } identity)
            throw new InvalidOperationException($"Umbraco mount '{mountKey}' has no installation a person's account can be linked to.");
        var tokens = credentials.For(origin, UmbracoLinkScope.Of(identity), mountKey, oidc, person, linkIncarnation);
        return new UmbracoGateways(
            new UmbracoManagementGateway(http, origin, tokens, journal, pacer),
            new UmbracoPackageGateway(http, origin, tokens, journal, pacer));
    }
}

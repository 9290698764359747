using Ixrovik.Content;
using Ixrovik.Preview.Protocol.ReviewScopes;
using Ixrovik.Server.Security;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Preview;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.Preview;

/// <summary>What a linked-person mount's preview needs of this host: each person's gateways and the review-scope key.</summary>
internal sealed class UmbracoPreviewHost(UmbracoPersonConnection persons, ReviewScopeSigningKeys? keys) : IUmbracoPreviewHost
{
    public UmbracoGateways PersonGateways(ActingSubject person, long linkIncarnation) =>
        persons.GatewaysFor(person, linkIncarnation);

    /// <summary>The key review scopes are signed with now; none when this host holds no review key.</summary>
    public ReviewScopeSigningKey? ReviewScopeKey() => keys?.Current();
}

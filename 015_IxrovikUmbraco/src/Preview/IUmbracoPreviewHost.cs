using Ixrovik.Content;
using Ixrovik.Preview.Protocol.ReviewScopes;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Preview;

/// <summary>What a preview needs of the host: a person's gateways and the review scope key.</summary>
public interface IUmbracoPreviewHost
{
    /// <summary>
    /// The gateways for a person's connection at one link incarnation, and the key review scopes
    /// are signed with.
    /// </summary>
    UmbracoGateways PersonGateways(ActingSubject person, long linkIncarnation);

    ReviewScopeSigningKey ReviewScopeKey();
}

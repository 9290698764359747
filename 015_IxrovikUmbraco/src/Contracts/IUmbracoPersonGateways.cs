using Ixrovik.Content;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The gateways a person's request asks the site with.
/// </summary>
public interface IUmbracoPersonGateways
{
    /// <summary>
    /// The gateways for this subject's person connection, for the link incarnation
    /// <paramref name="linkIncarnation"/>.
    /// </summary>
    UmbracoGateways GatewaysFor(ActingSubject person, long linkIncarnation);
}

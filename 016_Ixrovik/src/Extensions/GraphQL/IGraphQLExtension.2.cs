using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.GraphQL;

/// <summary>
/// GraphQL on a content store, addressed on that item and decided by the instance that altered
/// the store (turn-extensibility.md §5.4, §7.12). Carried by the native Content facade rather than
/// reached separately — one carrier for one store's extensions.
///
/// Related content is entirely the store's questions: which reference types form it, and under
/// which names, are adapter configuration.
/// </summary>
public interface IGraphQLExtension : IContentExtension
{
    /// <summary>What the endpoint at the reference serves — or that it is not an endpoint.</summary>
    Task<GraphQLEndpoint> EndpointAsync(
        ContentRef item,
        ActingSubject person,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs a query through that item's endpoint, and the related content the
    /// answers name, under one read seam. The query comes after the person, as
    /// whatever would get them in or to their own content must be able to ask.
    /// </summary>
    Task<GraphQLAnswer> QueryAsync(
        ContentRef item,
        string query,
        ActingSubject person,
        CancellationToken cancellationToken = default);
}

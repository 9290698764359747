/*
 * Holds one page of CMA read results, deriving whether more items follow and the next skip.
 */
using System.Text.Json.Nodes;
using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Cma;

internal sealed record CmaReadResource(string Id, JsonObject Document);

internal sealed record CmaReadPage(ContentfulMountIdentity Mount, CmaReadResourceKind Kind,
    int Skip, int Limit, int Total, IReadOnlyList<CmaReadResource> Items) {
    /// <summary>
    /// Widened to long so the sum cannot overflow int.
    /// </summary>
    public bool HasMore => Skip + (long)Items.Count < Total;

    public int? NextSkip => HasMore ? checked(Skip + Items.Count) : null;
}

namespace Ixrovik.Contentful.Reader;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

/// <summary>
/// Bounds for the scoped reader, which reads exactly the resource documents requested and any explicit relationship closure.
/// </summary>
/// <remarks>
/// Initializes scoped reading without binding to process configuration.
/// </remarks>
public sealed record ContentfulScopedReaderOptions
{
    /// <summary>
    /// Allowance for the lag between the content delivery plane and the
    /// search/content-type index plane.
    /// </summary>
    public TimeSpan SearchIndexLagAllowance { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Maximum decoded length, as UTF-8 bytes, of any request URI the reader builds or follows.
    /// Contentful enforces a 7,600-character URI ceiling. Asking that every produced URI stay
    /// within it means a request the reader issues cannot be the reason Contentful rejects it,
    /// and an oversized value fails at once rather than one round trip at a time. Configuration
    /// only ever lowers the bound.
    /// </summary>
    public int MaximumUriLength { get; init; } = 7600;

    /// <summary>
    /// The most identifiers one request's <c>sys.id[in]</c> scope may carry.
    /// Contentful permits 100 — a hard ceiling, not a hint. With reference following on,
    /// the identifiers belonging to one resource type's documents are additionally followed in
    /// request-sized chunks of this many each, so a scope of any size completes at the killswitch
    /// on entity fetches alone with no document budget in it. Configuration only ever lowers the bound.
    /// </summary>
    public int MaximumIds { get; init; } = 100;

    /// <summary>
    /// Documents per request when reading a Content Type's member collection as a whole
    /// rather than by identifier — the content-type enumeration and the entry index, which
    /// have no identifier scope to chunk down by.
    /// One hundred is Contentful's page ceiling, so matching it spends no request needlessly.
    /// Configuration only ever lowers the bound.
    /// </summary>
    public int ContentPageLimit { get; init; } = 100;

    /// <summary>
    /// Search-index entries per request when paging the search surface. Configuration only
    /// ever lowers the bound.
    /// </summary>
    public int IdPageLimit { get; init; } = 1000;

    /// <summary>
    /// Contentful's absolute <c>skip</c> ceiling at the time of verification.
    /// </summary>
    public int MaximumSkip { get; init; } = 1000;

    /// <summary>
    /// The longest chain of relationship documents, counted from what was asked for, that
    /// will be followed. Separate from <see cref="ContentfulOptions.OpenEdgeBudgetPerRequest"/>,
    /// which bounds how many distinct documents are gathered: a deep chain holds nodes from which
    /// nothing follows and reaches no new document, so bounding the count alone cannot reach its end.
    /// Reaching the bound stops following and reports what was read, the same as the other bounds.
    /// </summary>
    public int MaximumDepth { get; init; } = 32;

    /// <summary>
    /// Converts redeemed Contentful options into reader options.
    /// </summary>
    /// <param name="options">Redeemed Contentful options.</param>
    /// <returns>Reader options.</returns>
    public static ContentfulScopedReaderOptions From(ContentfulOptions options) =>
        new()
        {
            SearchIndexLagAllowance = TimeSpan.FromSeconds(
                Math.Clamp(options.SearchIndexLagAllowanceSeconds, 0, 60)),
        };
}

/// <summary>
/// A point answer and its known consistency status.
/// </summary>
/// <param name="Kind">Resource kind.</param>
/// <param name="Id">Resource identifier.</param>
/// <param name="Found">Whether the authored document exists.</param>
/// <param name="Document">The authored document, or an absent marker.</param>
/// <param name="ReadUtc">UTC instant at response receipt.</param>
/// <param name="FromCache">Whether the answer came from verified cache.</param>
public sealed record ContentfulPointAnswer(
    ContentfulResourceKind Kind,
    string Id,
    bool Found,
    JsonObject Document,
    DateTimeOffset ReadUtc,
    bool FromCache);

/// <summary>
/// One complete index page and its live traversal status.
/// </summary>
/// <param name="Items">Current result page.</param>
/// <param name="Total">Total reported by the backend, when available.</param>
/// <param name="Skip">Requested offset.</param>
/// <param name="Limit">Requested page length.</param>
/// <param name="IndexCount">Document count in backend order.</param>
/// <param name="Next">Opaque continuation state when another page exists.</param>
/// <param name="ReadUtc">UTC instant at response receipt.</param>
/// <param name="AsOf">UTC instant presented by the delivery continuation state.</param>
/// <param name="Queued">Bounded upstream follow-up commands, never authored documents.</param>
public sealed record ContentfulIndexPage(
    IReadOnlyList<JsonObject> Items,
    int? Total,
    int Skip,
    int Limit,
    int IndexCount,
    string? Next,
    DateTimeOffset ReadUtc,
    DateTimeOffset AsOf,
    IReadOnlyList<string> Queued)
{
    /// <summary>
    /// Whether another page exists: backend continuation state is present, or the reported
    /// total exceeds the documents read so far.
    /// </summary>
    public bool HasMore => Next is not null || Total is { } total && Skip + IndexCount < total;
}

/// <summary>
/// Current authored documents retained by batch lookup.
/// </summary>
/// <param name="Found">Found documents keyed by their requested identifiers.</param>
/// <param name="Missing">Requested identifiers absent from current backend responses.</param>
/// <param name="ReadUtc">UTC instant at response receipt.</param>
/// <param name="AsOf">UTC instant evaluated by the backend.</param>
/// <param name="Queued">Bounded upstream follow-up commands, never authored documents.</param>
public sealed record ContentfulBatchAnswer(
    IReadOnlyDictionary<string, JsonObject> Found,
    IReadOnlyList<string> Missing,
    DateTimeOffset ReadUtc,
    DateTimeOffset AsOf,
    IReadOnlyList<string> Queued);

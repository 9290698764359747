using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Reader;

/// <summary>The positive total ask left standing by the read-only count surface.</summary>
/// <param name="Total">The aggregate total pack, corroborated by linked-entry pages.</param>
/// <param name="ReadUtc">The time this class of observation completed.</param>
/// <param name="AsOf">The fetch the total was measured at.</param>
public sealed record ContentfulCountAnswer(int Total, DateTimeOffset ReadUtc, DateTimeOffset AsOf);

/// <summary>One public delivery entry observed for a bounded traversal.</summary>
/// <param name="Id">The Contentful <c>sys.id</c> for the entry.</param>
/// <param name="ParentId">The Contentful parent id, or <see langword="null" /> for a root observation.</param>
/// <param name="Depth">The zero-based depth under a configured root.</param>
/// <param name="Document">The complete public document for the Contentful entry.</param>
public sealed record ContentfulTraversalNode(
    string Id,
    string? ParentId,
    int Depth,
    JsonObject Document);

/// <summary>One configured traversal query for a single Contentful content type.</summary>
/// <param name="ContentType">The delivery <c>content_type</c> to observe.</param>
/// <param name="ParentField">The reference field used to follow hierarchy.</param>
/// <param name="Locale">The Contentful locale to request.</param>
public sealed record ContentfulTraversalType(string ContentType, string ParentField, string Locale)
{
    /// <summary>The fields that must survive the projection.</summary>
    public IReadOnlyList<string> Select { get; init; } = ["sys.id", "sys.version",
                                                           "sys.publishedVersion",
                                                           "sys.archivedVersion"];
}

/// <summary>A bounded tree traversal plan.</summary>
/// <param name="Cap">The deliberate node limit. Observation beyond it is refused whole.</param>
/// <param name="RootIds">The finitely issued <c>sys.id</c> roots.</param>
/// <param name="Types">The content-type queries to run under every root.</param>
public sealed record ContentfulTraversalPlan(
    int Cap,
    IReadOnlyList<string> RootIds,
    IReadOnlyList<ContentfulTraversalType> Types);

/// <summary>Complete or refused traversal evidence.</summary>
/// <param name="Complete">Whether every missing configured target was observed before the cap.</param>
/// <param name="Cap">The deliberate node limit used for the observation.</param>
/// <param name="Nodes">The discovered nodes. Empty for a refused or unconfigured read.</param>
/// <param name="RefusedTotal">The greatest total-style value observed before a cap breach.</param>
/// <param name="Reason">Stable reason the completed flag is false, when one was provable.</param>
/// <param name="AsOf">The fetch moment every node speaks from.</param>
public sealed record ContentfulTraversalAnswer(
    bool Complete,
    int Cap,
    IReadOnlyList<ContentfulTraversalNode> Nodes,
    int? RefusedTotal,
    string? Reason,
    DateTimeOffset AsOf);

/// <summary>How one issued Ixrovik id came to resolve as a Contentful <c>sys.id</c>.</summary>
/// <param name="ItemId">The issued id the resolution answers for.</param>
/// <param name="Kind">The issued kind carried by the id, or <see cref="ContentfulIssuedIdKind.Unknown" />
/// for a local id not issued by the surface at all.</param>
/// <param name="SysId">The delivery <c>sys.id</c> it resolves to, or <see langword="null" /> when it
/// does not.</param>
/// <param name="Reason">Why it did not resolve, when it did not: the provable non-reality rather
/// than a generic message. <see langword="null" /> when it resolved.</param>
public sealed record ContentfulIdResolution(
    Guid ItemId,
    ContentfulIssuedIdKind Kind,
    string? SysId,
    string? Reason = null)
{
    /// <summary>The provable non-reality a local, never-issued id is declared as.</summary>
    public const string UnknownId = "unknown Contentful id";

    /// <summary>Whether it resolved to a real <c>sys.id</c>.</summary>
    public bool Resolved => SysId is not null;
}

/// <summary>Raised when a deliberate Contentful response-size bound is exceeded.</summary>
/// <param name="message">The deliberate refusal.</param>
public sealed class ContentfulResponseTooLargeException(string message) : HttpRequestException(message);

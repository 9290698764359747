using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// One listed schema member carried off the wire: the resource kind, the Management API sys id, the member's
/// deterministic composed identity, and the full sanitised document the listing projects from — the adapter never
/// interprets it beyond swapping the externally visible identity, so the wire shape stays the API's, not a projection
/// that drifts from it.
/// </summary>
internal sealed record ContentfulListedItem(
    ContentfulResourceKind Kind,
    string SysId,
    Guid ItemId,
    System.Text.Json.Nodes.JsonObject Document);

/// <summary>One listing answer: the rows the adapter projects, the wire-reported total, the continuation, whether the
/// declared coverage was capped, and the instant of the serve.</summary>
internal sealed record ContentfulListingAnswer(
    IReadOnlyList<ContentfulListedItem> Rows,
    long? Total,
    string Continuation,
    bool Truncated,
    DateTimeOffset AsOf);

/// <summary>
/// The picker's request after the adapter has read it off the membership descriptor: the declared member types the
/// resolution set is built from, the sanitised text narrowing it, and the scope discipline under which it is built.
/// <paramref name="PageSysId"/> is the focal page's sys id — sent for page-scoped discipline, omitted otherwise.
/// </summary>
internal sealed record ContentfulPickerListing(
    IReadOnlyList<string> Types,
    string Text,
    ContentLookupScopeKind Kind,
    string? PageSysId = null);

/// <summary>
/// One picker segment: <paramref name="Query"/> pins its server-visible predicates and names the server's field path
/// to project, <paramref name="Keep"/> restates every one of those predicates as a deterministic client-side check.
/// The two together are what guarantee the serve is a subset of <c>ResolveSetAsync</c> — composed clause text drifting
/// under the server coercions cannot uncentre the picker when the client-side recheck always holds.
/// </summary>
internal sealed record PickerSegment(ContentfulQuery Query, PickerKeep Keep);

/// <summary>
/// The client-side restatement of a segment's server predicates — the page-scope anchor and the preferred-locale value
/// fallback. A survivor must carry <paramref name="PageSysId"/> at <c>fields.&lt;OwnerField>.&lt;Locale>.sys.id</c>,
/// exactly as the server matched it (page-structured sibling fields are stored per locale, not per subject — see
/// <c>FilterBySubject</c>). The fallback is deliberately plain preferred-else-other rather than the static reader's
/// any-locale admission: a non-preferred shadow pick would paint text while <c>ResolveAsync</c> re-reads the preferred
/// locale and swallows it, which is exactly the contradiction the picker exists to remove.
/// </summary>
internal sealed record PickerKeep(string OwnerField, string Locale, string PageSysId)
{
    /// <summary>True when <paramref name="document"/> carries this page's id as its locale-pinned owner reference.</summary>
    public bool Admits(System.Text.Json.Nodes.JsonObject document)
        => document["fields"]?[OwnerField]?[Locale]?["sys"]?["id"] is System.Text.Json.Nodes.JsonValue id
           && id.TryGetValue<string>(out var value)
           && StringComparer.Ordinal.Equals(value, PageSysId);
}

/// <summary>
/// The authored decision the picker turns on: <paramref name="UpdatedAt"/> is the decisive server field — its fixed-width
/// ISO-8601 shape makes <c>lte</c> order exactly the instants — <paramref name="Instant"/> is the parsed client boundary
/// of the same decision, and <paramref name="Shown"/> the title-slot keys keyword-excluded from the candidates. A boundary
/// that cannot be trusted — a missing tag in a flag, an <c>OnNextPublish</c> resolution, an unparseable updated-at, a key
/// shared between what may surface and what may not — arrives null; the adapter's job is to map that null to
/// fail-closed, anchor resolution unavailable at the cursor rather than guess.
/// </summary>
internal sealed record PickerBound(string? UpdatedAt, DateTimeOffset Instant, IReadOnlyList<string> Shown);

using System.Collections.Immutable;
using System.Globalization;

namespace Ixrovik.Contentful.Reader;

/// <summary>
///     A Contentful delivery-API query as Ixrovik models it: a value, not a string.
/// </summary>
/// <remarks>
///     <para>
///         Every read the provider makes is one of these, and every one carries the scoping the
///         ADR's safety argument rests on. The same values cross the Policy Gateway for
///         <c>CMS_READ</c>, which checks the connection's <c>contentTypes</c> /
///         <c>spaceEnvironments</c> scoping and stamps <c>CONTENTFUL_NOT_LIVE</c> unless they're
///         granted — so an unscoped query isn't only unbounded, it's not something Policy will
///         authorise.
///     </para>
///     <para>
///         It's a closed API surface deliberately: there's no raw query-string in here, no escape
///         hatch, and nothing that addresses content outside the provider's space and environment
///         — those come from the connection, not from a query.
///     </para>
///     <para>
///         Immutable, init-only, and cheap to copy: <c>with</c> is how the reader takes a query
///         with a continuation cursor attached without mutating what it was given.
///     </para>
/// </remarks>
public sealed record ContentfulQuery
{
    /// <summary>
    /// The constructor is private so the collection can only be set through Entries or Assets;
    /// with-copies keep it, since Collection has no init accessor.
    /// </summary>
    private ContentfulQuery(ContentfulResourceKind collection) => Collection = collection;

    /// <summary>
    ///     A query for entries — the common case, and the only one that scopes by content type.
    /// </summary>
    public static ContentfulQuery Entries(string? contentType = null) =>
        new(ContentfulResourceKind.Entry)
        {
            ContentType = string.IsNullOrWhiteSpace(contentType) ? null : contentType
        };

    /// <summary>
    ///     A query for assets. Assets are environment-scoped alongside entries and are the other
    ///     half of the read boundary; they have no <c>content_type</c>.
    /// </summary>
    public static ContentfulQuery Assets() => new(ContentfulResourceKind.Asset);

    public ContentfulResourceKind Collection { get; }
    public string? ContentType { get; init; }

    /// <summary>
    ///     The typed filters as queried directly. Entry filters are <c>fields.</c> paths; the
    ///     same set the policy gateway scopes against.
    /// </summary>
    public ImmutableArray<ContentfulFieldFilter> Filters
    {
        get;
        init;
    } = [];

    /// <summary>
    ///     Restricted to specific ids. This is how an answer for items the caller already holds
    ///     is produced <em>despite</em> the scope stamp: the policy gateway deliberately stamps an
    ///     id-less delta feed <c>CONTENTFUL_NOT_LIVE</c> (the preview scope can't prove a tombstone
    ///     was really visible), so a delta read asks by id — on the preview path a deleted item
    ///     has no sys and is simply absent, which <em>is</em> the deletion signal.
    /// </summary>
    public ImmutableArray<string> SysIds
    {
        get;
        init;
    } = [];

    public ImmutableArray<string> ExcludedIds
    {
        get;
        init;
    } = [];

    public ImmutableArray<string> ContentTypes
    {
        get;
        init;
    } = [];

    public string? UpdatedAtMost
    {
        get;
        init;
    }

    /// <summary>
    ///     References from a <em>specific</em> item: <c>links_to_entry</c>. A composer note's
    ///     <c>referencedItemIds</c> declares exactly this — it's how a changed note is found
    ///     without scanning every parent's body.
    /// </summary>
    public string? LinksToEntry
    {
        get;
        init;
    }

    public string? LinksToAsset
    {
        get;
        init;
    }

    /// <summary>
    ///     Contentful's <c>query</c>: a full-text match over the environment, <em>not</em> a field
    ///     equality (that's <see cref="ContentfulFieldFilter"/>) — it matches words anywhere in
    ///     any field, which is useful search and useless as a contract, so it's here for search
    ///     and never as an identity lookup.
    /// </summary>
    public string? Text
    {
        get;
        init;
    }

    public string? MimetypeGroup
    {
        get;
        init;
    }

    public ImmutableArray<ContentfulOrder> Order
    {
        get;
        init;
    } = [];

    public ImmutableArray<string> Select
    {
        get;
        init;
    } = [];

    /// <summary>
    ///     Contentful caps a page at 1000 and defaults to 100. This defaults to 100 too, because
    ///     "whatever the product happened to send" is exactly how a parity fixture ends up
    ///     recording 100 items where staging emitted 1000, and the drift going unnoticed.
    /// </summary>
    public int Limit
    {
        get;
        init;
    } = 100;

    /// <summary>
    ///     Offset paging. A skip of zero isn't sent — it's the default, and a recorded fixture
    ///     shouldn't carry a parameter that says nothing.
    /// </summary>
    public int Skip
    {
        get;
        init;
    }

    /// <summary>
    ///     Whether this query is a <em>list page</em> — paginated by cursor — rather than an
    ///     identity lookup. They must both be possible: a list page asserts "<c>total</c> is the
    ///     number of items the query matches", which a single-id lookup isn't about at all.
    /// </summary>
    public bool IsListPage
    {
        get;
        init;
    }

    /// <summary>
    ///     A copy with another filter applied. Nothing is mutated, so a query can be branched
    ///     (a fetch by id, and the same query's search-fallback) without either affecting the
    ///     other.
    /// </summary>
    public ContentfulQuery Where(ContentfulFieldFilter filter) => this with { Filters = Filters.Add(filter) };

    /// <summary>
    /// Each of these replaces the previous list rather than appending to it; only Where
    /// accumulates. An empty sequence clears the list, which also removes its contribution to
    /// IsScoped.
    /// </summary>
    public ContentfulQuery WithIds(IEnumerable<string> ids) => this with { SysIds = [.. ids] };

    public ContentfulQuery Without(IEnumerable<string> ids) => this with { ExcludedIds = [.. ids] };

    public ContentfulQuery OfTypes(IEnumerable<string> types) => this with { ContentTypes = [.. types] };

    /// <summary>
    ///     The delta boundary, and the pair of bounds that make it exactly-once. <paramref name="updatedAt"/>
    ///     is <c>sys.updatedAt[lte]</c>, and <paramref name="shownAtThatInstant"/> are the ids
    ///     already handled up to and including that instant — because <c>lte</c> is inclusive, a
    ///     boundary on its own re-delivers every item that happened to carry that exact timestamp,
    ///     and a project minted by one sync keeps its timestamp forever. Exclude the already-shown
    ///     ids at that instant and the boundary is an exact partition.
    /// </summary>
    public ContentfulQuery UpdatedNoLaterThan(string updatedAt, IEnumerable<string> shownAtThatInstant) =>
        this with { UpdatedAtMost = updatedAt, ExcludedIds = [.. shownAtThatInstant] };

    public ContentfulQuery LinkingToEntry(string id) => this with { LinksToEntry = id };

    public ContentfulQuery LinkingToAsset(string id) => this with { LinksToAsset = id };

    public ContentfulQuery Matching(string text) => this with { Text = text };

    public ContentfulQuery OfMimetypeGroup(string group) => this with { MimetypeGroup = group };

    /// <summary>
    /// Calling with no arguments clears the ordering, and no order parameter is sent.
    /// </summary>
    public ContentfulQuery OrderBy(params ContentfulOrder[] order) => this with { Order = [.. order] };

    public ContentfulQuery Selecting(params string[] paths) => this with { Select = [.. paths] };

    /// <summary>
    /// Because skip defaults to 0, calling Page(limit) also resets any skip that was set earlier.
    /// </summary>
    public ContentfulQuery Page(int limit, int skip = 0) => this with { Limit = limit, Skip = skip };

    public ContentfulQuery AsListPage() => this with { IsListPage = true };

    /// <summary>
    ///     Whether the query says <em>something</em> about which slice of content it's for.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         This isn't defence in depth that duplicates the Policy Gateway's stamps — the two
    ///         are checking different things. The gateway validates the query <em>text</em>: a
    ///         specific space and a set of content types inside the connection's grant. A
    ///         <see cref="ContentfulQuery"/> carries no space or environment at all, because the
    ///         connection supplies those and a query that could vary them would be a way past the
    ///         connection's environment boundary. So this is what proves <em>query shape</em>:
    ///         a list page has to say which slice it's enumerating, or "all of the space/env" is
    ///         what the gateway is asked to certify.
    ///     </para>
    /// </remarks>
    public bool IsScoped =>
        !SysIds.IsDefaultOrEmpty ||
        LinksToEntry is not null ||
        LinksToAsset is not null ||
        ContentType is not null ||
        !ContentTypes.IsDefaultOrEmpty ||
        !Filters.IsDefaultOrEmpty ||
        !string.IsNullOrWhiteSpace(Text) ||
        MimetypeGroup is not null;

    /// <summary>
    /// Any kind other than Entry maps to "assets", so a new resource kind added later would
    /// silently be read from the assets collection.
    /// </summary>
    public string CollectionName => Collection switch
    {
        ContentfulResourceKind.Entry => "entries",
        _ => "assets"
    };

    /// <summary>
    ///     This query as Contentful's delivery-API parameters, in the one canonical order the
    ///     parity fixtures record.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The order is fixed because a fixture file is keyed by the request that produced it:
    ///         the query's own parameters first, then the archived exclusion, then `select` and
    ///         `order`, and `limit` and `skip` last.
    ///     </para>
    ///     <para>
    ///         Limit and skip are parameters so the harness can override them — a bounded recording
    ///         run pages through at a small limit and the identity has to come out the same.
    ///     </para>
    /// </remarks>
    public IReadOnlyList<KeyValuePair<string, string>> Parameters(int? limit = null, int? skip = null)
    {
        // The order of the Add calls below is the canonical order; moving any of them changes the
        // recorded request identity even when the parameter set is the same.
        List<KeyValuePair<string, string>> result = [];

        if (ContentType is not null)
        {
            result.Add(new KeyValuePair<string, string>("content_type", ContentType));
        }

        if (!ContentTypes.IsDefaultOrEmpty)
        {
            // The ids are joined with commas in the order they were given, with no de-duplication
            // or sorting, so ["a","b"] and ["b","a"] produce different parameter values.
            result.Add(new KeyValuePair<string, string>(
                "sys.contentType.sys.id[in]",
                string.Join(',', ContentTypes)));
        }

        if (!SysIds.IsDefaultOrEmpty)
        {
            result.Add(new KeyValuePair<string, string>("sys.id[in]", string.Join(',', SysIds)));
        }

        if (UpdatedAtMost is not null)
        {
            result.Add(new KeyValuePair<string, string>("sys.updatedAt[lte]", UpdatedAtMost));
        }

        if (!ExcludedIds.IsDefaultOrEmpty)
        {
            result.Add(new KeyValuePair<string, string>("sys.id[nin]", string.Join(',', ExcludedIds)));
        }

        // Filters are emitted in the order they were added through Where, so two queries with the
        // same filters added in a different order produce different lists.
        foreach (ContentfulFieldFilter filter in Filters)
        {
            result.Add(filter.Parameter());
        }

        if (LinksToEntry is not null)
        {
            result.Add(new KeyValuePair<string, string>("links_to_entry", LinksToEntry));
        }

        if (LinksToAsset is not null)
        {
            result.Add(new KeyValuePair<string, string>("links_to_asset", LinksToAsset));
        }

        if (MimetypeGroup is not null)
        {
            result.Add(new KeyValuePair<string, string>("mimetype_group", MimetypeGroup));
        }

        // A whitespace-only Text is skipped here and also doesn't count toward IsScoped, so the
        // two checks agree.
        if (!string.IsNullOrWhiteSpace(Text))
        {
            result.Add(new KeyValuePair<string, string>("query", Text));
        }

        // Archived items are always excluded, on every query.
        result.Add(new KeyValuePair<string, string>("sys.archivedAt[exists]", "false"));

        if (!Select.IsDefaultOrEmpty)
        {
            result.Add(new KeyValuePair<string, string>("select", string.Join(',', Select)));
        }

        if (!Order.IsDefaultOrEmpty)
        {
            result.Add(new KeyValuePair<string, string>(
                "order",
                string.Join(',', Order.Select(order => order.ToString()))));
        }

        // An override replaces the stored Limit for this list only; the query itself keeps its
        // value. Invariant culture keeps the digits stable regardless of the machine's locale.
        result.Add(new KeyValuePair<string, string>("limit", (limit ?? Limit).ToString(CultureInfo.InvariantCulture)));

        // An explicit skip override of zero is treated like the default and omitted, just as a
        // negative one is; only a positive value ever produces a skip pair.
        int skipToUse = skip ?? Skip;
        if (skipToUse > 0)
        {
            result.Add(new KeyValuePair<string, string>("skip", skipToUse.ToString(CultureInfo.InvariantCulture)));
        }

        return result;
    }

    /// <summary>
    ///     <see cref="Parameters"/> for a cursor walk: the skip dropped, and a <c>cursor</c> flag
    ///     sent just before the limit.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> CursorParameters()
    {
        // Parameters() is called with no overrides, so the skip and limit come from this query;
        // the skip pair is removed because the cursor is what advances the walk.
        List<KeyValuePair<string, string>> result = [.. Parameters().Where(pair => pair.Key != "skip")];
        // Parameters() always appends a limit pair, so FindIndex never returns -1 here; the cursor
        // flag therefore always lands directly before the limit, e.g. "…select, order, cursor,
        // limit".
        result.Insert(
            result.FindIndex(pair => pair.Key == "limit"),
            new KeyValuePair<string, string>("cursor", "true"));
        return result;
    }

    /// <summary>
    /// The string is built from Parameters(), so it follows the same canonical order. Values are
    /// not URL-escaped here.
    /// </summary>
    public override string ToString() =>
        CollectionName + "?" + string.Join(
            '&',
            Parameters().Select(pair => pair.Key + "=" + pair.Value));
}

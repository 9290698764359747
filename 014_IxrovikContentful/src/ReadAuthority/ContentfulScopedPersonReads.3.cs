using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

internal sealed partial class ContentfulScopedPersonReads
{
    /// <summary>Lists one page of the queries built from this request's model, under the fetch gate, with a continuation
    /// bound to those queries by their digest.</summary>
    internal async Task<ContentfulListingAnswer> ListAsync(Func<ContentfulModel,IReadOnlyList<ContentfulQuery>> build,
        ContentfulListingPaging paging, int size, string? continuation, int skip = 0, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(build);
        // A released view is refused before it waits on the gate.
        if (Volatile.Read(in _released) != 0) throw new ObjectDisposedException(nameof(ContentfulAuthorizedContentRegistration),
            "The request-scoped authorized Contentful view has been released.");
        await _fetch.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        Interlocked.Exchange(ref _started, 1);
        await ProveAsync(cancellationToken).ConfigureAwait(false);
        // The model is loaded once, under the fetch gate. The volatile write lets ModelAsync read
        // it without taking the gate.
        if (_model is null) Volatile.Write(ref _model, await _reader.ModelAsync(_keyed, cancellationToken).ConfigureAwait(false));
        var queries = build(_model!);
        var digest = Digest(queries, paging);
        var position = Position.Parse(continuation, digest, queries.Count, paging, skip, _reader.Options.MaximumSkip);
        if (position is null || queries.Count == 0)
        {
            // No queries means an empty, finished list with total 0. An unparsable continuation
            // answers empty, flagged the same way as a refused one.
            return new ContentfulListingAnswer(Array.Empty<ContentfulListedItem>(), queries.Count == 0 ? 0 : null, null,
                position is null && queries.Count > 0, _time.GetUtcNow());
        }
        // Sizes are clamped: 0 or a negative size becomes 1, and anything over ContentPageLimit
        // becomes the limit.
        var size_ = Math.Clamp(size, 1, _reader.Options.ContentPageLimit);
        // Cursor paging always starts its query at skip 0. The position advances only through the
        // service's next token.
        var query = queries[position.Segment].Page(size_, paging == ContentfulListingPaging.Offset ? position.Skip : 0);
        var address = paging == ContentfulListingPaging.Cursor
            ? position.Next is null ? "cursor|" + query : "next|" + position.Next
            : "page|" + query;
        var page = await PageOnceAsync(query, paging, position, address, cancellationToken).ConfigureAwait(false);
        var items = new List<ContentfulListedItem>(page.Items.Count);
        foreach (var (document, readUtc) in page.Items)
        {
            var sysId = Text(document["sys"]?["id"]);
            // Documents with no sys id cannot be keyed, so they are dropped from the listing.
            if (sysId is null || sysId.Length == 0) continue;
            var id = query.Collection == ContentfulResourceKind.Entry ? ContentfulIds.Entry(sysId) : ContentfulIds.Asset(sysId);
            Take(query.Collection, sysId, document, readUtc, false);
            bool admitted;
            // Only items admitted into the held set after Take are listed. Anything withheld is
            // silently skipped.
            lock (_gate) admitted = _held.ContainsKey(id);
            if (admitted) items.Add(new ContentfulListedItem(query.Collection, sysId, id, document));
        }
        // Another page exists only through a reading this one can name: the service's next token or a skip within the
        // bounded experience window. Without either, absence is fact for this source and arrangement — the next segment's
        // first page, or genuine end of the list.
        string? nextToken = null;
        var plusRefused = false;
        if (paging == ContentfulListingPaging.Cursor)
        {
            nextToken = page.Next is not null ? Spell(digest, position.Segment, "c" + Encode(page.Next))
                : position.Segment + 1 < queries.Count ? Spell(digest, position.Segment + 1, "c") : null;
        }
        else
        {
            var consumed = position.Skip + page.IndexCount;
            if (page.IndexCount > 0 && page.Total is { } unified && consumed < unified)
            {
                // For example, skip 100 plus 25 indexed rows gives 125. If the total is 300, the
                // next token is "s125", but only while 125 is within MaximumSkip. Beyond that, the
                // listing stops and is flagged as refused.
                if (consumed <= _reader.Options.MaximumSkip) nextToken = Spell(digest, position.Segment, "s" + consumed.ToString(CultureInfo.InvariantCulture));
                else plusRefused = true;
            }
            // Moves to the next segment only when this segment is exhausted and was not refused. A
            // refused segment must not silently jump ahead.
            if (nextToken is null && !plusRefused && position.Segment + 1 < queries.Count) nextToken = Spell(digest, position.Segment + 1, "s0");
        }
        // A total is reported only for page paging over a single query. With several segments, one
        // segment's total is not the list's.
        return new ContentfulListingAnswer(items, paging == ContentfulListingPaging.Offset && queries.Count == 1 ? page.Total : null, nextToken, plusRefused, page.AsOf);
        }
        finally { _fetch.Release(); }
    }

    /// <summary>One listing page: this request's kept copy when the host already holds it, else a read shared with
    /// concurrent callers for the same address. A caller that joined another's read gets a copy; a join that failed before
    /// the read began is retried once on its own.</summary>
    private async Task<ListedPage> PageOnceAsync(ContentfulQuery query, ContentfulListingPaging paging, Position position,
        string address, CancellationToken cancellationToken)
    {
        var copy = KeptPage(address, query.Collection);
        if (copy is not null) return copy; // this request already read that page — no contact
        var started = false;
        try
        {
            var page = await _host.Items.SharePageReadAsync(_keyed.CacheKey, address, async () =>
            {
                // From here on a failure belongs to a real service call. The catch below must not
                // reissue it.
                started = true; // once admitted the underlying contentful call has begun: its refusal surfaces, never reissued
                var again = KeptPage(address, query.Collection);
                // The shared read ignores this caller's token. Otherwise one caller cancelling
                // would fail every other caller joined to the same address.
                return again ?? await ReadPageAsync(query, paging, position, address, CancellationToken.None).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // Only the caller whose own delegate ran gets the page as read. A caller that joined
            // another's read gets a deep copy, so no two requests mutate the same JSON nodes.
            return started ? page : CopyOf(page);
        }
        catch (Exception error) when (!started && error is not OperationCanceledException)
        {
            // A concurrent reader may have memoized the page in the meantime. Prefer that copy to
            // a new service call.
            var copyAgain = KeptPage(address, query.Collection);
            return copyAgain ?? await ReadPageAsync(query, paging, position, address, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>A copy with no shared nodes and no shared collection.</summary>
    private static ListedPage CopyOf(ListedPage page) => page with
    {
        Items = page.Items.Select(item => (((JsonObject)item.Item1.DeepClone()), item.Item2)).ToList()
    };

    /// <summary>This request's kept copy of <paramref name="address"/> agreeing with the host's memo: every item present
    /// and of the query's collection, each a copy.</summary>
    private ListedPage? KeptPage(string address, ContentfulResourceKind collection)
    {
        var cached = _host.Items.TryGetPage(_keyed.CacheKey, address);
        if (cached is null) return null;
        var items = new List<(JsonObject, DateTimeOffset)>(cached.Rows.Count);
        foreach (var (kind, id) in cached.Rows)
        {
            // A memo row of another collection means the address collided across collections.
            // Returning null forces a fresh read rather than serving mixed kinds.
            if (kind != collection) return null; // cross-collection collision within one address: redo rather than cap
            var item = _host.Items.TryGet(_keyed.CacheKey, kind, id);
            // A missing or not-found item makes the whole memoized page unusable, so the page is
            // read again.
            if (item is not { Found: true, Document: { } document }) return null;
            items.Add(((JsonObject)document.DeepClone(), item.ReadUtc));
        }
        return new ListedPage(items, cached.Total, cached.IndexCount, cached.Next, cached.AsOf);
    }

    private async Task<ListedPage> ReadPageAsync(ContentfulQuery query, ContentfulListingPaging paging,
        Position position, string address, CancellationToken cancellationToken)
    {
        ContentfulIndexPage page;
        if (paging == ContentfulListingPaging.Cursor)
        {
            page = position.Next is { } next ? await _reader.ContinueAsync(_keyed, query, next, cancellationToken).ConfigureAwait(false)
                : await _reader.CursorAsync(_keyed, query, cancellationToken).ConfigureAwait(false);
        }
        else page = await _reader.PageAsync(_keyed, query, cancellationToken).ConfigureAwait(false);
        // Each item is memoized whole, then the page itself, shared with any concurrent caller keyed the same.
        var memoIds = new List<(ContentfulResourceKind Kind,string Id)>(page.Items.Count);
        foreach (var document in page.Items)
        {
            var id = Text(document["sys"]?["id"]);
            // Same skip rule as ListAsync, so memo rows and listed items agree.
            if (id is null || id.Length == 0) continue;
            _host.Items.Put(_keyed.CacheKey, new ContentfulCachedItem(query.Collection,id,true,document,ContentfulPersonItemCache.VersionOf(document),page.ReadUtc));
            memoIds.Add((query.Collection,id));
        }
        _host.Items.PutPage(_keyed.CacheKey, new ContentfulCachedPage(address, memoIds, page.Total, page.Skip, page.Limit, page.IndexCount, page.Next, page.ReadUtc, page.AsOf));
        return new ListedPage(page.Items.Select(document => (document, page.ReadUtc)).ToList(), page.Total, page.IndexCount, page.Next, page.AsOf);
    }

    internal Task<ContentfulListingAnswer> ListEntriesAsync(ContentfulEntryListing listing, ContentfulListingPaging paging, int size,
        string? continuation, int skip = 0, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(listing);
        return ListAsync(model => EntryQueries(model, listing), paging, size, continuation, skip, cancellationToken);
    }

    /// <summary>The asset-source listing policy: a kind outside the known list answers an empty, finished set; otherwise one
    /// asset query, narrowed by kind and text and ordered by update time.</summary>
    internal Task<ContentfulListingAnswer> ListAssetsAsync(ContentfulAssetListingSpec listing, ContentfulListingPaging paging, int size,
        string? continuation, int skip = 0, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(listing);
        return ListAsync(_ => AssetQueries(listing), paging, size, continuation, skip, cancellationToken);
    }

    /// <summary>Matches the adapter's entry-source policy: a section descendant listing is narrowed to the page types
    /// that carry a link to the parent; anything else fans out across the selected types — or is one query across the
    /// whole model. Ordered by the display field when ordering by name and the type has an orderable one, else by update
    /// time.</summary>
    private IReadOnlyList<ContentfulQuery> EntryQueries(ContentfulModel model, ContentfulEntryListing listing)
    {
        var locale = model.DefaultLocale;
        // Type ids the model doesn't know are dropped here.
        var types = listing.Types is null ? Array.Empty<ContentfulModelType>() : listing.Types.Select(model.Type).OfType<ContentfulModelType>();
        if (listing.ParentSysId is { } parent)
        {
            // A parent listing with no selected types scans every model type for a link to the
            // parent field.
            return (listing.Types is null ? model.Types : types)
                .Where(type => IsPageType(type) && type.Field(_projection.ParentField) is { IsLink: true })
                .Select(type => Scoped(ContentfulQuery.Entries(type.Id).Where(ContentfulFieldFilter.Link(_projection.ParentField, locale, parent)), type, listing.Text, listing, locale))
                .ToList();
        }
        if (listing.Types is null)
        {
            // With no types, a by-name request has no display field to use. It falls back to
            // update time, descending.
            var whole = ContentfulQuery.Entries().OrderBy(UpdatedOrder(listing.ByName || listing.Descending));
            return new[] { (listing.Text is { } t ? whole.Matching(t) : whole).AsListPage() };
        }
        return types.Select(type => Scoped(ContentfulQuery.Entries(type.Id), type, listing.Text, listing, locale)).ToList();
    }

    private static ContentfulQuery Scoped(ContentfulQuery query, ContentfulModelType type, string? text, ContentfulEntryListing listing, string locale)
    {
        if (text is not null) query = query.Matching(text);
        // sys.id breaks ties, so pages stay stable when display values repeat.
        if (listing.ByName && type.DisplayField is { } display && type.Field(display) is { IsOrderable: true } &&
            query.OrderBy(ContentfulOrder.Field(display, locale, listing.Descending), ContentfulOrder.Sys("id")) is var byName) return byName;
        return query.OrderBy(UpdatedOrder(listing.ByName || listing.Descending));
    }

    private static ContentfulOrder[] UpdatedOrder(bool descending) =>
        new[] { ContentfulOrder.Sys("updatedAt", descending), ContentfulOrder.Sys("id") };

    private static IReadOnlyList<ContentfulQuery> AssetQueries(ContentfulAssetListingSpec listing)
    {
        // A kind outside the known list must never match the index by accident: it answers no query at all.
        if (listing.Kind is not null && !ContentfulAssetKinds.IsKind(listing.Kind)) return Array.Empty<ContentfulQuery>();
        var query = ContentfulQuery.Assets();
        if (listing.Kind is { } kind) query = query.OfMimetypeGroup(kind);
        if (listing.Text is { } text) query = query.Matching(text);
        query = query.OrderBy(UpdatedOrder(listing.ByName || listing.Descending));
        // Unscoped asset queries are marked as list pages.
        return new[] { query.IsScoped ? query : query.AsListPage() };
    }

    internal async Task<string?> EntrySysIdAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        await EnsureAsync(new[] { itemId }, cancellationToken).ConfigureAwait(false);
        lock (_gate) return _held.TryGetValue(itemId, out var held) && held.Kind == ContentfulResourceKind.Entry ? held.SysId : null;
    }

    internal void EnsureItems(IReadOnlyCollection<Guid> itemIds)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        bool satisfied;
        // Fast path: nothing is fetched when every id is already classified and the model is held.
        lock (_gate) satisfied = itemIds.All(itemId => IsModelId(itemId) || _held.ContainsKey(itemId) || _withheld.Contains(itemId) || _unknown.Contains(itemId));
        if (satisfied && ModelHeld) return;
        Ensure(itemIds);
    }

    internal async Task<ContentfulModel> ModelAsync(CancellationToken cancellationToken = default)
    {
        var held = Volatile.Read(in _model);
        if (held is not null) return held;
        await FetchAsync(Array.Empty<ContentfulPrefetchTarget>(), Coverage.None, false, cancellationToken).ConfigureAwait(false);
        return Volatile.Read(in _model)!;
    }

    private void Resolved(ContentfulResourceKind kind, string id, JsonObject document, DateTimeOffset readUtc)
    {
        var asOf = readUtc;
        var prior = _host.Items.TryGet(_keyed.CacheKey, kind, id);
        // The resolution is stamped with the older of this read and the memoized item. It never
        // claims to be fresher than what is shared.
        if (prior is { Found: true } && prior.ReadUtc < asOf) asOf = prior.ReadUtc;
        var seen = _host.Items.TryGetResolution(_keyed.CacheKey, kind, id);
        // A shared resolution read at or after asOf wins, so an older document never replaces a
        // newer one.
        if (seen is not null && seen.ReadUtc >= asOf) return; // a document at least this new is already shared
        _host.Items.Resolve(_keyed.CacheKey, new ContentfulTargetResolution(kind, id, true, document, asOf));
    }

    private static string Spell(string digest, int segment, string value)
        => ContinuationPrefix + digest + "." + segment.ToString(CultureInfo.InvariantCulture) + "." + value;

    private static string Digest(IReadOnlyList<ContentfulQuery> queries, ContentfulListingPaging paging)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(paging + "|" + string.Join("|", queries.Select(query => query.Page(1, 0).ToString())))), 0, 6).ToLowerInvariant();

    /// <summary>
    /// URL-safe base64 with no padding, so the service's next token can sit inside a continuation
    /// string.
    /// </summary>
    private static string Encode(string next)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(next)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string? Decode(string value)
    {
        try
        {
            var text = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding that Encode trimmed. For example, a 6-character body gets (4 -
            // 2) % 4 = 2 '=' characters, and an 8-character body gets none.
            text += new string('=', (4 - text.Length % 4) % 4);
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
        catch (FormatException) { return null; }
    }
}

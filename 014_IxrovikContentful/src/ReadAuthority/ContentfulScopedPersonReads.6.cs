using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;
namespace Ixrovik.Contentful.ReadAuthority;

internal sealed partial class ContentfulScopedPersonReads
{
    /// <summary>
    /// A document held by its kind and sys id.
    /// </summary>
    private sealed record Held(ContentfulResourceKind Kind, string SysId, JsonObject Document);

    internal sealed record Target(ContentfulResourceKind Kind, string SysId, Guid ItemId);

    /// <summary>
    /// A transport whose reads are shared through the item cache: reads of
    /// the same address under the same key share one read of the inner
    /// transport.
    /// </summary>
    private sealed class SharedTransport(
        IContentfulScopedReadTransport inner, ContentfulPersonItemCache items, ContentfulReadCacheKey key)
        : IContentfulScopedReadTransport
    {
        /// <summary>
        /// Only ReadAsync goes through the cache; building addresses is passed straight to the
        /// inner transport.
        /// </summary>
        public Uri Address(CmaReadCallContext context, string collection, string? id,
            IReadOnlyList<KeyValuePair<string, string>>? parameters)
            => inner.Address(context, collection, id, parameters);

        public Uri Continuation(CmaReadCallContext context, string next)
            => inner.Continuation(context, next);

        public Task<ContentfulReadAnswer> ReadAsync(CmaReadCallContext context, Uri address,
            CancellationToken cancellationToken = default)
            => items.ShareReadAsync(key, address, () => inner.ReadAsync(context, address, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Counts the transport's network reads, so a read that found its answer
    /// in the item cache can be shown to have made none.
    /// </summary>
    private sealed class CountingTransport(IContentfulScopedReadTransport inner)
        : IContentfulScopedReadTransport
    {
        private int _calls;

        /// <summary>
        /// Volatile read, so a count taken on another thread sees every increment made so far.
        /// </summary>
        public int Calls => Volatile.Read(ref _calls);

        public Uri Address(CmaReadCallContext context, string collection, string? id,
            IReadOnlyList<KeyValuePair<string, string>>? parameters)
            => inner.Address(context, collection, id, parameters);

        public Uri Continuation(CmaReadCallContext context, string next)
            => inner.Continuation(context, next);

        public Task<ContentfulReadAnswer> ReadAsync(CmaReadCallContext context, Uri address,
            CancellationToken cancellationToken = default)
        {
            // Counted before the inner read starts, so a read that fails or is cancelled still
            // counts as one call.
            Interlocked.Increment(ref _calls);
            return inner.ReadAsync(context, address, cancellationToken);
        }
    }
    /// <summary>
    /// One page of listed rows, each with its update time, together with the
    /// total, the index count, the continuation and the time it was read.
    /// </summary>
    private sealed partial record ListedPage(
        IReadOnlyList<(JsonObject Row, DateTimeOffset Updated)> Items,
        int? Total, int IndexCount, string? Next, DateTimeOffset AsOf);

    private ContentfulQuery ChildrenQuery(ContentfulModelType type, string parentField, string? locale,
        IReadOnlyCollection<string> parents) => ContentfulQuery.Entries(type.Id)
        .Where(ContentfulFieldFilter.LinkAny(parentField, locale, parents))
        .Selecting("sys.id", "fields." + parentField)
        .Page(_reader.Options.IdPageLimit, 0);

    private IEnumerable<IReadOnlyList<string>> ParentChunks(ContentfulModelType type, string parentField, string? locale,
        IReadOnlyList<string> parents)
    {
        // This context only builds addresses to measure their length; no read is made with it.
        var probe = new CmaReadCallContext(_keyed);
        var chunk = new List<string>();
        foreach (var id in parents)
        {
            chunk.Add(id);
            var query = ChildrenQuery(type, parentField, locale, chunk);
            // The address is rebuilt for every added id, because its length depends on the ids
            // themselves rather than on their count alone.
            if (chunk.Count <= _reader.Options.MaximumIds
                && _transport.Address(probe, query.CollectionName, null, query.Parameters()).AbsoluteUri.Length
                   <= _reader.Options.MaximumUriLength)
            {
                continue;
            }

            // The id just added pushed the chunk past the id count or the address length, so it is
            // taken back out and starts the next chunk on its own.
            chunk.RemoveAt(chunk.Count - 1);
            if (chunk.Count > 0)
            {
                yield return chunk;
            }

            // A lone id is kept even if its own address would already be too long; it is never
            // dropped.
            chunk = [id];
        }

        if (chunk.Count > 0)
        {
            yield return chunk;
        }
    }

    /// <summary>
    /// Resolves a display path to the page at it by looking up one name per
    /// level below the place already found, starting past any prefix of the
    /// path whose place is already known. An asset's place, a malformed
    /// path, and an unknown or ambiguous name are refused.
    /// </summary>
    internal async Task<PathLookup> ResolvePathAsync(string path, CancellationToken cancellationToken = default)
    {
        var map = new ContentfulOptions { RootName = _projection.RootName };
        var root = ContentfulSpaceSnapshot.ContentRootPath(map);
        var mediaRoot = ContentfulSpaceSnapshot.MediaRootPath(map);
        // The trailing slash is trimmed only past the first character, so a bare "/" stays as it
        // is and cannot become empty.
        var asked = path.Length > 1 ? path.TrimEnd('/') : path;
        if (asked.Equals(mediaRoot, StringComparison.OrdinalIgnoreCase)
            || asked.StartsWith(mediaRoot + "/", StringComparison.OrdinalIgnoreCase))
        {
            return PathLookup.Refused(ContentPathRefusalKind.NotAnAddress,
                $"'{path}' is the place an asset is shown at, not an address: an asset is looked up by its id");
        }

        if (!asked.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
        {
            return PathLookup.Refused(ContentPathRefusalKind.NotAnAddress, $"'{path}' is no page place of this space (a page's place is {root}/{{slug}}/…)");
        }

        var segments = asked[(root.Length + 1)..].Split('/');
        if (segments.Any(segment => segment.Length == 0))
        {
            return PathLookup.Refused(ContentPathRefusalKind.NotAnAddress, $"'{path}' has an empty segment");
        }

        // A path deeper than 33 segments is refused before any read is made.
        if (segments.Length > 33)
        {
            return PathLookup.Refused(ContentPathRefusalKind.NotAnAddress, $"'{path}' is deeper than {33} pages");
        }

        // Loads the model first, so _model is set by the time it is read on the next line.
        await ReadyAsync(cancellationToken).ConfigureAwait(false);
        var model = _model!;
        var locale = model.DefaultLocale;
        // A place already known for the longest of this path's own prefixes
        // lets the walk start past the names already answered.
        var key = _keyed.CacheKey;
        string? current = null;
        var depth = 0;
        // Walks from the full path down to one segment, so the longest known prefix wins; a hit at
        // the full length leaves the level loop with nothing to read.
        for (var length = segments.Length; length > 0; length--)
        {
            var known = _host.Items.TryGetPlace(key, PrefixOf(root, segments, length));
            if (known is not null)
            {
                current = known;
                depth = length;
                break;
            }
        }

        // Starts at the depth already known; depth is zero when no prefix was cached, so the first
        // level is read under the root.
        for (var index = depth; index < segments.Length; index++)
        {
            var segment = segments[index];
            /* One read per type that can hold this level's name: by its
               slug field, or by its display field where it has no slug
               field. A type that cannot be read that way is skipped. */
            var held = await Task.WhenAll(
                (index == 0 ? PageTypes(model) : ChildTypes(model))
                    .Select(type => SegmentQuery(type, index == 0 ? null : current, segment, locale))
                    .OfType<ContentfulQuery>()
                    .ToList()
                    .Select(query => ReadPageAsync(query, cancellationToken))).ConfigureAwait(false);
            // A row read twice is not two matches: distinct sys ids are.
            var found = held
                .SelectMany(answer => answer.Items)
                .Where(row => Text(row["sys"]?["id"]) is { Length: > 0 })
                .GroupBy(row => Text(row["sys"]!["id"]), StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
            // Only used to word the refusals below.
            var parent = index == 0 ? root : PrefixOf(root, segments, index);
            if (found.Count == 0)
            {
                // Nothing found by this name. A path naming a page's blocks
                // is refused as the place a block is shown at.
                if (index == 0 && segments.Length == 3 && segment.Equals("Blocks", StringComparison.OrdinalIgnoreCase))
                {
                    return PathLookup.Refused(ContentPathRefusalKind.NotAnAddress,
                        $"'{path}' is the place a block is shown at, not an address: a block is looked up by its id");
                }

                return PathLookup.Refused(ContentPathRefusalKind.NoItem,
                    $"no page '{segment}' you may read below '{parent}'");
            }

            // Total comes from the server and can exceed the rows returned, because each query
            // asks for at most two rows; a second match in any one type makes the name ambiguous.
            if (found.Count > 1 || held.Any(answer => answer.Total > 1))
            {
                return PathLookup.Refused(ContentPathRefusalKind.Ambiguous,
                    $"'{path}' is ambiguous: more than one page has the slug '{segment}' below '{parent}' — open the page by its id");
            }

            var row = found.Single();
            var sysId = Text(row["sys"]!["id"]);
            // The row is kept in the cache only after this check succeeds, so a page that cannot
            // be shown is never cached or recorded as a place.
            if (!Representable(ContentfulResourceKind.Entry, row))
            {
                return PathLookup.Refused(ContentPathRefusalKind.NoItem,
                    $"the page '{segment}' below '{parent}' cannot be shown");
            }

            // Keep the entry read, and share it and its version through the
            // item cache.
            var now = _time.GetUtcNow();
            // The entry is kept locally and put in the shared item cache under the same key, so
            // later reads can find it without going back over the network.
            Take(ContentfulResourceKind.Entry, sysId, row, now, false);
            _host.Items.Put(key, new ContentfulCachedItem(ContentfulResourceKind.Entry, sysId, true, row,
                ContentfulPersonItemCache.VersionOf(row), now));
            // A page found at the top level, or below a chained page, is
            // chained too.
            lock (_gate)
            {
                var cma = ContentfulIds.Entry(sysId);
                // At the top level every found page is chained; below that, a page is chained only
                // when its parent already is.
                if (index == 0
                    || (current is not null && _chained.Contains(ContentfulIds.Entry(current))))
                {
                    _chained.Add(cma);
                }
            }

            current = sysId;
            // Records each prefix as it is answered, so a later path sharing this prefix starts
            // past it at line 161.
            _host.Items.PutPlace(key, PrefixOf(root, segments, index + 1), sysId);
        }

        // With a non-empty segment list the loop always sets current or returns early, so the null
        // branch covers only the case where current was never set.
        return current is null
            ? PathLookup.Refused(ContentPathRefusalKind.NotAnAddress, $"'{path}' names no page")
            : new PathLookup(ContentfulIds.Entry(current), null);
    }

    /// <summary>
    /// For example, root "/Content" with segments ["a","b","c"] and length 2 gives "/Content/a/b".
    /// </summary>
    private static string PrefixOf(string root, string[] segments, int length)
        => root + "/" + string.Join('/', segments.Take(length));

    /// <summary>
    /// The read a level's name is found by, under its parent; null where the
    /// level cannot be read that way.
    /// </summary>
    private ContentfulQuery? SegmentQuery(ContentfulModelType type, string? parentSysId, string segment, string? locale)
    {
        var parentLink = ParentFieldOf(type);
        var slugField = type.Field(_projection.SlugField);
        var query = ContentfulQuery.Entries(type.Id);
        // At the top level a type with a parent link must have that link unset, so a child page
        // with the same slug is not taken as a top-level page.
        if (parentSysId is null)
        {
            if (parentLink is not null)
            {
                query = query.Where(ContentfulFieldFilter.Absent(parentLink.Id, locale));
            }
        }
        else
        {
            // Below the top level, a type needs both a parent link and a slug field to be matched.
            if (parentLink is null || slugField is null) return null;
            query = query.Where(ContentfulFieldFilter.Link(parentLink.Id, locale, parentSysId));
        }

        // The display field is used only when it is a Symbol, so only a single short text value is
        // compared with the segment.
        query = slugField is not null
            ? query.Where(ContentfulFieldFilter.Equal(slugField.Id, locale, segment))
            : type.DisplayField is { Length: > 0 } display && type.Field(display) is { Type: "Symbol" }
                ? query.Where(ContentfulFieldFilter.Equal(display, locale, segment))
                : null!;
        // Asks for two rows, which is enough to tell one match from several.
        return query?.Page(2, 0);
    }

    private Task ReadyAsync(CancellationToken cancellationToken)
        => FetchAsync([], Coverage.None, false, cancellationToken);

    private List<ContentfulModelType> PageTypes(ContentfulModel model) =>
        model.Types.Where(IsPageType).ToList();

    private List<ContentfulModelType> ChildTypes(ContentfulModel model) =>
        model.Types.Where(type => ContentfulPlacement.ListedUnderPage(type, _projection.SlugField, _projection.HomeTypes, _projection.ParentField))
            .ToList();

    private ContentfulModelField? ParentFieldOf(ContentfulModelType type) =>
        ContentfulPlacement.ParentLinkOf(type, _projection.ParentField);

    private ContentfulModelField? SortFieldOf(ContentfulModelType type) =>
        type.Field(_projection.SortOrderField) is { IsOrderable: true } sort ? sort : null;

    internal static ContentfulQuery EntriesOfTypes(IReadOnlyList<ContentfulModelType> types) => types.Count == 1
                    ? ContentfulQuery.Entries(types[0].Id)
                    : ContentfulQuery.Entries(null).OfTypes(types.Select(type => type.Id));
}

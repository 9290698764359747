/*
 * Lists entries of one or more content types beneath an optional parent and merges them into one
 * page in display-name order, and answers whether listed Pages have children. ListAsync starts one
 * read per type, by offset, by cursor or as a whole read sorted locally. It merges the keyed rows
 * up to the limit, then encodes per-type resumption into the continuation. Each emitted row is
 * recorded through Take and the host item cache before its id is returned. ChildrenOf fills
 * _childrenAnswers through AnswerChildrenAsync, which runs under the _children semaphore and
 * writes under _gate.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>The read authority personalised responses use. It answers listings and child lookups
/// through the scoped reader and retains the bodies it read for the owning response.</summary>
internal sealed partial class ContentfulScopedPersonReads
{
    private async Task<TreePage> ListAsync(
        IReadOnlyList<ContentfulModelType> types,
        string? parentSysId,
        ContentPageRequest page,
        bool rowsChained,
        string? listingLocale,
        CancellationToken cancellationToken)
    {
        // Reads always filter and key rows in the model's default locale; only the merge order
        // follows the requested listing locale.
        var reads = _model;
        var locale = reads.DefaultLocale;
        // A listing sorts by display name in its requested locale, else in the default one.
        var order = new MergeOrder(ContentDisplayNameOrder.For(
            string.IsNullOrWhiteSpace(listingLocale) ? locale : listingLocale));
        // Decodes per-type offsets, cursors, whole flags and totals from the request's
        // continuation; its arrays are indexed in the same order as types.
        var state = ContentfulScopedPersonReads.ContinuationState.Read(
            types, parentSysId, page.Continuation);
        // The page size is capped by the reader's page limit, so a request for 500 rows with a
        // limit of 100 reads and merges at most 100.
        var limit = Math.Min(page.Size, _reader.Options.ContentPageLimit);
        var answers = new Task<ContentfulIndexPage?>[types.Count];
        for (var index = 0; index < types.Count; index++)
        {
            var skip = state.Offsets[index];
            var cursor = state.Cursors[index];
            // A cursor source resumes its cursor. A negative offset marks a finished source, and a
            // server-paged offset beyond MaximumSkip cannot be reached; both yield a null page. A
            // whole source is re-read from 0 because its stored offset is applied after the local
            // sort.
            answers[index] = cursor is not null
                ? ReadCursorAsync(types[index], parentSysId, locale, limit, cursor, cancellationToken)
                : skip < 0 || !state.Whole[index] && skip > _reader.Options.MaximumSkip
                    ? Task.FromResult<ContentfulIndexPage?>(null)
                    : ReadListingAsync(types[index], parentSysId, locale, limit,
                        state.Whole[index] ? 0 : skip, order, cancellationToken);
        }

        var pages = await Task.WhenAll(answers).ConfigureAwait(false);
        var lists = new IReadOnlyList<(JsonObject Row, MergeKey Key)>[types.Count];
        var skips = new int[types.Count];
        var whole = new bool[types.Count];
        var active = new bool[types.Count];
        for (var index = 0; index < types.Count; index++)
        {
            // A type with no page contributes an empty list and stays inactive, so it neither
            // supplies rows nor stops the merge.
            if (pages[index] is not { } answer)
            {
                lists[index] = Array.Empty<(JsonObject, MergeKey)>();
                continue;
            }

            var type = types[index];
            if (state.Cursors[index] is { } resumed)
            {
                // Rows from the same cursor page that earlier requests already emitted are dropped
                // by their Taken count; the source stays active only while a next link exists.
                lists[index] = Keyed(type, answer.Items.Skip(resumed.Taken), locale);
                active[index] = answer.Next is not null;
                continue;
            }

            // A source that fit completely in this read is sorted locally by the merge order and
            // its stored offset is skipped. For example, with a stored offset of 30 and 45 rows,
            // 15 remain, ordered exactly as the merge compares them.
            if ((state.Whole[index] || state.Offsets[index] == 0) && Complete(answer, limit))
            {
                whole[index] = true;
                skips[index] = state.Whole[index] ? state.Offsets[index] : 0;
                lists[index] = Keyed(type, answer.Items, locale).OrderBy(
                    row => row.Key, order).Skip(skips[index]).ToList();
                continue;
            }

            // A server-paged source is active while rows exist past this page: by its total when
            // known, else when the page came back full.
            skips[index] = state.Whole[index] ? 0 : state.Offsets[index];
            lists[index] = Keyed(type, answer.Items, locale);
            active[index] = answer.Total is { } answerTotal
                ? skips[index] + answer.Items.Count < answerTotal
                : answer.IndexCount >= limit;
        }

        // List fields are unordered; a page drawn from the first types in list order would hide
        // later types below the limit. Merge across them at the edge, sorted as one listing.
        var cursors = new int[types.Count];
        var rows = new List<JsonObject>();
        var children = new List<List<string>>();
        for (var index = 0; index < types.Count; index++)
        {
            children.Add(new List<string>());
        }

        // Each step emits the smallest head key across sources; Compare must be below zero to
        // replace the pick, so ties go to the earlier type.
        while (rows.Count < limit)
        {
            var pick = -1;
            MergeKey? pickKey = null;
            var truncated = false;
            for (var index = 0; index < types.Count; index++)
            {
                if (cursors[index] >= lists[index].Count)
                {
                    // An active source that has emitted its buffered rows may still hold rows that
                    // order before the other heads, so the merge stops rather than emit out of
                    // order. An active source that returned no rows does not stop it.
                    truncated |= active[index] && lists[index].Count > 0;
                    continue;
                }

                var head = lists[index][cursors[index]].Key;
                if (pickKey is null || order.Compare(head, pickKey) < 0)
                {
                    pick = index;
                    pickKey = head;
                }
            }

            if (pick < 0 || truncated)
            {
                break;
            }

            var row = lists[pick][cursors[pick]].Row;
            rows.Add(row);
            // The sys ids taken from each source are kept so that a later switch to cursor mode
            // can exclude them.
            if (Text(row["sys"]?["id"]) is { Length: > 0 } taken)
            {
                children[pick].Add(taken);
            }

            cursors[pick]++;
        }

        // Every source read through its own continuation leaves no evidence for the
        // aggregate total, so no total is reported while any such source takes part.
        var values = new long?[types.Count];
        var more = new bool[types.Count];
        var cursored = new ContentfulScopedPersonReads.CursorState?[types.Count];
        var cursorAdvanced = new int[types.Count];
        var cursorSource = false;
        var requests = false;
        for (var index = 0; index < types.Count; index++)
        {
            values[index] = state.Totals[index];
            if (state.Cursors[index] is { } cursor)
            {
                cursorSource = true;
                values[index] = null;
                // used counts this cursor page's rows consumed across requests. While some remain,
                // the same cursor is kept with the new Taken; once all are used the next link
                // starts a fresh cursor; with neither, the source ends with -1.
                var used = cursor.Taken + cursors[index];
                if (used < pages[index]!.Items.Count)
                {
                    cursored[index] = cursor with { Taken = used };
                }
                else if (pages[index]!.Next is { } next)
                {
                    cursored[index] = new ContentfulScopedPersonReads.CursorState(0, next, Array.Empty<string>());
                }

                cursorAdvanced[index] = cursored[index] is null ? -1 : 0;
                requests |= cursored[index] is not null;
                continue;
            }

            // A finished source or one with no page gets -1, which the continuation carries as
            // finished.
            if (state.Offsets[index] < 0 || pages[index] is not { } ownedWholePage)
            {
                cursorAdvanced[index] = -1;
                continue;
            }

            values[index] = ownedWholePage.Total;
            var resumption = skips[index] + cursors[index];
            // A whole source resumes at its stored offset plus the rows merged now, and continues
            // only while its sorted buffer still has rows.
            if (whole[index])
            {
                more[index] = cursors[index] < lists[index].Count;
                cursorAdvanced[index] = more[index] ? resumption : -1;
                requests |= cursorAdvanced[index] >= 0;
                continue;
            }

            // With a total, more rows exist when the resumption point is below it; without one,
            // when buffered rows remain or the page came back full.
            var shortfall = ownedWholePage.Total is { } shortfallTotal
                ? resumption < shortfallTotal
                : cursors[index] < lists[index].Count
                  || ownedWholePage.IndexCount >= limit;
            if (shortfall)
            {
                // A first-page source whose total exceeds what skipping can reach switches to a
                // cursor that excludes the ids already emitted. For example, with MaximumSkip
                // 1000, a limit of 100 and a total of 5000, the source continues by cursor if it
                // emitted at most MaximumIds rows.
                if (skips[index] == 0 && ownedWholePage.Total is { } exactTotal
                    && exactTotal > _reader.Options.MaximumSkip + limit
                    && children[index].Count <= _reader.Options.MaximumIds)
                {
                    cursored[index] = new ContentfulScopedPersonReads.CursorState(0, null,
                        children[index]);
                    cursorAdvanced[index] = 0;
                    requests = true;
                    continue;
                }

                // Otherwise the source resumes by offset, unless that offset passes MaximumSkip,
                // in which case it ends.
                cursorAdvanced[index] = resumption <= _reader.Options.MaximumSkip ? resumption : -1;
                requests |= cursorAdvanced[index] >= 0;
                continue;
            }

            cursorAdvanced[index] = -1;
        }

        // A total is reported only when no cursor source took part and every type has a known
        // total, summed across types.
        var total = cursorSource || !values.All(value => value is not null)
            ? (long?)null
            : values.Sum(value => value!.Value);
        var authorised = new List<Guid>(rows.Count);
        foreach (var row in rows)
        {
            // Rows without a sys id or that are not representable are left out of the page, so the
            // ids returned can be fewer than the rows merged.
            if (Text(row["sys"]?["id"]) is not { Length: > 0 } sysId)
            {
                continue;
            }

            var id = ContentfulIds.Entry(sysId);
            if (!Representable(ContentfulResourceKind.Entry, row))
            {
                continue;
            }

            var now = _time.GetUtcNow();
            // Each returned row is recorded through Take and put into the host item cache, stamped
            // with the current time and the row's version.
            Take(ContentfulResourceKind.Entry, sysId, row, now, false);
            _host.Items.Put(_keyed.CacheKey, new ContentfulCachedItem(
                ContentfulResourceKind.Entry, sysId, true, row,
                ContentfulPersonItemCache.VersionOf(row), now));
            lock (_gate)
            {
                // In a chained listing, ids are added to _chained under _gate.
                if (rowsChained)
                {
                    _chained.Add(id);
                }
            }

            authorised.Add(id);
        }

        // A continuation is written only when at least one source can resume; otherwise the page
        // is final.
        var continuation = requests
            ? ContentfulScopedPersonReads.ContinuationState.Write(
                types, parentSysId, cursorAdvanced, values, cursored, more)
            : null;
        var exact = total;
        // On a final page the reported total is raised to the number of ids returned if it was
        // lower, so it never undercounts that page.
        if (exact is not null && continuation is null && exact < authorised.Count)
        {
            exact = authorised.Count;
        }

        return new TreePage(authorised, continuation, exact);
    }

    /// <summary>
    /// A read is complete when it has no next link and its index count reaches the total, or stays
    /// below the limit when there is no total. For example, a total of 40 with 40 indexed rows is
    /// complete.
    /// </summary>
    private static bool Complete(ContentfulIndexPage answer, int limit)
    {
        if (answer.Next is not null)
        {
            return false;
        }

        return answer.Total is { } total
            ? answer.IndexCount >= total
            : answer.IndexCount < limit;
    }

    /// <summary>
    /// Pairs each row with its merge key, materialised so the key is computed once per row.
    /// </summary>
    private List<(JsonObject Row, MergeKey Key)> Keyed(
        ContentfulModelType type,
        IEnumerable<JsonObject> rows,
        string locale) =>
        rows.Select(row => (row, KeyOf(type, row, locale))).ToList();

    /// <summary>
    /// Reads one offset page and, when the page reports queued entry ids, reconciles them before
    /// returning.
    /// </summary>
    private async Task<ContentfulIndexPage?> ReadListingAsync(
        ContentfulModelType type,
        string? parentSysId,
        string locale,
        int limit,
        int skip,
        MergeOrder order,
        CancellationToken cancellationToken)
    {
        var query = ListingQuery(type, parentSysId, locale);
        var page = await ReadPageAsync(
            query.Page(limit, skip), cancellationToken).ConfigureAwait(false);
        return page?.Queued is { Count: > 0 }
            ? await WithQueuedAsync(type, locale, query, page, order, cancellationToken)
                .ConfigureAwait(false)
            : page;
    }

    /// <summary>
    /// Each distinct queued id is read on its own. A found document that still matches the listing
    /// query replaces its row, or is inserted before the first row whose key sorts after it and
    /// appended when none does. Otherwise any existing row for it is removed.
    /// </summary>
    private async Task<ContentfulIndexPage> WithQueuedAsync(
        ContentfulModelType type,
        string locale,
        ContentfulQuery query,
        ContentfulIndexPage page,
        MergeOrder order,
        CancellationToken cancellationToken)
    {
        var rows = page.Items.ToList();
        foreach (var id in page.Queued!.Distinct(StringComparer.Ordinal))
        {
            var answer = await _reader.OneAsync(
                _keyed, ContentfulResourceKind.Entry, id, true, cancellationToken).ConfigureAwait(false);
            var position = rows.FindIndex(row => Text(row["sys"]?["id"]) == id);
            if (answer?.Found is true && answer.Document is { } resolved
                && ContentfulQueryMatch.Matches(resolved, query))
            {
                if (position >= 0)
                {
                    rows[position] = resolved;
                    continue;
                }

                var key = KeyOf(type, resolved, locale);
                var slot = rows.FindIndex(row => order.Compare(
                    KeyOf(type, row, locale), key) > 0);
                if (slot < 0)
                {
                    rows.Add(resolved);
                }
                else
                {
                    rows.Insert(slot, resolved);
                }

                continue;
            }

            if (position >= 0)
            {
                rows.RemoveAt(position);
            }
        }

        return page with { Items = rows };
    }

    /// <summary>
    /// A root listing keeps entries whose parent field is absent, when the type has one; a child
    /// listing keeps entries whose parent field links to parentSysId. Both are ordered by OrderOf.
    /// </summary>
    private ContentfulQuery ListingQuery(
        ContentfulModelType type, string? parentSysId, string locale)
    {
        var query = ContentfulQuery.Entries(type.Id);
        var parent = ParentFieldOf(type);
        if (parentSysId is null)
        {
            if (parent is not null)
            {
                query = query.Where(ContentfulFieldFilter.Absent(parent.Id, locale));
            }
        }
        else
        {
            query = query.Where(ContentfulFieldFilter.Link(parent.Id, locale, parentSysId));
        }

        return query.OrderBy(OrderOf(type, locale));
    }

    /// <summary>
    /// A cursor with a next link continues through that link once ContinuationOf has checked it;
    /// otherwise a new cursor read starts, excluding the ids already emitted.
    /// </summary>
    private async Task<ContentfulIndexPage?> ReadCursorAsync(
        ContentfulModelType type,
        string? parentSysId,
        string locale,
        int limit,
        ContentfulScopedPersonReads.CursorState cursor,
        CancellationToken cancellationToken)
    {
        var query = ListingQuery(type, parentSysId, locale).Page(limit, 0);
        if (cursor.Next is { } next)
        {
            return await _reader.ContinueAsync(
                _keyed, query, ContinuationOf(query, next), cancellationToken).ConfigureAwait(false);
        }

        var excluded = cursor.Excluded.Count > 0 ? query.Without(cursor.Excluded) : query;
        return await _reader.CursorAsync(_keyed, excluded, cancellationToken).ConfigureAwait(false);
    }

    private string ContinuationOf(ContentfulQuery query, string next)
    {
        // The link's query parameters are checked against the listing's own cursor parameters. A
        // link with no '?' has none, so it is rejected for lacking pageNext.
        var marker = next.IndexOf('?');
        var expected = query.CursorParameters().ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var advanced = false;
        foreach (var entry in marker < 0 ? [] : next[(marker + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = entry.IndexOf('=');
            var name = Uri.UnescapeDataString(separator < 0 ? entry : entry[..separator]);
            var value = separator < 0 ? String.Empty : Uri.UnescapeDataString(entry[(separator + 1)..]);
            // A non-empty pageNext is required for the link to count as advancing the listing.
            if (name == "pageNext")
            {
                advanced |= value.Length > 0;
                continue;
            }

            if (name == "sys.id[nin]")
            {
                continue;
            }

            // A returned limit may differ from the query's but may not exceed the reader's page
            // limit; NumberStyles.None accepts digits only, with no sign or whitespace.
            if (name == "limit" && Int32.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var returned)
                && returned <= _reader.Options.ContentPageLimit)
            {
                continue;
            }

            // Any other parameter must be expected and equal by ordinal comparison, or the
            // continuation is rejected.
            if (!expected.TryGetValue(name, out var expectedValue)
                || !StringComparer.Ordinal.Equals(expectedValue, value))
            {
                throw new ArgumentException(
                    "The continuation was not issued by this listing.", "continuation");
            }
        }

        if (!advanced)
        {
            throw new ArgumentException(
                "The continuation was not issued by this listing.", "continuation");
        }

        return next;
    }

    private async Task<ContentfulIndexPage?> ReadPageAsync(
        ContentfulQuery query, CancellationToken cancellationToken)
    {
        return await _reader.PageAsync(_keyed, query, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The sort field, else the name field, else the creation time sets the order; sys id comes
    /// last so equal values still have a fixed order between reads.
    /// </summary>
    private ContentfulOrder[] OrderOf(ContentfulModelType type, string locale)
    {
        if (SortFieldOf(type) is { } sort)
        {
            return
            [
                ContentfulOrder.Field(sort.Id, locale),
                ContentfulOrder.Sys("id")
            ];
        }

        if (NameFieldOf(type) is { } name)
        {
            return
            [
                ContentfulOrder.Field(name.Id, locale),
                ContentfulOrder.Sys("id")
            ];
        }

        return
        [
            ContentfulOrder.Sys("createdAt"),
            ContentfulOrder.Sys("id")
        ];
    }

    /// <summary>
    /// A display field counts as the name field only when it names a field of type Symbol.
    /// </summary>
    private static ContentfulModelField? NameFieldOf(ContentfulModelType type) =>
        type.DisplayField is { Length: > 0 } name && type.Field(name) is { Type: "Symbol" } field
            ? field : null;

    private MergeKey KeyOf(ContentfulModelType type, JsonObject row, string locale)
    {
        var name = type.DisplayField;
        var sort = SortFieldOf(type);
        // Rows without a numeric sort value take positive infinity, so they follow every numbered
        // row of the same merge.
        var primary = sort is not null
            && row["fields"]?[sort.Id]?[locale] is JsonValue value
            && value.TryGetValue<double>(out var number)
                ? number
                : Double.PositiveInfinity;
        // The key compares the sort number, then the display name in the given locale, then the
        // sys id, which is empty when absent.
        return new MergeKey(primary, ContentfulPagePlaces.NameOf(row, name, _projection, locale),
            Text(row["sys"]?["id"]) ?? String.Empty);
    }

    private static void ValidateEmptyContinuation(ContentPageRequest page)
    {
        // Listings that never issue a continuation accept only a first-page request.
        if (!page.IsFirst)
        {
            throw new ArgumentException(
                "This listing issued no continuation.", nameof(page));
        }
    }

    /// <summary>Answer whether a listed Page has Entries beneath it, from one bounded lookup per
    /// chunk of listed rows rather than one query per row. A chunk whose page holds its complete hit
    /// count proves every parent without a hit childless; otherwise such parents stay unknown.</summary>
    internal ContentHasChildren ChildrenOf(IReadOnlyList<Guid> pageRows, Guid row)
    {
        // A recorded answer is returned at once; otherwise the whole page of rows is answered in
        // one batch through Run, and a row still without an answer reads as Unknown.
        if (ChildrenAnswerOf(row) is { } decided)
        {
            return decided;
        }

        Run(async () =>
        {
            await AnswerChildrenAsync(pageRows, CancellationToken.None).ConfigureAwait(false);
            return 0;
        });
        return ChildrenAnswerOf(row) ?? ContentHasChildren.Unknown;
    }

    private async Task AnswerChildrenAsync(
        IReadOnlyList<Guid> rows, CancellationToken cancellationToken)
    {
        // The semaphore lets one batch answer at a time and is released in the finally block, even
        // when a read fails.
        await _children.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ReadyAsync(cancellationToken).ConfigureAwait(false);
            var reads = _model;
            var locale = reads.DefaultLocale;
            // A row's children are only those allowed under its model's parentPageField, so only
            // types that field actually applies to can answer; the rest never match the query.
            var open = new List<(Guid Row, string SysId)>();
            lock (_gate)
            {
                foreach (var row in rows.Distinct())
                {
                    // Rows answered by an earlier batch and repeated ids are skipped, so each row
                    // is looked up at most once.
                    if (_childrenAnswers.ContainsKey(row))
                    {
                        continue;
                    }

                    // Only a held Entry of a page type can have child Pages.
                    if (!_held.TryGetValue(row, out var held)
                        || held.Kind != ContentfulResourceKind.Entry
                        || TypeOf(held.Document) is not { } typeId
                        || reads.Type(typeId) is not { } pageType
                        || !IsPageType(pageType))
                    {
                        // Rows that are not held Entries of a page type are answered None at once,
                        // without a query.
                        _childrenAnswers[row] = ContentHasChildren.None;
                        continue;
                    }

                    open.Add((row, held.SysId));
                }
            }

            if (open.Count == 0)
            {
                return;
            }

            // Every open parent starts as None and is changed only by the lookups below.
            var answers = open.ToDictionary(
                row => row.SysId, _ => ContentHasChildren.None, StringComparer.Ordinal);
            foreach (var entryType in ChildTypes(reads))
            {
                var parent = ParentFieldOf(entryType);
                // Each child type with a parent field is queried in chunks of parent sys ids, one
                // lookup per chunk rather than one per row.
                foreach (var chunk in ParentChunks(
                    entryType, parent.Id, locale, open.Select(row => row.SysId).ToList()))
                {
                    var query = ChildrenQuery(entryType, parent.Id, locale, chunk);
                    var page = await ReadPageAsync(query, cancellationToken).ConfigureAwait(false);
                    // When the page holds the complete hit count, every parent without a hit is
                    // proven childless; otherwise it stays unknown unless another type found one.
                    var hits = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var child in page.Items)
                    {
                        if (Text(child["fields"]?[parent.Id]?[locale]?["sys"]?["id"])
                            is { } linked)
                        {
                            hits.Add(linked);
                        }
                    }

                    // The page is exact when its total is no greater than its indexed count, so a
                    // missing hit proves no children of this type.
                    var exact = page.Total is { } total && total <= page.IndexCount;
                    foreach (var id in chunk)
                    {
                        // Some always wins: an inexact chunk downgrades None to Unknown but never
                        // replaces Some. If one type's chunk is inexact and another's has a hit,
                        // the answer is Some in either order.
                        if (hits.Contains(id))
                        {
                            answers[id] = ContentHasChildren.Some;
                        }
                        else if (!exact && answers[id] != ContentHasChildren.Some)
                        {
                            answers[id] = ContentHasChildren.Unknown;
                        }
                    }
                }
            }

            lock (_gate)
            {
                foreach (var row in open)
                {
                    // Answers are published under _gate, where ChildrenAnswerOf can see them.
                    _childrenAnswers[row.Row] = answers[row.SysId];
                }
            }
        }
        finally
        {
            _children.Release();
        }
    }
}

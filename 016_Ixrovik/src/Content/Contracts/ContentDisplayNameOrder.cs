using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace Ixrovik.Content.Contracts
{
    // The order content is shown in: locale-aware, ignoring case, with ordinal
    // comparison only where the culture says two names are peers -- so no
    // consumer ever reads the same listing into two different orders. The
    // locale decides the collation natural language users expect: "Äpple"
    // sorts after the z's in a Swedish listing and with the A's in the default
    // one. A locale with no culture of its own falls back to its language,
    // then to invariant order.
    public sealed class ContentDisplayNameOrder : IComparer<string?>
    {
        /// <summary>
        /// One comparer per trimmed locale, case-insensitive, so "sv-SE" and " SV-se " share one
        /// cached instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ContentDisplayNameOrder> Orders =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly CompareInfo _compare;

        private ContentDisplayNameOrder(CultureInfo culture)
        {
            Culture = culture;
            _compare = culture.CompareInfo;
        }

        public CultureInfo Culture { get; }

        // One order per locale, cached; a blank locale is the invariant order.
        public static ContentDisplayNameOrder For(string locale)
        {
            return Orders.GetOrAdd(
                string.IsNullOrWhiteSpace(locale) ? string.Empty : locale.Trim(),
                key => new ContentDisplayNameOrder(CultureOf(key)));
        }

        /// <summary>
        /// Nulls sort last, and two references to the same string return 0 before any collation is
        /// done.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return 1;
            }

            if (y is null)
            {
                return -1;
            }

            var collated = _compare.Compare(x, y, CompareOptions.IgnoreCase);
            // Names the culture calls equal are still different names: the
            // ordinal tie keeps the order total, and a merged listing stable.
            return collated == 0 ? string.CompareOrdinal(x, y) : collated;
        }

        // The locale's culture, else its language's, else invariant.
        private static CultureInfo CultureOf(string locale)
        {
            if (locale.Length == 0)
            {
                return CultureInfo.InvariantCulture;
            }

            // For "sv-XX", tries "sv-XX" first and then "sv". An empty language part is skipped.
            foreach (var name in new[] { locale, LanguageOf(locale) })
            {
                if (name.Length == 0)
                {
                    continue;
                }

                try
                {
                    return CultureInfo.GetCultureInfo(name);
                }
                catch (CultureNotFoundException)
                {
                    // Try the broader name.
                }
            }

            return CultureInfo.InvariantCulture;
        }

        private static string LanguageOf(string locale)
        {
            var separator = locale.IndexOfAny(new[] { '-', '_' });
            // A separator at index 0 gives no language, so "-SE" goes straight to the invariant
            // culture.
            return separator < 1 ? string.Empty : locale.Substring(0, separator);
        }
    }

    // One page of a reference listing: how large, from where. Page sizes are
    // the consumer's call; the bound is only there so a limit too large to
    // say is refused rather than silently clipped. A zero limit is "count
    // only", with no rows.
    public sealed class ContentLinkPageRequest
    {
        public const int MaxLimit = 1000;

        public ContentLinkPageRequest(int limit, string? continuation = null)
        {
            // 0 through 1000 are accepted; 1001 throws rather than being clamped to the maximum.
            if (limit < 0 || limit > MaxLimit)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(limit), limit,
                    "A page asks for 0 (the count only) to " + MaxLimit + " items.");
            }

            // A whitespace-only continuation is rejected, so the only way to ask for the first
            // page is null.
            if (continuation != null && continuation.Trim().Length == 0)
            {
                throw new ArgumentException(
                    "A continuation is a token a previous answer issued, or null for the first page.",
                    nameof(continuation));
            }

            Limit = limit;
            Continuation = continuation;
        }

        public int Limit { get; }

        public string? Continuation { get; }

        public bool IsCountOnly => Limit == 0;

        // The first page a search will show: rows asked for, and no position
        // in them yet.
        public static ContentLinkPageRequest First(int limit) => new(limit: limit);

        // The page after the one an answer was the last of; throws when the
        // answer said there is no page after it (Continuation is null).
        // Pagination is a fold a presenter runs -- Next until the answer says
        // no more -- and the fold is only correct if every page keeps the
        // limit the presentation chose, which is what this does.
        public ContentLinkPageRequest Next(ContentLinkAnswer answer)
        {
            if (answer == null)
            {
                throw new ArgumentNullException(nameof(answer));
            }

            if (answer.Continuation == null)
            {
                throw new InvalidOperationException(
                    "The answer was the last page; there is no page after it.");
            }

            // Going on after a count-only request asks for pages of 1, because a limit of 0 would
            // never return rows.
            return new ContentLinkPageRequest(
                Limit == 0 ? 1 : Limit, answer.Continuation);
        }

        public override string ToString() =>
            "limit=" + Limit.ToString(CultureInfo.InvariantCulture)
            + (Continuation == null ? string.Empty : " after " + Continuation);

        /// <summary>
        /// A shared instance, which is fine because a request cannot change once built.
        /// </summary>
        public static ContentLinkPageRequest CountOnly { get; } = new(limit: 0);
    }

    // One page of answer as a consumer receives it. Rows are whatever shape
    // the store's answer request asked for; the rest is the answer's own
    // standing (data.md semantic 4): how complete, how far behind, so
    // "empty" stops being the one answer that means too many things.
    public sealed class ContentLinkAnswer
    {
        // An answer's as-of says how current the data it read was, which a
        // store knows and a caller takes on trust.
        public ContentLinkAnswer(
            IReadOnlyList<ContentLinkRow> rows,
            ContentLinkCompleteness completeness,
            DateTimeOffset asOf,
            DateTimeOffset readAt,
            int? total = null,
            string? continuation = null)
        {
            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            if (!Enum.IsDefined(typeof(ContentLinkCompleteness), completeness))
            {
                throw new ArgumentOutOfRangeException(nameof(completeness));
            }

            // AsOf may not be later than ReadAt, so Lag is never negative. Both are stored in UTC,
            // so IsCurrent compares instants.
            if (asOf > readAt)
            {
                throw new ArgumentException(
                    "An answer's data cannot be newer than the read that answered it.",
                    nameof(asOf));
            }

            if (total is < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(total), total, "A count is never negative.");
            }

            if (continuation != null && continuation.Trim().Length == 0)
            {
                throw new ArgumentException(
                    "A continuation is a token or null (the last page).", nameof(continuation));
            }

            // Rows are copied into a new array, so the answer does not change if the caller later
            // changes its list.
            var copied = new ContentLinkRow[rows.Count];
            for (var i = 0; i < rows.Count; i++)
            {
                copied[i] = rows[i] ?? throw new ArgumentException("An answer holds no null row.", nameof(rows));
            }

            Rows = Array.AsReadOnly(copied);
            Completeness = completeness;
            AsOf = asOf.ToUniversalTime();
            ReadAt = readAt.ToUniversalTime();
            Total = total;
            Continuation = continuation;
        }

        public IReadOnlyList<ContentLinkRow> Rows { get; }

        public ContentLinkCompleteness Completeness { get; }

        public DateTimeOffset AsOf { get; }

        public DateTimeOffset ReadAt { get; }

        // How many rows there are, where the store knows the number. Null
        // where it does not. ContentLinkPaging offers ItemCount over rows
        // already in memory.
        public int? Total { get; }

        // The opaque position of the last row of this page, or null when
        // this is the last page. Never an offset callers do arithmetic on.
        public string? Continuation { get; }

        public bool IsLastPage => Continuation == null;

        public bool IsCurrent => AsOf == ReadAt;

        public TimeSpan Lag => ReadAt - AsOf;

        // "Last page" is the fold's end condition for a presenter, never a
        // conclusion about the data on its own.
        public bool ListsEveryReference =>
            Completeness == ContentLinkCompleteness.Complete && IsLastPage;

        public bool ListsEveryReferenceNow => ListsEveryReference && IsCurrent;

        // Only a complete answer that was a whole last page may say it
        // saw no references; a list of unknown completeness carrying no rows
        // is never an answer that there are none. A known total of zero is
        // exactly as complete as an empty last page: the index counted every
        // reference and found none.
        public bool StatesNoReferences =>
            Completeness == ContentLinkCompleteness.Complete
            && (Total == 0 || (Rows.Count == 0 && IsLastPage));

        public bool StatesNoReferencesNow => StatesNoReferences && IsCurrent;
    }

    // Folding a candidate row list into the pages a consumer is given: the
    // "given" end of a continuation token.
    public static class ContentLinkPaging
    {
        private const string OffsetPrefix = "o";

        // Pages the listing: the rows of groups Offset..Offset+limit-1 (each
        // other-end item's whole group), Total the number of all groups, and a
        // continuation when more remain. A count-only request answers no
        // rows; the continuation then offers the first page proper.
        //
        // pageSize is the store's own page bound; a page holds no more
        // groups than that.
        public static ContentLinkAnswer Page(
            IReadOnlyList<ContentLinkRow> rows,
            ContentLinkDirection direction,
            ContentLinkPageRequest page,
            ContentLinkCompleteness completeness,
            DateTimeOffset asOf,
            DateTimeOffset readAt,
            int? pageSize = null)
        {
            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            if (pageSize is < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(pageSize), pageSize, "A store's page holds at least one item.");
            }

            var groups = GroupByOtherEnd(rows, direction);
            // An offset past the number of groups is pulled back to the end, which gives an empty
            // last page instead of an error.
            var offset = ContentListings.OffsetOf(page.Continuation, OffsetPrefix);
            if (offset > groups.Count)
            {
                offset = groups.Count; // past the end: the last answer stands
            }

            // Without a pageSize the limit is capped by MaxLimit. For example, limit 50 with
            // pageSize 20 takes 20 groups.
            var take = page.IsCountOnly ? 0 : Math.Min(page.Limit, pageSize ?? ContentLinkPageRequest.MaxLimit);
            var end = Math.Min(groups.Count, offset + take);

            var pageRows = new List<ContentLinkRow>();
            for (var i = offset; i < end; i++)
            {
                // Rows are paged by whole group, so a page can hold more rows than the limit: 2
                // groups of 3 rows give 6 rows.
                pageRows.AddRange(groups[i]);
            }

            return new ContentLinkAnswer(
                pageRows, completeness, asOf, readAt, groups.Count,
                end < groups.Count ? ContentListings.OffsetContinuation(OffsetPrefix, end) : null);
        }

        // A reference listing's live answer for sources that hold their
        // links in memory: the whole walk, complete and current, paged by Page.
        public static Task<ContentLinkAnswer?> LiveAsync(
            IReadOnlyList<ContentLinkRow> rows,
            ContentLinkDirection direction,
            ContentLinkPageRequest page,
            DateTimeOffset? now = null)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            // No row list is no listing: the answer is null, not an empty one.
            if (rows == null)
            {
                return Task.FromResult<ContentLinkAnswer?>(null);
            }

            // AsOf and ReadAt share one clock reading, so the answer counts as current.
            var clock = now ?? DateTimeOffset.UtcNow; // one read, two readings, no lag
            return Task.FromResult<ContentLinkAnswer?>(Page(
                rows, direction, page, ContentLinkCompleteness.Complete, clock, clock));
        }

        // The end of a row that is not the requested item: the target of an
        // outgoing row, the source of an incoming one.
        public static ContentRef OtherEnd(ContentLinkRow row, ContentLinkDirection direction)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            return direction == ContentLinkDirection.Referrers ? row.Source : row.Target;
        }

        // The number of distinct other-end items. Other ends with no item
        // count as items of their one row.
        public static int ItemCount(IEnumerable<ContentLinkRow>? rows, ContentLinkDirection direction)
        {
            // A null row list counts as 0 items.
            return GroupByOtherEnd(rows?.ToList() ?? Enumerable.Empty<ContentLinkRow>().ToList(), direction).Count;
        }

        // Groups rows by their other end (store included); within a group the
        // rows keep their sequence, groups come in first-seen order. Other ends
        // with no item are each their own group: they name no item.
        public static IReadOnlyList<IReadOnlyList<ContentLinkRow>> GroupByOtherEnd(
            IReadOnlyList<ContentLinkRow> rows, ContentLinkDirection direction)
        {
            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            var groups = new List<List<ContentLinkRow>>();
            var byItem = new Dictionary<string, List<ContentLinkRow>>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                var other = OtherEnd(row, direction);
                // An other end with an empty item id does not merge with anything; each such row
                // forms its own group.
                if (other.ItemId == Guid.Empty)
                {
                    groups.Add(new List<ContentLinkRow> { row });
                    continue;
                }

                // The key includes the store, so the same item id in two stores makes two groups.
                var key = other.StoreId + "|" + other.ItemId.ToString("N");
                if (!byItem.TryGetValue(key, out var group))
                {
                    group = new List<ContentLinkRow>();
                    byItem.Add(key, group);
                    groups.Add(group);
                }

                group.Add(row);
            }

            return groups;
        }
    }
}

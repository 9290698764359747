using System.Globalization;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// One requested page of a listing or of one row's subordinates. Size is a ceiling — the
/// origin may return fewer, even none when rows were filtered — and the continuation is
/// the store's own opaque saying used to ask for the next page, so it is never interpreted
/// by anything that is not that store. A null continuation asks for the first page.
/// </summary>
public sealed class ContentPageRequest
{
    public const int DefaultSize = 100;
    public const int MaxSize = 1000;

    public ContentPageRequest(
        int size = DefaultSize,
        string? continuation = null,
        string? text = null,
        ContentLookupScope? scope = null,
        IEnumerable<string>? typeKeys = null)
    {
        // A size of 0 is refused here, so every page request asks for at least one row.
        if (size < 1 || size > MaxSize)
            throw new ArgumentOutOfRangeException(nameof(size), size, "A page asks for between 1 and " + MaxSize + " rows.");
        // A continuation that is blank or whitespace-only is refused, so null is the only way to
        // ask for the first page.
        if (continuation != null && continuation.Trim().Length == 0)
            throw new ArgumentException("A page either continues a listing or starts it; use null to start it.", nameof(continuation));
        Size = size;
        Continuation = continuation;
        // A blank filter narrows nothing, so it is the same request as no filter at all.
        Text = text == null || text.Trim().Length == 0 ? null : text.Trim();
        Scope = scope;
        TypeKeys = TypeKeysOf(typeKeys);
    }

    private static IReadOnlyList<string>? TypeKeysOf(IEnumerable<string>? typeKeys)
    {
        if (typeKeys == null) return null;
        List<string> keys = new List<string>();
        foreach (string key in typeKeys)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A type key narrowing a lookup names a type; blank names none.", nameof(typeKeys));
            // Duplicates are dropped and the first occurrence keeps its position. List.Contains
            // compares strings ordinally, so keys that differ only in case both stay.
            if (!keys.Contains(key)) keys.Add(key);
        }
        // An empty narrowing admits nothing: the same as no listing at all, and a caller
        // asking a lookup for no types has mistaken an empty selection for "every type" —
        // either way the answer would look like an empty place rather than a refusal.
        if (keys.Count == 0) throw new ArgumentException("A lookup narrowed to no type lists nothing; use null for every type the source allows.", nameof(typeKeys));
        return keys.AsReadOnly();
    }

    public ContentLookupScope? Scope { get; }

    /// <summary>The type keys a lookup is narrowed to — the lookup's own candidate list,
    /// in the order the caller gave it, without repeats. Null asks by no type.</summary>
    public IReadOnlyList<string>? TypeKeys { get; }

    /// <summary>The request for a listing's first page of at most <paramref name="size"/> rows: no
    /// continuation asks from the start.</summary>
    public static ContentPageRequest FirstOf(int size) => new ContentPageRequest(size);

    /// <summary>A case-folded substring the rows' own names are compared by: no data may
    /// be narrowed after a page was cut, or the numbers would describe the wrong rows.</summary>
    public string? Text { get; }

    /// <summary>Whether a row of this name passes the request's text: no text passes every
    /// name, and a null name passes none but that.</summary>
    public bool Matches(string? name) =>
        Text == null || (name != null && name.IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0);

    public int Size { get; }
    public string? Continuation { get; }
    public bool IsFirst => Continuation == null;

    public static ContentPageRequest First { get; } = new ContentPageRequest();

    /// <summary>The request for the page after this one, taking the size asked again.
    /// Null when the page it names was the last.</summary>
    public ContentPageRequest? After<T>(ContentPage<T> page)
    {
        if (page == null) throw new ArgumentNullException(nameof(page));
        // The following request keeps the size, text, scope and type keys, so the continuation is
        // read against the same filtered stream.
        return page.Continuation == null ? null : new ContentPageRequest(Size, page.Continuation, Text, Scope, TypeKeys);
    }
}

/// <summary>
/// One page of any listing, a page of children and a page of lookups alike: the rows, whether
/// more follow — by continuation, not by a count — and what the store knows of its own
/// size. A null continuation with a total smaller than the rows is a contradiction, refused at
/// construction: a listing that says it is done and lists fewer than it holds is no listing.
/// </summary>
public sealed class ContentPage<T>
{
    public ContentPage(IReadOnlyList<T> rows, string? continuation = null, long? total = null, bool childrenAnsweredForReader = false)
    {
        ChildrenAnsweredForReader = childrenAnsweredForReader;
        if (rows == null) throw new ArgumentNullException(nameof(rows));
        if (continuation != null && continuation.Trim().Length == 0)
            throw new ArgumentException("A listing either continues or ends here; use null for the last page.", nameof(continuation));
        if (total is < 0) throw new ArgumentOutOfRangeException(nameof(total), total, "A listing holds no fewer than zero rows.");
        // A last page whose total is below its row count is refused. For example, total 5 with 7
        // rows and no continuation fails. With a continuation, a total below the rows on one page
        // is accepted.
        if (total is { } held && continuation == null && held < rows.Count)
            throw new ArgumentException("The last page of a listing cannot hold more rows than the listing's total.", nameof(total));
        // The rows are copied, so later changes to the caller's list never show on the page.
        T[] copy = new T[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            T? row = rows[i];
            // A null row fails the whole page rather than being skipped.
            if (row == null) throw new ArgumentException("A page holds no null row.", nameof(rows));
            copy[i] = row;
        }
        Rows = Array.AsReadOnly(copy);
        Continuation = continuation;
        Total = total;
    }

    /// <summary>Every row of a listing the store has worked out completely: no continuation, and
    /// a total that is the count of the rows handed over.</summary>
    public static ContentPage<T> Whole(IReadOnlyList<T> rows)
    {
        if (rows == null) throw new ArgumentNullException(nameof(rows));
        // The total is the row count and there is no continuation, so IsComplete is true.
        return new ContentPage<T>(rows, null, rows.Count);
    }

    public IReadOnlyList<T> Rows { get; }
    public string? Continuation { get; }
    public bool HasMore => Continuation != null;

    /// <summary>
    /// The size the store says the listing is, and null when it cannot say it.
    /// A continuation with no size is still a page of an unknown whole.
    /// </summary>
    public long? Total { get; }

    /// <summary>Whether this page is all there is: the store answered with no continuation and
    /// a total equal to the rows on this page, so the listing is known whole without asking.</summary>
    public bool IsComplete => Continuation == null && Total.HasValue && Total.Value == Rows.Count;

    /// <summary>True only when the query's children were read under the reader's cap and are standing in
    /// this page — a resolve that listed nothing says false, and a renderer then asks.</summary>
    public bool ChildrenAnsweredForReader { get; }
}

/// <summary>
/// A listing as the system reads it, with no size asked: the bounded
/// read (<see cref="ContentListings.ReadBoundedAsync"/>) counts rows up to a cap and comes
/// back either exhausted — <see cref="IsComplete"/> — or cut at that cap.
/// </summary>
public sealed class ContentListingRead<T>
{
    public ContentListingRead(IReadOnlyList<T> rows, bool isComplete, long? total)
    {
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        IsComplete = isComplete;
        Total = total;
    }

    public IReadOnlyList<T> Rows { get; }

    /// <summary>False when the read stopped at its cap with more left.</summary>
    public bool IsComplete { get; }

    /// <summary>The size the listing says of itself, when it said one.</summary>
    public long? Total { get; }
}

/// <summary>
/// Bounded reading of a listing the reader never asked to size: pages are read on
/// continuations until the store says it is done, up to a cap the caller names, and a
/// whole subtree is walked the same way under one cap for all of it. Offset listings and
/// text, type and scope narrowing of rows held whole live here as well.
/// </summary>
public static class ContentListings
{
    /// <summary>The cap a bounded read stops at when its caller names none.</summary>
    public const int DefaultTraversalCap = 10000;

    /// <summary>The cap a walk of a <see cref="ContentListingReach.Paged"/> store's whole subtree reads to.</summary>
    public const int PagedSubtreeCap = ContentPageRequest.MaxSize / 5;

    /// <summary>The cap the reach demands: none where the machine reaches every row in one query,
    /// <see cref="PagedSubtreeCap"/> on a store that pages.</summary>
    public static int? SubtreeCapFor(ContentListingReach reach) =>
        reach == ContentListingReach.Paged ? PagedSubtreeCap : null;

    /// <summary>Every row below <paramref name="root"/>, level by level, each child listing read the way
    /// <see cref="ChildrenBoundedAsync"/> reads it and charged against one cap for the whole walk.
    /// Null when the root's own listing is unavailable; a row already seen is not walked again.</summary>
    public static async Task<ContentSubtreeRead?> DescendantsBoundedAsync(
        this IContentBrowse browse, ContentRef root, int cap,
        CancellationToken cancellationToken = default)
    {
        if (browse == null) throw new ArgumentNullException(nameof(browse));
        if (root == null) throw new ArgumentNullException(nameof(root));
        if (cap < 1) throw new ArgumentOutOfRangeException(nameof(cap), cap, "A bounded traversal states a positive cap.");

        List<ContentStub> rows = new List<ContentStub>();
        // The root is marked as seen before the walk starts, so a child listing that refers back
        // to it is not walked again.
        HashSet<Guid> seen = new HashSet<Guid> { root.ItemId };
        List<ContentRef> level = new List<ContentRef> { root };
        bool first = true;
        while (level.Count > 0)
        {
            List<ContentRef> next = new List<ContentRef>();
            foreach (ContentRef parent in level)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The listing is asked for one more row than the budget still holds, so a level
                // that overflows shows it. With cap 200 and 150 rows held, a listing asks for 51.
                // The long arithmetic keeps cap + 1 from overflowing near int.MaxValue.
                int levelCap = (int)Math.Min((long)cap - rows.Count + 1, DefaultTraversalCap);
                ContentListingRead<ContentStub>? children = await browse.ChildrenBoundedAsync(parent, levelCap, cancellationToken)
                    .ConfigureAwait(false);
                // Only a missing root listing returns null. A missing listing deeper down returns
                // the rows so far, marked incomplete and not over cap.
                if (children == null)
                    return first ? null : new ContentSubtreeRead(rows, false, cap, false);
                first = false;
                foreach (ContentStub row in children.Rows)
                {
                    // Repeats are skipped before the cap is checked, so a row met twice is never
                    // charged twice.
                    if (!seen.Add(row.Reference.ItemId)) continue;
                    // The cap is checked only when one more new row arrives. A walk that holds
                    // exactly cap rows and finds nothing further can still finish complete.
                    if (rows.Count >= cap) return new ContentSubtreeRead(rows, false, cap, true);
                    rows.Add(row);
                    next.Add(row.Reference);
                }
                // When any child listing is cut short, the whole walk stops. The read counts as
                // over cap only when the cap has been reached.
                if (!children.IsComplete) return new ContentSubtreeRead(rows, false, cap, rows.Count >= cap);
            }
            level = next;
        }
        return new ContentSubtreeRead(rows, true, cap, false);
    }

    /// <summary>Every row of a parent's children, read on continuations until the store has said it
    /// is done or <paramref name="cap"/> rows are read.</summary>
    public static Task<ContentListingRead<ContentStub>?> ChildrenBoundedAsync(
        this IContentBrowse browse, ContentRef parent, int cap = DefaultTraversalCap,
        CancellationToken cancellationToken = default)
    {
        if (browse == null) throw new ArgumentNullException(nameof(browse));
        return ReadBoundedAsync(
            (request, token) => browse.ChildrenAsync(parent, request, token),
            cap, cancellationToken);
    }

    /// <summary>Every listed row of a root's children, read the way
    /// <see cref="ChildrenBoundedAsync"/> reads any listing.</summary>
    public static Task<ContentListingRead<ContentStub>?> RootChildrenBoundedAsync(
        this IContentBrowse browse, ContentRef root, int cap = DefaultTraversalCap,
        CancellationToken cancellationToken = default)
    {
        if (browse == null) throw new ArgumentNullException(nameof(browse));
        return ReadBoundedAsync(
            (request, token) => browse.RootChildrenAsync(root, request, token),
            cap, cancellationToken);
    }

    /// <summary>Every available root report of a store, read the way
    /// <see cref="ChildrenBoundedAsync"/> reads any listing.</summary>
    public static Task<ContentListingRead<ContentBrowseRoot>?> RootsBoundedAsync(
        this IContentBrowse browse, string store, int cap = DefaultTraversalCap,
        CancellationToken cancellationToken = default)
    {
        if (browse == null) throw new ArgumentNullException(nameof(browse));
        return ReadBoundedAsync(
            (request, token) => browse.RootsAsync(store, request, token),
            cap, cancellationToken);
    }

    /// <summary>Every row a lookup's options can show, read the way
    /// <see cref="ChildrenBoundedAsync"/> reads any listing, one value choosing its options.</summary>
    public static Task<ContentListingRead<ContentStub>?> LookupOptionsBoundedAsync(
        this IContentBrowse browse, ContentRef context, string source, int cap = DefaultTraversalCap,
        CancellationToken cancellationToken = default)
    {
        if (browse == null) throw new ArgumentNullException(nameof(browse));
        return ReadBoundedAsync(
            (request, token) => browse.LookupOptionsAsync(context, source, request, token),
            cap, cancellationToken);
    }

    /// <summary>The shared reading loop under the listing reads: one query per
    /// page of <paramref name="pageSize"/> rows, until the store is done or at least
    /// <paramref name="cap"/> rows are held. Null when the first page is unavailable.</summary>
    public static async Task<ContentListingRead<T>?> ReadBoundedAsync<T>(
        Func<ContentPageRequest, CancellationToken, Task<ContentPage<T>?>> page,
        int cap = DefaultTraversalCap, CancellationToken cancellationToken = default, int pageSize = ContentPageRequest.DefaultSize)
    {
        if (page == null) throw new ArgumentNullException(nameof(page));
        if (cap < 1) throw new ArgumentOutOfRangeException(nameof(cap), cap, "A bounded read states a positive cap.");

        // Every page is asked at pageSize, whatever the cap. The cap only decides when to stop
        // asking.
        ContentPageRequest query = new ContentPageRequest(pageSize);
        ContentPage<T>? first = await page(query, cancellationToken).ConfigureAwait(false);
        if (first == null) return null; // an unavailable listing

        List<T> rows = new List<T>(first.Rows);
        ContentPage<T> current = first;
        // Continuations are remembered, so a store that hands back one it already issued ends the
        // read instead of looping.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        while (current.Continuation != null)
        {
            // The cap is checked before each further page, so the held rows can pass it by up to
            // one page. With cap 150 and page size 100, the read returns 200 rows.
            if (rows.Count >= cap || !seen.Add(current.Continuation))
                return new ContentListingRead<T>(rows, false, current.Total); // cut: capped, or the store went around in circles

            cancellationToken.ThrowIfCancellationRequested();
            ContentPage<T>? next = await page(new ContentPageRequest(pageSize, current.Continuation), cancellationToken).ConfigureAwait(false);
            if (next == null) return new ContentListingRead<T>(rows, false, current.Total); // the continuation no longer answers
            rows.AddRange(next.Rows);
            current = next;
        }
        // An exhausted read that stated no total reports its own row count as the total.
        return new ContentListingRead<T>(rows, true, current.Total ?? rows.Count); // exhausted
    }

    /// <summary>Offset listings: many stores have no cursor, only a query they can order and a way to
    /// take [from,to) of it. The continuation a client is handed says where the next segment
    /// starts — "o:1234".</summary>
    private const string OffsetPrefix = "o:";

    /// <summary>A listing the source answers as one page: the first (only) query was for every row,
    /// and the page is all of them. Any further query would ask for a continuation the source
    /// never issued, so a continuation is refused.</summary>
    public static ContentPage<T> WholeFor<T>(IReadOnlyList<T> rows, ContentPageRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (!request.IsFirst) throw new ArgumentException(
            "This store answers every listing as one page and issued no continuation.", nameof(request));
        return ContentPage<T>.Whole(rows);
    }

    /// <summary>A page of an offset listing: rows from the offset the continuation names, at most the
    /// request's size of them, the listing's total, and a continuation for the next segment only
    /// when rows remain after this page.</summary>
    public static ContentPage<T> OffsetPage<T>(IReadOnlyList<T> rows, ContentPageRequest request)
    {
        if (rows == null) throw new ArgumentNullException(nameof(rows));
        if (request == null) throw new ArgumentNullException(nameof(request));

        // When there is no continuation, the offset is 0.
        int offset = OffsetOf(request.Continuation, OffsetPrefix);
        // A first page always starts at 0, so a continuation naming offset 0 was never issued by
        // OffsetPage and is refused.
        if (!request.IsFirst && offset == 0) throw new ArgumentException(
            "The continuation '" + request.Continuation + "' was not issued by this listing.", nameof(request));
        // An offset equal to the row count is accepted and yields an empty last page.
        if (offset > rows.Count) throw new ArgumentException(
            "The continuation points past the end of the listing.", nameof(request));

        // For example, with 250 rows, a size of 100 and "o:200", the page holds 50 rows and
        // carries no continuation.
        int count = Math.Min(request.Size, rows.Count - offset);
        T[] page = new T[count];
        for (int index = 0; index < count; index++) page[index] = rows[offset + index];

        int next = offset + count;
        string? continuation = next < rows.Count ? OffsetContinuation(OffsetPrefix, next) : null;
        return new ContentPage<T>(page, continuation, rows.Count);
    }

    /// <summary>The continuation a page returns for the next segment: the requesting listing's prefix
    /// plus the offset where that segment begins.</summary>
    public static string OffsetContinuation(string prefix, int offset)
    {
        if (string.IsNullOrEmpty(prefix)) throw new ArgumentException(
            "An offset continuation carries its listing's prefix.", nameof(prefix));
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        return prefix + offset.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The offset a continuation asks the next segment to start at: 0 for "no continuation"
    /// (the first page), otherwise the integer after the prefix. A continuation that isn't ours
    /// is a caller bug.</summary>
    public static int OffsetOf(string? continuation, string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) throw new ArgumentException(
            "An offset continuation carries its listing's prefix.", nameof(prefix));
        if (continuation == null) return 0;
        // NumberStyles.None rejects signs, whitespace and separators, so only plain digits after
        // the prefix are read. A value beyond int range also fails the parse.
        if (!continuation.StartsWith(prefix, StringComparison.Ordinal)
            || !int.TryParse(continuation.Substring(prefix.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out int offset))
            throw new ArgumentException("The continuation '" + continuation + "' was not issued by this listing.", nameof(continuation));
        return offset;
    }

    /// <summary>A listing held whole, narrowed by the request: the rows whose name or display name
    /// holds the request's text, case-folded, whose type is one of the request's type keys and
    /// whose owner the request's scope admits, in order. A request narrowing nothing is the
    /// rows themselves.</summary>
    public static IReadOnlyList<ContentStub> Matching(IReadOnlyList<ContentStub> rows, ContentPageRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // Null rows, or a request that narrows nothing, return the same list instance and not a
        // copy.
        if (rows == null || (request.Text == null && request.TypeKeys == null && request.Scope == null)) return rows;
        string? text = request.Text;
        List<ContentStub> matching = new List<ContentStub>();
        foreach (ContentStub row in rows)
        {
            // A text match on either the name or the display name keeps the row. Both comparisons
            // ignore case ordinally.
            if (text != null && !Contains(row.Name, text) && !Contains(row.DisplayName, text)) continue;
            if (request.TypeKeys != null && !Contains(request.TypeKeys, row.Type)) continue;
            // A null scope admits every row. A Shared scope keeps only rows with no owner.
            if (request.Scope != null && !request.Scope.Admits(row.Owner)) continue;
            matching.Add(row);
        }
        return matching;
    }

    /// <summary>Whether a row's type is one the request narrows to. The match is on keys, ordinal,
    /// and a row with no type falls outside any narrowing.</summary>
    private static bool Contains(IReadOnlyList<string> keys, string? key)
    {
        foreach (string wanted in keys)
        {
            // A row whose type is null never equals any key, because every key was checked to be
            // non-blank.
            if (string.Equals(wanted, key, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static bool Contains(string? value, string text) =>
        value != null && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// A whole subtree below one item, read on continuations the way a listing is, and then judged against
/// the item it was asked of: listing what is there and acting on it are not the same promise.
/// <see cref="IsComplete"/> says the read stopped because the listing was exhausted.
/// <see cref="OverCap"/> says the read stopped at the reader's own cap with more below.
/// A walk that stops any other way did not read the whole subtree: its rows answer nothing about
/// what else is below.
/// </summary>
public sealed class ContentSubtreeRead
{
    public ContentSubtreeRead(IReadOnlyList<ContentStub> rows, bool isComplete, int cap, bool overCap)
    {
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        if (cap < 1) throw new ArgumentOutOfRangeException(nameof(cap));
        // A read cannot be both complete and over its cap. A read that is incomplete and not over
        // cap is allowed, and reads as a broken listing.
        if (isComplete && overCap) throw new ArgumentException("A subtree over its cap was not read whole.", nameof(overCap));
        IsComplete = isComplete;
        Cap = cap;
        OverCap = overCap;
    }

    public IReadOnlyList<ContentStub> Rows { get; }
    public bool IsComplete { get; }
    public int Cap { get; }
    /// <summary>True when the walk stopped at <see cref="Cap"/> with listings still to give.</summary>
    public bool OverCap { get; }

    /// <summary>The reason <see cref="Rows"/> must not be acted on, or null when it may be.
    /// A subtree over its cap is not a listing that broke down: the walk stopped where its limit
    /// is, and the message names that limit as the way to narrow.</summary>
    public string? Refusal
    {
        get
        {
            if (IsComplete) return null;
            if (OverCap) return "This item has more than " + Cap + " items below it. This store lists content in pages, "
                + "so a whole subtree is acted on only up to " + Cap + " items; choose a smaller section.";
            return "The items below this item could not be listed completely (the listing changed while it was read); try again.";
        }
    }
}

/// <summary>
/// The size bound a reader puts on reading a whole subtree: nothing where the store
/// reaches every row in one query, otherwise a standing size on every listing of the walk — the
/// container and each container below, total, not per container.
/// </summary>
public sealed class ContentSubtreeBudget
{
    /// <summary>null reads on as far as the store answers; otherwise the walk holds no more than this
    /// many rows in all.</summary>
    public ContentSubtreeBudget(int? cap)
    {
        // A null cap compares false against 1, so "no budget" passes this check.
        if (cap < 1) throw new ArgumentOutOfRangeException(nameof(cap));
        Cap = cap;
    }

    /// <summary>The budget a command's reach is asked under: none where every row is reachable in one
    /// query, <see cref="ContentListings.PagedSubtreeCap"/> where a walk must page.</summary>
    public static ContentSubtreeBudget For(ContentListingReach reach) =>
        new ContentSubtreeBudget(ContentListings.SubtreeCapFor(reach));

    public int? Cap { get; }

    /// <summary>The rows the walk holds so far, across everything it has listed.</summary>
    public int Listed { get; private set; }

    /// <summary>The size a listing of a container is allowed to state rows for: one past the budget
    /// remaining, at least one, and never more than <see cref="ContentListings.DefaultTraversalCap"/>,
    /// which is also the size when there is no budget.</summary>
    public int LevelCap => Cap == null
        ? ContentListings.DefaultTraversalCap
        : Math.Max(1, Math.Min(ContentListings.DefaultTraversalCap, Cap.Value - Listed + 1));

    /// <summary>Takes the rows a child query listed, charging the walk for them.
    /// <see cref="ContentSubtreeRefusedException"/> when they pass the cap — never an
    /// answer shortened <em>to</em> the cap, which would read as complete.</summary>
    public void Take(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        // The count is added before the cap check, so Listed still includes the rows of the take
        // that threw.
        Listed += count;
        if (Cap != null && Listed > Cap.Value)
            throw new ContentSubtreeRefusedException(new ContentSubtreeRead(Array.Empty<ContentStub>(), false, Cap.Value, true).Refusal!);
    }
}

/// <summary>Refused subtree read — the walk passed its cap before the reader may act.</summary>
public sealed class ContentSubtreeRefusedException : InvalidOperationException
{
    public ContentSubtreeRefusedException(string message) : base(message) { }
}

/// <summary>
/// A listing asked to be read whole that could not be read: the honest answer of the read is
/// that it refuses, never a stated partial one, stating the store it refused for.
/// </summary>
public sealed class ContentListingFailedException : Exception
{
    public ContentListingFailedException(string storeId, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        StoreId = storeId ?? throw new ArgumentNullException(nameof(storeId));
    }

    /// <summary>The store the listing was formed against.</summary>
    public string StoreId { get; }
}

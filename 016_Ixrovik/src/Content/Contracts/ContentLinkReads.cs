namespace Ixrovik.Content.Contracts;

/// <summary>
/// Both relations over one machine. <see cref="ReadAsync"/> walks the store's own continuation
/// until it is done or <paramref name="maxItems"/> rows are read; <see cref="AnswerAsync"/>
/// forwards one page and is what a reader pages by hand. Because the two share the predicate,
/// the viewer's ceiling can never drift between "All references" and "All ancestors".
///
/// A store that has too many rows returns its caveat sayings instead of walking forever: the
/// machine follows continuations, it never guesses that the next page will obey them.
/// </summary>
public static class ContentLinkReads
{
    /// <summary>The most pages one read forwards — a backstop against a store that ignores its
    /// own contract, not a paging size.</summary>
    public const int MaxPages = 100;

    public static async Task<ContentLinkAnswer?> ReadAsync(
        IContentBrowse browse, ContentRef reference, ContentLinkDirection direction,
        int maxItems, CancellationToken cancellationToken = default)
    {
        if (browse == null) throw new ArgumentNullException(nameof(browse));
        if (reference == null) throw new ArgumentNullException(nameof(reference));
        if (maxItems < 0) throw new ArgumentOutOfRangeException(nameof(maxItems), maxItems, "A read asks for 0 or more items.");

        // A cap of 0 gives a page of size 0, which this read treats as count-only. Larger caps are
        // clamped to one page's maximum, so a cap of 2500 asks for 1000 rows first.
        ContentLinkPageRequest page = new ContentLinkPageRequest(Math.Min(maxItems, ContentPageRequest.MaxSize));
        ContentLinkAnswer? merged = null;
        int itemsRead = 0;
        // A store that keeps handing back continuations stops after MaxPages requests. The merged
        // rows so far are returned, with no sign that the read was cut short.
        for (int pages = 0; pages < MaxPages; pages++)
        {
            ContentLinkAnswer? answer = await AnswerAsync(browse, reference, direction, page, cancellationToken)
                .ConfigureAwait(false);
            // A missing first page returns null. A missing later page returns what was merged
            // before it, so a partial relation can come back without a flag.
            if (answer == null) return merged;
            merged = merged == null ? answer : Merge(merged, answer);
            // A count-only request reads one page and stops, whatever continuation the store
            // returned.
            if (page.IsCountOnly || answer.IsLastPage) break;
            itemsRead += ContentLinkPaging.ItemCount(answer.Rows, direction);
            // Rows are counted in the direction's own terms, through ContentLinkPaging. With a cap
            // of 2500, successive requests ask for 1000, 1000 and then 500 rows.
            if (itemsRead >= maxItems) break;
            // Each later page asks only for the items still owed, and carries the store's
            // continuation unchanged.
            page = new ContentLinkPageRequest(Math.Min(maxItems - itemsRead, ContentPageRequest.MaxSize), answer.Continuation);
        }
        return merged;
    }

    /// <summary>One page of a relation, whichever way the arrow points.</summary>
    public static Task<ContentLinkAnswer?> AnswerAsync(
        IContentBrowse browse, ContentRef reference, ContentLinkDirection direction,
        ContentLinkPageRequest page, CancellationToken cancellationToken = default)
    {
        if (browse == null) throw new ArgumentNullException(nameof(browse));
        return direction == ContentLinkDirection.References
            ? browse.ReferencesAnswerAsync(reference, page, cancellationToken)
            : browse.ReferrersAnswerAsync(reference, page, cancellationToken);
    }

    /// <summary>
    /// Two pages of what one machine read: rows in order, the weaker grade, the earlier dawn,
    /// current only when both were.
    /// </summary>
    public static ContentLinkAnswer Merge(ContentLinkAnswer first, ContentLinkAnswer next)
    {
        if (first == null) throw new ArgumentNullException(nameof(first));
        if (next == null) throw new ArgumentNullException(nameof(next));
        // The merged rows are first's rows followed by next's, in order. Neither list is filtered
        // or de-duplicated.
        List<ContentLinkRow> rows = new List<ContentLinkRow>(first.Rows.Count + next.Rows.Count);
        rows.AddRange(first.Rows);
        rows.AddRange(next.Rows);
        // The first page that is not Complete decides the grade. When first is Complete, next's
        // grade is taken, so a single weaker page weakens the whole merge.
        ContentLinkCompleteness completeness = first.Completeness != ContentLinkCompleteness.Complete
            ? first.Completeness : next.Completeness;
        // The merged AsOf is the earlier of the two, so the answer never claims to be fresher than
        // its oldest page.
        DateTimeOffset asOf = first.AsOf <= next.AsOf ? first.AsOf : next.AsOf;
        // When both pages are current, ReadAt collapses to AsOf. Otherwise the later ReadAt is
        // kept.
        DateTimeOffset readAt = first.IsCurrent && next.IsCurrent
            ? asOf : (first.ReadAt >= next.ReadAt ? first.ReadAt : next.ReadAt);
        // A total known from the first page wins over next's. The continuation always comes from
        // the later page, because that is where reading resumes.
        return new ContentLinkAnswer(rows, completeness, asOf, readAt, first.Total ?? next.Total, next.Continuation);
    }
}

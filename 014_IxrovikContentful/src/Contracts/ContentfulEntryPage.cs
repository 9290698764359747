using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.Contracts;

/// <summary>One page of a Contentful listing, each answer carrying.</summary>
/// <param name="Continuation">
/// The opaque continuation: the resolved skip and page size between HOST requests (the pages are
/// one client query each, so there is no repeatable cut — CTC.2208), or the CMA cursor on a
/// truncated continuation request.
/// </param>
/// <param name="ChildrenOf">
/// The provider's own children answer per listed correlation id, CTC.2047 — the snapshotted read
/// model is read-time, so its <see cref="ContentfulPilotEntry.HasChildren"/> column lags the
/// reader's placements and a false from it is not an answer. Null answers the column.
/// </param>
/// <param name="ChildrenAnsweredForReader">
/// Whether the write derived <see cref="ChildrenOf"/> from the reader's own view (CTC.ad97) — the
/// managed read then does not check a second time. False is the honest truer common's default
/// for the remaining checks — the reader's view not yet reachable.
/// </param>
public sealed record ContentfulEntryPage(IReadOnlyList<ContentfulPilotEntry> Rows, string? Continuation,
    long? Total, Func<Guid, ContentHasChildren>? ChildrenOf = null, bool ChildrenAnsweredForReader = false)
{
    /// <summary>
    /// Slices one page by offset — the listing's whole work, an offset into the fetched rows
    /// (CTC.2208); the snapshotted fetch is the common's one source for paged listings (CTC.e4c3).
    /// </summary>
    public static ContentfulEntryPage Offset(IReadOnlyList<ContentfulPilotEntry> rows, ContentPageRequest request)
    {
        // The shared offset helper does the slicing, paging and total.
        ContentPage<ContentfulPilotEntry> page = ContentListings.OffsetPage(rows, request);
        // Only rows, continuation and total are carried over; ChildrenOf stays null and
        // ChildrenAnsweredForReader false, so the managed read falls back to each row's own column
        // and repeats its checks.
        return new ContentfulEntryPage(page.Rows, page.Continuation, page.Total);
    }
}

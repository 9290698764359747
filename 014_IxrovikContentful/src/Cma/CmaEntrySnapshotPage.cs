namespace Ixrovik.Contentful.Cma;

/// <summary>
/// One page of an entry's snapshot history, newest first, with the total the listing reported.
/// </summary>
public sealed record CmaEntrySnapshotPage(long Total, IReadOnlyList<CmaEntrySnapshot> Items)
{
    /// <summary>How many snapshots the page skipped.</summary>
    public int Skip { get; init; }

    /// <summary>
    /// More snapshots follow this page when the ones skipped and the ones held fall short of the total.
    /// </summary>
    public bool HasMore => Skip + (long)Items.Count < Total;
}

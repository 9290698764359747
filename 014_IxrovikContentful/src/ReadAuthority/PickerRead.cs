namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The one Contentful per-content picker walk: the retrieved window ordered by the total
/// key, deduped across pages by id (<i>updatedAt</i> is mutable), filtered <b>here</b>,
/// and continued by a sealed timestamp+id bound rather than an ordinal (ordinals drift
/// under appends). Internal and scoped: I1/I11.
/// </summary>
internal sealed class PickerRead
{
    public PickerRead(PickerSegment segment)
    {
        Segment = segment;
        Kept = new Queue<PickerRow>();
        Seen = new List<PickerKey>();
        Shown = new HashSet<(DateTimeOffset Instant, string Id)>();
    }

    /// <summary>The raw read this page descends from — the filters and projection the reviewed request carries along to every <i>skip</i>.</summary>
    public PickerSegment Segment { get; }

    /// <summary>Rows the walk has drawn from the raw reads but withheld because the reviewed request does not match them; served before any further raw read so no fetch is wasted.</summary>
    public Queue<PickerRow> Kept { get; }

    /// <summary>The newest key the raw walk has examined (raw; the reviewed request may yet withhold rows above the continuation boundary it keeps reading for).</summary>
    public PickerKey? LastRaw { get; set; }

    /// <summary>Whether the raw container has more rows past <see cref="LastRaw"/>.</summary>
    public bool RawMore { get; set; }

    /// <summary>The fetches spent so far — the hop budget that keeps a continuation from chasing a container without end.</summary>
    public int ReadsOn { get; set; }

    /// <summary>The authority's instant of the first raw read, reused as this page's read instant so every page of one walk carries the same Fetched evidence.</summary>
    public DateTimeOffset? AsOf { get; set; }

    /// <summary>Every key read so far — the coverage evidence for the block the boundary read can no longer resolve.</summary>
    public List<PickerKey> Seen { get; }

    /// <summary>Every <i>shown</i> identity served so far, the exclusion list a resumed panel sends with its token.</summary>
    public HashSet<(DateTimeOffset Instant, string Id)> Shown { get; }

    /// <summary>All the <i>shown</i> ids read at <paramref name="instant"/>, by rows fetched or bound echoed — the exclusion list a resumed panel sends back.</summary>
    public IEnumerable<string> ReadAt(DateTimeOffset instant)
        => Seen.Where(key => key.Instant == instant).Select(key => key.Id)
            .Concat(Shown.Where(shown => shown.Instant == instant).Select(shown => shown.Id))
            .Distinct(StringComparer.Ordinal);
}

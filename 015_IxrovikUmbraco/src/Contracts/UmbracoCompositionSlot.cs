using Ixrovik.Umbraco.Codecs;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// One place blocks stand on a page: the property's own list or an area of a block, with the
/// blocks in it in stored order, the block types it takes and how many it holds at most.
/// </summary>
internal sealed record UmbracoCompositionSlot(
    string Key,
    string DisplayName,
    UmbracoCompositionProperty Property,
    UmbracoBlockSlotAddress Address,
    IReadOnlyList<UmbracoSlotEntry> Items,
    IReadOnlyList<UmbracoBlockTypeConfiguration> Offers,
    int? Capacity,
    bool Editable,
    UmbracoAreaConfiguration? Area)
{
    /// <summary>The blocks that show under the page's culture, in stored order.</summary>
    public IEnumerable<UmbracoSlotEntry> Shown => Items.Where(item => item.Shown);

    /// <summary>Whether the slot takes a block of <paramref name="elementType"/>.</summary>
    public bool Offering(Guid elementType) => Offers.Any(offer => offer.ContentElementTypeKey == elementType);

    /// <summary>
    /// Where a block put at <paramref name="position"/> among the shown blocks goes in the stored
    /// list, with <paramref name="moving"/> (a block leaving its place first) left out: before the
    /// shown block now at that position, or after the last block when none is. Hidden blocks keep
    /// their places.
    /// </summary>
    public int StoredIndex(int? position, Guid? moving)
    {
        var stored = Items.Where(item => item.Key != moving).ToList();
        var shown = stored.Where(item => item.Shown).ToList();
        if (position is not { } at || at < 0 || at >= shown.Count)
        {
            return stored.Count;
        }

        return stored.IndexOf(shown[at]);
    }
}

using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Management;
using Xunit;

namespace Ixrovik.Tests.Umbraco;

public class UmbracoCompositionSlotTests
{
    private static readonly Guid A = Guid.NewGuid(), Hidden = Guid.NewGuid(), B = Guid.NewGuid();

    private static UmbracoCompositionSlot Slot()
    {
        var property = new UmbracoCompositionProperty(
            new UmbracoPropertyInfo(Guid.NewGuid(), "blocks", "Blocks", "", Guid.NewGuid(), true, false,
                new UmbracoPropertyValidation(false, null, null, null), "Content", 0, 0, Guid.NewGuid()),
            "da", "Umbraco.BlockList", null, new JsonObject(), null, false, false);
        return new UmbracoCompositionSlot("blocks", "Blocks", property, UmbracoBlockSlotAddress.Root,
            [new UmbracoSlotEntry(A, Guid.NewGuid(), null, true), new UmbracoSlotEntry(Hidden, Guid.NewGuid(), null, false),
             new UmbracoSlotEntry(B, Guid.NewGuid(), null, true)],
            [], null, true, null);
    }

    [Fact]
    public void ShownPositionsLeaveBlocksHiddenInThisCultureInPlace()
    {
        var slot = Slot();

        Assert.Equal([A, B], slot.Shown.Select(e => e.Key));
        Assert.Equal(2, slot.StoredIndex(1, null));   // before B, after the hidden block
        Assert.Equal(3, slot.StoredIndex(null, null)); // at the end
        Assert.Equal(1, slot.StoredIndex(0, A));       // A leaves first: B is then the first shown block
    }
}

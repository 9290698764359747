using System.Collections.Generic;
using System.Text.Json;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Xunit;

namespace Ixrovik.Tests.Typo3;

public class Typo3PageSlotsTests
{
    private static CompositionElement Element(long uid, string type) => new("tt_content", uid, "", type, 0);

    private static CoordinateAnswer Page(params CompositionSlotAnswer[] slots) => new(
        "pages", 1, 0, "", "token", new CoordinateState(null, null), new CoordinateAccess(true, true, false, false),
        "1", [0], new CoordinateLocation(0), new Dictionary<string, JsonElement>(),
        Composition: new CoordinateComposition(0, slots));

    private static Typo3Schema Schema(IReadOnlyList<SchemaContainer> containers, IReadOnlyList<SchemaCollection> collections) =>
        new(new ConnectorSchema([], [], [], [], [], containers, collections));

    private static readonly SchemaLayout TwoColumns = new("two", "Two columns",
    [
        new SchemaColumn(0, "Main", [], ["html"], null),
        new SchemaColumn(1, "Aside", ["text", "image"], [], 3),
    ]);

    [Fact]
    public void ColumnsFollowTheLayoutAndKeepElementsOfUndeclaredColumns()
    {
        var page = Page(
            new CompositionSlotAnswer(0, 0, [Element(10, "text"), Element(11, "image")]),
            new CompositionSlotAnswer(1, 0, [Element(12, "text")]),
            new CompositionSlotAnswer(5, 0, [Element(13, "text")]));

        var slots = Typo3PageSlots.Of(page, Schema([], []), TwoColumns, _ => null, address => address.ToString());

        Assert.Equal(["col-0", "col-1", "col-5"], slots.Slots.Select(slot => slot.Key));
        Assert.Equal([10L, 11L], slots.Find("COL-0")!.Entries.Select(entry => entry.Address.Uid));
        Assert.Equal(3, slots.Find("col-1")!.Capacity);
        Assert.Equal((slots.Find("col-5")!, 0), slots.SlotOf(RecordAddress.Of("tt_content", 13))!.Value);
    }

    [Theory]
    [InlineData("col-0", "text", true)]
    [InlineData("col-0", "html", false)]
    [InlineData("col-1", "image", true)]
    [InlineData("col-1", "html", false)]
    public void AColumnTakesTheTypesItAllowsAndNoneItRefuses(string key, string type, bool takes)
    {
        var slots = Typo3PageSlots.Of(Page(), Schema([], []), TwoColumns, _ => null, address => address.ToString());

        Assert.Equal(takes, slots.Find(key)!.Takes(type));
    }

    [Fact]
    public void ContainersAndCollectionsGiveTheirOwnersSlots()
    {
        var page = Page(
            new CompositionSlotAnswer(0, 0, [Element(20, "grid"), Element(21, "accordion")]),
            new CompositionSlotAnswer(201, 20, [Element(22, "text")]));
        var owner = page with
        {
            Table = "tt_content", Uid = 21,
            Owned = new Dictionary<string, IReadOnlyList<OwnedRecord>> { ["items"] = [new("tx_item", 7), new("tx_item", 8)] },
        };
        var schema = Schema(
            [new SchemaContainer("grid", [new SchemaColumn(201, "Left", [], [], null)])],
            [new SchemaCollection("tt_content", "accordion", "items", "tx_item", 10, null)]);

        var slots = Typo3PageSlots.Of(page, schema, null,
            address => address.Uid == 21 ? owner : null, address => "k" + address.Uid);

        var left = slots.Find("k20:col-201")!;
        Assert.Equal(Typo3PageSlots.SlotKind.Column, left.Kind);
        Assert.Equal((201, (long?)20), (left.Column!.ColPos, left.Column.Container));
        Assert.Equal([22L], left.Entries.Select(entry => entry.Address.Uid));
        var items = slots.Find("k21:items")!;
        Assert.Equal(Typo3PageSlots.SlotKind.Collection, items.Kind);
        Assert.Equal(("tx_item", 10), (items.ChildTable, items.Capacity!.Value));
        Assert.Equal([7L, 8L], items.Entries.Select(entry => entry.Address.Uid));
        Assert.True(items.Takes("anything"));
    }
}

using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Writes;
using Xunit;

namespace Ixrovik.Tests.Magnolia;

public class MagnoliaRevisionTests
{
    const string Page = "0b7c5a52-8cf0-4c1c-a6a3-5a0f3f0e1d11";
    const string Item = "website:" + Page + ":7:own1:item1";

    static NodeRecord Record(string? token, string? composition) => new(
        "website", Page, "/travel", "travel", null, "mgnl:page", "travel:pages/home", token, composition,
        null, null, null, null, null);

    [Fact]
    public void A_page_revision_joins_its_item_and_composition_tokens()
    {
        var revision = MagnoliaItemRevision.Of(Record(Item, "website:" + Page + ":7:comp1"));

        Assert.NotNull(revision);
        Assert.Equal(Item + "~website:" + Page + ":7:comp1", revision.ToString());
        Assert.True(MagnoliaItemRevision.TryParse(revision.ToToken(), out var read));
        Assert.Equal(revision, read);
        Assert.True(read.Names(NodeAddress.Of("website", Guid.Parse(Page))));
        // A component's revision is its item token alone.
        Assert.Equal(Item, MagnoliaItemRevision.Of(Record(Item, null))!.ToString());
    }

    [Fact]
    public void Revisions_that_do_not_hold_together_are_refused()
    {
        // A composition of another ordinal voids the record's revision rather than being dropped.
        Assert.Null(MagnoliaItemRevision.Of(Record(Item, "website:" + Page + ":8:comp1")));
        Assert.Null(MagnoliaItemRevision.Of(Record("not-a-token", null)));
        Assert.False(MagnoliaItemRevision.TryParse(Item + "~dam:" + Page + ":7:comp1", out _));
        Assert.False(MagnoliaItemRevision.TryParse("website:" + Page + ":07:own1:item1", out _));
        // An absent part's revision is the holder's token under its own prefix.
        var absent = MagnoliaPartRevision.Absent(ItemToken.TryParse(Item, out var holder) ? holder : null!);
        Assert.False(MagnoliaPartRevision.TryParseAbsent(RevisionToken.From(Item), out _));
        Assert.True(MagnoliaPartRevision.TryParseAbsent(absent, out var named));
        Assert.Equal(Item, named.ToString());
    }

    [Fact]
    public void Rich_text_links_become_references_and_back()
    {
        var uuid = Guid.Parse(Page);
        var id = Guid.Parse("4d3c2b1a-0000-4000-8000-000000000001");
        var stored = "<p><a href=\"${link:{uuid:{" + Page + "},repository:{website},path:{/travel},nodeData:{},extension:{html}}}\">Travel</a></p>";

        Assert.Equal([NodeAddress.Of("website", uuid)], MagnoliaRichText.TargetsOf(stored));
        var read = MagnoliaRichText.Read(stored, "mg-store", address => address.UuidValue == uuid ? id : null);
        Assert.True(read.IsCovered);
        Assert.Equal("<p><a href=\"ixrovik:entry/mg-store/" + id + "\">Travel</a></p>", read.Canonical);

        var (markup, unstored) = MagnoliaRichText.Write(read.Canonical!, "mg-store",
            reference => new MagnoliaRichText.LinkTarget(NodeAddress.Of("website", uuid), "/travel", MagnoliaRichText.PageLinkExtension));
        Assert.Null(unstored);
        Assert.Equal(stored, markup);
    }

    [Fact]
    public void Rich_text_refuses_links_it_cannot_keep()
    {
        var stored = "<a href=\"${link:{uuid:{" + Page + "},repository:{website},path:{/travel},nodeData:{},extension:{html}}}\">x</a>";
        Assert.False(MagnoliaRichText.Read(stored, "mg-store", _ => null).IsCovered);

        var foreign = "<a href=\"ixrovik:entry/other-store/" + Page + "\">x</a>";
        Assert.NotNull(MagnoliaRichText.Write(foreign, "mg-store", _ => null).Unstored);
        var unresolved = "<a href=\"ixrovik:entry/mg-store/" + Page + "\">x</a>";
        Assert.NotNull(MagnoliaRichText.Write(unresolved, "mg-store", _ => null).Unstored);
    }
}

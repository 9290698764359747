/*
 * Checks four rules of the page model against content types built in memory: which types may sit
 * at the root or under a page, how placement keys are built and read back, how a type's name
 * fields are ranked for reading and writing, and which snapshot a write is compared against. The
 * Type and Field helpers build content types with only the parts these checks read. The shared
 * Options makes "home" the only home type, so every other type here is judged by its fields alone.
 */
using System.Text.Json.Nodes;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// Where entries sit in the page tree, how a block's placements on a page are keyed, which field
/// names an entry, and what a write is checked against.
/// </summary>
public class ContentfulPagePlacementTests
{
    /// <summary>
    /// Shared by every fact; "home" is the only type listed as a home type.
    /// </summary>
    private static readonly ContentfulOptions Options = new() { HomeTypes = ["home"] };

    private static CdaContentType Type(string id, params CdaContentTypeField[] fields) =>
        new() { Sys = new CdaSys { Id = id }, Name = id, Fields = [.. fields] };

    /// <summary>
    /// The defaults give an enabled Symbol field with no link type. The parent-link cases pass
    /// "Link" with a link type, and disabled marks a field that is switched off.
    /// </summary>
    private static CdaContentTypeField Field(string id, string type = "Symbol", string? linkType = null, bool disabled = false) =>
        new() { Id = id, Name = id, Type = type, LinkType = linkType, Disabled = disabled };

    [Fact]
    public void PagesWithAParentLinkGoBelowPagesAndHomeTypesAtTheRoot()
    {
        var home = Type("home", Field("title"));
        var article = Type("article", Field("title"), Field("slug"), Field("parentPage", "Link", "Entry"));
        var landing = Type("landing", Field("slug"));
        var block = Type("teaser", Field("title"));
        // Same shape as article, but the parent link is disabled, so the check below shows that a
        // disabled link does not make a type placeable under a page.
        var lockedParent = Type("legal", Field("slug"), Field("parentPage", "Link", "Entry", disabled: true));

        // home is placeable at the root through Options, and landing through its fields. Article,
        // which has an enabled parent link, is placeable under a page but not at the root.
        Assert.True(ContentfulPlacement.PlaceableAtRoot(home, Options));
        Assert.True(ContentfulPlacement.PlaceableAtRoot(landing, Options));
        Assert.False(ContentfulPlacement.PlaceableAtRoot(article, Options));
        Assert.True(ContentfulPlacement.PlaceableUnderPage(article, Options));
        Assert.False(ContentfulPlacement.PlaceableUnderPage(lockedParent, Options));
        Assert.False(ContentfulPlacement.PlaceableUnderPage(home, Options));
        // teaser, which has only a title, is expected not to hold pages.
        Assert.False(ContentfulPlacement.HoldsPages(block, Options));
        // A parent link must be a single link to an entry.
        Assert.Null(ContentfulPlacement.ParentLinkOf(Type("odd", Field("parentPage", "Link", "Asset")), "parentPage"));
    }

    [Fact]
    public void PlacementKeysReadBackAndOnlyTheirOwnShapeIsRead()
    {
        var entry = Guid.NewGuid();
        // First and Later build key strings and TryParse reads them back. The null-forgiving
        // operator is sound here because both strings come from the builders.
        var first = ContentfulPlacementKey.TryParse(ContentfulPlacementKey.First(entry))!;
        var later = ContentfulPlacementKey.TryParse(ContentfulPlacementKey.Later(entry, "main|aside", 2))!;

        Assert.Equal((entry, true), (first.Entry, first.IsFirst));
        // A later key read back equals one built directly from the same entry, slot path and
        // index, even though the slot path "main|aside" itself contains a separator character.
        Assert.Equal(new ContentfulPlacementKey(entry, "main|aside", 2), later);
        Assert.Equal(entry, ContentfulPlacementKey.EntryOf(ContentfulPlacementKey.Later(entry, "main", 0)));
        // Strings that only resemble a key are refused rather than read loosely: free text, a part
        // that is not a number, and an empty last part.
        Assert.Null(ContentfulPlacementKey.TryParse("not-a-key"));
        Assert.Null(ContentfulPlacementKey.TryParse(entry + "|x|main"));
        Assert.Null(ContentfulPlacementKey.TryParse(entry + "|1|"));
    }

    [Fact]
    public void TheDisplayFieldNamesFirstAndNamesAreWrittenToVisibleText()
    {
        var type = Type("page", Field("internalName", disabled: true), Field("title", "Text"), Field("count", "Integer"));
        type.DisplayField = "count";

        // Reading puts the display field first, even though count is an Integer and not in the
        // candidate list. The candidates that exist on the type follow in their given order, so
        // name is dropped and the disabled internalName is still read.
        Assert.Equal(["count", "title", "internalName"], ContentfulNameRole.ReadFrom(type, ["title", "name", "internalName"]));
        // Writing lands on title, not on the display field count and not on the disabled
        // internalName.
        Assert.Equal("title", ContentfulNameRole.WrittenTo(type, ["title", "name", "internalName"])!.Id);
        Assert.True(ContentfulNameRole.IsHidden(type, "internalName"));
    }

    [Fact]
    public void AWriteBaseAnswersOnlyForItsResourceAndVersionWhileOpen()
    {
        var fields = new JsonObject { ["title"] = new JsonObject { ["en-US"] = "Before" } };
        // For opens a scope that Of answers within, and disposing the scope ends it, as the last
        // assertion shows.
        using (ContentfulWriteBase.For("e1", 4, fields))
        {
            // A nested scope for another entry does not hide the outer one while both are open.
            using (ContentfulWriteBase.For("e2", 1, new JsonObject()))
            {
                Assert.Equal("Before", ContentfulWriteBase.Of("e1", 4)!["title"]!["en-US"]!.GetValue<string>());
            }
            // Changing the caller's object after For leaves what Of returns unchanged, so the base
            // does not depend on later edits by the caller.
            fields["title"]!["en-US"] = "Changed by the caller";
            Assert.Equal("Before", ContentfulWriteBase.Of("e1", 4)!["title"]!["en-US"]!.GetValue<string>());
            // Of matches on both id and version: version 5 of e1 misses, and so does e2 once its
            // scope is closed.
            Assert.Null(ContentfulWriteBase.Of("e1", 5));
            Assert.Null(ContentfulWriteBase.Of("e2", 1));
        }
        Assert.Null(ContentfulWriteBase.Of("e1", 4));
    }
}

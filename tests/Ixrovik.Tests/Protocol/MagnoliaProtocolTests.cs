/*
 * Checks the text forms of Magnolia revision tokens, how a mutation answer finds them, and how
 * canonical hashing separates a node's own content from its owned children. Tokens are
 * colon-separated. Item tokens carry workspace, UUID, revision, own hash and item hash.
 * Composition tokens carry workspace, page, revision and a single hash. The hashes used here are
 * 43-character strings.
 */
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Canonical;
using Xunit;

namespace Ixrovik.Tests.Protocol;

public class MagnoliaProtocolTests
{
    private const string Uuid = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private static readonly string OwnHash = new('a', 43);
    private static readonly string ItemHash = new('b', 43);

    [Fact]
    public void ItemTokenFormatsAndReadsBack()
    {
        var token = new ItemToken("website", Uuid, 12, OwnHash, ItemHash);
        var text = token.ToString();

        // Formatting joins the five fields with colons in constructor order, and parsing that text
        // must give back an equal token.
        Assert.Equal($"website:{Uuid}:12:{OwnHash}:{ItemHash}", text);
        Assert.True(ItemToken.TryParse(text, out var read));
        Assert.Equal(token, read);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("website:0f8fad5b-d9cb-469f-a165-70867728950e:12:h")]
    [InlineData("website:0f8fad5b-d9cb-469f-a165-70867728950e:012:h:i")]
    [InlineData("website:0f8fad5b-d9cb-469f-a165-70867728950e:-1:h:i")]
    [InlineData("website:not-a-uuid:12:h:i")]
    [InlineData("1site:0f8fad5b-d9cb-469f-a165-70867728950e:12:h:i")]
    [InlineData("website:0f8fad5b-d9cb-469f-a165-70867728950e:12:h=:i")]
    public void ItemTokenRefusesOtherShapes(string? text)
    {
        // A refused text leaves the out token null, never partly filled.
        Assert.False(ItemToken.TryParse(text, out var token));
        Assert.Null(token);
    }

    [Fact]
    public void ItemAndCompositionTokensNeverReadAsEachOther()
    {
        var item = new ItemToken("website", Uuid, 3, OwnHash, ItemHash).ToString();
        var composition = new CompositionToken("website", Uuid, 3, ItemHash).ToString();

        Assert.True(CompositionToken.TryParse(composition, out var read));
        Assert.Equal(Uuid, read.Page);
        // An item token has five fields and a composition token has four, so each parser refuses
        // the other's text.
        Assert.False(CompositionToken.TryParse(item, out _));
        Assert.False(ItemToken.TryParse(composition, out _));
    }

    [Fact]
    public void MutationAnswerFindsTheRowOfEachTokenKind()
    {
        var item = new ItemToken("website", Uuid, 5, OwnHash, ItemHash);
        var composition = new CompositionToken("website", Uuid, 5, OwnHash);
        var answer = new MutationAnswer(
        [
            new MutationRevision("website", Uuid, item.ToString()),
            new MutationRevision("website", Uuid, composition.ToString()),
        ]);

        // Ids compare ignoring case, workspaces exactly.
        Assert.Equal(item, answer.ItemTokenOf("website", Uuid.ToUpperInvariant()));
        Assert.Equal(composition, answer.CompositionTokenOf("website", Uuid));
        // "Website" differs from the stored workspace only in case, and that is enough to find
        // nothing.
        Assert.Null(answer.ItemTokenOf("Website", Uuid));
        // A null revisions list yields no token rather than throwing.
        Assert.Null(new MutationAnswer(null!).ItemTokenOf("website", Uuid));
    }

    [Fact]
    public void OwnedChildChangesTheItemHashButNotTheOwnHash()
    {
        // Builds a page with one title property and a single child node. The child's text is the
        // only thing that varies between the two calls.
        static CanonicalNode Page(string childText) => new("home", "p1", "mgnl:page", ["mgnl:page"], [],
            [new CanonicalProperty("title", "String", false, [CanonicalValue.Of("Home")])],
            [new CanonicalNode("meta", "c1", "mgnl:contentNode", ["mgnl:contentNode"], [],
                [new CanonicalProperty("text", "String", false, [CanonicalValue.Of(childText)])], [])]);

        var before = Mcf1.Aspects(Page("one"), "home");
        var after = Mcf1.Aspects(Page("two"), "home");

        // There is one record for the page and one for its child. Changing only the child's text
        // leaves the own hash and the children hash as they were, but changes the item hash.
        Assert.Equal(2, before.Records.Count);
        Assert.Equal(before.Own, after.Own);
        Assert.NotEqual(before.Item, after.Item);
        Assert.Equal(before.Children, after.Children);
    }
}

/*
 * Tests how TYPO3 records get name-based item ids from installation, workspace and record address,
 * which connector refusals count as per-person subject refusals, and how typolinks encode and
 * decode.
 */
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Codecs;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Xunit;

namespace Ixrovik.Tests.Typo3;

public class Typo3IdentityTests
{
    private const string Installation = "0f8fad5b-d9cb-469f-a165-70867728950e";

    [Fact]
    public void ItemIdIsTheSameForOneRecordAndDiffersAcrossWorkspaces()
    {
        var address = RecordAddress.Of("tt_content", 7);

        // Building the id twice for one record gives equal Guids, and only the workspace differs
        // for otherWorkspace. The id equals NameBasedGuid.Create over the ItemSeeds namespace and
        // seed.
        var first = Typo3ItemIds.Of(Installation, 1, address);
        var again = Typo3ItemIds.Of(Installation, 1, RecordAddress.Of("tt_content", 7));
        var otherWorkspace = Typo3ItemIds.Of(Installation, 2, address);

        Assert.Equal(first, again);
        Assert.NotEqual(first, otherWorkspace);
        Assert.Equal(NameBasedGuid.Create(ItemSeeds.Namespace, ItemSeeds.Of(Installation, 1, address)!), first);
        // A version 5 (name-based, SHA-1) id.
        Assert.Equal('5', first.ToString("D")[14]);
        // The kind follows the table: pages, tt_content, and tx_news as a plain record.
        Assert.Equal((Typo3ItemIds.PageKind, Typo3ItemIds.ElementKind, Typo3ItemIds.RecordKind),
            (Typo3ItemIds.KindOf("pages"), Typo3ItemIds.KindOf("tt_content"), Typo3ItemIds.KindOf("tx_news")));
    }

    [Fact]
    public void AnInstallationNotSpelledCanonicallyGetsNoId()
    {
        // Typo3ItemIds.Of throws for an upper-case installation, while ItemSeeds.Of in the next
        // test returns null for it, as it does for braces or a negative workspace.
        Assert.Throws<ArgumentException>(() => Typo3ItemIds.Of(Installation.ToUpperInvariant(), 1, RecordAddress.Of("pages", 3)));
    }

    [Theory]
    [InlineData("0F8FAD5B-D9CB-469F-A165-70867728950E", 1)]
    [InlineData("{0f8fad5b-d9cb-469f-a165-70867728950e}", 1)]
    [InlineData("00000000-0000-0000-0000-000000000000", 1)]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e", -1)]
    public void ItemSeedRefusesAnInstallationOrWorkspaceNotSpelledCanonically(string installation, long workspace)
    {
        Assert.Null(ItemSeeds.Of(installation, workspace, RecordAddress.Of("pages", 3)));
    }

    [Theory]
    [InlineData("subject-unknown", true)]
    [InlineData("subject-not-opted-in", true)]
    [InlineData("Subject-Unknown", false)]
    [InlineData("workspace-not-served", false)]
    [InlineData(null, false)]
    public void OnlyTheConnectorsSubjectRefusalsAreRememberedPerPerson(string? refusal, bool subject)
    {
        // The check is case-sensitive, and null is not a subject refusal.
        Assert.Equal(subject, ConnectorRefusals.IsSubjectRefusal(refusal));
    }

    [Fact]
    public void TypolinkKeepsEmptyPartsInPlaceAndQuotesSpaces()
    {
        // Unset middle parts are written as "-" so the title keeps its position, and a title
        // containing a space is quoted. Decoding gives back an equal link.
        var link = new Typo3TypoLink("t3://page?uid=12", Title: "Our team");

        var stored = link.Encode();

        Assert.Equal("t3://page?uid=12 - - \"Our team\"", stored);
        Assert.Equal(link, Typo3TypoLink.Decode(stored));
    }

    [Theory]
    [InlineData("t3://page?uid=1 _blank \"unclosed")]
    [InlineData("a b c d e f g h")]
    [InlineData("   ")]
    public void TypolinkRefusesWhatItCannotDecodeWhole(string stored)
    {
        Assert.Null(Typo3TypoLink.Decode(stored));
    }
}

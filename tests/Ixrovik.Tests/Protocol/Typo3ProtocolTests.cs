/*
 * Checks parsing of TYPO3 revision tokens, which have eleven dot-separated slots: prefix, table,
 * uid, language, ord and six hash slots. A record fills three hashes and leaves the last three
 * empty. A page fills all six.
 */
using Ixrovik.Typo3.Protocol;
using Xunit;

namespace Ixrovik.Tests.Protocol;

public class Typo3ProtocolTests
{
    private static readonly string H = new('x', 43);

    [Fact]
    public void RevisionTokenReadsRecordAndPageShapes()
    {
        var record = RevisionTokens.Read($"ty1.tt_content.42.0.7.{H}.{H}.{H}...");
        var page = RevisionTokens.Read($"ty1.pages.3.1.9.{H}.{H}.{H}.{H}.{H}.{H}");

        Assert.NotNull(record);
        Assert.Equal(("tt_content", 42L, 0, 7L), (record.Table, record.Uid, record.Language, record.Ord));
        Assert.False(record.IsPage);
        Assert.True(page!.IsPage);
    }

    [Theory]
    [InlineData("ty2.pages.3.1.9.{0}.{0}.{0}...")]
    [InlineData("ty1.pages.3.01.9.{0}.{0}.{0}...")]
    [InlineData("ty1.pages.3.1.9.{0}.{0}.short...")]
    [InlineData("ty1.pages.3.1.9.{0}.{0}.{0}.{0}..")]
    [InlineData("ty1.Pages.3.1.9.{0}.{0}.{0}...")]
    [InlineData("ty1.pages.3.1.9.{0}.{0}.{0}..")]
    public void RevisionTokenRefusesMalformedSlots(string shape)
    {
        // Each shape is filled with 43-character hashes. All of them read as null: ten slots, four
        // hashes with two empty slots, a short hash, a leading zero, a wrong prefix and an
        // upper-case table.
        Assert.Null(RevisionTokens.Read(string.Format(shape, H)));
    }
}

/*
 * Checks PublishWarningHelper.StateOf, which takes the version being viewed and a target
 * comparison and returns a warning code, plus any version numbers or detail the editor needs. Most
 * statuses map to a fixed kebab-case code. Stale and mismatched versions carry the published
 * version. NotValidVersion depends on whether the viewed version is the published one, and an
 * unmapped status becomes unknown.
 */
using Ixrovik.Operations;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// The publish warning code the editor shows for each way a target compares with the item.
/// </summary>
public class PublishWarningStateTests
{
    /// <summary>
    /// RevisionMismatch maps to changes-not-published, a code that does not echo the enum name.
    /// </summary>
    [Theory]
    [InlineData(PublishComparisonStatus.Published, "published")]
    [InlineData(PublishComparisonStatus.Restricted, "restricted")]
    [InlineData(PublishComparisonStatus.NotPublished, "not-published")]
    [InlineData(PublishComparisonStatus.LanguageNotPublished, "language-not-published")]
    [InlineData(PublishComparisonStatus.RevisionMismatch, "changes-not-published")]
    [InlineData(PublishComparisonStatus.Archived, "archived")]
    public void EachComparisonHasItsCode(PublishComparisonStatus status, string code)
    {
        // The viewed version, 3, has no effect on these codes.
        Assert.Equal(code, PublishWarningHelper.StateOf(3, new PublishTargetComparison { Status = status }).Code);
    }

    [Fact]
    public void AStaleOrMismatchedVersionCarriesThePublishedVersion()
    {
        var stale = PublishWarningHelper.StateOf(3, new PublishTargetComparison { Status = PublishComparisonStatus.StalePublished, PublishedVersion = 2 });
        var mismatch = PublishWarningHelper.StateOf(3, new PublishTargetComparison { Status = PublishComparisonStatus.VersionMismatch, PublishedVersion = 1 });

        Assert.Equal(("stale-published", 2), (stale.Code, stale.PublishedVersion));
        Assert.Equal(("version-not-published", 1), (mismatch.Code, mismatch.PublishedVersion));
    }

    [Fact]
    public void ANotValidVersionDependsOnTheVersionBeingViewed()
    {
        var comparison = new PublishTargetComparison { Status = PublishComparisonStatus.NotValidVersion, PublishedVersion = 4, ValidVersion = 2 };

        // Viewing 4 equals PublishedVersion, so the code is still-published-not-valid and both
        // versions are returned. Viewing 5 gives not-valid-version with only the valid version 2
        // and no published version.
        var viewingPublished = PublishWarningHelper.StateOf(4, comparison);
        var viewingOther = PublishWarningHelper.StateOf(5, comparison);

        Assert.Equal(("still-published-not-valid", (int?)4, (int?)2), (viewingPublished.Code, viewingPublished.PublishedVersion, viewingPublished.ValidVersion));
        Assert.Equal(("not-valid-version", (int?)null, (int?)2), (viewingOther.Code, viewingOther.PublishedVersion, viewingOther.ValidVersion));
    }

    [Fact]
    public void AnUnmappedStatusIsUnknownWithItsDetail()
    {
        // The comparison's SpiDetail text passes through as the state's Detail.
        var state = PublishWarningHelper.StateOf(1, new PublishTargetComparison { Status = PublishComparisonStatus.Unknown, SpiDetail = "target offline" });

        Assert.Equal(("unknown", "target offline"), (state.Code, state.Detail));
    }
}

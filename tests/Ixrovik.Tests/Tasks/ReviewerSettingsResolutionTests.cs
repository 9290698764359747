/*
 * Tests ReviewerSettingsResolution.ResolveGroupId, which walks an item's ancestor chain, item
 * first, and returns the reviewer group of the first mapping in the same store.
 */
using Ixrovik.Settings;
using Xunit;

namespace Ixrovik.Tests.Tasks;

public class ReviewerSettingsResolutionTests
{
    [Fact]
    public void TheNearestMappedItemInTheSameStoreDecidesTheGroup()
    {
        Guid item = Guid.NewGuid(), parent = Guid.NewGuid(), root = Guid.NewGuid();
        Guid parentGroup = Guid.NewGuid(), rootGroup = Guid.NewGuid(), otherStoreGroup = Guid.NewGuid();
        var mappings = new List<ReviewerMappingConfig>
        {
            new() { TargetStore = "web", TargetSubtreeId = root, ReviewerGroupId = rootGroup },
            new() { TargetStore = "web", TargetSubtreeId = parent, ReviewerGroupId = parentGroup },
            new() { TargetStore = "Web", TargetSubtreeId = item, ReviewerGroupId = otherStoreGroup },
        };

        // In "web" the item itself is unmapped, so the parent wins over the root. "Web" counts as
        // a separate store because store names compare case-sensitively, and an unmapped store
        // gives null.
        Assert.Equal(parentGroup, ReviewerSettingsResolution.ResolveGroupId(mappings, "web", new[] { item, parent, root }));
        Assert.Equal(otherStoreGroup, ReviewerSettingsResolution.ResolveGroupId(mappings, "Web", new[] { item, parent, root }));
        Assert.Null(ReviewerSettingsResolution.ResolveGroupId(mappings, "intranet", new[] { item, parent, root }));
    }
}

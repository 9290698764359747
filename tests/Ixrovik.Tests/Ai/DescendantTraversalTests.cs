/*
 * Drives BoundedDescendantTraversal over a small in-memory tree that contains a cycle, checking
 * visit order, the item cap and the depth limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Functions;
using Xunit;

namespace Ixrovik.Tests.Ai;

public class DescendantTraversalTests
{
    // root -> a, b; a -> c, root (a cycle back); b -> d
    private static readonly Dictionary<string, string[]> Tree = new()
    {
        ["root"] = new[] { "a", "b" },
        ["a"] = new[] { "c", "root" },
        ["b"] = new[] { "d" },
    };

    /// <summary>
    /// Builds a Guid from the name's characters padded with '0' to 16 bytes. For example, "a"
    /// becomes 'a' followed by fifteen '0' bytes, so each name always maps to the same Guid.
    /// </summary>
    private static Guid Id(string name) => new Guid(name.PadRight(16, '0').Select(c => (byte)c).Take(16).ToArray());

    /// <summary>
    /// Leaves such as c and d return null children, which the traversal must treat as having none.
    /// </summary>
    private static Task<BoundedDescendantTraversalResult<string>> Walk(int maxItems, int? maxDepth) =>
        BoundedDescendantTraversal.TraverseAsync("root",
            name => Task.FromResult<IEnumerable<string>>(Tree.TryGetValue(name, out var children) ? children : null),
            Id, maxItems, maxDepth);

    [Fact]
    public async Task ChildrenComeBeforeGrandchildrenAndACycleIsWalkedOnce()
    {
        var all = await Walk(10, null);
        Assert.Equal(new[] { "a", "b", "c", "d" }, all.Items);
        Assert.Equal((4, false), (all.TotalFound, all.Truncated));
    }

    [Fact]
    public async Task TheItemCapTruncatesAndTheDepthLimitDoesNot()
    {
        var capped = await Walk(3, null);
        Assert.Equal(new[] { "a", "b", "c" }, capped.Items);
        Assert.True(capped.Truncated);
        Assert.True(capped.TotalFound >= 3);

        var shallow = await Walk(10, 1);
        Assert.Equal(new[] { "a", "b" }, shallow.Items);
        Assert.False(shallow.Truncated);
        // Depth 0 yields nothing, since the root itself is never listed among the items.
        Assert.Empty((await Walk(10, 0)).Items);
    }
}

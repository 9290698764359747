using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Walks the descendants of one item level by level, under an item cap and an optional depth
    /// limit, so that a large tree is never read whole.
    /// </summary>
    public static class BoundedDescendantTraversal
    {
        /// <summary>
        /// Collects the root's descendants breadth-first: children before grandchildren. Depth 1 is
        /// the root's children; a null <paramref name="maxDepth"/> leaves the depth unbounded. Each
        /// id is taken once, so an item listed twice (or a cycle back to the root) is not walked
        /// again. The walk stops as soon as a descendant would exceed <paramref name="maxItems"/>.
        /// </summary>
        public static async Task<BoundedDescendantTraversalResult<T>> TraverseAsync<T>(
            T root,
            Func<T, Task<IEnumerable<T>>> childrenOf,
            Func<T, Guid> idOf,
            int maxItems,
            int? maxDepth)
        {
            if (childrenOf == null) throw new ArgumentNullException(nameof(childrenOf));
            if (idOf == null) throw new ArgumentNullException(nameof(idOf));

            var items = new List<T>();
            var seen = new HashSet<Guid> { idOf(root) };
            var level = new List<T> { root };
            var depth = 0;
            var truncated = false;

            while (level.Count > 0 && !truncated && (!maxDepth.HasValue || depth < maxDepth.Value))
            {
                depth++;
                var next = new List<T>();
                foreach (var parent in level)
                {
                    foreach (var child in await childrenOf(parent) ?? Array.Empty<T>())
                    {
                        if (child == null || !seen.Add(idOf(child)))
                            continue;
                        if (items.Count >= maxItems)
                        {
                            truncated = true;
                            continue;
                        }

                        items.Add(child);
                        next.Add(child);
                    }

                    if (truncated)
                        break;
                }

                level = next;
            }

            return new BoundedDescendantTraversalResult<T>(items, seen.Count - 1, truncated);
        }
    }
}

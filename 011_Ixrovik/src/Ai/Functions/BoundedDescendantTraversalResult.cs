using System.Collections.Generic;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// What a bounded descendant walk collected.
    /// </summary>
    public sealed class BoundedDescendantTraversalResult<T>
    {
        public BoundedDescendantTraversalResult(IReadOnlyList<T> items, int totalFound, bool truncated)
        {
            Items = items;
            TotalFound = totalFound;
            Truncated = truncated;
        }

        /// <summary>The descendants kept, nearest levels first; never more than the item cap.</summary>
        public IReadOnlyList<T> Items { get; }

        /// <summary>
        /// Every distinct descendant the walk saw in a child listing, kept or not; a lower bound of
        /// the real count when the walk was truncated.
        /// </summary>
        public int TotalFound { get; }

        /// <summary>True when the item cap stopped the walk before every descendant was listed.</summary>
        public bool Truncated { get; }
    }
}

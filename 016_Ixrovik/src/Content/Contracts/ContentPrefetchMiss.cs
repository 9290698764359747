using System;
using System.Linq;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// A read reached the store layer without the scope having covered it — a hole in a
    /// rule's coverage.
    /// </summary>
    public sealed class ContentPrefetchMiss
    {
        public ContentPrefetchMiss(string storeId, Guid itemId, string member, string boundary, string where = null)
        {
            StoreId = storeId;
            ItemId = itemId;
            Member = member;
            Boundary = boundary;
            Where = where;
        }

        /// <summary>
        /// The miss, located: the product frames of the stack captured at the failing read,
        /// without the prefetch machinery itself; null when none was captured.
        /// </summary>
        public string Where { get; }

        internal static string ProductFrames(string stack)
        {
            if (string.IsNullOrWhiteSpace(stack)) return null;
            // Stack traces are newline-separated; the trim also removes the carriage return left
            // by a CRLF line end.
            var frames = stack.Split('\n')
                .Select(frame => frame.Trim())
                .Where(frame => frame.StartsWith("at Ixrovik.", StringComparison.Ordinal)
                             && frame.IndexOf(nameof(ContentPrefetch), StringComparison.Ordinal) < 0)
                .Take(12)
                .ToList();
            // Null rather than empty when no frame qualifies, matching a miss with no captured
            // stack.
            return frames.Count > 0 ? string.Join(" <- ", frames) : null;
        }

        public string StoreId { get; }
        public Guid ItemId { get; }
        public string Member { get; }
        public string Boundary { get; }

        public override string ToString()
            => Member + "(" + StoreId + "/" + ItemId.ToString("D") + ") missed the prefetch of " + Boundary;
    }

    /// <summary>Thrown when a read fell outside its scope. Fix the rule, not the read.</summary>
    public sealed class ContentPrefetchMissException : InvalidOperationException
    {
        public ContentPrefetchMissException(ContentPrefetchMiss miss) : base(miss?.ToString()) => Miss = miss;

        public ContentPrefetchMiss Miss { get; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The result of planning rolling conversation compression: where the compression marker moves to
    /// and how many rows after the current marker are summarized.
    /// </summary>
    public sealed class ConversationCompressionPlan
    {
        /// <summary>Ordinal position of the compression marker after the range has completed.</summary>
        public int NewMarkerIndex { get; set; }

        /// <summary>Number of rows in the compressed range.</summary>
        public int RowsToCompressCount { get; set; }
    }

    /// <summary>
    /// Computes whether and what to compress from role history. Rows without a role are ignored. Returns null
    /// when there is no history, the marker is past the end, no progress is possible, or fewer than the
    /// configured minimum rows qualify.
    /// </summary>
    public static class ConversationCompressionPlanner
    {
        public const double DefaultCompressFraction = 0.75;
        public const int DefaultMinimumRowsToCompress = 4;

        /// <summary>
        /// Plans compression over history rows, ordered by messageIndex and then createdDate. The compressed
        /// range ends at a user row within the first compressFraction of the rows after the current marker.
        /// </summary>
        public static ConversationCompressionPlan Plan<T>(
            IEnumerable<T> history,
            int currentMarkerIndex,
            Func<T, string> role,
            Func<T, int> messageIndex,
            Func<T, DateTime> createdDate,
            double compressFraction = DefaultCompressFraction,
            int minimumRowsToCompress = DefaultMinimumRowsToCompress)
        {
            if (role == null)
            {
                throw new ArgumentNullException(nameof(role));
            }

            if (messageIndex == null)
            {
                throw new ArgumentNullException(nameof(messageIndex));
            }

            if (createdDate == null)
            {
                throw new ArgumentNullException(nameof(createdDate));
            }

            // Rows with no role are dropped before counting, so the marker and the row counts are
            // positions in this filtered list, not raw message indices.
            var orderedHistory = (history ?? Enumerable.Empty<T>())
                .Where(row => !string.IsNullOrWhiteSpace(role(row)))
                .OrderBy(messageIndex)
                .ThenBy(createdDate)
                .ToList();

            if (currentMarkerIndex < 0)
            {
                currentMarkerIndex = 0;
            }

            if (currentMarkerIndex >= orderedHistory.Count)
            {
                return null;
            }

            List<T> uncompressedHistory = orderedHistory.Skip(currentMarkerIndex).ToList();

            // Truncates; example: 10 uncompressed rows at 0.75 give 7.
            var percentOfHistory = (int)(uncompressedHistory.Count * compressFraction);
            if (percentOfHistory <= 0)
            {
                return null;
            }

            var markerOffsetInUncompressedHistory = 0;
            // Searches back from the fraction and never reaches offset 0, so at least one row is
            // compressed and the new marker lands on a user row that stays uncompressed.
            for (var offset = Math.Min(percentOfHistory, uncompressedHistory.Count - 1); offset > 0; offset--)
            {
                if (IsUserRole(role(uncompressedHistory[offset])))
                {
                    markerOffsetInUncompressedHistory = offset;
                    break;
                }
            }

            // With no user row found the offset stays 0, which always fails this check; minimum
            // values below 1 are raised to 1.
            if (markerOffsetInUncompressedHistory < Math.Max(1, minimumRowsToCompress))
            {
                return null;
            }

            return new ConversationCompressionPlan
            {
                NewMarkerIndex = currentMarkerIndex + markerOffsetInUncompressedHistory,
                RowsToCompressCount = markerOffsetInUncompressedHistory
            };
        }

        private static bool IsUserRole(string role)
        {
            return string.Equals(role, "user", StringComparison.OrdinalIgnoreCase);
        }
    }
}

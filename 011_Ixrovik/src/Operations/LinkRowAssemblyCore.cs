using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Groups a page of link rows into one logical row per source item while preserving the
    /// provider's link order and a caller-supplied cap.
    /// </summary>
    public static class LinkRowAssemblyCore
    {
        /// <summary>
        /// Adds grouped rows under <paramref name="limit"/> and reports how many grouped
        /// rows were available from the current processor link page.
        /// </summary>
        public static int AssembleReferrerRows<TLink, TItem, TRow>(
            IEnumerable<TLink> links,
            Func<TLink, string> groupKey,
            Func<TLink, TItem> resolveSource,
            Func<TItem, IReadOnlyList<TLink>, TRow> rowFactory,
            int limit,
            ICollection<TRow> output)
        {
            if (groupKey == null)
            {
                throw new ArgumentNullException(nameof(groupKey));
            }

            if (resolveSource == null)
            {
                throw new ArgumentNullException(nameof(resolveSource));
            }

            if (rowFactory == null)
            {
                throw new ArgumentNullException(nameof(rowFactory));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            // Groups keep first-seen order: the list holds the order and the dictionary maps each
            // key to its list index, so a key seen again appends to its existing group rather than
            // opening a new one.
            List<List<TLink>> groups = new List<List<TLink>>();
            Dictionary<string, int> groupIndex = new Dictionary<string, int>();
            foreach (TLink link in links ?? Enumerable.Empty<TLink>())
            {
                // A null key makes Dictionary.TryGetValue throw ArgumentNullException, so groupKey
                // must return a non-null string for every link.
                string key = groupKey(link);
                if (!groupIndex.TryGetValue(key, out int existing))
                {
                    existing = groups.Count;
                    groupIndex.Add(key, existing);
                    groups.Add(new List<TLink>());
                }

                groups[existing].Add(link);
            }

            // The total counts every group on the page, including those cut by the limit or
            // dropped for an unresolved source, so callers can tell more rows exist than were
            // added.
            int totalGroups = groups.Count;
            foreach (List<TLink> group in groups)
            {
                // The cap is checked against output.Count, so rows already in the collection count
                // toward the limit; a limit of zero or below adds nothing.
                if (output.Count >= limit)
                {
                    break;
                }

                // The first link's source stands for the group, so a source with several
                // links to this item reads as one row.
                TItem item = resolveSource(group[0]);
                // A source that resolves to null is skipped without counting toward the limit; the
                // next group can still fill the slot.
                if (item != null)
                {
                    output.Add(rowFactory(item, group));
                }
            }

            return totalGroups;
        }

        /// <summary>
        /// Adds outgoing-link rows under <paramref name="limit"/> and reports how many rows
        /// were available from the current processor link page.
        /// </summary>
        public static int AssembleOutgoingRows<TLink, TRow>(
            IEnumerable<TLink> links,
            Func<TLink, TRow> rowFactory,
            int limit,
            ICollection<TRow> output)
        {
            if (rowFactory == null)
            {
                throw new ArgumentNullException(nameof(rowFactory));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            // Materialising the page lets the full row count be returned even though only the
            // first limit rows are added; Take with a limit of zero or below yields nothing.
            List<TLink> rows = (links ?? Enumerable.Empty<TLink>()).ToList();
            foreach (TLink link in rows.Take(limit))
            {
                output.Add(rowFactory(link));
            }

            return rows.Count;
        }
    }
}

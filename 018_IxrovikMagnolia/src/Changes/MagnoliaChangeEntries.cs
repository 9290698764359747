using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Changes;

internal static class MagnoliaChangeEntries
{
    /// <summary>
    /// Splits the batch into recordings and folds each one. A recording counts as the connector's
    /// own if any of its entries is, or if the noted recordings see it as an echo. Each of its
    /// changes is then marked Own. An empty batch yields an empty list.
    /// </summary>
    public static IReadOnlyList<MagnoliaItemChange> Fold(
        IReadOnlyList<ChangeEntry> entries,
        Func<ChangeEntry, bool>? own = null,
        MagnoliaRecordings? recordings = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var folded = new List<MagnoliaItemChange>();
        var start = 0;
        while (start < entries.Count)
        {
            // A recording always has at least one entry, so end starts past start. The run grows
            // while each next entry continues the previous one.
            var end = start + 1;
            while (end < entries.Count && SameRecording(entries[end - 1], entries[end]))
                end++;

            var authored = false;
            if (own is not null)
                for (var index = start; index < end && !authored; index++)
                    authored = own(entries[index]);

            if (recordings is not null)
            {
                // Only the first and last entries of the recording are compared with what was
                // noted. The ownership found here is noted too, so a later recording can be
                // matched against it.
                authored = authored || recordings.IsEcho(entries[start], entries[end - 1]);
                recordings.Note(entries[start], entries[end - 1], authored);
            }

            folded.AddRange(FoldRecording(entries, start, end).Select(change => authored
                ? change with { Own = true }
                : change));
            // Recordings never overlap, and every entry lands in exactly one of them.
            start = end;
        }
        return folded;
    }

    /// <summary>
    /// The entries Magnolia took for one write arrive back to back: consecutive entries
    /// of one workspace and one source, taken at the same time, fold into one recording.
    /// </summary>
    internal static bool SameRecording(ChangeEntry previous, ChangeEntry next)
        => next.Seq == previous.Seq + 1
            && string.Equals(next.Workspace, previous.Workspace, StringComparison.Ordinal)
            && string.Equals(next.Source, previous.Source, StringComparison.Ordinal)
            && string.Equals(next.At, previous.At, StringComparison.Ordinal)
            && next.At is not null;

    /// <summary>
    /// Within one recording, an owned "saved" entry beneath an unowned "saved" entry folds
    /// into its nearest such ancestor, which counts it; every other entry is a change of
    /// its own.
    /// </summary>
    private static IEnumerable<MagnoliaItemChange> FoldRecording(
        IReadOnlyList<ChangeEntry> entries, int start, int end)
    {
        // Only unowned "saved" entries can absorb others. An owned entry is never a root, even
        // when it sits above other owned entries.
        var roots = new List<ChangeEntry>();
        for (var index = start; index < end; index++)
        {
            var entry = entries[index];
            if (entry.Action == "saved" && !entry.Owned)
                roots.Add(entry);
        }

        var folded = new Dictionary<long, int>();
        var changes = new List<ChangeEntry>();
        for (var index = start; index < end; index++)
        {
            var entry = entries[index];
            if (entry.Action == "saved" && entry.Owned)
            {
                var root = NearestAncestor(entry, roots);
                if (root is not null)
                {
                    // The count is keyed by the root's Seq. It reaches the root's change through
                    // the lookup below, because the root is never folded itself.
                    folded[root.Seq] = folded.GetValueOrDefault(root.Seq) + 1;
                    continue;
                }
            }
            // Entries with no unowned saved ancestor in this recording stay changes of their own.
            // So does every action other than "saved".
            changes.Add(entry);
        }

        // Entries whose workspace and uuid do not parse as a node address are dropped with no
        // change. Whatever was folded into them is dropped along with them.
        foreach (var entry in changes)
            if (NodeAddress.TryParse(entry.Workspace + ":" + entry.Uuid, out var node))
                yield return new MagnoliaItemChange(node, entry, folded.GetValueOrDefault(entry.Seq));
    }

    /// <summary>
    /// The deepest unowned entry that is a real ancestor of the item the owned entry
    /// changed, if the recording has one. Not a string prefix test: "/site/pages" is in
    /// the path of "/site/pages-archive/home", which is a sibling, not its ancestor.
    /// </summary>
    private static ChangeEntry? NearestAncestor(ChangeEntry entry, IReadOnlyList<ChangeEntry> roots)
    {
        ChangeEntry? ancestor = null;
        foreach (var root in roots)
        {
            // With a root of "/site/pages" and an entry at "/site/pages/a/b", the root counts. An
            // entry at "/site/pages-archive" does not count.
            if (ReferenceEquals(root, entry) || !IsBelow(entry.Path, root.Path))
                continue;
            // The longest path wins, which is the deepest ancestor. When two roots have paths of
            // equal length, the earlier one is kept.
            if (ancestor is null || root.Path.Length > ancestor.Path.Length)
                ancestor = root;
        }
        return ancestor;
    }

    /// <summary>
    /// The root "/" is above every path except itself.
    /// </summary>
    private static bool IsBelow(string path, string ancestor)
        => ancestor == "/"
            ? path.Length > 1
            : path.StartsWith(ancestor + "/", StringComparison.Ordinal);
}

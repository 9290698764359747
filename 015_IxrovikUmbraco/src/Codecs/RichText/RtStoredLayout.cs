/*
 * Splits stored top-level nodes into content nodes and the whitespace runs around them. It then
 * matches an edited list of nodes back to the stored ones and gives each stored run a slot among
 * the written nodes. Callers use Of, then Align on the written nodes, then SlotGaps on Align's
 * result. SlotGaps relies on the counterparts rising on both sides, which Align's prefix,
 * subsequence, suffix and pairing steps produce. Matching first takes the common prefix and
 * suffix, then a bounded longest common subsequence of the middle, then pairs leftover runs of
 * equal length as edited in place.
 */
namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// The stored top-level nodes with the whitespace between them, so that the whitespace can be written
/// back between nodes that are unchanged in place.
/// </summary>
internal sealed class RtStoredLayout
{
    /// <summary>
    /// Cap on the cells of the subsequence table, written middle times stored middle. A middle of
    /// 1000 × 1000 is matched, while 1000 × 1001 is skipped and left to PairEqualRuns.
    /// </summary>
    private const long MaxSubsequenceCells = 1_000_000;

    private static readonly RtStoredLayout Empty = new(Array.Empty<RtNode>(), [""]);

    /// <summary>
    /// Always one entry more than Children: [k] is the whitespace before stored child k, and the
    /// last entry is the whitespace after the final child.
    /// </summary>
    private readonly string[] _gaps;

    private RtStoredLayout(IReadOnlyList<RtNode> children, string[] gaps)
    {
        Children = children;
        _gaps = gaps;
    }

    /// <summary>The stored nodes without the whitespace between them.</summary>
    public IReadOnlyList<RtNode> Children { get; }

    public static RtStoredLayout Of(IReadOnlyList<RtNode>? stored)
    {
        if (stored == null || stored.Count == 0)
        {
            return Empty;
        }

        var children = new List<RtNode>(stored.Count);
        // Starts with the leading run. Each child opens a new empty run, and consecutive gaps
        // concatenate into the current run. For example [gap "\n", P, gap " ", gap "\n", UL] gives
        // children [P, UL] and gaps ["\n", " \n", ""].
        var gaps = new List<string> { "" };
        foreach (var node in stored)
        {
            if (node is RtGap gap)
            {
                gaps[^1] += gap.Whitespace;
            }
            else
            {
                children.Add(node);
                gaps.Add("");
            }
        }

        return new RtStoredLayout(children, gaps.ToArray());
    }

    /// <summary>The stored counterpart of each written node, if it has one.</summary>
    public int?[] Align(IReadOnlyList<RtNode> written)
    {
        var writtenCount = written.Count;
        var storedCount = Children.Count;
        var counterparts = new int?[writtenCount];
        if (writtenCount == 0 || storedCount == 0)
        {
            return counterparts;
        }

        var writtenSpellings = written.Select(RtSpelling.Canonical).ToArray();
        var storedSpellings = Children.Select(RtSpelling.Canonical).ToArray();

        var prefix = 0;
        while (prefix < writtenCount && prefix < storedCount && writtenSpellings[prefix] == storedSpellings[prefix])
        {
            counterparts[prefix] = prefix;
            prefix++;
        }

        var suffix = 0;
        // Bounded by what the prefix left on both sides, so no node is matched twice. Written [A,
        // A] against stored [A] matches only written 0.
        while (suffix < writtenCount - prefix && suffix < storedCount - prefix &&
               writtenSpellings[writtenCount - 1 - suffix] == storedSpellings[storedCount - 1 - suffix])
        {
            counterparts[writtenCount - 1 - suffix] = storedCount - 1 - suffix;
            suffix++;
        }

        MatchSubsequence(writtenSpellings, storedSpellings, prefix, writtenCount - suffix, prefix, storedCount - suffix, counterparts);
        // Unmatched runs of equal count between two anchors are paired by position. With four
        // stored nodes, [0, null, null, 3] becomes [0, 1, 2, 3], so edited nodes keep their
        // neighbours' whitespace.
        PairEqualRuns(counterparts, storedCount);
        return counterparts;
    }

    /// <summary>The whitespace for each slot before, between and after the written nodes.</summary>
    public string[] SlotGaps(int?[] counterparts)
    {
        var writtenCount = counterparts.Length;
        var storedCount = Children.Count;
        var slots = new string[writtenCount + 1];
        Array.Fill(slots, "");

        var start = 0;
        var left = -1;
        // Walks the anchors, which are the matched written nodes plus a final anchor at
        // storedCount. Each stretch between consecutive anchors goes to Place, with the unmatched
        // written nodes inside it; left = -1 marks the position before the first stored node.
        for (var index = 0; index <= writtenCount; index++)
        {
            int right;
            if (index == writtenCount)
            {
                right = storedCount;
            }
            else if (counterparts[index] is int counterpart)
            {
                right = counterpart;
            }
            else
            {
                continue;
            }

            Place(slots, start, index, left, right, storedCount);
            start = index + 1;
            left = right;
        }

        return slots;
    }

    private void Place(string[] slots, int start, int end, int left, int right, int storedCount)
    {
        // The stored neighbours are adjacent, so their run goes before the right anchor, or at the
        // stretch start when the left side is the front. For stored [H2, P] with gaps ["", "\n",
        // "\n"], counterparts [0, 1] give slots ["", "\n", "\n"].
        if (right == left + 1)
        {
            slots[left == -1 ? start : end] = _gaps[right];
            return;
        }

        // Stored nodes were removed and nothing was written in their place. The one slot takes the
        // leading run, else the trailing run, else the run after the left anchor.
        if (start == end)
        {
            slots[start] = left == -1 ? _gaps[0] : right == storedCount ? _gaps[storedCount] : _gaps[left + 1];
            return;
        }

        // Written nodes replace removed stored ones. Only the outer edges and the slot before the
        // right anchor get stored whitespace, and slots between the new nodes stay empty.
        if (left == -1)
        {
            slots[start] = _gaps[0];
        }

        if (right == storedCount)
        {
            slots[end] = _gaps[storedCount];
        }

        if (left != -1 && right != storedCount)
        {
            slots[end] = _gaps[left + 1];
        }
    }

    private static void MatchSubsequence(string[] written, string[] stored, int writtenStart, int writtenEnd,
        int storedStart, int storedEnd, int?[] counterparts)
    {
        var writtenLength = writtenEnd - writtenStart;
        var storedLength = storedEnd - storedStart;
        // The cast to long keeps the product from overflowing int.
        if (writtenLength <= 0 || storedLength <= 0 || (long)writtenLength * storedLength > MaxSubsequenceCells)
        {
            return;
        }

        // lengths[i, j] holds the longest common subsequence of the middle suffixes starting at i
        // and j, filled from the back.
        var lengths = new int[writtenLength + 1, storedLength + 1];
        for (var i = writtenLength - 1; i >= 0; i--)
        {
            for (var j = storedLength - 1; j >= 0; j--)
            {
                lengths[i, j] = written[writtenStart + i] == stored[storedStart + j]
                    ? lengths[i + 1, j + 1] + 1
                    : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);
            }
        }

        var writtenIndex = 0;
        var storedIndex = 0;
        while (writtenIndex < writtenLength && storedIndex < storedLength)
        {
            // Equal spellings are matched at once. Otherwise the walk steps whichever side keeps
            // the longer remaining subsequence, and on a tie it advances the written side.
            if (written[writtenStart + writtenIndex] == stored[storedStart + storedIndex])
            {
                counterparts[writtenStart + writtenIndex] = storedStart + storedIndex;
                writtenIndex++;
                storedIndex++;
            }
            else if (lengths[writtenIndex + 1, storedIndex] >= lengths[writtenIndex, storedIndex + 1])
            {
                writtenIndex++;
            }
            else
            {
                storedIndex++;
            }
        }
    }

    // Unmatched runs of equal length between two matches are paired one to one.
    private static void PairEqualRuns(int?[] counterparts, int storedCount)
    {
        var previousWritten = -1;
        var previousStored = -1;
        for (var index = 0; index <= counterparts.Length; index++)
        {
            int stored;
            if (index == counterparts.Length)
            {
                stored = storedCount;
            }
            else if (counterparts[index] is int counterpart)
            {
                stored = counterpart;
            }
            else
            {
                continue;
            }

            var run = index - previousWritten - 1;
            if (run > 0 && run == stored - previousStored - 1)
            {
                for (var offset = 1; offset <= run; offset++)
                {
                    counterparts[previousWritten + offset] = previousStored + offset;
                }
            }

            previousWritten = index;
            previousStored = stored;
        }
    }
}

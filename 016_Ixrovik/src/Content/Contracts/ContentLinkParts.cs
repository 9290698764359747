namespace Ixrovik.Content.Contracts;

/// <summary>The kinds of link a link field's links may be, and the parts of a link the field keeps.</summary>
public sealed class ContentLinkParts
{
    /// <summary>
    /// Every part flag a link may keep; parts holds no bits beyond these.
    /// </summary>
    private const ContentLinkPart AllParts = ContentLinkPart.Text | ContentLinkPart.Title | ContentLinkPart.Window
        | ContentLinkPart.Rel | ContentLinkPart.Class | ContentLinkPart.Query | ContentLinkPart.Anchor;

    private static readonly string[] KnownKinds = { "web", "entry", "asset" };

    /// <summary>The kinds of link the field's values stand for (web, entry, asset), distinct; always at least one.</summary>
    public IReadOnlyList<string> Kinds { get; }

    /// <summary>
    /// The parts of a link the field keeps.
    /// </summary>
    public ContentLinkPart Parts { get; }

    /// <summary>Whether one part of a link is kept.</summary>
    public bool Keeps(ContentLinkPart part)
    {
        // None is never reported as kept, though a bitwise test on zero would always match; a
        // combined part counts only when all of its bits are kept.
        return part != ContentLinkPart.None && (Parts & part) == part;
    }

    /// <summary>Creates the link parts of a link field; kinds are the distinct values, first kind first.</summary>
    /// <exception cref="ArgumentException">A kind is not one a link may be, or no kind is named.</exception>
    public ContentLinkParts(IEnumerable<string> kinds, ContentLinkPart parts)
    {
        if (kinds == null)
        {
            throw new ArgumentNullException(nameof(kinds));
        }
        var distinct = new List<string>();
        foreach (var kind in kinds)
        {
            // Kinds compare exactly against the three known kinds, so case differences and null
            // are refused.
            if (Array.IndexOf(KnownKinds, kind) < 0)
            {
                throw new ArgumentException($"'{kind}' is not a kind of link (web, entry, asset).", nameof(kinds));
            }
            if (!distinct.Contains(kind))
            {
                distinct.Add(kind);
            }
        }
        // Checked after the loop, so an empty sequence is refused here and an unknown kind is
        // refused first.
        if (distinct.Count == 0)
        {
            throw new ArgumentException("A link field takes at least one kind of link.", nameof(kinds));
        }
        // Only bits beyond the known parts are refused; None on its own is allowed and keeps no
        // part.
        if ((parts & ~AllParts) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(parts));
        }
        Kinds = distinct.AsReadOnly();
        Parts = parts;
    }
}

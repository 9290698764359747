namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The shared length cap of the comment convention: one character count over every text node,
/// the nodes themselves of every paragraph counted on top, and a hundred comments per entry.
/// </summary>
public static class CmaCommentLimits
{
    public const int MaxTextCharacters = 512;

    public const int MaxNodes = 100;

    public const int MaxCommentsPerEntry = 100;

    public static int TextCharacters(CmaCommentDocument body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Only text nodes count toward the characters; mentions add nothing.
        return body.Paragraphs.Sum(paragraph => paragraph.Content.OfType<CmaCommentText>().Sum(text => text.Value.Length));
    }

    public static int Nodes(CmaCommentDocument body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Each paragraph counts itself plus at least one inline, matching the empty text node
        // ToJson writes. One empty paragraph and one of three nodes gives 2 + 1 + 3 = 6.
        return body.Paragraphs.Sum(paragraph => 1 + Math.Max(1, paragraph.Content.Count));
    }

    /// <summary>The exceeded part of the cap, or null when the body fits.</summary>
    public static CmaCommentRefusalKind? Exceeded(CmaCommentDocument body)
    {
        // Text length is checked before the node count, so a body over both caps reports
        // TextTooLong.
        if (TextCharacters(body) > MaxTextCharacters)
        {
            return CmaCommentRefusalKind.TextTooLong;
        }

        if (Nodes(body) > MaxNodes)
        {
            return CmaCommentRefusalKind.TooManyNodes;
        }

        return null;
    }
}

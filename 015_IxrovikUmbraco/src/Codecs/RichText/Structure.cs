namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>A node of the parsed markup.</summary>
internal abstract class RtNode
{
}

/// <summary>A text node, with the positions of the non-breaking spaces stored as the character.</summary>
internal sealed class RtText : RtNode
{
    /// <summary>
    /// A null set means no non-breaking space was stored as the raw character. Every U+00A0 in the
    /// value is then written in its canonical spelling.
    /// </summary>
    public RtText(string value, IReadOnlySet<int>? rawNonBreakingSpaces = null)
    {
        Value = value;
        RawNonBreakingSpaces = rawNonBreakingSpaces;
    }

    public string Value { get; }

    /// <summary>
    /// Positions in Value where the stored text held U+00A0 itself rather than an entity. This lets
    /// unchanged text be written back with the character it was stored with.
    /// </summary>
    public IReadOnlySet<int>? RawNonBreakingSpaces { get; }
}

/// <summary>Whitespace stored between two nodes.</summary>
internal sealed class RtGap : RtNode
{
    /// <summary>
    /// Holds whitespace only. RtStoredLayout.Of merges consecutive gaps and never counts them as
    /// children.
    /// </summary>
    public RtGap(string whitespace)
    {
        Whitespace = whitespace;
    }

    public string Whitespace { get; }
}

/// <summary>An attribute of a node in the parsed markup.</summary>
internal sealed record RtAttribute(string Name, string Value);

/// <summary>An element's reading of its own link as the stored element means it.</summary>
internal sealed record RtLink(RtLinkKind Kind, Guid Key, string Suffix, string ExternalHref, string StoredStartTag);

/// <summary>An element with its attributes, children and link.</summary>
internal sealed class RtElement : RtNode
{
    /// <summary>
    /// Link is the element's reading of its own href. Its StoredStartTag keeps the stored spelling
    /// of a link, so an unchanged link can be written back byte for byte.
    /// </summary>
    public RtElement(RtElementKind kind, List<RtAttribute> attributes, List<RtNode> children, RtLink link)
    {
        Kind = kind;
        Attributes = attributes;
        Children = children;
        Link = link;
    }

    public RtElementKind Kind { get; }

    public List<RtAttribute> Attributes { get; }

    public List<RtNode> Children { get; }

    public RtLink Link { get; }
}

/// <summary>Markup that stands in the content as a placeholder.</summary>
internal sealed class RtPlaceholder : RtNode
{
    /// <summary>
    /// Markup is the stored source of the placeholder. Target and Label are the values carried on
    /// the rewritten data-ixrovik-* attributes, such as a block key or an anchor id.
    /// </summary>
    public RtPlaceholder(string kind, RtCategory category, string markup, string target, string label)
    {
        Kind = kind;
        Category = category;
        Markup = markup;
        Target = target;
        Label = label;
    }

    public string Kind { get; }

    public RtCategory Category { get; }

    public string Markup { get; }

    public string Target { get; }

    public string Label { get; }
}

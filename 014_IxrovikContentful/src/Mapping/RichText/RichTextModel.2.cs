namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>Where a rich-text node sits in the document.</summary>
public enum RichTextPosition
{
    Block,
    Inline,
    ListItem,
    Row,
    Cell,
    Root,
}

/// <summary>Which kind of children a rich-text node holds.</summary>
public enum RichTextContentModel
{
    /// <summary>
    /// None is for nodes that hold no children.
    /// </summary>
    Blocks,
    Inline,
    ListItems,
    Rows,
    Cells,
    None,
}

/// <summary>Which named part of an opaque node's own data may hold a mountable value.</summary>
public enum RichTextOpaqueTarget
{
    /// <summary>
    /// None means the opaque node's data holds no mountable value.
    /// </summary>
    None,
    LinkId,
    ResourceUrn,
}

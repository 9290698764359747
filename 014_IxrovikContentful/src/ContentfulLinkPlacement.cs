namespace Ixrovik.Contentful;

/// <summary>Where a link stands in its source entry: a link field, an item of a link array, or a rich text node.</summary>
public enum ContentfulLinkPlacement
{
    Field,
    FieldItem,
    RichTextBlock,
    RichTextInline,
    RichTextHyperlink,
}

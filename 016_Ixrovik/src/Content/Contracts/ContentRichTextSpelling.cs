namespace Ixrovik.Content.Contracts;

/// <summary>
/// Which declaration spells a rich-text value — the answer
/// <see cref="FieldValue.RichTextSpelling"/> carries.
/// </summary>
public enum ContentRichTextSpelling
{
    /// <summary>
    /// Not statable.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// The store's plain-markup declarations, stored as markup with the
    /// value held whole.
    /// </summary>
    Markup = 1,

    /// <summary>
    /// The store's rich-text editor declarations.
    /// </summary>
    RichTextEditor = 2,
}

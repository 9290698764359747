namespace Ixrovik.Settings;

/// <summary>
/// A tag as offered in the comment composer, with the label and color it is shown with and its place
/// in the order.
/// </summary>
public class CommentTagConfig
{
    /// <summary>
    /// Color a tag falls back to when none is chosen.
    /// </summary>
    public const string DefaultColor = "#6b7280";

    /// <summary>
    /// Gap between neighbouring tags' <see cref="SortOrder"/> values, so a tag can slot in between
    /// two others without renumbering the whole set.
    /// </summary>
    public const int SortOrderStep = 100;

    /// <summary>Database id of the tag.</summary>
    public SettingsId Id { get; set; }

    /// <summary>
    /// The tag: the word a comment holds. Lower-case and hyphenated, unique within the set, and fixed
    /// once the tag exists.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// What the composer offers for the tag. Null or empty shows the key.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Hex color of the chip; null when unset.
    /// </summary>
    public string? Color { get; set; }

    /// <summary>
    /// Sort key ascending; the tags are offered in this order.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>What the composer offers for the tag: the key when no label is set.</summary>
    public string EffectiveLabel => string.IsNullOrEmpty(Label) ? Key : Label;

    /// <summary>Shallow copy of the tag.</summary>
    public CommentTagConfig Clone() => (CommentTagConfig)MemberwiseClone();
}

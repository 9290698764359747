namespace Ixrovik.Content.Contracts;

/// <summary>
/// How the platform draws a field on an editor — its title, the section it sits in and that section's place
/// among its item's others, the field's own place among its section's fields, and its help text.
/// </summary>
public sealed class ContentFieldPresentation
{
    /// <summary>The title the platform shows on the editor.</summary>
    public string Title { get; }

    /// <summary>
    /// The section the platform draws the field under; <b>null where the field sits ungrouped</b>.
    /// </summary>
    public string? Section { get; }

    /// <summary>
    /// The position the item's sections sort by among themselves; <b>null</b> beside an ungrouped field, and where
    /// the definition states none.
    /// </summary>
    public int? SectionOrder { get; }

    /// <summary>
    /// The field's position among its section's fields; <b>null</b> where none is stated.
    /// </summary>
    public int? SortOrder { get; }

    /// <summary>
    /// The field's help text, or <b>null where none is stated</b>.
    /// </summary>
    public string? Help { get; }

    /// <summary>Creates a presentation; a blank section or blank help text is refused (use null), and so is a
    /// section order beside no section.</summary>
    public ContentFieldPresentation(string title, string? section = null, int? sectionOrder = null, int? sortOrder = null, string? help = null)
    {
        Title = Utils.ContentArguments.Required(title, nameof(title));
        // Whitespace-only counts as blank; the section is kept untrimmed when it has content.
        if (section != null && section.Trim().Length == 0)
        {
            throw new ArgumentException(
                "A field is either grouped in a section or ungrouped; use null for ungrouped.", nameof(section));
        }
        // The order is checked against the section as given, so a section with no order is
        // allowed, but an order with no section is not.
        if (section == null && sectionOrder != null)
        {
            throw new ArgumentException(
                "A section order belongs to a section; an ungrouped field carries none.", nameof(sectionOrder));
        }
        // Help follows the same rule as the section: null for none, never a blank string.
        if (help != null && help.Trim().Length == 0)
        {
            throw new ArgumentException(
                "A field either carries help text or carries none; use null for none.", nameof(help));
        }
        Section = section;
        SectionOrder = sectionOrder;
        // Sort order is not tied to a section and may be stated for an ungrouped field; neither
        // order is range-checked.
        SortOrder = sortOrder;
        Help = help;
    }
}

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// One link of a component in a page's shared slot: the linked entry, the slot field that
    /// holds it (none when only the entry is known) and which of its links in that field it is.
    /// </summary>
    internal sealed record ContentfulPageLink(Guid Entry, string? FieldId, int Occurrence);
}

using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful;

/// <summary>
/// Where a content type's entries may sit in the page tree. A page is a type that carries the
/// slug field or is one of the home types; a page below another names it through the configured
/// parent link field, a single link to an entry.
/// </summary>
internal static class ContentfulPlacement
{
    /// <summary>A single link to an entry: the only shape a parent link takes.</summary>
    internal static bool IsParentLinkShape(string? type, string? linkType) =>
        string.Equals(type, CdaFieldTypes.Link, StringComparison.Ordinal)
        && string.Equals(linkType, CdaLinkTypes.Entry, StringComparison.Ordinal);

    /// <summary>
    /// The type's parent link field: matched by exact id, never an omitted field, always of the
    /// parent-link shape; a blank field name yields null.
    /// </summary>
    internal static CdaContentTypeField? ParentLinkOf(CdaContentType type, string parentField) =>
        string.IsNullOrWhiteSpace(parentField) ? null : type.Fields.FirstOrDefault(field =>
            string.Equals(field.Id, parentField, StringComparison.Ordinal) && !field.Omitted
            && IsParentLinkShape(field.Type, field.LinkType));

    /// <summary>The same lookup on a type as the read model holds it.</summary>
    internal static ContentfulModelField? ParentLinkOf(ContentfulModelType type, string parentField) =>
        string.IsNullOrWhiteSpace(parentField) ? null
            : type.Field(parentField) is { } field && IsParentLinkShape(field.Type, field.LinkType) ? field : null;

    /// <summary>Only a page holds pages below it.</summary>
    internal static bool HoldsPages(CdaContentType type, ContentfulOptions options) => IsPage(type, options);

    /// <summary>
    /// A type made at the root: a home type, or a page that has no parent link to name a page
    /// above it.
    /// </summary>
    internal static bool PlaceableAtRoot(CdaContentType type, ContentfulOptions options) =>
        IsHome(type.Sys.Id, options.HomeTypes)
        || HasSlug(type, options.SlugField) && ParentLinkOf(type, options.ParentField) is null;

    /// <summary>
    /// A type made below a page: a page, not a home type, whose parent link can be written.
    /// </summary>
    internal static bool PlaceableUnderPage(CdaContentType type, ContentfulOptions options) =>
        HasSlug(type, options.SlugField)
        && !IsHome(type.Sys.Id, options.HomeTypes)
        && ParentLinkOf(type, options.ParentField) is { Disabled: false };

    /// <summary>
    /// A type whose entries are listed below a page: a page, not a home type, that carries the
    /// parent link.
    /// </summary>
    internal static bool ListedUnderPage(ContentfulModelType type, string slugField, IReadOnlyCollection<string> homeTypes,
        string parentField) =>
        type.Field(slugField) is not null
        && !IsHome(type.Id, homeTypes)
        && ParentLinkOf(type, parentField) is not null;

    private static bool IsPage(CdaContentType type, ContentfulOptions options) =>
        HasSlug(type, options.SlugField) || IsHome(type.Sys.Id, options.HomeTypes);

    // An omitted slug field does not count.
    private static bool HasSlug(CdaContentType type, string slugField) =>
        type.Fields.Any(field => field.Id == slugField && !field.Omitted);

    private static bool IsHome(string typeId, IEnumerable<string>? homeTypes) =>
        homeTypes?.Contains(typeId, StringComparer.OrdinalIgnoreCase) == true;
}

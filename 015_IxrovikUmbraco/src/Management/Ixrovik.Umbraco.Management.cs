/*
 * Immutable records with value equality describe document types and media types: their properties,
 * the child types they allow, and their compositions, with small records pairing a media-type
 * reference with extra data.
 */
#nullable enable
namespace Ixrovik.Umbraco.Management
{
    /// <summary>
    /// Every field is positional, so equality and deconstruction cover all fifteen, including the
    /// single DefaultTemplate reference alongside the AllowedTemplates list.
    /// </summary>
    public sealed record UmbracoDocumentType(
        global::System.Guid Id,
        string Alias,
        string Name,
        string Description,
        string Icon,
        bool IsElement,
        bool AllowedAsRoot,
        bool VariesByCulture,
        bool VariesBySegment,
        global::System.Collections.Generic.IReadOnlyList<UmbracoPropertyType> Properties,
        global::System.Collections.Generic.IReadOnlyList<UmbracoPropertyContainer> Containers,
        global::System.Collections.Generic.IReadOnlyList<UmbracoReference> AllowedTemplates,
        UmbracoReference DefaultTemplate,
        global::System.Collections.Generic.IReadOnlyList<UmbracoAllowedDocumentType> AllowedDocumentTypes,
        global::System.Collections.Generic.IReadOnlyList<UmbracoTypeComposition> Compositions);

    /// <summary>
    /// Unlike the document-type record, it has no description, segment variation, containers or
    /// templates.
    /// </summary>
    public sealed record UmbracoMediaType(
        global::System.Guid Id,
        string Alias,
        string Name,
        string Icon,
        bool VariesByCulture,
        global::System.Collections.Generic.IReadOnlyList<UmbracoPropertyType> Properties,
        global::System.Collections.Generic.IReadOnlyList<UmbracoAllowedMediaType> AllowedMediaTypes,
        global::System.Collections.Generic.IReadOnlyList<UmbracoMediaTypeComposition> Compositions)
    {
        /// <summary>
        /// As an init-only property outside the positional list, it stays false unless set in an
        /// object initializer and is left out of Deconstruct, though record equality still compares
        /// it.
        /// </summary>
        public bool AllowedAsRoot { get; init; }
    }

    /// <summary>
    /// Pairs a referenced media type with an integer sort order.
    /// </summary>
    public sealed record UmbracoAllowedMediaType(UmbracoReference MediaType, int SortOrder);

    /// <summary>
    /// CompositionType is a plain string, so the compiler does not restrict its values.
    /// </summary>
    public sealed record UmbracoMediaTypeComposition(UmbracoReference MediaType, string CompositionType);
}

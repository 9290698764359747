using System;
using System.Collections.Generic;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// The reference analysis of one Umbraco field value: the document and media
/// targets it contains.
/// </summary>
internal sealed record UmbracoRichTextReferences(
    IReadOnlyList<Guid> Documents,
    IReadOnlyList<Guid> Media)
{
    /// <summary>An analysis with no references.</summary>
    public static UmbracoRichTextReferences None { get; } = new(Array.Empty<Guid>(), Array.Empty<Guid>());
}

using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Canvas;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Names mixed Umbraco content the way a rendered page names it: a document, media item or
/// block keyed by its stable id, a block only while the document that holds it is known.
/// </summary>
internal sealed class UmbracoRenderedMarkers : IRenderedMarkerExtension
{
    private static readonly IReadOnlyCollection<string> Vocabulary = ["umbraco"];

    private readonly UmbracoBlockIndex _blocks;

    public UmbracoRenderedMarkers(UmbracoBlockIndex blocks)
    {
        _blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
    }

    /// <summary>The one vocabulary this mount names its entities by.</summary>
    public IReadOnlyCollection<string> Vocabularies => Vocabulary;

    /// <summary>The document, media item, or block with a known holding document that a marker refers to.</summary>
    public Guid? ItemOf(string vocabulary, string entityKind, string entityKey)
    {
        if (!string.Equals(vocabulary, "umbraco", StringComparison.Ordinal))
        {
            return null;
        }

        if (entityKind is not ("document" or "block" or "media"))
        {
            return null;
        }

        // Only the hyphenated "D" form parses; the empty GUID and the store root never name an
        // item.
        if (!Guid.TryParseExact(entityKey?.Trim(), "D", out Guid key) || key == Guid.Empty
            || UmbracoStoreIds.IsRoot(key))
        {
            return null;
        }

        // A block whose holding document is unknown cannot be placed on a page, so it names
        // nothing.
        if (entityKind == "block" && _blocks.DocumentOf(key) is null)
        {
            return null;
        }

        return key;
    }
}

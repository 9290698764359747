using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// The reference tags an embedding row is filed under: the item's own id, its type key and the
    /// ids of its ancestors. Item ids are written in one canonical form so that a tag written at
    /// indexing time matches the same id given as a search filter.
    /// </summary>
    public static class EmbeddingTags
    {
        /// <summary>The tag for an item id: the lower-case, hyphenated form without braces.</summary>
        public static string OfItem(Guid itemId) => itemId.ToString("D");

        /// <summary>The non-blank tags, each once (ordinal); an absent list gives an empty one.</summary>
        public static List<string> Distinct(IEnumerable<string> tags) =>
            (tags ?? Enumerable.Empty<string>())
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Distinct(StringComparer.Ordinal)
                .ToList();
    }
}

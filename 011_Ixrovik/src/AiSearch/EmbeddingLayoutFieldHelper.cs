using System;
using System.Collections.Generic;
using Ixrovik.AiSearch;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Detection of presentation (layout) fields for the embedding-store delivery pass.
    /// </summary>
    public static class EmbeddingLayoutFieldHelper
    {
        /// <summary>
        /// Lookups ignore case, so "final renderings" matches as well.
        /// </summary>
        private static readonly HashSet<string> LayoutFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Renderings",
            "Final Renderings"
        };

        /// <summary>
        /// Whether the field is named Renderings or Final Renderings; the comparison ignores
        /// case, surrounding whitespace and leading underscores on the supplied name.
        /// </summary>
        public static bool IsLayoutOrFinalLayoutField(string fieldName)
        {
            // Whitespace-only or null names are rejected before trimming; "  __Renderings " trims
            // to "Renderings" and matches.
            return !string.IsNullOrWhiteSpace(fieldName) && LayoutFieldNames.Contains(Compare(fieldName));
        }

        /// <summary>
        /// Loads the presentation document of the referenced content and reports whether
        /// that document carries layout. A reference without a presentation document has
        /// no layout.
        /// </summary>
        public static bool HasPresentationLayout(ContentRef reference)
        {
            // A missing presentation document and a null HasLayout both read as no layout.
            return ContractBrowseRows.PresentationOf(reference)?.HasLayout == true;
        }

        private static string Compare(string name)
        {
            // Whitespace is trimmed before underscores, so an underscore after leading spaces is
            // also removed, but whitespace after the underscores stays.
            return name.Trim().TrimStart('_');
        }
    }
}

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Search;
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace Ixrovik.Services
{
    /// <summary>
    /// Provides helper methods for preparing Ixrovik content item metadata 
    /// for embedding or similarity comparison. Converts metadata fields 
    /// to strings, excludes irrelevant or sensitive fields, and normalizes text.
    /// </summary>
    public static class EmbeddingTextContentBuilder
    {
        /// <summary>
        /// Overload that converts content item metadata into a searchable text representation,
        /// including all relevant fields for better search results.
        /// </summary>
        /// <param name="itemInLanguage">The content item in a specific language to convert</param>
        /// <returns>A string representation of the item's searchable content</returns>
        public static string CreateTextContent(ContentItemDescriptor itemInLanguage, bool includeItemPath = true)
        {
            // Items without a store id yield an empty string, not null.
            if (itemInLanguage == null || string.IsNullOrWhiteSpace(itemInLanguage.StoreId))
                return string.Empty;

            return Build(
                itemInLanguage.StoreId,
                itemInLanguage.Id,
                itemInLanguage.LanguageName,
                itemInLanguage.Version,
                itemInLanguage.Name,
                itemInLanguage.Path,
                itemInLanguage.TemplateName,
                includeItemPath);
        }

        /// <summary>
        /// Variant that consumes a cheap tree-level ContentStub — the embedding-enqueue path uses this to
        /// avoid a full ContentTree.Deserialize for every changed document, which was the SOS-sized
        /// LOH allocator on bulk renames.
        /// </summary>
        public static string CreateTextContent(ContentStub stub, bool includeItemPath = true)
        {
            return CreateTextContent(stub, includeItemPath, null);
        }

        /// <summary>
        /// Registry-aware variant: field values resolve through the supplied <see cref="SearchStoreReads"/>
        /// (or the frozen-copy default when null — same behaviour as before the wiring).
        /// </summary>
        public static string CreateTextContent(ContentStub stub, bool includeItemPath, SearchStoreReads? reads)
        {
            if (stub == null || string.IsNullOrWhiteSpace(stub.Reference?.StoreId))
                return string.Empty;

            return Build(
                stub.Reference.StoreId,
                stub.Reference.ItemId,
                stub.Reference.Locale,
                0,
                stub.Name,
                stub.Place,
                stub.Schema?.DisplayName,
                includeItemPath,
                reads);
        }

        private static string Build(
            string storeId,
            Guid itemId,
            string locale,
            int version,
            string name,
            string path,
            string? typeName,
            bool includeItemPath,
            SearchStoreReads? reads = null)
        {
            reads = reads ?? SearchStoreReads.Registry;

            StringBuilder textBuilder = new StringBuilder();

            // Name and Template lines are always written even when empty, so every result starts
            // with the header lines.
            textBuilder.AppendLine($"Name: {name}");
            if (includeItemPath)
                textBuilder.AppendLine($"Path: {path}");
            textBuilder.AppendLine($"Template: {typeName}");

            IReadOnlyList<IndexableField>? storedFields = reads.StoredFieldsOf(storeId, itemId, locale, version);
            if (storedFields != null)
            {
                foreach (IndexableField field in storedFields)
                {
                    string? rawFieldName = field?.Name;
                    // Fields whose names start with "__" are skipped as system fields.
                    if (string.IsNullOrWhiteSpace(rawFieldName) || rawFieldName.StartsWith("__"))
                        continue;

                    if (!IsTextualField(field.TypeName))
                        continue;

                    if (field.IsExcludedFromTextSearch)
                        continue;

                    string fieldValue = field.Value;
                    string normalizedType = field.TypeName?.ToLowerInvariant()?.Trim() ?? string.Empty;
                    // Rich and HTML values are stripped of tags before the emptiness check, so
                    // markup-only fields are dropped.
                    if (normalizedType.Contains("rich") || normalizedType.Contains("html"))
                        fieldValue = HtmlToText(fieldValue);

                    if (string.IsNullOrWhiteSpace(fieldValue))
                        continue;

                    // Line endings are normalised to "\n" so the same text gives the same output
                    // whatever its source.
                    string normalized = fieldValue.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
                    if (normalized.Length == 0)
                        continue;

                    textBuilder.AppendLine($"{rawFieldName}: {normalized}");
                }
            }

            // Trimming removes the final newline; an item with no fields still returns its header
            // lines.
            return textBuilder.ToString().Trim();
        }

        private static bool IsTextualField(string? typeName)
        {
            string normalized = typeName?.ToLowerInvariant()?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(normalized))
                return false;

            // Any type name containing "text", "memo" or "html" is accepted here, which already
            // covers every case in the switch below.
            if (normalized.Contains("text") || normalized.Contains("memo") || normalized.Contains("html"))
                return true;

            switch (normalized)
            {
                case "single-line text":
                case "text":
                case "memo":
                case "html":
                case "multi-line text":
                case "rich text":
                case "singlelinetext":
                case "multilinetext":
                case "richtext":
                    return true;
                default:
                    return false;
            }
        }

        #region Helpers

        private static string HtmlToText(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return string.Empty;

            try
            {
                // Minimal HTML stripping without depending on HtmlAgilityPack:
                var noTags = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ");
                var collapsed = System.Text.RegularExpressions.Regex.Replace(noTags, @"\s+", " ");
                return collapsed?.Trim() ?? string.Empty;
            }
            catch
            {
                return html?.Trim() ?? string.Empty;
            }
        }
        #endregion
    }
}

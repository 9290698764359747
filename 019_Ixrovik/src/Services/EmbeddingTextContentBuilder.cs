using System;
using System.Linq;
using System.Text;
using Sitecore.Data.Items;
using Sitecore.Data.Fields;

namespace Ixrovik.Services
{
    /// <summary>
    /// Shared builder for generating embedding text content from Sitecore items.
    /// </summary>
    public static class EmbeddingTextContentBuilder
    {
        /// <summary>
        /// Creates text content from a Sitecore item in its current language.
        /// Includes all textual fields and excludes binary/system fields.
        /// </summary>
        /// <param name="itemInLanguage">The Sitecore item in the desired language</param>
        /// <param name="includeItemPath">Whether to include the item path in the content</param>
        /// <returns>Formatted text content for the item</returns>
        public static string CreateTextContent(Item itemInLanguage, bool includeItemPath = true)
        {
            // Output is one "Label: value" line per entry: Name, optional Path, Template, then
            // each kept field in the item's field order.
            var sb = new StringBuilder();

            // Preamble
            sb.AppendLine("Name: " + itemInLanguage.Name);
            if (includeItemPath)
            {
                sb.AppendLine("Path: " + itemInLanguage.Paths.FullPath);
            }
            sb.AppendLine("Template: " + itemInLanguage.TemplateName);

            // Fields - include textual fields only
            foreach (Field field in itemInLanguage.Fields)
            {
                if (field == null) continue;

                var fieldName = field.Name;
                // Fields whose names begin with "__" are Sitecore standard fields. Fields with
                // blank names are skipped as well.
                if (string.IsNullOrWhiteSpace(fieldName) || fieldName.StartsWith("__"))
                {
                    continue; // skip system fields
                }

                // The type check runs before the template lookup, so the "Exclude From Text
                // Search" flag is only read for textual fields.
                if (!IsTextualField(field))
                {
                    continue;
                }
                if (IsExcludedFromTextSearch(field))
                {
                    continue;
                }

                var textValue = field.Value;
                // For HTML/rich text fields, convert to text for better embedding quality
                var lowerType = field.Type?.ToLowerInvariant()?.Trim();
                // This is a substring match, so any field type whose name contains "rich" or
                // "html" has its tags stripped before the emptiness check.
                if (lowerType != null && (lowerType.Contains("rich") || lowerType.Contains("html")))
                {
                    textValue = HtmlToText(textValue);
                }

                // Blank values, including HTML that is only tags and whitespace, produce no line
                // rather than a bare "Field:" label.
                if (string.IsNullOrWhiteSpace(textValue)) continue;

                // Normalize newlines and trim
                var cleaned = textValue.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
                if (cleaned.Length == 0) continue;

                // Line breaks inside a value are kept as "\n", so a multi-line value runs on past
                // its label line.
                sb.AppendLine(fieldName + ": " + cleaned);
            }

            // Trim removes the line break left by the last AppendLine.
            return sb.ToString().Trim();
        }

        private static bool IsTextualField(Field field)
        {
            var type = field.Type?.ToLowerInvariant()?.Trim();
            // A field with no type is never treated as textual.
            if (string.IsNullOrEmpty(type)) return false;

            // Common text-like field types in Sitecore
            return type.Contains("text") || type.Contains("memo") || type.Contains("html") ||
                   type switch
                   {
                       "single-line text" or "text" or "multi-line text" or "rich text" or "memo" or "html" or
                       "singlelinetext" or "multilinetext" or "richtext" => true,
                       _ => false
                   };
        }

        /// <summary>
        /// Reads the "Exclude From Text Search" checkbox on the field's template-field definition
        /// item. Only the value "1" excludes the field. A missing template, definition or checkbox,
        /// or any exception, keeps the field.
        /// </summary>
        private static bool IsExcludedFromTextSearch(Field field)
        {
            try
            {
                if (field == null || field.Item == null) return false;

                // Get template field item
                var templateFieldItem = field.Item.Template?.GetField(field.ID);
                if (templateFieldItem == null) return false;

                // Get "Exclude From Text Search" checkbox field from template field item
                var excludeFromTextSearchField = templateFieldItem.InnerItem?.Fields["Exclude From Text Search"];
                if (excludeFromTextSearchField == null) return false;

                // Return true if checkbox is checked
                return excludeFromTextSearchField.Value == "1";
            }
            catch
            {
                // Default to false on any error
                return false;
            }
        }

        /// <summary>
        /// Tags become spaces and whitespace runs collapse, so "&lt;p&gt;Hello
        /// &lt;b&gt;World&lt;/b&gt;&lt;/p&gt;" becomes "Hello World". HTML entities are left
        /// undecoded.
        /// </summary>
        private static string HtmlToText(string? html)
        {
            if (string.IsNullOrWhiteSpace(html)) return string.Empty;

            try
            {
                // Simple tag removal using regex pattern
                var text = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");

                // Collapse whitespace
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
                return text?.Trim() ?? string.Empty;
            }
            catch
            {
                // If the regex throws, the raw input comes back trimmed with its tags still in it.
                return html?.Trim() ?? string.Empty;
            }
        }
    }
}

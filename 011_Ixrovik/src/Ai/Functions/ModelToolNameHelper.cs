/*
 * Sanitize turns arbitrary tool names into names of at most 128 characters that use only letters,
 * digits, '_', '.', ':' and '-', and that start with a letter or underscore; it uses
 * CollapseDashes to merge runs of dashes. CreateSafeToolName sanitizes the given name and falls
 * back to the tool's sanitized key, then to "tool". Only when that result is already in
 * existingNames does it append a dash and a short suffix from GetStableSuffix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions
{
    internal static class ModelToolNameHelper
    {
        private const int MaxLength = 128;

        public static string CreateSafeToolName(string originalName, AgentToolConfig tool, ISet<string> existingNames)
        {
            var baseName = Sanitize(originalName);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                // Sanitize returns null only for blank input, so the "tool" fallback applies only
                // when the tool or its key is missing or blank.
                baseName = Sanitize(tool?.Key) ?? "tool";
            }

            if (existingNames == null || !existingNames.Contains(baseName))
            {
                return baseName;
            }

            var suffix = GetStableSuffix(tool, originalName);
            // Example: an eight-character suffix takes nine characters with its dash, so the
            // prefix is cut to 119 and the result stays within 128.
            var suffixLength = suffix.Length + 1;
            var prefix = baseName.Length > MaxLength - suffixLength
                ? baseName.Substring(0, MaxLength - suffixLength)
                : baseName;

            return prefix + "-" + suffix;
        }

        public static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var builder = new StringBuilder(value.Length);
            var trimmed = value.Trim();
            foreach (var ch in trimmed)
            {
                // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII; every
                // other character, whitespace included, becomes a dash.
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == ':' || ch == '-')
                {
                    builder.Append(ch);
                }
                else if (char.IsWhiteSpace(ch))
                {
                    builder.Append('-');
                }
                else
                {
                    builder.Append('-');
                }
            }

            // Example: "  Get Page!! " trims to "Get Page!!", maps to "Get-Page--", collapses to
            // "Get-Page-" and ends as "Get-Page".
            var normalized = CollapseDashes(builder.ToString()).Trim('-');
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "tool";
            }

            // Function names must start with a letter or underscore.
            if (!char.IsLetter(normalized[0]) && normalized[0] != '_')
            {
                // Example: "123abc" becomes "tool-123abc".
                normalized = "tool-" + normalized;
            }

            // The "tool-" prefix can push a name past the limit, so truncation has to come after
            // it.
            if (normalized.Length > MaxLength)
            {
                normalized = normalized.Substring(0, MaxLength);
            }

            return normalized;
        }

        private static string CollapseDashes(string value)
        {
            var builder = new StringBuilder(value.Length);
            var previousWasDash = false;
            foreach (var ch in value)
            {
                var isDash = ch == '-';
                if (isDash && previousWasDash)
                {
                    continue;
                }

                builder.Append(ch);
                previousWasDash = isDash;
            }

            return builder.ToString();
        }

        private static string GetStableSuffix(AgentToolConfig tool, string originalName)
        {
            // With a null tool the comparison is null == false, which is false, so the original
            // name is used; a random GUID is used only when that is also null, and it differs on
            // each call.
            var id = tool?.Id.IsEmpty == false
                ? tool.Id.Value.ToString("N")
                : originalName ?? Guid.NewGuid().ToString("N");
            return id.Substring(0, Math.Min(8, id.Length)).ToLowerInvariant();
        }
    }
}

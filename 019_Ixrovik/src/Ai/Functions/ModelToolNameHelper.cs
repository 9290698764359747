/*
 * Turns arbitrary text into a tool name that uses only letters, digits, underscore, dash, dot and
 * colon. The name starts with a letter or underscore and is at most 128 characters long.
 * CreateSafeToolName sanitizes the given name and falls back to the item's name, then "tool". Only
 * when that result is already in existingNames does it append a dash and an eight-character
 * suffix. It never adds the returned name to existingNames, so the caller must record it to catch
 * later collisions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions
{
    internal static class ModelToolNameHelper
    {
        private const int MaxLength = 128;

        public static string CreateSafeToolName(string originalName, Item toolItem, ISet<string> existingNames)
        {
            string name = Sanitize(originalName);
            // A non-null result from Sanitize is never blank, so this branch runs only when
            // originalName itself was null or whitespace.
            if (string.IsNullOrWhiteSpace(name))
            {
                // Sanitize returns null for a missing item or a blank item name, and the literal
                // "tool" is used in that case.
                name = Sanitize(toolItem?.Name) ?? "tool";
            }

            // A null set means there is nothing to check against, so the sanitized name is
            // returned unchanged.
            if (existingNames == null || !existingNames.Contains(name))
            {
                return name;
            }

            string suffix = GetStableSuffix(toolItem, originalName);
            // Keeps room for the dash and suffix within MaxLength; with an 8-character suffix the
            // base is cut to 119 characters, so 119 + 1 + 8 = 128.
            var maxBaseLength = MaxLength - (suffix.Length + 1);
            var baseName = name.Length > maxBaseLength ? name.Substring(0, maxBaseLength) : name;
            return baseName + "-" + suffix;
        }

        public static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var sb = new StringBuilder(value.Length);
            // Whitespace and every character outside the allowed set become a dash, e.g. "My
            // Tool!" becomes "My-Tool-" here.
            foreach (var ch in value.Trim())
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.' || ch == ':')
                {
                    sb.Append(ch);
                    continue;
                }

                if (char.IsWhiteSpace(ch))
                {
                    sb.Append('-');
                    continue;
                }

                sb.Append('-');
            }

            // Runs of dashes shrink to one and edge dashes are dropped, so "My-Tool-" ends as
            // "My-Tool"; input made only of symbols ends empty and becomes "tool".
            var result = CollapseDashes(sb.ToString()).Trim('-');
            if (string.IsNullOrWhiteSpace(result))
            {
                result = "tool";
            }

            // A leading digit, dot, colon or dash gets a prefix, e.g. "3d view" becomes
            // "tool-3d-view".
            if (!char.IsLetter(result[0]) && result[0] != '_')
            {
                result = "tool-" + result;
            }

            // Truncation happens after the prefix is added, so the 128 limit holds for the final
            // string.
            if (result.Length > MaxLength)
            {
                result = result.Substring(0, MaxLength);
            }

            return result;
        }

        private static string CollapseDashes(string value)
        {
            var sb = new StringBuilder(value.Length);
            bool previousDash = false;
            foreach (var ch in value)
            {
                bool isDash = ch == '-';
                if (isDash && previousDash)
                {
                    continue;
                }

                sb.Append(ch);
                previousDash = isDash;
            }

            return sb.ToString();
        }

        private static string GetStableSuffix(Item toolItem, string originalName)
        {
            // Prefers the item GUID as 32 hex digits, then the raw original name, then a new
            // random GUID, which differs on every call; the first 8 characters are lower-cased.
            var source = toolItem?.ID.Guid.ToString("N") ?? originalName ?? Guid.NewGuid().ToString("N");
            return source.Substring(0, Math.Min(8, source.Length)).ToLowerInvariant();
        }
    }
}

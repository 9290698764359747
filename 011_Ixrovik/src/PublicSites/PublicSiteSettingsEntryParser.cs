/*
 * Turns the raw fields of one settings mapping into a PublicSiteSettingsEntry, collecting each
 * problem as a warning instead of throwing. The two callbacks do the lookups: resolveRoot maps a
 * root id to a path and display name, and resolveLanguage maps a language id to a name. Root,
 * languages and origin are checked in that order, and IsUsable is derived at the end from the
 * warnings gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// Builds a validated settings entry from raw field values: a root item id, a
    /// pipe-separated list of language item ids and an origin.
    /// </summary>
    public static class PublicSiteSettingsEntryParser
    {
        /// <summary>Parses and validates one mapping; every problem becomes a warning on the entry.</summary>
        public static PublicSiteSettingsEntry Parse(
            Guid id,
            string name,
            string rawRoot,
            string rawLanguages,
            string rawOrigin,
            Func<Guid, (string Path, string DisplayName)?> resolveRoot,
            Func<Guid, string> resolveLanguage)
        {
            // Origin starts as the raw text, so a failed normalisation still leaves the entered
            // value visible. HasLanguageRestriction counts any non-blank input, even input that
            // later resolves to nothing.
            var entry = new PublicSiteSettingsEntry
            {
                Id = id,
                Name = name,
                Origin = rawOrigin,
                HasLanguageRestriction = !string.IsNullOrWhiteSpace(rawLanguages),
            };

            Guid rootId;
            // An unparseable root leaves rootId at Guid.Empty, which skips resolveRoot below and
            // produces the missing-root warning.
            if (Guid.TryParse(rawRoot, out rootId))
            {
                entry.RootItemId = rootId;
            }

            (string Path, string DisplayName)? root = rootId == Guid.Empty ? null : resolveRoot(rootId);
            if (!root.HasValue || !PublicSiteMatcher.IsInContentTree(root.Value.Path))
            {
                entry.Warnings.Add("Mapping '" + name + "' has a missing or invalid content root.");
            }
            else
            {
                entry.RootPath = root.Value.Path;
                entry.RootDisplayName = root.Value.DisplayName;
            }

            var resolvedLanguages = new List<string>();
            // Empty segments are dropped, so "a||b" yields two references; a whitespace-only
            // segment survives, fails to parse and is reported as unresolved.
            foreach (string rawLanguage in (rawLanguages ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Guid languageId;
                string language = Guid.TryParse(rawLanguage.Trim(), out languageId) ? resolveLanguage(languageId) : null;
                if (string.IsNullOrWhiteSpace(language))
                {
                    entry.Warnings.Add(
                        $"Mapping '{name}' has an unresolved language reference '{rawLanguage}'.");
                }
                else
                {
                    resolvedLanguages.Add(language);
                }
            }

            entry.Languages = resolvedLanguages
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Added only when nothing else was reported: "|" splits into no references, so there
            // is no per-language warning and this one explains the restriction.
            if (entry.HasLanguageRestriction && entry.Languages.Count == 0 && entry.Warnings.Count == 0)
            {
                entry.Warnings.Add(
                    "Mapping '" + name + "' restricts languages but contains no usable language references.");
            }

            string normalized;
            string error;
            if (PublicOrigin.TryNormalize(rawOrigin, out normalized, out error))
            {
                entry.Origin = normalized;
            }
            else
            {
                entry.Warnings.Add("Mapping '" + name + "': " + error);
            }

            entry.IsUsable = entry.Warnings.Count == 0
                && (!entry.HasLanguageRestriction || entry.Languages.Count > 0);
            return entry;
        }
    }
}

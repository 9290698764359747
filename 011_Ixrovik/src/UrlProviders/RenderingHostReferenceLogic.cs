/*
 * Classifies a written rendering-host reference as empty, an id, an absolute path or a
 * name/relative path, and normalizes it to the form
 * EditingHostResolverUtilities.ResolveRenderingHostItem looks up. It also trims and deduplicates
 * candidate strings, and lists the field and site-property names under which such references are
 * stored.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.UrlProviders
{
    /// Helpers for rendering-host references: field and property names, reference classification
    /// and candidate normalization.
    public static class RenderingHostReferenceLogic
    {
        /// Kind of rendering-host reference written on a site/page.
        public enum ReferenceKind
        {
            Empty,
            Id,
            AbsolutePath,
            NameOrRelativePath
        }

        /// Sitecore-compatible field names for rendering-host parameters.
        public static readonly string[] ReferenceFieldNames =
        {
            "RenderingHost",
            "Rendering Host",
            "PredefinedApplicationRenderingHost",
            "Predefined Application Rendering Host"
        };

        /// Sitecore-compatible settings-template property values on a site.
        public static readonly string[] ReferenceSitePropertyNames =
        {
            "renderingHost",
            "predefinedApplicationRenderingHost"
        };

        public static ReferenceKind Classify(string value, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return ReferenceKind.Empty;
            }

            var candidate = value.Trim();
            // The GUID test runs first, so a GUID with or without braces is never treated as a
            // path. It is normalized to the braced, uppercased form.
            if (Guid.TryParse(candidate.Trim('{', '}'), out var guid))
            {
                normalized = guid.ToString("B").ToUpperInvariant();
                return ReferenceKind.Id;
            }

            // "/hosts/Default/" becomes "/hosts/Default"; anything else loses slashes at both
            // ends, so "Default/" becomes "Default".
            if (candidate.StartsWith("/", StringComparison.Ordinal))
            {
                normalized = candidate.TrimEnd('/');
                return ReferenceKind.AbsolutePath;
            }

            normalized = candidate.Trim('/');
            return ReferenceKind.NameOrRelativePath;
        }

        public static IReadOnlyList<string> NormalizeCandidates(params string[] rawValues)
        {
            var list = new List<string>();
            if (rawValues == null)
            {
                return list;
            }

            // Blank entries are dropped and the rest trimmed. Repeats are removed ignoring case,
            // keeping the first spelling and the original order, so ["Web", " web ", "", "Edit"]
            // gives ["Web", "Edit"].
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in rawValues)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                var trimmed = raw.Trim();
                if (seen.Add(trimmed))
                {
                    list.Add(trimmed);
                }
            }

            return list;
        }
    }
}

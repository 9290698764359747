/*
 * Normalizes publish request input so that publishing code only ever sees canonical modes and
 * clean, deduplicated selection lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Operations
{
    public static class PublishItemValidation
    {
        /// <summary>
        /// Any value other than "republish", compared without regard to case and including null,
        /// becomes "smart".
        /// </summary>
        public static string NormalizePublishMode(string publishMode)
        {
            return string.Equals(publishMode, "republish", StringComparison.OrdinalIgnoreCase)
                ? "republish"
                : "smart";
        }

        /// <summary>
        /// A null input gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> NormalizeSelections(IEnumerable<string> values)
        {
            return values?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
        }
    }
}

using System;
using System.Text.RegularExpressions;

namespace Ixrovik.Triggers
{
    /// <summary>A small helper for trigger pattern matching.</summary>
    internal static class TriggerMatchHelpers
    {
        public static bool MatchPattern(string value, string pattern)
        {
            // Any blank pattern matches everything, even a blank value. A non-blank pattern never
            // matches a blank value.
            if (string.IsNullOrWhiteSpace(pattern)) return true;         // empty pattern = match anything
            if (string.IsNullOrWhiteSpace(value)) return false;

            // Without '*', the match is an exact, case-insensitive comparison; other regex
            // characters in the pattern are never special, because of the Escape below.
            if (pattern.IndexOf('*') < 0)
                return string.Equals(value, pattern, StringComparison.OrdinalIgnoreCase);

            // Glob to regex: escape, then turn the escaped '*' back into '.*'
            var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}

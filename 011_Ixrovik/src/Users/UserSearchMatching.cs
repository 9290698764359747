/*
 * Turns a free-text user query into lookup patterns and tests candidate users against it. Queries
 * split on whitespace into at most four tokens. BuildSearchPatterns produces wildcard forms for
 * each token plus the whole query, and Matches requires every token to appear in a user's name,
 * display name or email.
 */
using System.Linq;
using System;
using System.Collections.Generic;

namespace Ixrovik.Users
{
    public static class UserSearchMatching
    {
        private const int MaxQueryTokens = 4;

        public static IEnumerable<string> BuildSearchPatterns(string query)
        {
            // A blank query becomes the single pattern "*".
            if (string.IsNullOrWhiteSpace(query))
            {
                return new[] { "*" };
            }

            var tokens = Tokenize(query);
            if (tokens.Length <= 1)
            {
                // A single token keeps the raw query in all three forms, in both asterisk and SQL
                // LIKE percent wildcard styles: "ann" gives *ann*, %ann% and ann.
                return new[] { "*" + query + "*", "%" + query + "%", query };
            }

            // For "ann lee" this yields *ann*, %ann%, ann, *lee*, %lee%, lee, then "ann lee", with
            // duplicates ignoring case removed.
            var patterns = new List<string>();
            foreach (var token in tokens)
            {
                patterns.Add("*" + token + "*");
                patterns.Add("%" + token + "%");
                patterns.Add(token);
            }

            patterns.Add(query);
            return patterns.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        public static bool Matches(string userName, string displayName, string email, string searchTerm)
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return true;
            }

            foreach (var token in Tokenize(searchTerm))
            {
                // Each token must hit at least one non-blank field, case-insensitively; "ann lee"
                // matches display name "Ann B" with user name "alee", because each token is found
                // somewhere.
                var matches = (!string.IsNullOrWhiteSpace(userName) && userName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrWhiteSpace(displayName) && displayName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrWhiteSpace(email) && email.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);

                if (!matches)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool StartsWith(string value, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(value)
                && value.StartsWith(query, StringComparison.OrdinalIgnoreCase);
        }

        public static string[] Tokenize(string value)
        {
            // A null separator splits on any whitespace, and empty entries are dropped before the
            // first four tokens are kept: "a  b c d e" gives a, b, c, d.
            return (value ?? string.Empty)
                .Split(default(char[]?), System.StringSplitOptions.RemoveEmptyEntries)
                .Take(MaxQueryTokens)
                .ToArray();
        }
    }
}

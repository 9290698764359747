/*
 * Finds @mentions in comment text, maps them to user names through a resolver the caller supplies,
 * and works out whom to notify. ExtractMentionCandidates scans the text and ResolveMentions maps
 * and de-duplicates the candidates. GetNewMentions compares the resolved users of an edit's old
 * and new text, and ExcludeUser removes one given user. GetStableDeduplicationKey builds a
 * per-comment, per-user key, and every name comparison ignores case.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Parses comment body text for visible @username mentions, matches resolved users,
    /// and computes new mentions across edits to send one notification per person per comment.
    /// </summary>
    public static class CommentMentionParser
    {
        private static readonly char[] TrailingPunctuation = { ',', '.', '!', '?', ';', ':', ')', ']', '}', '"', '\'' };

        public static IReadOnlyList<string> ExtractMentionCandidates(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Array.Empty<string>();
            }

            var candidates = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '@')
                {
                    continue;
                }

                // An @ that directly follows a letter or digit is skipped, so "name@host" is not
                // treated as a mention.
                if (i > 0 && char.IsLetterOrDigit(text[i - 1]))
                {
                    continue;
                }

                var start = i + 1;
                if (start >= text.Length)
                {
                    continue;
                }

                var end = start;
                // The token runs to the next whitespace, so "@alice," gives "alice," before
                // trimming and "@alice@bob" gives "alice@bob".
                while (end < text.Length && !char.IsWhiteSpace(text[end]))
                {
                    end++;
                }

                var token = text.Substring(start, end - start).TrimEnd(TrailingPunctuation);
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                token = token.Trim();
                // The first spelling is kept, so a later "@ALICE" after "@alice" is dropped.
                if (!seen.Add(token))
                {
                    continue;
                }

                candidates.Add(token);
            }

            return candidates;
        }

        public static IReadOnlyList<string> ResolveMentions(string text, Func<string, string> resolveUserName)
        {
            if (resolveUserName == null)
            {
                throw new ArgumentNullException(nameof(resolveUserName));
            }

            var resolved = new List<string>();
            var uniqueUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in ExtractMentionCandidates(text))
            {
                // The resolver returns null or blank for unknown names, and those are skipped. Two
                // candidates that resolve to the same user produce one entry.
                var userName = resolveUserName(candidate);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                userName = userName.Trim();
                if (!uniqueUsers.Add(userName))
                {
                    continue;
                }

                resolved.Add(userName);
            }

            return resolved;
        }

        public static IReadOnlyList<string> GetNewMentions(
            string previousText,
            string nextText,
            Func<string, string> resolveUserName)
        {
            // Both texts go through the resolver, so a user mentioned before the edit under a
            // different spelling does not count as new. For example, old "@alice" and new "@alice
            // @bob" give ["bob"].
            var previous = new HashSet<string>(
                ResolveMentions(previousText, resolveUserName),
                StringComparer.OrdinalIgnoreCase);

            return ResolveMentions(nextText, resolveUserName)
                .Where(userName => !previous.Contains(userName))
                .ToList();
        }

        public static IReadOnlyList<string> ExcludeUser(IEnumerable<string> userNames, string excludedUserName)
        {
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var userName in userNames ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                var trimmed = userName.Trim();
                // A blank excludedUserName excludes no one; otherwise both sides are trimmed and
                // compared ignoring case.
                if (!string.IsNullOrWhiteSpace(excludedUserName) &&
                    string.Equals(trimmed, excludedUserName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!unique.Add(trimmed))
                {
                    continue;
                }

                result.Add(trimmed);
            }

            return result;
        }

        public static string GetStableDeduplicationKey(Guid commentId, string userName)
        {
            // Trimming and lowercasing first give "Alice " and "alice" the same key. The SHA-256
            // hash is written as 64 lowercase hex characters, so the key holds the comment id and
            // the hash but never the raw user name.
            var normalizedUser = (userName ?? string.Empty).Trim().ToLowerInvariant();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalizedUser));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }

                return $"mention:{commentId:D}:{builder}";
            }
        }
    }
}

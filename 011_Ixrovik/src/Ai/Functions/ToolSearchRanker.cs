using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Ranks authorized tools against a search phrase so that `search-for-tools`
    /// tolerates the phrasing a language model actually uses. The literal phrase is
    /// still consulted first, but when it has no effect the phrase is broken into
    /// keywords that are weighted and counted individually.
    /// </summary>
    public static class ToolSearchRanker
    {
        /// <summary>Minimum keyword length, so two-letter noise never matches alone.</summary>
        private const int MinKeywordLength = 2;

        /// <summary>Minimum keyword length before a prefix relationship alone is trusted.</summary>
        private const int MinPrefixLength = 3;

        /// <summary>Minimum leading-character overlap for a stem match such as translate/translating.</summary>
        private const int MinSharedStemLength = 6;

        /// <summary>The lowest-ranked tier, used when only individual keywords match.</summary>
        private const int KeywordTier = 4;

        /// <summary>
        /// Filler that helps a sentence read naturally but would match almost every
        /// tool on its own, so it is excluded from keyword scoring.
        /// </summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a", "an", "the", "and", "or", "of", "to", "for", "in", "on", "at", "by",
            "with", "from", "into", "is", "are", "be", "do", "does", "can", "i", "my",
            "me", "it", "this", "that", "any", "all", "some", "tool", "tools", "function",
            "functions", "find", "search", "need", "want", "use", "using",
        };

        /// <summary>
        /// A tool that may be offered to a language model.
        /// </summary>
        public sealed class Candidate
        {
            public string Name { get; set; }

            public string Description { get; set; }
        }

        /// <summary>
        /// A ranked tool together with an explanation of why it matched.
        /// </summary>
        public sealed class Match
        {
            public string Name { get; set; }

            public string Description { get; set; }

            /// <summary>Ranking tier (lower is better): exact, prefix, substring, description, keyword.</summary>
            public int Tier { get; set; }

            /// <summary>How many keywords the tool's name carried.</summary>
            public int NameKeywordHits { get; set; }

            /// <summary>How many keywords the tool's description carried.</summary>
            public int DescriptionKeywordHits { get; set; }
        }

        /// <summary>
        /// Returns the best matching tools, strongest first. Never returns non-matching
        /// tools, so a vague query yields an empty result rather than an arbitrary list.
        /// </summary>
        public static IReadOnlyList<Match> Rank(string query, IEnumerable<Candidate> candidates, int limit)
        {
            // An empty query, a null candidate list or a non-positive limit returns an empty
            // result rather than every tool.
            var phrase = (query ?? string.Empty).Trim();
            if (phrase.Length == 0 || candidates == null || limit <= 0)
            {
                return Array.Empty<Match>();
            }

            var keywords = Tokenize(phrase);

            // Tier order preserves the original contract: a tool whose name equals the
            // query still beats one whose description merely contains it. Keyword
            // counting only reorders within a tier, so it cannot demote exact hits.
            return candidates
                .Where(candidate => candidate != null && !string.IsNullOrWhiteSpace(candidate.Name))
                .Select(candidate => Score(phrase, keywords, candidate))
                .Where(match => match != null)
                .OrderBy(match => match.Tier)
                .ThenByDescending(match => match.NameKeywordHits)
                .ThenByDescending(match => match.DescriptionKeywordHits)
                .ThenBy(match => match.Name, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .ToList();
        }

        /// <summary>
        /// Splits a query into its meaningful keywords, discarding punctuation, filler
        /// and single-character noise.
        /// </summary>
        public static IReadOnlyList<string> Tokenize(string query)
        {
            // Words shorter than two characters and stop words are removed, and duplicates are
            // dropped ignoring case, so "Publish publish page" gives ["publish", "page"].
            return SplitWords(query)
                .Where(word => word.Length >= MinKeywordLength && !StopWords.Contains(word))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Explains an empty result and points toward a better query, because a dead
        /// search would otherwise leave the language model with nothing to do.
        /// </summary>
        public static string BuildNoMatchHint(string query)
        {
            return "No authorized tool name or description matched '" + (query ?? string.Empty).Trim()
                + "'. The search matches keywords, so retry with one or two specific words for the action (for example 'translate', 'publish' or 'workflow') rather than a full sentence. If nothing matches, a skill loaded via load-skills may provide the capability.";
        }

        private static Match Score(string phrase, IReadOnlyList<string> keywords, Candidate candidate)
        {
            var name = candidate.Name.Trim();
            var description = candidate.Description ?? string.Empty;

            // The whole phrase is tested before keywords: equal name 0, name prefix 1, name
            // contains 2, description contains 3, otherwise 4.
            var nameTier = string.Equals(name, phrase, StringComparison.OrdinalIgnoreCase) ? 0
                : name.StartsWith(phrase, StringComparison.OrdinalIgnoreCase) ? 1
                : name.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0 ? 2
                : description.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0 ? 3
                : KeywordTier;

            var nameWords = SplitWords(name);
            var descriptionWords = SplitWords(description);

            // Each keyword counts at most once per field, however many words it matches.
            var nameKeywordHits = keywords.Count(keyword => nameWords.Any(word => KeywordMatchesWord(keyword, word)));
            var descriptionKeywordHits = keywords.Count(keyword => descriptionWords.Any(word => KeywordMatchesWord(keyword, word)));

            // A tool that matches neither the phrase nor any keyword is dropped.
            if (nameTier == KeywordTier && nameKeywordHits == 0 && descriptionKeywordHits == 0)
            {
                return null;
            }

            return new Match
            {
                Name = name,
                Description = description,
                Tier = nameTier,
                NameKeywordHits = nameKeywordHits,
                DescriptionKeywordHits = descriptionKeywordHits,
            };
        }

        /// <summary>
        /// Whether a query keyword plausibly names the same concept as a tool's word.
        /// Beyond exact matches this tolerates common morphological variants such as
        /// Translate/translation, Publish/Published/Publishing, and compound names
        /// such as Workflows/WorkflowExecution.
        /// </summary>
        private static bool KeywordMatchesWord(string keyword, string word)
        {
            if (string.Equals(keyword, word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // When the lengths are equal the keyword is taken as the shorter string.
            var shorter = keyword.Length <= word.Length ? keyword : word;
            var longer = ReferenceEquals(shorter, keyword) ? word : keyword;

            // A prefix of three or more characters matches, so "pub" matches "published" but "pu"
            // does not.
            if (shorter.Length >= MinPrefixLength
                && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A shared start of six characters covers variants where neither word is a prefix of
            // the other; "translate" and "translation" share "translat", eight characters.
            return CommonPrefixLength(keyword, word) >= MinSharedStemLength;
        }

        private static int CommonPrefixLength(string left, string right)
        {
            var limit = Math.Min(left.Length, right.Length);
            var length = 0;
            while (length < limit
                   && char.ToLowerInvariant(left[length]) == char.ToLowerInvariant(right[length]))
            {
                length++;
            }

            return length;
        }

        /// <summary>
        /// Splits text on non-alphanumeric characters into lower-cased words, so
        /// keyword counting sees the same units a person reads.
        /// </summary>
        private static List<string> SplitWords(string text)
        {
            // Separators are dropped and runs of letters or digits become words, so
            // "Workflow-Execution v2" gives ["workflow", "execution", "v2"]; camel case is not
            // split.
            var words = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return words;
            }

            var current = new StringBuilder();
            foreach (var ch in text)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    current.Append(char.ToLowerInvariant(ch));
                    continue;
                }

                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
            }

            if (current.Length > 0)
            {
                words.Add(current.ToString());
            }

            return words;
        }
    }
}

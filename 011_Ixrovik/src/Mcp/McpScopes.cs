using System;
using System.Linq;
using System.Collections.Generic;

namespace Ixrovik.Mcp
{
    /// <summary>
    /// The OAuth scopes an MCP client can ask for. The granted scopes are the ceiling a client can reach;
    /// the user-enabled scopes filter them into the effective scopes.
    /// </summary>
    public static class McpScopes
    {
        public const string Read = "ixrovik:read";
        public const string Write = "ixrovik:write";
        public const string Agents = "ixrovik:agents";

        /// <summary>
        /// All recognized scopes, in discovery-document order.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { Read, Write, Agents };

        /// <summary>
        /// Whether every space-separated token in <paramref name="scope"/> is a recognized scope -- an empty
        /// request passes, since OAuth treats a missing scope as the client's default.
        /// </summary>
        public static bool AreAllKnown(string scope)
        {
            // An unknown token anywhere fails the whole request; repeated spaces yield no empty
            // tokens.
            foreach (string token in (scope ?? string.Empty).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!All.Contains(token, StringComparer.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Normalizes a scope list to the recognized scopes, in discovery-document order.
        /// </summary>
        public static string Format(IEnumerable<string> scopes)
        {
            // Unknown scopes and duplicates are dropped, and the output order comes from All,
            // never from the input.
            HashSet<string> set = new HashSet<string>(scopes ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return string.Join(" ", All.Where(set.Contains));
        }

        /// <summary>
        /// The recognized scopes a client may actually use: the granted ceiling filtered by the user toggles.
        /// </summary>
        public static IReadOnlyList<string> Effective(string grantedScopes, IEnumerable<string> enabledScopes)
        {
            HashSet<string> enabled = new HashSet<string>(enabledScopes ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Granted scopes are filtered by the enabled list, so an enabled scope the client was
            // never granted is never effective.
            return Parse(grantedScopes).Where(enabled.Contains).ToList();
        }

        /// <summary>
        /// Whether <paramref name="scope"/> is present among the space-separated <paramref name="scopeString"/>
        /// tokens (exact token match, so a scope is never granted by prefix overlap).
        /// </summary>
        public static bool Contains(string scopeString, string scope)
        {
            // Only recognized scopes can match, because Parse keeps only those.
            return Parse(scopeString).Contains(scope, StringComparer.Ordinal);
        }

        /// <summary>
        /// The recognized scopes in <paramref name="scope"/>, in discovery-document order.
        /// </summary>
        public static IReadOnlyList<string> Parse(string scope)
        {
            HashSet<string> tokens = new HashSet<string>((scope ?? string.Empty).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            return All.Where(tokens.Contains).ToList();
        }
    }
}

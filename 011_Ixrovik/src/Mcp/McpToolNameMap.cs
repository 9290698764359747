/*
 * Gives each function name a tool name of at most 48 letters, digits, underscores and hyphens, and
 * keeps both directions of the mapping. Build drops blank keys, keeps one of any keys that differ
 * only in case, sorts the rest ordinally and adds them one at a time, so which key gets an
 * unsuffixed name depends only on that order. Add sanitizes the key and, on a clash or when the
 * rewritten name fills all 48 characters, appends an underscore and six hash characters, retrying
 * with a numbered seed until the name is free.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Ixrovik.Security;

namespace Ixrovik.Mcp
{
    /// <summary>
    /// Maps the Ollama function names into MCP tool names. The MCP name grammar is [A-Za-z0-9_-]{1,48};
    /// other characters are replaced, and the dispatch key is always the original function name.
    /// </summary>
    public sealed class McpToolNameMap
    {
        public const int MaxNameLength = 48;

        /// <summary>
        /// Tool names match exactly, while lookups by function name ignore case, in line with the
        /// case-insensitive dedup in Build.
        /// </summary>
        private readonly Dictionary<string, string> _dispatchKeyByName = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _nameByDispatchKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<string> Names => _dispatchKeyByName.Keys.OrderBy(n => n, StringComparer.Ordinal);

        public bool TryGetDispatchKey(string mcpName, out string dispatchKey)
        {
            dispatchKey = null;
            return mcpName != null && _dispatchKeyByName.TryGetValue(mcpName, out dispatchKey);
        }

        public string GetName(string dispatchKey)
        {
            string name;
            return dispatchKey != null && _nameByDispatchKey.TryGetValue(dispatchKey, out name) ? name : null;
        }

        /// <summary>
        /// Builds the mapping with a deterministic order so names stay stable across catalog refreshes of the same snapshot.
        /// </summary>
        public static McpToolNameMap Build(IEnumerable<string> dispatchKeys)
        {
            McpToolNameMap map = new McpToolNameMap();
            // Distinct runs before OrderBy, so of keys that differ only in case the one met first
            // in the input survives.
            foreach (string dispatchKey in (dispatchKeys ?? Enumerable.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.Ordinal))
            {
                map.Add(dispatchKey);
            }

            return map;
        }

        public static string Sanitize(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            string normalized = value.Trim();
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }

            string sanitized = sb.ToString();
            // A key with no characters left after trimming still gets a name: it becomes tool.
            if (sanitized.Length == 0)
            {
                sanitized = "tool";
            }

            return sanitized.Length > MaxNameLength ? sanitized.Substring(0, MaxNameLength) : sanitized;
        }

        private void Add(string dispatchKey)
        {
            string baseName = Sanitize(dispatchKey);
            // Example: keys a.b and a_b both sanitize to a_b; a.b sorts first and takes it, so a_b
            // is then given a suffixed name.
            string candidate = baseName;

            // Reserve room for the hash suffix when sanitizing altered or truncated the name.
            if (_dispatchKeyByName.ContainsKey(candidate) || (!string.Equals(candidate, dispatchKey, StringComparison.Ordinal) && candidate.Length == MaxNameLength))
            {
                candidate = WithHashSuffix(baseName, dispatchKey);
            }

            int attempt = 1;
            // Only if the hashed name is itself taken does the seed gain #1, #2 and so on; each
            // attempt rehashes onto the same base name.
            while (_dispatchKeyByName.ContainsKey(candidate))
            {
                candidate = WithHashSuffix(baseName, dispatchKey + "#" + attempt);
                attempt++;
            }

            _dispatchKeyByName[candidate] = dispatchKey;
            _nameByDispatchKey[dispatchKey] = candidate;
        }

        private static string WithHashSuffix(string baseName, string seed)
        {
            string suffix = SignedTokenHelper.Sha256Hex(seed).Substring(0, 6);
            // Keeps at most 41 characters so the underscore and six-character suffix end at 48; a
            // 60-character key gives 41 + 1 + 6.
            int prefixLength = Math.Min(baseName.Length, MaxNameLength - 7);
            return baseName.Substring(0, prefixLength) + "_" + suffix;
        }
    }
}

namespace Ixrovik.Ai.Mcp
{
    using Ixrovik.Settings;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Configuration;

    public class McpServer
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string AuthToken { get; set; }
        public string Url { get; set; }
        public Guid ItemId { get; set; }

        public static McpServer FromConfig(McpServerConfig server)
        {
            if (server == null) return null;

            var finalToken = ResolveAuthToken(server.AuthToken, server.ConnectionStringName);

            return new McpServer
            {
                Name = server.Name,
                Type = server.Type,
                AuthToken = finalToken,
                Url = server.Url,
                ItemId = server.Id.Value
            };
        }

        /// <summary>
        /// An explicit token wins, then a token parsed from the named connection string. Returns
        /// null when neither yields a value.
        /// </summary>
        private static string ResolveAuthToken(string authToken, string connectionStringName)
        {
            // 1. Explicit token wins if present
            if (!string.IsNullOrWhiteSpace(authToken))
                return authToken;

            // 2. Otherwise resolve by configured connection string name, if provided
            if (string.IsNullOrWhiteSpace(connectionStringName))
                return null;

            var connString = System.Configuration.ConfigurationManager
                                .ConnectionStrings?[connectionStringName]?.ConnectionString;

            if (string.IsNullOrWhiteSpace(connString))
                return null;

            // 3. Parse token/API key from the connection string
            return ParseTokenFromConnectionString(connString);
        }

        private static string ParseTokenFromConnectionString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // If it's a DSN-style string like "Host=...;Port=...;ApiKey=..."
            if (!raw.Contains("="))
                return null; // nothing to parse as a token (e.g., a URL-only value)

            // Keys are case-insensitive; a later duplicate key overwrites an earlier one.
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // "Host=x;ApiKey=abc;Token=" yields ApiKey "abc". Empty segments from ";;" are
            // skipped.
            foreach (var part in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = part.IndexOf('=');
                // Skips parts with no key ("=abc"), no '=', or an empty value ("Token="). Only the
                // first '=' splits, so "ApiKey=ab==" keeps "ab==".
                if (idx <= 0 || idx >= part.Length - 1)
                    continue;

                var key = part.Substring(0, idx).Trim();
                var val = part.Substring(idx + 1).Trim();

                if (!string.IsNullOrWhiteSpace(key))
                    pairs[key] = val;
            }

            // Common keys to look for
            return GetFirst(pairs, "ApiKey", "apiKey", "AuthToken", "Token", "BearerToken");
        }

        /// <summary>
        /// The first key in the given order with a non-blank value wins.
        /// </summary>
        private static string GetFirst(Dictionary<string, string> dict, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (dict.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
                    return v;
            }
            return null;
        }
    }
}

/*
 * Fixes the protocol version strings, HTTP header names, metadata keys, result-type names and
 * error codes used across the MCP code. It also classifies a version string as modern or as one of
 * the listed supported versions. Modern detection is an ordinal comparison on the trimmed string,
 * while the supported checks require an exact, untrimmed match against a listed version.
 */
using System.Collections.Generic;

namespace Ixrovik.Mcp
{
    public static class McpConstants
    {
        public static readonly IReadOnlyList<string> ModernVersions = new[] { "2026-07-28" };
        public static readonly IReadOnlyList<string> LegacyVersions = new[] { "2025-11-25", "2025-06-18", "2025-03-26" };
        public const string ModernVersion = "2026-07-28";
        public const string LatestLegacyVersion = "2025-11-25";
        public const string DefaultLegacyVersion = "2025-03-26";

        public const string HeaderProtocolVersion = "MCP-Protocol-Version";
        public const string HeaderMethod = "Mcp-Method";
        public const string HeaderName = "Mcp-Name";
        public const string HeaderSessionId = "Mcp-Session-Id";

        public const string MetaProtocolVersion = "io.modelcontextprotocol/protocolVersion";
        public const string MetaClientCapabilities = "io.modelcontextprotocol/clientCapabilities";
        public const string MetaClientInfo = "io.modelcontextprotocol/clientInfo";
        public const string MetaServerInfo = "io.modelcontextprotocol/serverInfo";
        public const string ResultTypeComplete = "complete";
        public const string ResultTypeInputRequired = "input_required";
        public const string MetaMaxResultSizeChars = "anthropic/maxResultSizeChars";

        /// <summary>
        /// The first five are the standard JSON-RPC 2.0 error codes; the last three fall within its
        /// -32000 to -32099 server-error range.
        /// </summary>
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;
        public const int HeaderMismatch = -32020;
        public const int MissingRequiredClientCapability = -32021;
        public const int UnsupportedProtocolVersion = -32022;

        /// <summary>True for 2026-07-28 and later (date-format YYYY-MM-DD compares lexically).</summary>
        public static bool IsModernVersion(string version)
        {
            // Example: "2027-01-15" and " 2026-07-28 " are modern, "2025-11-25" is not, and null
            // or blank input is never modern.
            return !string.IsNullOrWhiteSpace(version) &&
                string.CompareOrdinal(version.Trim(), ModernVersion) >= 0;
        }

        public static bool IsSupportedModernVersion(string version)
        {
            // The match is exact and ordinal without trimming, so " 2026-07-28" passes
            // IsModernVersion but fails here, and null matches nothing.
            foreach (var supported in ModernVersions)
                if (string.Equals(supported, version, System.StringComparison.Ordinal)) return true;
            return false;
        }

        public static bool IsSupportedLegacyVersion(string version)
        {
            foreach (var supported in LegacyVersions)
                if (string.Equals(supported, version, System.StringComparison.Ordinal)) return true;
            return false;
        }
    }
}

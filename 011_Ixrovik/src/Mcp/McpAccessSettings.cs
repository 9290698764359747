/*
 * Holds configuration values with their defaults: feature switches, rate and lifetime limits, tool
 * and skill selections, a signing secret and a list of statically registered clients. Beyond plain
 * properties it answers two questions from that state: which registered client matches an id, and
 * which scopes may be granted, with the read scope offered regardless of the switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Mcp
{
    /// <summary>
    /// One pre-registered client, looked up by FindStaticClient through an exact, case-sensitive
    /// ClientId comparison.
    /// </summary>
    public sealed class McpStaticClient
    {
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public bool Confidential { get; set; }
        public string ClientSecret { get; set; }
        public Guid Id { get; set; }
        public List<string> RedirectUris { get; set; } = new List<string>();
    }

    public sealed class McpAccessSettings
    {
        public const int MaxInstructionsLength = 4096;
        public bool Enabled { get; set; }
        public string PublicBaseUrl { get; set; }
        public List<string> AllowedOrigins { get; set; } = new List<string>();
        public string Instructions { get; set; }
        public bool WriteScopeEnabled { get; set; }
        public bool AgentsScopeEnabled { get; set; }
        public List<string> AllowedRoles { get; set; } = new List<string>();
        public bool ExcludePreviewAndDemoUsers { get; set; } = true;
        public List<Guid> ToolSelectionIds { get; set; } = new List<Guid>();
        public List<Guid> ReadOnlyToolSelectionIds { get; set; } = new List<Guid>();
        public List<Guid> AllowedSkillIds { get; set; } = new List<Guid>();
        public bool ReadChecked { get; set; } = true;
        public bool WriteChecked { get; set; }
        public bool AgentsChecked { get; set; }
        public bool AskBeforeWritesDefault { get; set; } = true;
        public decimal MaxAgentCostLimit { get; set; } = 5.00M;
        public int RequestsPerMinutePerGrant { get; set; } = 60;
        public int StatusPollsPerMinutePerGrant { get; set; } = 30;
        public int GlobalAnonymousRequestsPerMinute { get; set; } = 120;
        public bool DcrEnabled { get; set; }
        public int MaxDynamicClients { get; set; } = 200;
        public bool CimdEnabled { get; set; } = true;
        public int AccessTokenLifetimeMinutes { get; set; } = 60;
        public int RefreshTokenLifetimeDays { get; set; } = 30;
        public string SigningSecretConnectionStringName { get; set; } = "ixrovik.mcp.signingsecret";
        public string SigningSecret { get; set; }
        /// <summary>
        /// A secret of fewer than 16 characters counts as absent, so a short secret is treated the
        /// same as none by anything checking HasSecret.
        /// </summary>
        public bool HasSecret => !string.IsNullOrEmpty(SigningSecret) && SigningSecret.Length >= 16;
        public List<McpStaticClient> StaticClients { get; set; } = new List<McpStaticClient>();
        public List<string> Problems { get; set; } = new List<string>();

        /// <summary>
        /// The match is ordinal and case-sensitive; when several clients share an id the first one
        /// wins, and null is returned when none matches.
        /// </summary>
        public McpStaticClient FindStaticClient(string clientId)
        {
            return StaticClients.FirstOrDefault(c => string.Equals(c.ClientId, clientId, StringComparison.Ordinal));
        }

        public IReadOnlyList<string> GrantableScopes()
        {
            // Example: with only AgentsScopeEnabled set, the result is ixrovik:read,
            // ixrovik:agents; the write scope comes only from WriteScopeEnabled.
            var scopes = new List<string> { "ixrovik:read" };
            if (WriteScopeEnabled) scopes.Add("ixrovik:write");
            if (AgentsScopeEnabled) scopes.Add("ixrovik:agents");
            return scopes;
        }
    }
}

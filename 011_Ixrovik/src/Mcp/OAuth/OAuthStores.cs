using System;

namespace Ixrovik.Mcp.OAuth
{
    /// <summary>
    /// One row of the OAuthClient register. ClientIdHash is the SHA-256 of the client id.
    /// </summary>
    public sealed class OAuthClientRecord
    {
        /// <summary>
        /// Rows are keyed by this hash; the resolver computes it from the id, with null hashed as
        /// an empty string.
        /// </summary>
        public byte[] ClientIdHash { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// ResolveAsync also reports configured clients as "Static", but those are never stored in
        /// this table.
        /// </summary>
        public string Kind { get; set; }                 // "CIMD" or "Dynamic"
        public string ClientName { get; set; }
        public string RedirectUrisJson { get; set; }
        public string MetadataJson { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        /// <summary>
        /// Used for staleness only when MetadataJson holds no readable cacheUntil.
        /// </summary>
        public DateTime? MetadataFetchedAt { get; set; }
    }

    /// <summary>An un-finished /authorize request, between the start and the consent decision.</summary>
    public sealed class OAuthRequestRecord
    {
        public Guid RequestId { get; set; }
        public byte[] ClientIdHash { get; set; }
        public string ClientKind { get; set; }
        public string SubjectId { get; set; }
        public string UserName { get; set; }
        public string Scopes { get; set; }
        public string RedirectUri { get; set; }
        public string CodeChallenge { get; set; }
        public string State { get; set; }
        public string Resource { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// Set once the request is used, so it can be consumed only once.
        /// </summary>
        public DateTime? ConsumedAt { get; set; }
    }

    /// <summary>A connection granted to a client.</summary>
    public sealed class OAuthGrantRecord
    {
        public Guid GrantId { get; set; }
        public byte[] ClientIdHash { get; set; }
        public string ClientId { get; set; }
        public string ClientKind { get; set; }
        public string ClientName { get; set; }
        public string SubjectId { get; set; }
        public string UserName { get; set; }
        public string Scopes { get; set; }
        public bool AskBeforeWrites { get; set; }
        public string Resource { get; set; }
        // The agent this sign-in asked for. NULL for an ordinary connection.
        public Guid? AgentId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public DateTime? RevokedAt { get; set; }
        public string RevokedReason { get; set; }

        /// <summary>
        /// A grant counts as active until it is revoked; expiry is not checked here.
        /// </summary>
        public bool IsActive => RevokedAt == null;
    }

    /// <summary>One single-use authorization code. CodeHash is the SHA-256 of the code.</summary>
    public sealed class OAuthCodeRecord
    {
        public byte[] CodeHash { get; set; }
        public Guid GrantId { get; set; }
        public byte[] ClientIdHash { get; set; }
        public string RedirectUri { get; set; }
        public string CodeChallenge { get; set; }
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// Set when the code is redeemed; a code with UsedAt set must not be redeemed again.
        /// </summary>
        public DateTime? UsedAt { get; set; }
    }

    /// <summary>One OAuthToken row. TokenHash is the SHA-256 of the raw token.</summary>
    public sealed class OAuthTokenRecord
    {
        public const string AccessKind = "access";
        public const string RefreshKind = "refresh";

        public byte[] TokenHash { get; set; }
        public Guid GrantId { get; set; }
        public string Kind { get; set; }                 // AccessKind / RefreshKind
        public byte[] ClientIdHash { get; set; }
        /// <summary>
        /// Links a token to the one that replaced it, letting a chain of refreshes be followed.
        /// </summary>
        public byte[] SuccessorTokenHash { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? RevokedAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public string UserAgent { get; set; }
    }
}

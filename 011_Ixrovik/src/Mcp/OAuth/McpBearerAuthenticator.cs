using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ixrovik.Mcp.Server;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>Outcome of presenting a bearer token at the MCP endpoint.</summary>
	public sealed class BearerResult
	{
		/// <summary>Non null when the token is valid for this server, grant and user.</summary>
		public McpPrincipal Principal { get; set; }

		/// <summary>True when an Authorization: Bearer header was present at all (drives the challenge).</summary>
		public bool TokenPresented { get; set; }

		public string Reason { get; set; }
	}

	/// <summary>
	/// Resolves an incoming bearer token to a principal. Everything needed to validate is on the grant
	/// and token rows; those rows are cached briefly, while client and user access are checked on use.
	/// </summary>
	public class McpBearerAuthenticator
	{
		private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan TouchInterval = TimeSpan.FromMinutes(1);
		private static readonly ConcurrentDictionary<string, CacheEntry> Cache =
			new ConcurrentDictionary<string, CacheEntry>(StringComparer.Ordinal);
		private static readonly ConcurrentDictionary<Guid, DateTime> LastTouched =
			new ConcurrentDictionary<Guid, DateTime>();

		private readonly OAuthStore _store;
		private readonly OAuthClientResolver _clients;
		private readonly McpGrantRevocationService _revocation;
		private readonly ITraceLog _traceLog;

		public McpBearerAuthenticator(OAuthStore store, OAuthClientResolver clients, McpGrantRevocationService revocation, ITraceLog traceLog)
		{
			_store = store;
			_clients = clients;
			_revocation = revocation;
			_traceLog = traceLog;
		}

		/// <summary>
		/// Returns a result for every input; callers check Principal, not exceptions, and
		/// TokenPresented for the challenge.
		/// </summary>
		public async Task<BearerResult> AuthenticateAsync(string authorizationHeader, OAuthEndpoints endpoints, McpAccessSettings settings)
		{
			string raw = ParseBearer(authorizationHeader);
			if (raw == null) return new BearerResult { TokenPresented = false, Reason = "missing" };

			byte[] hash = OAuthSecrets.Hash(raw);
			// The cache key is the hash, so raw tokens are never held in memory past this call.
			string cacheKey = Ixrovik.Security.SignedTokenHelper.Base64UrlEncode(hash);
			var now = DateTime.UtcNow;

			CacheEntry entry;
			// A miss or an expired entry reloads both rows; unknown tokens are cached too, for up
			// to 30 seconds.
			if (!Cache.TryGetValue(cacheKey, out entry) || entry.ExpiresUtc <= now)
			{
				OAuthTokenRecord token = await _store.GetTokenAsync(hash);
				OAuthGrantRecord grant = token == null ? null : await _store.GetGrantAsync(token.GrantId);
				entry = new CacheEntry { Token = token, Grant = grant, ExpiresUtc = now.Add(CacheDuration) };
				// Past 50000 entries the whole cache is dropped rather than evicting one by one;
				// the next requests reload from the store.
				if (Cache.Count > 50000) Cache.Clear();
				Cache[cacheKey] = entry;
			}

			var result = new BearerResult { TokenPresented = true };
			if (entry.Token == null || entry.Grant == null) return Fail(result, "unknown token");
			if (!String.Equals(entry.Token.Kind, "access", StringComparison.Ordinal)) return Fail(result, "not an access token");
			if (entry.Token.RevokedAt != null || entry.Token.ExpiresAt <= now) return Fail(result, "expired or revoked");
			if (!entry.Grant.IsActive) return Fail(result, "grant revoked");
			// A token minted for another resource URL is refused even if otherwise valid.
			if (!endpoints.IsOwnResource(entry.Grant.Resource)) return Fail(result, "token issued for another resource");

			// A client that no longer resolves takes its grant with it.
			if (!entry.ClientChecked)
			{
				var resolution = await _clients.ResolveAsync(entry.Grant.ClientId, settings, false);
				// The client must still resolve and keep the same Kind; a client_id reused under
				// another kind fails.
				entry.ClientValid = resolution.Item1 != null && String.Equals(resolution.Item1.Kind, entry.Grant.ClientKind, StringComparison.Ordinal);
				entry.ClientChecked = true;
			}
			if (!entry.ClientValid)
			{
				// This revocation runs on every use while the cached entry says invalid, until the
				// grant is invalidated from the cache.
				await _revocation.RevokeAsync(entry.Grant.GrantId, "Client no longer exists");
				return Fail(result, "client no longer exists");
			}

			// User access, checked on every use.
			string userDenial = McpUserAccessPolicy.GetDenialReason(entry.Grant.UserName, settings);
			// Role and account state are not cached, so a removed role takes effect on the next
			// request.
			if (userDenial != null) return Fail(result, "user not allowed: " + userDenial);

			result.Principal = new McpPrincipal(entry.Grant, entry.Token, settings.GrantableScopes());
			// Timestamps are written only after every check has passed.
			await TouchAsync(entry, now);
			return result;
		}

		/// <summary>Drops every cached entry for a grant after a revocation.</summary>
		public static void InvalidateGrant(Guid grantId)
		{
			// Enumerating a ConcurrentDictionary while removing from it is allowed and does not
			// throw.
			foreach (var kv in Cache)
			{
				if (kv.Value.Grant != null && kv.Value.Grant.GrantId == grantId)
				{
					CacheEntry removed;
					Cache.TryRemove(kv.Key, out removed);
				}
			}
		}

		public static string ParseBearer(string authorizationHeader)
		{
			if (String.IsNullOrWhiteSpace(authorizationHeader)) return null;
			string header = authorizationHeader.Trim();
			if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
			string token = header.Substring(7).Trim();
			// Tokens over 512 characters are treated as absent, keeping oversized input away from
			// hashing and the store.
			return token.Length == 0 || token.Length > 512 ? null : token;
		}

		private async Task TouchAsync(CacheEntry entry, DateTime now)
		{
			DateTime last;
			// At most one write per grant per minute; two concurrent requests may both pass the
			// check and both write.
			if (LastTouched.TryGetValue(entry.Grant.GrantId, out last) && now - last < TouchInterval) return;
			// The mark is set before the write, so a failed write is not retried within the
			// interval.
			LastTouched[entry.Grant.GrantId] = now;
			try
			{
				await _store.TouchGrantAsync(entry.Grant.GrantId, now);
				await _store.TouchTokenAsync(entry.Token.TokenHash, now);
			}
			catch (Exception ex)
			{
				// Bookkeeping only; never fail an authenticated request over it.
				_traceLog.Warn<McpBearerAuthenticator>("[MCP OAuth] Updating last-used timestamps failed: " + ex.Message);
			}
		}

		private BearerResult Fail(BearerResult result, string reason)
		{
			result.Reason = reason;
			result.Principal = null;
			return result;
		}

		private sealed class CacheEntry
		{
			public OAuthTokenRecord Token;
			public OAuthGrantRecord Grant;
			public bool ClientChecked;
			public bool ClientValid;
			public DateTime ExpiresUtc;
		}
	}
}

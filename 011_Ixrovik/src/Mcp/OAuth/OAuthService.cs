/*
 * Runs an OAuth authorization server for the MCP endpoint. An authorize step validates the query
 * and stores a pending request. A decision step turns an approved request into a grant plus a
 * short-lived code. A token step redeems codes or rotates refresh tokens, and there are
 * registration and revocation endpoints. Codes and tokens are saved only as hashes through
 * OAuthStore, so the plain values leave only in redirects or JSON bodies. BeginAuthorizeAsync must
 * run before DecideAsync, because the decision reloads the stored request and checks the consent
 * token issued with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp.Server;
using Ixrovik.Security;

namespace Ixrovik.Mcp.OAuth
{
    /// <summary>
    /// Authorization Server of the MCP endpoint: Dynamic Client Registration, the authorization
    /// code flow with PKCE (S256) and refresh tokens, entirely self-contained.
    /// </summary>
    public class OAuthService
    {
        /// <summary>
        /// How long a pending authorization request stays open between the consent page and the
        /// decision; it sets ExpiresAt on the stored request.
        /// </summary>
        private static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Authorization codes expire 60 seconds after the decision, so the client has to redeem
        /// them promptly.
        /// </summary>
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Upper bound on unexpired requests per subject: with 20 already open, the next authorize
        /// call answers 429.
        /// </summary>
        private const int MaxPendingRequestsPerUser = 20;
        public const string ConsentCookieName = "ixrovik-mcp-consent";
        /// <summary>
        /// Static, so all OAuthService instances share one limiter. It holds both the "global:"
        /// per-endpoint keys and the "client:" per-client keys, bounded at 20000 keys.
        /// </summary>
        private static readonly BoundedRateLimiter Limiter = new BoundedRateLimiter(maxKeys: 20000);

        private readonly OAuthStore _store;
        private readonly OAuthClientResolver _clients;
        private readonly McpGrantRevocationService _revocation;
        private readonly ITraceLog _traceLog;

        public OAuthService(OAuthStore store, OAuthClientResolver clients, McpGrantRevocationService revocation, ITraceLog traceLog)
        {
            _store = store;
            _clients = clients;
            _revocation = revocation;
            _traceLog = traceLog;
        }

        // ------------------------------------------------------------------
        // /oauth/authorize
        // ------------------------------------------------------------------

        public async Task<AuthorizeOutcome> BeginAuthorizeAsync(
            System.Collections.Specialized.NameValueCollection query, string userName, string subjectId,
            McpAccessSettings settings, OAuthEndpoints endpoints)
        {
            // The anonymous budget is checked before any parsing or lookup, so a request over
            // budget costs no store or client lookup.
            if (!TryAcquireAnonymousBudget(settings, "authorize"))
                return AuthorizeOutcome.Page("Too many requests", "The authorization server is busy. Try again in a minute.", 429);

            var clientId = query["client_id"];
            var redirectUri = query["redirect_uri"];

            // Until client and redirect URI are known, no error may go to the remote redirect URI.
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri))
                return AuthorizeOutcome.Page("Invalid request", "The request is missing client_id or redirect_uri.", 400);

            // allowFetch is true only here; the token and revoke endpoints resolve with false. A
            // null client can come with a reason, which is shown on the page.
            var (client, reason) = await _clients.ResolveAsync(clientId!, settings, allowFetch: true);
            if (client == null)
                return AuthorizeOutcome.Page("Unknown client", reason ?? "The client is not known to this server.", 400);
            // Only after this match does the redirect URI count as one the client owns, which is
            // why every error before here is rendered as a page.
            if (!RedirectUriMatcher.Matches(client.RedirectUris, redirectUri!))
                return AuthorizeOutcome.Page("Invalid redirect", "The redirect_uri is not registered for this client.", 400);

            // The state is checked before the Error helper is defined, so an oversized value is
            // never echoed into a redirect.
            string? state = query["state"];
            if (state != null && state.Length > 1024)
                return AuthorizeOutcome.Page("Invalid request", "The state parameter is too long.", 400);

            // Builds an error redirect back to the validated URI, carrying the client's state and
            // the issuer; a null state is dropped by BuildRedirect.
            AuthorizeOutcome Error(string error, string description) => new AuthorizeOutcome
            {
                RedirectUrl = BuildRedirect(redirectUri!, new Dictionary<string, string?>
                {
                    ["error"] = error, ["error_description"] = description, ["state"] = state, ["iss"] = endpoints.Issuer
                })
            };

            if (!string.Equals(query["response_type"], "code", StringComparison.Ordinal))
                return Error("unsupported_response_type", "Only response_type=code is supported.");

            var challenge = query["code_challenge"];
            // Only S256 is accepted; a plain or missing method fails even if the challenge itself
            // passes IsValidChallenge.
            if (!string.Equals(query["code_challenge_method"], "S256", StringComparison.Ordinal) || !Pkce.IsValidChallenge(challenge))
                return Error("invalid_request", "PKCE with code_challenge_method=S256 is required.");

            var resource = query["resource"];
            // An absent resource is accepted; the stored request always records endpoints.Resource
            // rather than the presented value.
            if (!string.IsNullOrWhiteSpace(resource) && !endpoints.IsOwnResource(resource!))
                return Error("invalid_target", "The requested resource is not served by this authorization server.");

            var scopeParam = query["scope"];
            if (!McpScopes.AreAllKnown(scopeParam))
                return Error("invalid_scope", "Unknown scope requested.");

            // An empty scope parameter requests every known scope; otherwise only the parsed
            // scopes are requested, after AreAllKnown has already rejected any unknown one.
            var requested = string.IsNullOrWhiteSpace(scopeParam)
                ? McpScopes.All.ToList()
                : McpScopes.Parse(scopeParam!).ToList();
            var grantable = settings.GrantableScopes();
            // Cuts the request down to what the settings can grant. For example, asking for
            // ixrovik:write and ixrovik:agents on a server whose grantable set lacks
            // ixrovik:agents offers only ixrovik:write; an empty intersection is an invalid_scope
            // redirect.
            var offered = requested.Where(grantable.Contains).ToList();
            if (!offered.Any())
                return Error("invalid_scope", "None of the requested scopes can be granted on this server.");

            // User-level refusals are shown as pages to the signed-in user instead of being
            // redirected to the client.
            var denied = McpUserAccessPolicy.GetDenialReason(userName, settings);
            if (denied != null)
                return AuthorizeOutcome.Page("Access not allowed", denied, 403);

            // subjectId must be present before the pending-request count below, which is keyed by
            // it.
            if (string.IsNullOrWhiteSpace(subjectId))
                return AuthorizeOutcome.Page("Access not allowed",
                    "Your account has no stable id on this server; sign in again.", 403);

            // Anti-flood: a signed-in user may keep only a bounded number of open requests.
            if (await _store.CountPendingRequestsAsync(subjectId, DateTime.UtcNow) >= MaxPendingRequestsPerUser)
                return AuthorizeOutcome.Page("Too many pending requests",
                    "Finish or cancel the open authorization requests first, then try again in a few minutes.", 429);

            // One timestamp drives CreatedAt, ExpiresAt and the consent token below, so they agree
            // exactly.
            var now = DateTime.UtcNow;
            // Scopes stores only the offered subset, which DecideAsync later uses as the upper
            // bound for what the user may tick.
            var request = new OAuthRequestRecord
            {
                RequestId = Guid.NewGuid(),
                ClientIdHash = client.ClientIdHash,
                ClientKind = client.Kind,
                SubjectId = subjectId,
                UserName = userName,
                Scopes = McpScopes.Format(offered),
                RedirectUri = redirectUri!,
                CodeChallenge = challenge!,
                State = state,
                Resource = endpoints.Resource,
                CreatedAt = now,
                ExpiresAt = now.Add(RequestLifetime)
            };
            // The request must be saved before the consent page is returned, because DecideAsync
            // reloads it by RequestId.
            await _store.InsertRequestAsync(request);

            // A fresh random value per request. DecideAsync passes the cookie value it receives to
            // OAuthConsentToken.Validate together with the form token, so this value has to come
            // back with the form as the consent cookie.
            var cookieValue = SignedTokenHelper.CreateRandomToken(24);
            // RequestId is rendered in "N" format without dashes, which Guid.TryParse in
            // DecideAsync accepts. Checkbox defaults come from settings, and write and agents are
            // marked available only when grantable.
            return new AuthorizeOutcome
            {
                ConsentCookieValue = cookieValue,
                Consent = new OAuthConsentModel
                {
                    ClientName = client.Name,
                    ClientId = client.ClientId,
                    ClientIsUnverified = client.Unverified,
                    ClientUsesMetadataDocument = client.Kind == "CIMD",
                    RedirectUri = redirectUri!,
                    UserName = userName,
                    FormAction = endpoints.AuthorizationEndpoint + "/decision",
                    RequestId = request.RequestId.ToString("N"),
                    ConsentToken = OAuthConsentToken.Create(settings.SigningSecret, request.RequestId, userName, cookieValue, now),
                    RequestedScopes = offered,
                    ReadChecked = settings.ReadChecked,
                    WriteChecked = settings.WriteChecked,
                    AgentsChecked = settings.AgentsChecked,
                    AskBeforeWritesChecked = settings.AskBeforeWritesDefault,
                    WriteAvailable = grantable.Contains("ixrovik:write"),
                    AgentsAvailable = grantable.Contains("ixrovik:agents")
                }
            };
        }

        /// <summary>
        /// Order matters: parse the id, check the anti-forgery token, check ownership, consume the
        /// request, then read the answer. Only after the request is consumed may errors go to the
        /// client's redirect URI.
        /// </summary>
        public async Task<AuthorizeOutcome> DecideAsync(
            System.Collections.Specialized.NameValueCollection form, string userName, string subjectId, string? cookieValue,
            McpAccessSettings settings, OAuthEndpoints endpoints)
        {
            // A missing or malformed request_id cannot be tied to a stored redirect URI, so it
            // gets a page.
            if (!Guid.TryParse(form["request_id"], out var requestId))
                return AuthorizeOutcome.Page("Invalid request", "The authorization request is missing.", 400);

            // Anti-forgery: the hidden token is bound to the approval cookie, the user and the request.
            if (!OAuthConsentToken.Validate(settings.SigningSecret, form["consent_token"], requestId, userName, cookieValue, DateTime.UtcNow))
                return AuthorizeOutcome.Page("Request not accepted",
                    "The approval form is invalid or has expired. Start the connection again from your client.", 403);

            // Ownership is checked before consuming, so a different user posting someone else's
            // request id cannot use it up. Subject ids compare case-insensitively.
            var request = await _store.GetRequestAsync(requestId);
            if (request == null || string.IsNullOrWhiteSpace(subjectId)
                || !string.Equals(request.SubjectId, subjectId, StringComparison.OrdinalIgnoreCase))
                return AuthorizeOutcome.Page("Request not accepted", "This authorization request belongs to another user.", 403);

            // Consumption happens before the decision is read, so a denial also spends the
            // request, and any later post for the same id ends here.
            if (!await _store.TryConsumeRequestAsync(requestId, DateTime.UtcNow))
                return AuthorizeOutcome.Page("Request expired",
                    "This authorization request was already answered or has expired. Start the connection again from your client.", 400);

            // Same error redirect shape as in BeginAuthorizeAsync, but built from the stored
            // request's redirect URI and state.
            AuthorizeOutcome RequestError(string error, string description) => new AuthorizeOutcome
            {
                RedirectUrl = BuildRedirect(request.RedirectUri, new Dictionary<string, string?>
                {
                    ["error"] = error, ["error_description"] = description, ["state"] = request.State, ["iss"] = endpoints.Issuer
                })
            };

            // Any value other than exactly "approve" counts as a denial.
            if (!string.Equals(form["decision"], "approve", StringComparison.Ordinal))
                return RequestError("access_denied", "The user denied access.");

            // Access policy is checked again, since settings now can differ from when the consent
            // page was built.
            var denied = McpUserAccessPolicy.GetDenialReason(userName, settings);
            if (denied != null)
                return RequestError("access_denied", denied);

            // Intersection, never a union: only offered and currently allowed scopes persist.
            var requested = McpScopes.Parse(request.Scopes);
            // Ticked scopes are filtered twice: against the scopes stored on the request, then
            // against what settings grant now. For example, stored write and agents, ticked write
            // plus an injected unknown value, with settings still granting write, leaves only
            // write. Duplicate tick values are not removed here.
            var checkedScopes = (form.GetValues("scope") ?? Array.Empty<string>()).Where(requested.Contains).ToList();
            var grantable = settings.GrantableScopes();
            checkedScopes = checkedScopes.Where(grantable.Contains).ToList();
            if (!checkedScopes.Any())
                return RequestError("access_denied", "No access was selected.");

            // The display name is taken from the client store that matches the request's kind.
            string? clientName;
            string? clientId;
            // Static clients are found by hashing each configured client id and comparing bytes
            // with the stored hash; other kinds are loaded from the store by that hash.
            if (request.ClientKind == "Static")
            {
                var client = settings.StaticClients.FirstOrDefault(c => OAuthClientResolver.Hash(c.ClientId).SequenceEqual(request.ClientIdHash));
                clientName = client?.ClientName;
                clientId = client?.ClientId;
            }
            else
            {
                var record = await _store.GetClientAsync(request.ClientIdHash);
                clientName = record?.ClientName;
                clientId = record?.ClientId;
            }
            // A null id means no matching client was found now, so no grant is created.
            if (clientId == null)
                return RequestError("access_denied", "The client no longer exists.");

            // The code value is random; only its hash is stored, and the plain value leaves only
            // in the redirect below.
            var now = DateTime.UtcNow;
            var grantId = Guid.NewGuid();
            var code = OAuthSecrets.NewToken();
            // ClientName falls back to the client id when no display name exists. AskBeforeWrites
            // is set only when the form posts exactly "1", so an unchecked box leaves it false.
            var grant = new OAuthGrantRecord
            {
                GrantId = grantId,
                ClientIdHash = request.ClientIdHash,
                ClientId = clientId,
                ClientKind = request.ClientKind,
                ClientName = clientName ?? clientId,
                SubjectId = subjectId,
                UserName = userName,
                Scopes = McpScopes.Format(checkedScopes),
                AskBeforeWrites = string.Equals(form["ask_before_writes"], "1", StringComparison.Ordinal),
                Resource = request.Resource,
                CreatedAt = now
            };
            // The code record copies the redirect URI and PKCE challenge from the request, so
            // RedeemCodeAsync can compare them at redemption.
            var codeRecord = new OAuthCodeRecord
            {
                CodeHash = OAuthSecrets.Hash(code),
                GrantId = grantId,
                ClientIdHash = request.ClientIdHash,
                RedirectUri = request.RedirectUri,
                CodeChallenge = request.CodeChallenge,
                ExpiresAt = now.Add(CodeLifetime)
            };

            // The store saves grant and code in one call and returns ids of grants it revoked
            // while doing so; each id is passed to the revocation service for its follow-up work.
            var revoked = await _store.CreateGrantWithCodeAsync(grant, codeRecord);
            foreach (var id in revoked)
                await _revocation.AfterRevokedAsync(id);

            // The log records user, scopes, client name and grant id, never the code.
            _traceLog.Info<OAuthService>($"[MCP OAuth] {userName} granted {grant.Scopes} to client '{grant.ClientName}' (grant {grantId}).");
            // The success redirect carries code, iss and state, with state dropped when the
            // request had none.
            return new AuthorizeOutcome
            {
                RedirectUrl = BuildRedirect(request.RedirectUri, new Dictionary<string, string?>
                {
                    ["code"] = code, ["state"] = request.State, ["iss"] = endpoints.Issuer
                })
            };
        }

        // ------------------------------------------------------------------
        // /oauth/token
        // ------------------------------------------------------------------

        public async Task<TokenOutcome> TokenAsync(
            System.Collections.Specialized.NameValueCollection form, string? authorizationHeader, string? userAgent,
            McpAccessSettings settings, OAuthEndpoints endpoints)
        {
            // Order: global budget, credentials, per-client budget, client resolution, secret
            // check, resource check, then dispatch by grant_type.
            if (!TryAcquireAnonymousBudget(settings, "token"))
                return TokenError(429, "slow_down", "Too many token requests. Try again in a minute.");

            // A Basic header takes precedence over body credentials; see ReadClientCredentials.
            ReadClientCredentials(form, authorizationHeader, out var clientId, out var presentedSecret);

            // Anti-flood: failures may not grow state for unknown client ids.
            if (string.IsNullOrWhiteSpace(clientId))
                return TokenError(401, "invalid_client", "Client authentication failed.", basicChallenge: authorizationHeader != null);
            // A blank id was rejected just above, so it never creates a limiter key; any non-blank
            // id, known or not, gets its own "client:" key at 60 requests a minute.
            if (!Limiter.TryAcquire("client:" + clientId, limit: 60, TimeSpan.FromMinutes(1), out _))
                return TokenError(429, "slow_down", "Too many token requests for this client.");

            // Resolution here never fetches remote metadata. A confidential client must then
            // present a secret, compared in constant time; for a public client any presented
            // secret is ignored.
            var (client, _) = await _clients.ResolveAsync(clientId!, settings, allowFetch: false);
            if (client == null)
                return TokenError(401, "invalid_client", "Client authentication failed.", basicChallenge: authorizationHeader != null);

            // Presenting a client secret for a public client is legal (MUST ignore).
            if (client.Confidential
                && (string.IsNullOrEmpty(presentedSecret) || !SignedTokenHelper.ConstantTimeEquals(presentedSecret, client.Secret)))
                return TokenError(401, "invalid_client", "Client authentication failed.", basicChallenge: authorizationHeader != null);

            // Same resource rule as authorize: an absent value is fine, and anything else must be
            // this server's own resource.
            var resource = form["resource"];
            if (!string.IsNullOrWhiteSpace(resource) && !endpoints.IsOwnResource(resource!))
                return TokenError(400, "invalid_target", "The requested resource is not served by this authorization server.");

            // Both grant handlers receive the already authenticated client; a missing or unknown
            // grant_type is a 400.
            return form["grant_type"] switch
            {
                "authorization_code" => await RedeemCodeAsync(form, client, userAgent, settings),
                "refresh_token" => await RefreshAsync(form, client, userAgent, settings),
                _ => TokenError(400, "unsupported_grant_type", "Only authorization_code and refresh_token are supported.")
            };
        }

        /// <summary>
        /// redirect_uri must be present and must equal, ordinally, the one stored with the code.
        /// </summary>
        private async Task<TokenOutcome> RedeemCodeAsync(
            System.Collections.Specialized.NameValueCollection form, ResolvedClient client, string? userAgent, McpAccessSettings settings)
        {
            var code = form["code"];
            var verifier = form["code_verifier"];
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(verifier) || string.IsNullOrEmpty(form["redirect_uri"]))
                return TokenError(400, "invalid_request", "code, code_verifier and redirect_uri are required.");

            var now = DateTime.UtcNow;
            Guid? reusedGrantId = null;
            // The callback sets reusedGrantId when the store reports a grant id for a code it will
            // not redeem; a null record with that id set is handled as reuse.
            var record = await _store.RedeemCodeAsync(OAuthSecrets.Hash(code!), now, id => reusedGrantId = id);
            if (record == null)
            {
                // Reuse calls only AfterRevokedAsync here, not RevokeAsync with a reason as in the
                // mismatch branch. The response is the same invalid_grant either way, so the
                // caller cannot tell reuse from an unknown code.
                if (reusedGrantId.HasValue)
                {
                    // Code reuse is replay of a leaked code: the whole authorization is revoked (RFC 6749 §4.1.2).
                    _traceLog.Warn<OAuthService>($"[MCP OAuth] Authorization code reuse for grant {reusedGrantId.Value}; the grant was revoked.");
                    await _revocation.AfterRevokedAsync(reusedGrantId.Value);
                }
                return TokenError(400, "invalid_grant", "The authorization code is invalid, expired or already used.");
            }

            // Three checks on a found code: issuing client hash, exact redirect URI, and the PKCE
            // verifier against the stored challenge. Failing any one revokes the whole grant, not
            // just the code.
            if (!record.ClientIdHash.SequenceEqual(client.ClientIdHash)
                || !string.Equals(record.RedirectUri, form["redirect_uri"], StringComparison.Ordinal)
                || !Pkce.Verify(verifier!, record.CodeChallenge))
            {
                // Breaking PKCE against a stolen code revokes the grant.
                await _revocation.RevokeAsync(record.GrantId, "Authorization code presented with mismatching client, redirect or verifier");
                return TokenError(400, "invalid_grant", "The authorization code does not match this request.");
            }

            // The grant can be revoked between decision and redemption. The user policy is checked
            // too, but unlike RefreshAsync a denied user does not trigger revocation here.
            var grant = await _store.GetGrantAsync(record.GrantId);
            if (grant == null || !grant.IsActive)
                return TokenError(400, "invalid_grant", "The authorization was revoked.");
            if (McpUserAccessPolicy.GetDenialReason(grant.UserName, settings) != null)
                return TokenError(400, "invalid_grant", "The user is no longer allowed to connect.");

            // Access and refresh tokens share one issue time, with lifetimes from settings in
            // minutes and days; both records are inserted in one call.
            var access = NewToken(grant, client, "access", TimeSpan.FromMinutes(settings.AccessTokenLifetimeMinutes), userAgent, now);
            var refresh = NewToken(grant, client, "refresh", TimeSpan.FromDays(settings.RefreshTokenLifetimeDays), userAgent, now);
            await _store.InsertTokensAsync(new[] { access.Record, refresh.Record });
            return TokenSuccess(access, refresh, grant, settings);
        }

        /// <summary>
        /// The presented refresh value is hashed and looked up; the record must exist, be of kind
        /// "refresh" and belong to the same client hash.
        /// </summary>
        private async Task<TokenOutcome> RefreshAsync(
            System.Collections.Specialized.NameValueCollection form, ResolvedClient client, string? userAgent, McpAccessSettings settings)
        {
            var refreshValue = form["refresh_token"];
            if (string.IsNullOrEmpty(refreshValue))
                return TokenError(400, "invalid_request", "refresh_token is required.");

            var presentedHash = OAuthSecrets.Hash(refreshValue!);
            var current = await _store.GetTokenAsync(presentedHash);
            if (current == null || current.Kind != "refresh" || !current.ClientIdHash.SequenceEqual(client.ClientIdHash))
                return TokenError(400, "invalid_grant", "The refresh token is invalid.");

            // A revoked grant is refused. A user now denied by policy has the grant revoked with a
            // reason before the refusal.
            var grant = await _store.GetGrantAsync(current.GrantId);
            if (grant == null || !grant.IsActive)
                return TokenError(400, "invalid_grant", "The authorization was revoked.");
            var denied = McpUserAccessPolicy.GetDenialReason(grant.UserName, settings);
            if (denied != null)
            {
                await _revocation.RevokeAsync(grant.GrantId, "User no longer allowed");
                return TokenError(400, "invalid_grant", "The user is no longer allowed to connect.");
            }

            // New tokens are built before rotation but returned only if the store reports Rotated;
            // otherwise they are discarded.
            var now = DateTime.UtcNow;
            var access = NewToken(grant, client, "access", TimeSpan.FromMinutes(settings.AccessTokenLifetimeMinutes), userAgent, now);
            var refresh = NewToken(grant, client, "refresh", TimeSpan.FromDays(settings.RefreshTokenLifetimeDays), userAgent, now);

            // The store swaps the presented token for the new pair in one call. Reused is logged
            // and the grant goes through AfterRevokedAsync; any other outcome but Rotated is a
            // plain invalid_grant.
            var outcome = await _store.RotateRefreshTokenAsync(presentedHash, client.ClientIdHash, access.Record, refresh.Record, now);
            if (outcome == RefreshRotationOutcome.Reused)
            {
                _traceLog.Warn<OAuthService>($"[MCP OAuth] Refresh token reuse for grant {grant.GrantId} ({grant.ClientName}, {grant.UserName}); the grant was revoked.");
                await _revocation.AfterRevokedAsync(grant.GrantId);
                return TokenError(400, "invalid_grant", "The refresh token was already used; the authorization was revoked. Sign in again.");
            }
            if (outcome != RefreshRotationOutcome.Rotated)
                return TokenError(400, "invalid_grant", "The refresh token is invalid or expired.");

            return TokenSuccess(access, refresh, grant, settings);
        }

        // ------------------------------------------------------------------
        // /oauth/register (RFC 7591 dynamic client registration)
        // ------------------------------------------------------------------

        public async Task<TokenOutcome> RegisterAsync(JObject request, McpAccessSettings settings)
        {
            // Registration being off is checked before the budget, so a disabled server spends no
            // budget on it.
            if (!settings.DcrEnabled)
                return TokenError(400, "invalid_request", "Dynamic client registration is switched off on this server.");
            if (!TryAcquireAnonymousBudget(settings, "register"))
                return TokenError(429, "slow_down", "Too many registrations. Try again in a minute.");

            // The resolver validates and stores the metadata; a null client comes with an error
            // text that becomes the description.
            var (client, error) = await _clients.RegisterAsync(request, settings);
            if (client == null)
                return TokenError(400, "invalid_client_metadata", error!);

            // The reply always describes a public client: token_endpoint_auth_method is "none",
            // grant and response types are constant, and client_id_issued_at is the current Unix
            // time in seconds.
            return new TokenOutcome
            {
                StatusCode = 201,
                Body = new JObject
                {
                    ["client_id"] = client.ClientId,
                    ["client_id_issued_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["client_name"] = client.Name,
                    ["redirect_uris"] = new JArray(client.RedirectUris),
                    ["grant_types"] = new JArray("authorization_code", "refresh_token"),
                    ["response_types"] = new JArray("code"),
                    ["token_endpoint_auth_method"] = "none"
                }
            };
        }

        // ------------------------------------------------------------------
        // /oauth/revoke (RFC 7009)
        // ------------------------------------------------------------------

        public async Task<TokenOutcome> RevokeAsync(
            System.Collections.Specialized.NameValueCollection form, string? authorizationHeader, McpAccessSettings settings)
        {
            // Revocation shares the token endpoint's client authentication but has no per-client
            // limiter.
            if (!TryAcquireAnonymousBudget(settings, "revoke"))
                return TokenError(429, "slow_down", "Too many requests.");

            ReadClientCredentials(form, authorizationHeader, out var clientId, out var presentedSecret);

            // Validate the calling client as token endpoint does.
            var (client, _) = string.IsNullOrWhiteSpace(clientId)
                ? (null, null) : await _clients.ResolveAsync(clientId!, settings, allowFetch: false);
            // A blank id skips resolution and fails here; for a confidential client, a missing
            // secret is compared as an empty string.
            if (client == null || (client.Confidential && !SignedTokenHelper.ConstantTimeEquals(presentedSecret ?? string.Empty, client.Secret)))
                return TokenError(401, "invalid_client", "Client authentication failed.", basicChallenge: authorizationHeader != null);

            // Unknown tokens still answer 200. Only refresh tokens revoke their grant (RFC 7009 §2,
            // https://www.rfc-editor.org/rfc/rfc7009); revoking through an access token is not authority.
            var token = form["token"];
            // An empty or unknown token, or one issued to another client, still falls through to
            // 200 with an empty JSON body.
            if (!string.IsNullOrEmpty(token))
            {
                var record = await _store.GetTokenAsync(OAuthSecrets.Hash(token!));
                if (record != null && record.ClientIdHash.SequenceEqual(client.ClientIdHash))
                {
                    // A refresh token revokes its whole grant; an access token revokes only its
                    // own token record.
                    if (record.Kind == "refresh")
                        await _revocation.RevokeAsync(record.GrantId, "Revoked by the client");
                    else
                        await _store.RevokeTokenAsync(record.TokenHash);
                }
            }
            return new TokenOutcome { StatusCode = 200, Body = new JObject() };
        }

        /// <summary>
        /// Reads client_id and client_secret from the form, then replaces both when a Basic header
        /// decodes to id and secret. For example, the base64 of "my%20app:pw" yields id "my app"
        /// and secret "pw".
        /// </summary>
        private static void ReadClientCredentials(System.Collections.Specialized.NameValueCollection form, string? authorizationHeader, out string? clientId, out string? secret)
        {
            clientId = form["client_id"];
            secret = form["client_secret"];
            // Basic takes precedence over credentials in the body.
            if (!string.IsNullOrWhiteSpace(authorizationHeader) && authorizationHeader!.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Substring(6) skips "Basic "; the rest is trimmed, base64-decoded and read as
                    // UTF-8.
                    var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorizationHeader.Substring(6).Trim()));
                    var separator = decoded.IndexOf(':');
                    // separator > 0 requires a non-empty id before the first colon; with no colon,
                    // or a leading one, the body values stand. Both parts are percent-decoded.
                    if (separator > 0)
                    {
                        clientId = Uri.UnescapeDataString(decoded.Substring(0, separator));
                        secret = Uri.UnescapeDataString(decoded.Substring(separator + 1));
                    }
                }
                catch (FormatException)
                {
                    // Invalid base64 nulls the id while the body secret stays; with a null id both
                    // callers answer invalid_client.
                    clientId = null;
                }
            }
        }

        /// <summary>
        /// Creates one token: a random value for the response and a record holding only its hash,
        /// plus grant, kind, client hash, times and user agent. ExpiresAt is now plus lifetime,
        /// e.g. now plus 30 days for a 30-day refresh lifetime.
        /// </summary>
        private static IssuedToken NewToken(OAuthGrantRecord grant, ResolvedClient client, string kind, TimeSpan lifetime, string? userAgent, DateTime now)
        {
            var value = OAuthSecrets.NewToken();
            return new IssuedToken
            {
                Value = value,
                Lifetime = lifetime,
                Record = new OAuthTokenRecord
                {
                    TokenHash = OAuthSecrets.Hash(value),
                    GrantId = grant.GrantId,
                    Kind = kind,
                    ClientIdHash = client.ClientIdHash,
                    IssuedAt = now,
                    ExpiresAt = now.Add(lifetime),
                    UserAgent = userAgent
                }
            };
        }

        /// <summary>
        /// Pairs the plain value, which goes into the response, with the record to save and the
        /// lifetime used for expires_in.
        /// </summary>
        private sealed class IssuedToken
        {
            public string Value = null!;
            public OAuthTokenRecord Record = null!;
            public TimeSpan Lifetime;
        }

        /// <summary>
        /// expires_in is the access lifetime in whole seconds, e.g. 60 minutes gives 3600. scope
        /// echoes the grant's stored scopes, not what the client asked for.
        /// </summary>
        private static TokenOutcome TokenSuccess(IssuedToken access, IssuedToken refresh, OAuthGrantRecord grant, McpAccessSettings settings)
        {
            return new TokenOutcome
            {
                StatusCode = 200,
                Body = new JObject
                {
                    ["access_token"] = access.Value,
                    ["token_type"] = "Bearer",
                    ["expires_in"] = (int)access.Lifetime.TotalSeconds,
                    ["refresh_token"] = refresh.Value,
                    ["scope"] = grant.Scopes
                }
            };
        }

        /// <summary>
        /// The Basic challenge flag is kept only on 401 responses; other statuses drop it even when
        /// it is requested.
        /// </summary>
        private static TokenOutcome TokenError(int status, string error, string description, bool basicChallenge = false)
        {
            return new TokenOutcome
            {
                StatusCode = status,
                BasicChallenge = basicChallenge && status == 401,
                Body = new JObject { ["error"] = error, ["error_description"] = description }
            };
        }

        /// <summary>
        /// One counter per endpoint name, shared by all callers, e.g. key "global:token"; the
        /// per-minute limit is read from settings on each call.
        /// </summary>
        public static bool TryAcquireAnonymousBudget(McpAccessSettings settings, string endpoint)
        {
            return Limiter.TryAcquire("global:" + endpoint, settings.GlobalAnonymousRequestsPerMinute, TimeSpan.FromMinutes(1), out _);
        }

        /// <summary>
        /// Appends non-null parameters, percent-escaping keys and values, and uses "?" first unless
        /// the URI already contains one. Example: "cb?x=1" with code "abc" and null state gives
        /// "cb?x=1&amp;code=abc", while "cb" gives "cb?code=abc".
        /// </summary>
        public static string BuildRedirect(string redirectUri, IDictionary<string, string?> parameters)
        {
            var sb = new StringBuilder(redirectUri);
            var separator = redirectUri.Contains("?") ? "&" : "?";
            foreach (var pair in parameters)
            {
                if (pair.Value == null) continue;
                sb.Append(separator).Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value));
                separator = "&";
            }
            return sb.ToString();
        }
    }
}

/*
 * Supplies OAuth access tokens for Google API calls from one of two sources. The first signs a JWT
 * assertion from a service account key file and exchanges it at the key's token URI; the second
 * asks the Cloud metadata server. GetAccessTokenAsync keys its cache by credential kind, key file
 * path and the cleaned, sorted scope list, and returns a cached token while it still has more than
 * five minutes to run. Otherwise it takes a per-key semaphore, checks the cache again, and
 * requests a new token through one of the two paths. Both paths end in SendTokenRequestAsync,
 * which turns failures into GoogleCredentialException and counts expiry from the request time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Analytics.Google
{
    /// <summary>Obtains OAuth access tokens for Google APIs from a reference, caching them until shortly
    /// before expiry. Two sources are supported: a service account key file and the Google Cloud metadata
    /// server. Refresh requests are coordinated per credential and scope set, so a token is requested once
    /// even under concurrent calls.</summary>
    public class GoogleAccessTokenProvider : IGoogleAccessTokenProvider
    {
        private const string MetadataTokenUrl = "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/token";
        public const string AnalyticsReadonlyScope = "https://www.googleapis.com/auth/analytics.readonly";
        public const string WebmastersReadonlyScope = "https://www.googleapis.com/auth/webmasters.readonly";
        /// <summary>
        /// Tokens count as expired this long before their real expiry, so a token is not handed out
        /// just before it lapses.
        /// </summary>
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

        private readonly HttpClient _httpClient;
        private readonly Func<string, string> _readFile;
        /// <summary>
        /// The clock and file reader can be replaced through the constructor; by default they are
        /// DateTime.UtcNow and File.ReadAllText.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        private readonly ConcurrentDictionary<string, CachedToken> _tokens = new ConcurrentDictionary<string, CachedToken>();
        /// <summary>
        /// One semaphore per cache key; Clear leaves these in place, so one remains for each
        /// credential and scope set seen.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public GoogleAccessTokenProvider(HttpClient httpClient, Func<string, string> readFile = null, Func<DateTime> utcNow = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _readFile = readFile ?? File.ReadAllText;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>Returns a valid access token granting the given scopes for the credential.
        /// Tokens of different scope sets are cached separately.</summary>
        public async Task<string> GetAccessTokenAsync(GoogleCredentialReference credential, IReadOnlyList<string> scopes,
            CancellationToken cancellationToken)
        {
            if (credential == null) throw new ArgumentNullException(nameof(credential));
            // Blank scopes are dropped, duplicates removed and the rest sorted ordinally, so
            // ["b","a","a"] and ["a","b"] share a key ending in "a b".
            List<string> scopeList = (scopes ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
            string key = credential.Kind + "|" + credential.KeyFilePath + "|" + string.Join(" ", scopeList);

            // A fast path without locking returns a usable cached token straight away.
            if (_tokens.TryGetValue(key, out CachedToken cached) && cached.IsUsable(_utcNow()))
                return cached.AccessToken;

            // Only one refresh per key runs at a time, and callers for other keys are not blocked.
            SemaphoreSlim gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_tokens.TryGetValue(key, out cached) && cached.IsUsable(_utcNow()))
                    return cached.AccessToken; // another caller refreshed while we waited

                // Every kind other than MetadataServer is treated as a service account key file.
                CachedToken fresh = credential.Kind == GoogleCredentialKind.MetadataServer
                    ? await RequestMetadataTokenAsync(scopeList, cancellationToken).ConfigureAwait(false)
                    : await RequestServiceAccountTokenAsync(credential, scopeList, cancellationToken).ConfigureAwait(false);
                // A token is stored only on success; if a request throws, the old entry stays and
                // the finally block still releases the gate.
                _tokens[key] = fresh;
                return fresh.AccessToken;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Drops cached tokens so the next calls request new ones, while the semaphores remain.
        /// </summary>
        public void Clear() => _tokens.Clear();

        private async Task<CachedToken> RequestServiceAccountTokenAsync(GoogleCredentialReference credential,
            IReadOnlyList<string> scopes, CancellationToken cancellationToken)
        {
            string json;
            // Any failure to read the file becomes a GoogleCredentialException that names the
            // exception type.
            try { json = _readFile(credential.KeyFilePath); }
            catch (Exception ex) { throw new GoogleCredentialException("The Google key file could not be read (" + ex.GetType().Name + "): " + ex.Message); }
            GoogleServiceAccountKey key = GoogleServiceAccountKey.Parse(json);

            // The same instant feeds the assertion and the expiry base, so expiry counts from
            // before the request is sent.
            DateTime now = _utcNow();
            string assertion = key.CreateAssertion(scopes, now);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, key.TokenUri))
            {
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer"),
                    new KeyValuePair<string, string>("assertion", assertion)
                });
                return await SendTokenRequestAsync(request, now, "Google token endpoint", cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<CachedToken> RequestMetadataTokenAsync(IReadOnlyList<string> scopes, CancellationToken cancellationToken)
        {
            // Scopes are joined with commas and escaped into the query string; with no scopes the
            // URL has no query.
            string url = MetadataTokenUrl
                         + (scopes.Count > 0 ? "?scopes=" + Uri.EscapeDataString(string.Join(",", scopes)) : "");
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The metadata server requires this header on token requests.
                request.Headers.Add("Metadata-Flavor", "Google");
                return await SendTokenRequestAsync(request, _utcNow(), "Google Cloud metadata server", cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<CachedToken> SendTokenRequestAsync(HttpRequestMessage request, DateTime requestedAt,
            string source, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try { response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false); }
            catch (HttpRequestException ex) { throw new GoogleCredentialException($"The {source} could not be reached: " + ex.Message); }

            using (response)
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject parsed = null;
                // A body that is not JSON leaves parsed null, so the error text falls back to the
                // raw body.
                try { parsed = JObject.Parse(body); } catch { /* non-JSON body */ }
                if (!response.IsSuccessStatusCode || parsed?.Value<string>("access_token") == null)
                {
                    // The error message prefers error_description, then error, then the first 300
                    // characters of the body.
                    string description = (parsed?.Value<string>("error_description")) ?? parsed?.Value<string>("error") ?? Truncate(body, 300);
                    throw new GoogleCredentialException($"The {source} refused the credential ({(int)response.StatusCode}): {description}");
                }
                // Without expires_in the token is assumed to last 3600 seconds. A token requested
                // at 12:00:00 with 3600 expires at 13:00:00 and, given the margin, stops being
                // reused at 12:55:00.
                int expiresIn = parsed.Value<int?>("expires_in") ?? 3600;
                return new CachedToken(parsed.Value<string>("access_token"), requestedAt.AddSeconds(expiresIn));
            }
        }

        private static string Truncate(string value, int length) => !string.IsNullOrEmpty(value) && value.Length > length ? value.Substring(0, length) : value;

        private sealed class CachedToken
        {
            public CachedToken(string accessToken, DateTime expiresUtc) { AccessToken = accessToken; ExpiresUtc = expiresUtc; }
            public string AccessToken { get; }
            public DateTime ExpiresUtc { get; }
            /// <summary>
            /// A token is usable only strictly before its expiry minus the margin.
            /// </summary>
            public bool IsUsable(DateTime utcNow) => utcNow < ExpiresUtc - RefreshMargin;
        }
    }

    /// <summary>A Google API call failed with a known HTTP status (quota exhaustion, insufficient
    /// permission, unknown property, ...).</summary>
    public class GoogleApiException : Exception
    {
        public GoogleApiException(int statusCode, string status, string message) : base(message)
        {
            StatusCode = statusCode;
            Status = status;
        }

        public int StatusCode { get; }
        public string Status { get; }
        /// <summary>
        /// A quota failure is recognised by HTTP 429 or by the status text RESOURCE_EXHAUSTED,
        /// compared without regard to case.
        /// </summary>
        public bool IsQuota => StatusCode == 429 || string.Equals(Status, "RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Both 401 and 403 count as permission failures.
        /// </summary>
        public bool IsPermission => StatusCode == 403 || StatusCode == 401;
    }
}

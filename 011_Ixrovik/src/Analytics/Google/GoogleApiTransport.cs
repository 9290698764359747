/*
 * Carries each Google API call through four steps: it fetches a bearer token for the credential
 * and scopes, waits on a semaphore kept per key so calls sharing a key run one at a time, sends
 * the request, and parses the JSON answer. A refused call or a non-JSON body becomes a
 * GoogleApiException. The semaphores live in a dictionary owned by the transport, one per key, for
 * its whole lifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Analytics.Google
{
    /// <summary>Sends authorized JSON requests to Google APIs. Calls sharing a key (one GA4 property, one
    /// Search Console site) go one at a time; a refused call becomes a <see cref="GoogleApiException"/>
    /// carrying Google's status and message.</summary>
    public class GoogleApiTransport
    {
        private readonly HttpClient _httpClient;
        private readonly IGoogleAccessTokenProvider _tokens;
        /// <summary>
        /// Each key gets a semaphore of count 1, which is what makes calls on the same key take
        /// turns.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public GoogleApiTransport(HttpClient httpClient, IGoogleAccessTokenProvider tokens)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        }

        /// <summary>Posts the body as JSON with a bearer token for the scopes and returns the parsed answer.</summary>
        public Task<JObject> PostJsonAsync(string url, JObject body, string key, GoogleCredentialReference credential,
            IReadOnlyList<string> scopes, CancellationToken cancellationToken)
            => SendJsonAsync(HttpMethod.Post, url, body ?? new JObject(), key, credential, scopes, cancellationToken);

        /// <summary>Reads a resource with a bearer token for the scopes and returns the parsed answer.</summary>
        public Task<JObject> GetJsonAsync(string url, string key, GoogleCredentialReference credential,
            IReadOnlyList<string> scopes, CancellationToken cancellationToken)
            => SendJsonAsync(HttpMethod.Get, url, null, key, credential, scopes, cancellationToken);

        private async Task<JObject> SendJsonAsync(HttpMethod method, string url, JObject body, string key, GoogleCredentialReference credential,
            IReadOnlyList<string> scopes, CancellationToken cancellationToken)
        {
            // The token is obtained before the gate is taken, so token requests for calls on the
            // same key are not made to wait behind one another.
            string token = await _tokens.GetAccessTokenAsync(credential, scopes, cancellationToken).ConfigureAwait(false);
            // A null key maps to "", so all keyless calls share one gate. GetOrAdd can build a
            // spare semaphore in a race, but every caller receives the single stored one.
            SemaphoreSlim gate = _locks.GetOrAdd(key ?? "", _ => new SemaphoreSlim(1, 1));
            // A cancellation while waiting throws before the try, so Release is never called for a
            // gate that was not entered.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(method, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (body != null)
                        request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        JObject parsed = null;
                        // An empty body becomes an empty object, so a successful call without
                        // content returns {}. A non-JSON body leaves parsed null and is treated as
                        // an error even under a 2xx status.
                        try { parsed = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); } catch { /* non-JSON body */ }
                        if (!response.IsSuccessStatusCode || parsed == null)
                        {
                            // Google errors read {"error":{"code":403,"message":"...","status":"PERMISSION_DENIED"}}.
                            JObject error = parsed?["error"] as JObject;
                            // Google's own message is preferred; failing that, the raw text cut to
                            // 300 characters is used. The status string comes from error.status
                            // and is null when absent.
                            string message = error?.Value<string>("message") ?? (text != null && text.Length > 300 ? text.Substring(0, 300) : text);
                            throw new GoogleApiException((int)response.StatusCode, error?.Value<string>("status"), message);
                        }
                        return parsed;
                    }
                }
            }
            finally
            {
                // Releasing in finally frees the key for the next caller even when the call throws
                // GoogleApiException or fails on the network.
                gate.Release();
            }
        }
    }
}

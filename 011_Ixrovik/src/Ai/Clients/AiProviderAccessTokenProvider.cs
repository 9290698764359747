/*
 * Supplies the bearer token for AI provider requests. GetAccessTokenAsync hands back the
 * configured API key when it is not blank. Otherwise it checks that all four OAuth settings are
 * present. It then serves the cached token or posts a client-credentials form to the auth URL.
 * _oauthToken and _tokenExpiryUtc form a per-instance cache that only the fetch path writes,
 * inside the one-slot semaphore, while readers check it without the lock. GetAccessToken blocks on
 * the same async path.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik;

namespace Ixrovik.Ai.Clients
{
	/// <summary>
	/// Resolves the bearer token used by completion and vision providers.
	/// </summary>
	/// <remarks>
	/// A configured API key always wins. OAuth client-credentials are used only when no API key
	/// exists and the complete OAuth contract is present. The token is cached per provider and
	/// renewed five minutes before its reported expiry.
	/// </remarks>
	public class AiProviderAccessTokenProvider
	{
		private readonly string _apiKey;
		private readonly string _clientId;
		private readonly string _clientSecret;
		private readonly string _authUrl;
		private readonly string _scope;
		private readonly ITraceLog _traceLog;
		/// <summary>
		/// One slot, so at most one token request per instance is in flight at a time.
		/// </summary>
		private readonly SemaphoreSlim _refreshLock = new(1, 1);

		/// <summary>
		/// Cached token and its expiry on the UTC clock. Both stay unset while an API key is
		/// configured.
		/// </summary>
		private string _oauthToken;
		private DateTime _tokenExpiryUtc;

		/// <summary>
		/// Uses the same whitespace test as GetAccessTokenAsync, so it reports true exactly when
		/// the key would be returned.
		/// </summary>
		public bool UsesApiKey => !string.IsNullOrWhiteSpace(_apiKey);

		public AiProviderAccessTokenProvider(string apiKey, string clientId, string clientSecret, string authUrl, string scope, ITraceLog traceLog)
		{
			_apiKey = apiKey;
			_clientId = clientId;
			_clientSecret = clientSecret;
			_authUrl = authUrl;
			_scope = scope;
			_traceLog = traceLog;
		}

		/// <summary>
		/// Synchronous facade for existing non-async callers.
		/// </summary>
		public string GetAccessToken() => GetAccessTokenAsync().GetAwaiter().GetResult();

		/// <summary>
		/// Returns a usable bearer token.
		/// </summary>
		public virtual async Task<string> GetAccessTokenAsync()
		{
			if (!string.IsNullOrWhiteSpace(_apiKey))
				return _apiKey;

			// Throws InvalidOperationException before any cache read or network call when any of
			// the four settings is blank.
			EnsureCompleteOAuthConfiguration();
			if (HasUsableCachedToken())
				return _oauthToken;

			// Double-checked: callers queued here while another fetch runs find its token on the
			// re-check below and skip a second request.
			await _refreshLock.WaitAsync().ConfigureAwait(false);
			try
			{
				if (HasUsableCachedToken())
					return _oauthToken;

				var token = await FetchOAuthTokenAsync().ConfigureAwait(false);
				_oauthToken = token.AccessToken;
				// Expiry is measured from the local clock at receipt, so network latency only
				// makes the token look to expire sooner.
				_tokenExpiryUtc = DateTime.UtcNow.AddSeconds(token.ExpiresInSeconds);
				_traceLog?.Info<AiProviderAccessTokenProvider>($"Fetched OAuth token for client '{_clientId}'. Valid until {_tokenExpiryUtc:O}.");
				return _oauthToken;
			}
			finally
			{
				_refreshLock.Release();
			}
		}

		protected virtual HttpClient CreateHttpClient() => new();

		/// <summary>
		/// Five-minute margin: a token with expires_in 3600 is reused for about 55 minutes. A
		/// lifetime of 300 seconds or less is never reused and is fetched on every call.
		/// </summary>
		private bool HasUsableCachedToken() =>
			!string.IsNullOrWhiteSpace(_oauthToken) && DateTime.UtcNow < _tokenExpiryUtc.AddMinutes(-5);

		private void EnsureCompleteOAuthConfiguration()
		{
			if (!string.IsNullOrWhiteSpace(_clientId)
				&& !string.IsNullOrWhiteSpace(_clientSecret)
				&& !string.IsNullOrWhiteSpace(_authUrl)
				&& !string.IsNullOrWhiteSpace(_scope))
				return;

			throw new InvalidOperationException("An API key or complete OAuth client credentials (Client ID, Client Secret, Auth URL, and Scope) are required.");
		}

		private async Task<OAuthToken> FetchOAuthTokenAsync()
		{
			// A client is created per fetch and disposed with it. Subclasses can override
			// CreateHttpClient to supply their own.
			using var client = CreateHttpClient();
			using var content = new FormUrlEncodedContent(new[]
			{
				new KeyValuePair<string, string>("grant_type", "client_credentials"),
				new KeyValuePair<string, string>("client_id", _clientId),
				new KeyValuePair<string, string>("client_secret", _clientSecret),
				new KeyValuePair<string, string>("scope", _scope)
			});
			using var request = new HttpRequestMessage(HttpMethod.Post, _authUrl);
			client.Timeout = TimeSpan.FromSeconds(15);
			request.Content = content;

			HttpResponseMessage response;
			try
			{
				response = await client.SendAsync(request).ConfigureAwait(false);
			}
			catch (TaskCanceledException exception) when (!exception.CancellationToken.IsCancellationRequested)
			{
				// With no cancellation token passed, a cancelled send means HttpClient.Timeout
				// elapsed, so it is reported as a TimeoutException.
				throw new TimeoutException("The OAuth token request timed out. Please try again later.", exception);
			}
			catch (HttpRequestException exception)
			{
				// Transport failures such as DNS or connection errors are wrapped so callers see
				// one exception type for them.
				throw new ApplicationException("An error occurred while requesting an OAuth access token.", exception);
			}

			using (response)
			{
				// The body is read before the status check so a failure response can be written to
				// the error log.
				var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				if (!response.IsSuccessStatusCode)
				{
					_traceLog?.Error<AiProviderAccessTokenProvider>($"Failed to fetch OAuth token for client '{_clientId}': {response.StatusCode} - {body}");
					throw new InvalidOperationException($"Unable to fetch OAuth access token: {response.StatusCode}.");
				}

				// A body that is not a JSON object makes JObject.Parse throw, and that exception
				// passes through unwrapped.
				var json = JObject.Parse(body);
				var accessToken = json["access_token"]?.ToString();
				if (string.IsNullOrWhiteSpace(accessToken))
					throw new InvalidOperationException("OAuth token response did not contain an access_token.");

				// A missing or null expires_in defaults to 3600 seconds. Zero or negative values
				// are raised to 1, which expires at once under the five-minute margin.
				var expiresIn = json["expires_in"]?.Value<int?>() ?? 3600;
				return new OAuthToken(accessToken, Math.Max(expiresIn, 1));
			}
		}

		private sealed class OAuthToken
		{
			public OAuthToken(string accessToken, int expiresInSeconds)
			{
				AccessToken = accessToken;
				ExpiresInSeconds = expiresInSeconds;
			}

			public string AccessToken { get; }
			public int ExpiresInSeconds { get; }
		}
	}
}

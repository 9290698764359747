/*
 * Works out the credentials an AI provider call should use from a provider's settings entry, in a
 * fixed order: a plain API key from settings, then a complete OAuth set from settings, then a
 * named connection string, and finally an empty result marked "None". Connection strings are split
 * into semicolon-separated key=value pairs, and each field accepts several alias keys. A
 * connection string that turns on application default credentials triggers a live token fetch.
 * That fetch tries a credentials file named by an environment variable, then the per-user gcloud
 * file, then the cloud metadata server. Each outcome is traced with its source label only.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Ixrovik.Hosting;
using Ixrovik;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Its only field is the trace log, so it caches nothing. Every call re-reads settings, and the
	/// ADC path requests a fresh token over HTTP each time.
	/// </summary>
	public class AiProviderSecretResolver : IAiProviderSecretResolver
	{
		/// <summary>
		/// May be null; every use goes through ?. so logging is simply skipped.
		/// </summary>
		private readonly ITraceLog _traceLog;
		/// <summary>
		/// Sent as the scope when a refresh token is exchanged; RefreshGoogleAccessToken is the
		/// only user.
		/// </summary>
		private const string CloudPlatformScope = "https://www.googleapis.com/auth/cloud-platform";
		private const string MetadataServerTokenUrl = "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/token";
		private const string GoogleTokenUrl = "https://oauth2.googleapis.com/token";

		public AiProviderSecretResolver(ITraceLog traceLog)
		{
			_traceLog = traceLog;
		}



		public AiProviderCredentials Resolve(AiProviderConfig providerConfig)
		{
			// A null config gives an empty credentials object, and no trace line is written
			// because ResolveCore is never reached.
			if (providerConfig == null)
			{
				return new AiProviderCredentials();
			}

			// A null ApiBaseUrl becomes an empty string, so BaseUrl on the result is not null on
			// this path.
			return ResolveCore(
				providerConfig.Name,
				providerConfig.ApiBaseUrl ?? string.Empty,
				providerConfig.ApiKey,
				providerConfig.ClientId,
				providerConfig.ClientSecret,
				providerConfig.AuthUrl,
				providerConfig.Scope,
				providerConfig.ConnectionStringName);
		}

		private AiProviderCredentials ResolveCore(
			string providerName,
			string baseUrl,
			string settingsApiKey,
			string clientId,
			string clientSecret,
			string authUrl,
			string scope,
			string configuredConnectionStringName)
		{
			// 1) settings.config plain value
			if (!string.IsNullOrWhiteSpace(settingsApiKey))
			{
				// The OAuth fields are copied along even though the key wins; Source tells the
				// caller which path was taken.
				var creds = new AiProviderCredentials
				{
					ApiKey = settingsApiKey,
					BaseUrl = baseUrl,
					ClientId = clientId,
					ClientSecret = clientSecret,
					AuthUrl = authUrl,
					Scope = scope,
					UseApplicationDefaultCredentials = false,
					ConnectionStringName = configuredConnectionStringName,
					Source = "Settings.ApiKey"
				};
				LogResolvedSource(providerName, creds.Source);
				return creds;
			}

			// 2) settings.config OAuth
			if (HasOAuth(clientId, clientSecret, authUrl, scope))
			{
				// Reached only when all four OAuth values are non-blank. A partial set, such as a
				// client id and secret without a scope, falls through to the connection string.
				var creds = new AiProviderCredentials
				{
					ApiKey = null,
					BaseUrl = baseUrl,
					ClientId = clientId,
					ClientSecret = clientSecret,
					AuthUrl = authUrl,
					Scope = scope,
					UseApplicationDefaultCredentials = false,
					ConnectionStringName = configuredConnectionStringName,
					Source = "Settings.OAuth"
				};
				LogResolvedSource(providerName, creds.Source);
				return creds;
			}

			// 3) connectionStrings.config
			var connectionResolved = ResolveFromConnectionStringName(configuredConnectionStringName, baseUrl);
			if (connectionResolved != null)
			{
				LogResolvedSource(providerName, connectionResolved.Source);
				return connectionResolved;
			}

			// Finding no credentials is not an error here; the caller gets Source "None" and
			// decides what to do.
			var none = new AiProviderCredentials
			{
				ApiKey = null,
				BaseUrl = baseUrl,
				ClientId = clientId,
				ClientSecret = clientSecret,
				AuthUrl = authUrl,
				Scope = scope,
				UseApplicationDefaultCredentials = false,
				ConnectionStringName = configuredConnectionStringName,
				Source = "None"
			};
			LogResolvedSource(providerName, none.Source);
			return none;
		}



		/// <summary>
		/// Only checks that the named entry exists with non-blank text. It does not parse the
		/// entry, so one with no usable auth still counts as configured.
		/// </summary>
		public bool IsConnectionStringConfigured(string connectionStringName)
		{
			if (string.IsNullOrWhiteSpace(connectionStringName))
			{
				return false;
			}

			return !string.IsNullOrWhiteSpace(HostSettings.GetConnectionString(connectionStringName));
		}

		/// <summary>
		/// Returns the parsed entry as-is, with Source "ConnectionStrings.config". It fetches no
		/// ADC token and keeps every parsed field, unlike ResolveFromConnectionStringName.
		/// </summary>
		public AiProviderCredentials ParseConnectionString(string connectionStringName)
		{
			return ResolveFromConnectionStrings(connectionStringName);
		}

		/// <summary>
		/// Turns a parsed entry into final credentials by precedence: ADC flag, then API key, then
		/// a full OAuth set. Example: an entry with both ApiKey and UseADC=true takes the ADC
		/// branch, and the key is ignored.
		/// </summary>
		public AiProviderCredentials ResolveFromConnectionStringName(string connectionStringName, string fallbackBaseUrl)
		{
			var raw = ResolveFromConnectionStrings(connectionStringName);
			if (raw == null)
			{
				return null;
			}

			// The connection string's own BaseUrl wins; the settings base URL is used only when
			// the entry's value is blank.
			var effectiveBaseUrl = !string.IsNullOrWhiteSpace(raw.BaseUrl) ? raw.BaseUrl : fallbackBaseUrl;

			if (raw.UseApplicationDefaultCredentials)
			{
				// Throws InvalidOperationException when no ADC source yields a token, and that
				// propagates out of Resolve.
				var adcToken = ResolveApplicationDefaultCredentialsAccessToken();
				return new AiProviderCredentials
				{
					ApiKey = adcToken,
					BaseUrl = effectiveBaseUrl,
					ClientId = null,
					ClientSecret = null,
					AuthUrl = null,
					Scope = null,
					UseApplicationDefaultCredentials = true,
					ConnectionStringName = connectionStringName,
					Source = "ApplicationDefaultCredentials"
				};
			}

			if (!string.IsNullOrWhiteSpace(raw.ApiKey))
			{
				// WorkspaceId is carried over only on this API-key branch.
				return new AiProviderCredentials
				{
					ApiKey = raw.ApiKey,
					WorkspaceId = raw.WorkspaceId,
					BaseUrl = effectiveBaseUrl,
					ClientId = null,
					ClientSecret = null,
					AuthUrl = null,
					Scope = null,
					UseApplicationDefaultCredentials = false,
					ConnectionStringName = connectionStringName,
					Source = "ConnectionStrings.ApiKey"
				};
			}

			if (HasOAuth(raw.ClientId, raw.ClientSecret, raw.AuthUrl, raw.Scope))
			{
				return new AiProviderCredentials
				{
					ApiKey = null,
					BaseUrl = effectiveBaseUrl,
					ClientId = raw.ClientId,
					ClientSecret = raw.ClientSecret,
					AuthUrl = raw.AuthUrl,
					Scope = raw.Scope,
					UseApplicationDefaultCredentials = false,
					ConnectionStringName = connectionStringName,
					Source = "ConnectionStrings.OAuth"
				};
			}

			return null;
		}

		private AiProviderCredentials ResolveFromConnectionStrings(string configuredConnectionStringName)
		{
			if (string.IsNullOrWhiteSpace(configuredConnectionStringName))
			{
				return null;
			}

			// A missing or blank entry ends the connection-string path with null.
			var raw = HostSettings.GetConnectionString(configuredConnectionStringName);
			if (string.IsNullOrWhiteSpace(raw))
			{
				return null;
			}

			var parsed = ParseRawConnectionString(raw);
				// Entries with no API key, no ADC flag and no complete OAuth set are treated as
				// absent.
				if (!HasAnyAuth(parsed))
				{
					return null;
				}

				parsed.ConnectionStringName = configuredConnectionStringName;
				parsed.Source = "ConnectionStrings.config";
				return parsed;
		}

		private AiProviderCredentials ParseRawConnectionString(string raw)
		{
			// Text with no "=" at all, such as a bare key, is not read as a key. It yields empty
			// credentials, which HasAnyAuth then rejects.
			if (!raw.Contains("="))
			{
				return new AiProviderCredentials();
			}

				// Keys match case-insensitively, so "apikey" hits the "ApiKey" alias, and a
				// repeated key keeps its last value.
				var dict = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
				// Because the split is on ";", a value cannot itself contain a semicolon.
				var segments = raw.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);

			foreach (var segment in segments)
			{
				var idx = segment.IndexOf('=');
				// Skips segments with no "=", with "=" first (empty key) or with "=" last (empty
				// value). Only the first "=" splits, so "Key=ab==" gives the value "ab==".
				if (idx <= 0 || idx >= segment.Length - 1)
				{
					continue;
				}

				var key = segment.Substring(0, idx).Trim();
				var value = segment.Substring(idx + 1).Trim();
				if (!string.IsNullOrEmpty(key))
				{
					dict[key] = value;
				}
			}

				// Each field takes the first alias in the listed order that has a non-blank value.
				// For example, with both "Key" and "ApiKey" present, "ApiKey" wins.
				string apiKey = GetFirst(dict, "ApiKey", "API Key", "api_key", "Key", "Secret");
				string baseUrl = GetFirst(dict, "BaseUrl", "API Base Url", "ApiBaseUrl", "Endpoint", "Url");
				string clientId = GetFirst(dict, "ClientId", "Client ID", "client_id");
				string clientSecret = GetFirst(dict, "ClientSecret", "Client Secret", "client_secret");
				string authUrl = GetFirst(dict, "AuthUrl", "Auth URL", "auth_url", "TokenUrl", "Token URL");
				string scope = GetFirst(dict, "Scope", "scope");
				string workspaceId = GetFirst(dict, "WorkspaceId", "Workspace Id", "anthropic-workspace-id");
				// Only text that bool.TryParse reads as true turns ADC on; "1" or "yes" leave it
				// off.
				bool useAdc = TryParseBool(GetFirst(dict, "UseApplicationDefaultCredentials", "UseADC", "ApplicationDefaultCredentials"));

			return new AiProviderCredentials
			{
				ApiKey = apiKey,
				BaseUrl = baseUrl,
				ClientId = clientId,
				ClientSecret = clientSecret,
				AuthUrl = authUrl,
				Scope = scope,
				WorkspaceId = workspaceId,
				UseApplicationDefaultCredentials = useAdc
			};
		}

		/// <summary>
		/// Same four-field OAuth rule as HasOAuth, with a non-blank API key or the ADC flag
		/// accepted as alternatives.
		/// </summary>
		private static bool HasAnyAuth(AiProviderCredentials credentials)
		{
			if (credentials == null)
			{
				return false;
			}

			if (!string.IsNullOrWhiteSpace(credentials.ApiKey))
			{
				return true;
			}

			if (credentials.UseApplicationDefaultCredentials)
			{
				return true;
			}

			return !string.IsNullOrWhiteSpace(credentials.ClientId)
				&& !string.IsNullOrWhiteSpace(credentials.ClientSecret)
				&& !string.IsNullOrWhiteSpace(credentials.AuthUrl)
				&& !string.IsNullOrWhiteSpace(credentials.Scope);
		}

		private static bool HasOAuth(string clientId, string clientSecret, string authUrl, string scope)
		{
			return !string.IsNullOrWhiteSpace(clientId)
				&& !string.IsNullOrWhiteSpace(clientSecret)
				&& !string.IsNullOrWhiteSpace(authUrl)
				&& !string.IsNullOrWhiteSpace(scope);
		}

		/// <summary>
		/// The message holds only the provider name and the source label, never the credential
		/// values.
		/// </summary>
		private void LogResolvedSource(string providerName, string source)
		{
			_traceLog?.IfTracing<AiProviderSecretResolver>(log => log.Debug($"Provider '{providerName}' credentials resolved from '{source}'."));
		}



		/// <summary>
		/// Returns the first non-blank token from three sources in order: the file named by
		/// GOOGLE_APPLICATION_CREDENTIALS, the per-user well-known file, then the metadata server.
		/// </summary>
		private string ResolveApplicationDefaultCredentialsAccessToken()
		{
			var credentialsPath = GetConfiguredApplicationDefaultCredentialsPath();
			var fileToken = TryResolveAccessTokenFromApplicationDefaultCredentialsFile(credentialsPath);
			if (!string.IsNullOrWhiteSpace(fileToken))
			{
				return fileToken;
			}

			var wellKnownCredentialsPath = GetWellKnownApplicationDefaultCredentialsPath();
			var wellKnownFileToken = TryResolveAccessTokenFromApplicationDefaultCredentialsFile(wellKnownCredentialsPath);
			if (!string.IsNullOrWhiteSpace(wellKnownFileToken))
			{
				return wellKnownFileToken;
			}

			var metadataToken = TryResolveAccessTokenFromMetadataServer();
			if (!string.IsNullOrWhiteSpace(metadataToken))
			{
				return metadataToken;
			}

			throw new System.InvalidOperationException(
				"Application Default Credentials are not available. Supported no-package ADC sources are the gcloud application_default_credentials.json file and the Google metadata server.");
		}

		private string TryResolveAccessTokenFromApplicationDefaultCredentialsFile(string credentialsPath)
		{
			// A blank path or a missing file is a quiet miss with no warning, so the next source
			// is tried.
			if (string.IsNullOrWhiteSpace(credentialsPath) || !System.IO.File.Exists(credentialsPath))
			{
				return null;
			}

			try
			{
				var json = System.IO.File.ReadAllText(credentialsPath);
				var credential = JObject.Parse(json);
				var type = credential["type"]?.ToString();
				// Only authorized_user files are handled, because they can be exchanged with a
				// plain refresh-token POST; any other type is logged and skipped.
				if (!string.Equals(type, "authorized_user", System.StringComparison.OrdinalIgnoreCase))
				{
					_traceLog?.Warn<AiProviderSecretResolver>($"ADC file '{credentialsPath}' uses unsupported credential type '{type}'. Supported without extra packages: authorized_user.");
					return null;
				}

				var clientId = credential["client_id"]?.ToString();
				var clientSecret = credential["client_secret"]?.ToString();
				var refreshToken = credential["refresh_token"]?.ToString();
				if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret) || string.IsNullOrWhiteSpace(refreshToken))
				{
					_traceLog?.Warn<AiProviderSecretResolver>($"ADC file '{credentialsPath}' is missing refresh-token fields.");
					return null;
				}

				// RefreshGoogleAccessToken throws on failure; the catch below turns that into a
				// warning and a null so the caller moves on to the next source.
				return RefreshGoogleAccessToken(clientId, clientSecret, refreshToken);
			}
			catch (System.Exception ex)
			{
				_traceLog?.Warn<AiProviderSecretResolver>($"Failed to read ADC file '{credentialsPath}': " + ex.Message);
				return null;
			}
		}

		private string TryResolveAccessTokenFromMetadataServer()
		{
			try
			{
				using (var client = new System.Net.Http.HttpClient())
				using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, MetadataServerTokenUrl))
				{
					// The short timeout bounds the wait when no metadata server answers. This is
					// the last source, so a null here leads to the exception in the caller.
					client.Timeout = System.TimeSpan.FromSeconds(3);
					// The metadata server requires this header on token requests.
					request.Headers.TryAddWithoutValidation("Metadata-Flavor", "Google");
					var response = client.SendAsync(request).GetAwaiter().GetResult();
					// A non-success status returns null with no log line, unlike exceptions, which
					// are logged at debug level.
					if (!response.IsSuccessStatusCode)
					{
						return null;
					}

					var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					var token = JObject.Parse(content)["access_token"]?.ToString();
					return token;
				}
			}
			catch (System.Exception ex)
			{
				_traceLog?.Debug<AiProviderSecretResolver>("Google metadata server token lookup failed: " + ex.Message);
				return null;
			}
		}

		private string RefreshGoogleAccessToken(string clientId, string clientSecret, string refreshToken)
		{
			// Standard refresh-token grant posted as form data. The scope sent is always the fixed
			// cloud-platform constant, never the provider's configured scope.
			using (var client = new System.Net.Http.HttpClient())
			using (var content = new System.Net.Http.FormUrlEncodedContent(new[]
			{
				new System.Collections.Generic.KeyValuePair<string, string>("client_id", clientId),
				new System.Collections.Generic.KeyValuePair<string, string>("client_secret", clientSecret),
				new System.Collections.Generic.KeyValuePair<string, string>("refresh_token", refreshToken),
				new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "refresh_token"),
				new System.Collections.Generic.KeyValuePair<string, string>("scope", CloudPlatformScope)
			}))
			{
				client.Timeout = System.TimeSpan.FromSeconds(10);
				var response = client.PostAsync(GoogleTokenUrl, content).GetAwaiter().GetResult();
				var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				// The response body goes into the exception message so the endpoint's error text
				// is kept.
				if (!response.IsSuccessStatusCode)
				{
					throw new System.InvalidOperationException($"Google token refresh failed: {response.StatusCode} - {responseText}");
				}

				var token = JObject.Parse(responseText)["access_token"]?.ToString();
				if (string.IsNullOrWhiteSpace(token))
				{
					throw new System.InvalidOperationException("Google token refresh did not return an access_token.");
				}

				return token;
			}
		}

		private static string GetConfiguredApplicationDefaultCredentialsPath()
		{
			// A blank value counts as unset.
			var path = System.Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS");
			return !string.IsNullOrWhiteSpace(path) ? path : null;
		}

		private static string GetWellKnownApplicationDefaultCredentialsPath()
		{
			// HOME is consulted only when the ApplicationData folder path comes back blank.
			var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			if (!string.IsNullOrWhiteSpace(appData))
			{
				return System.IO.Path.Combine(appData, "gcloud", "application_default_credentials.json");
			}

			var home = System.Environment.GetEnvironmentVariable("HOME");
			if (!string.IsNullOrWhiteSpace(home))
			{
				return System.IO.Path.Combine(home, ".config", "gcloud", "application_default_credentials.json");
			}

			return null;
		}

		private static bool TryParseBool(string value)
		{
			// Blank or unparseable text counts as false.
			return !string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out var parsed) && parsed;
		}

		/// <summary>
		/// Returns null when no alias has a non-blank value.
		/// </summary>
		private static string GetFirst(System.Collections.Generic.Dictionary<string, string> dict, params string[] keys)
		{
			foreach (var key in keys)
			{
				if (dict.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
				{
					return value;
				}
			}

			return null;
		}
	}
}

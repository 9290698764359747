/*
 * Turns a Sitecore provider item into AiProviderCredentials by trying sources in a fixed order: an
 * API key on the item, a complete OAuth field set on the item, a named application connection
 * string, and finally a "None" result. A connection string is split into key/value pairs, and each
 * setting accepts several alias keys. It may ask for Application Default Credentials, in which
 * case an access token is fetched during Resolve from a credentials file or the metadata server
 * and returned in ApiKey. Every non-null result carries a Source label that is logged when tracing
 * is on, and all HTTP calls block the caller.
 */
using System.Configuration;
using System.IO;
using Newtonsoft.Json.Linq;
using Sitecore.Data.Items;
using System.Net.Http;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Holds no state besides the trace log and caches nothing, so every Application Default
    /// Credentials resolve makes a fresh token request.
    /// </summary>
    public class AiProviderSecretResolver : IAiProviderSecretResolver
    {
        /// <summary>
        /// May be null; every use goes through ?. so a missing log only disables logging.
        /// </summary>
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Scope requested when an authorized_user refresh token is exchanged in
        /// RefreshGoogleAccessToken.
        /// </summary>
        private const string CloudPlatformScope = "https://www.googleapis.com/auth/cloud-platform";
        /// <summary>
        /// Queried by TryResolveAccessTokenFromMetadataServer with the Metadata-Flavor header, as
        /// the last Application Default Credentials source.
        /// </summary>
        private const string MetadataServerTokenUrl = "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/token";
        /// <summary>
        /// Token endpoint that receives the refresh_token grant built from an authorized_user
        /// credentials file.
        /// </summary>
        private const string GoogleTokenUrl = "https://oauth2.googleapis.com/token";

        public AiProviderSecretResolver(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public AiProviderCredentials Resolve(Item providerItem)
        {
            // A null item yields an empty credentials object with no Source and no log entry.
            if (providerItem == null)
                return new AiProviderCredentials();

            // The item's base URL is also the fallback for each connection-string branch whose own
            // BaseUrl is blank.
            var apiBaseUrl = providerItem["API Base Url"] ?? string.Empty;
            var apiKey = providerItem["API Key"];
            var clientId = providerItem["Client ID"];
            var clientSecret = providerItem["Client Secret"];
            var authUrl = providerItem["Auth URL"];
            var scope = providerItem["Scope"];
            // Names the connection string used in step 2 and is copied into every result,
            // whichever source wins.
            var configuredConnectionStringName = providerItem["Connection String Name"];

            // 1) Explicit Sitecore values always win.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                var sitecoreApiKeyCredentials = new AiProviderCredentials
                {
                    ApiKey = apiKey,
                    BaseUrl = apiBaseUrl,
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                    AuthUrl = authUrl,
                    Scope = scope,
                    UseApplicationDefaultCredentials = false,
                    ConnectionStringName = configuredConnectionStringName,
                    Source = "Sitecore.ApiKey"
                };

                LogResolvedSource(providerItem, sitecoreApiKeyCredentials.Source);
                return sitecoreApiKeyCredentials;
            }

            // OAuth needs all four fields non-blank; for example, a client ID and secret without a
            // scope fall through to the connection string.
            if (HasOAuth(clientId, clientSecret, authUrl, scope))
            {
                var sitecoreOAuthCredentials = new AiProviderCredentials
                {
                    ApiKey = null,
                    BaseUrl = apiBaseUrl,
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                    AuthUrl = authUrl,
                    Scope = scope,
                    UseApplicationDefaultCredentials = false,
                    ConnectionStringName = configuredConnectionStringName,
                    Source = "Sitecore.OAuth"
                };

                LogResolvedSource(providerItem, sitecoreOAuthCredentials.Source);
                return sitecoreOAuthCredentials;
            }

            // 2) Resolve from app config connection strings as fallback
            var resolvedFromConfig = ResolveFromConnectionStrings(configuredConnectionStringName);
            // Null when no name is configured, the entry is missing or blank, or it holds no
            // usable auth.
            if (resolvedFromConfig != null)
            {
                // 2a) ADC = token only
                if (resolvedFromConfig.UseApplicationDefaultCredentials)
                {
                    // Checked before the API key, so a connection string with both UseADC=true and
                    // an ApiKey uses the fetched token; if no token source works,
                    // InvalidOperationException escapes Resolve.
                    var adcCredentials = new AiProviderCredentials
                    {
                        ApiKey = ResolveApplicationDefaultCredentialsAccessToken(),
                        BaseUrl = !string.IsNullOrWhiteSpace(resolvedFromConfig.BaseUrl)
                                    ? resolvedFromConfig.BaseUrl
                                    : apiBaseUrl,
                        ClientId = null,
                        ClientSecret = null,
                        AuthUrl = null,
                        Scope = null,
                        UseApplicationDefaultCredentials = true,
                        ConnectionStringName = configuredConnectionStringName,
                        Source = "ApplicationDefaultCredentials"
                    };

                    LogResolvedSource(providerItem, adcCredentials.Source);
                    return adcCredentials;
                }

                // 2b) API key
                if (!string.IsNullOrWhiteSpace(resolvedFromConfig.ApiKey))
                {
                    // A BaseUrl from the connection string wins over the item's, as in the other
                    // two config branches.
                    var configApiKeyCredentials = new AiProviderCredentials
                    {
                        ApiKey = resolvedFromConfig.ApiKey,
                        BaseUrl = !string.IsNullOrWhiteSpace(resolvedFromConfig.BaseUrl)
                                    ? resolvedFromConfig.BaseUrl
                                    : apiBaseUrl,
                        ClientId = null,
                        ClientSecret = null,
                        AuthUrl = null,
                        Scope = null,
                        UseApplicationDefaultCredentials = false,
                        ConnectionStringName = configuredConnectionStringName,
                        Source = "ConnectionStrings.ApiKey"
                    };

                    LogResolvedSource(providerItem, configApiKeyCredentials.Source);
                    return configApiKeyCredentials;
                }

                // 2c) OAuth
                if (HasOAuth(resolvedFromConfig.ClientId, resolvedFromConfig.ClientSecret, resolvedFromConfig.AuthUrl, resolvedFromConfig.Scope))
                {
                    // All four OAuth values come from the connection string; partial OAuth fields
                    // on the item are not merged in.
                    var configOAuthCredentials = new AiProviderCredentials
                    {
                        ApiKey = null,
                        BaseUrl = !string.IsNullOrWhiteSpace(resolvedFromConfig.BaseUrl)
                                    ? resolvedFromConfig.BaseUrl
                                    : apiBaseUrl,
                        ClientId = resolvedFromConfig.ClientId,
                        ClientSecret = resolvedFromConfig.ClientSecret,
                        AuthUrl = resolvedFromConfig.AuthUrl,
                        Scope = resolvedFromConfig.Scope,
                        UseApplicationDefaultCredentials = false,
                        ConnectionStringName = configuredConnectionStringName,
                        Source = "ConnectionStrings.OAuth"
                    };

                    LogResolvedSource(providerItem, configOAuthCredentials.Source);
                    return configOAuthCredentials;
                }
            }

            // 3) No credentials sources => none
            var noCredsCredentials = new AiProviderCredentials
            {
                ApiKey = null,
                BaseUrl = apiBaseUrl,
                ClientId = clientId,
                ClientSecret = clientSecret,
                AuthUrl = authUrl,
                Scope = scope,
                UseApplicationDefaultCredentials = false,
                ConnectionStringName = configuredConnectionStringName,
                Source = "None"
            };

            // The "None" result keeps any partial OAuth fields from the item, such as a client ID
            // without a scope, so callers can still see them.
            LogResolvedSource(providerItem, noCredsCredentials.Source);
            return noCredsCredentials;
        }
        
        /// <summary>
        /// Returns null instead of an empty object so Resolve can skip the whole config step; the
        /// Source set here is replaced by the label of whichever branch Resolve takes.
        /// </summary>
        private AiProviderCredentials ResolveFromConnectionStrings(string configuredConnectionStringName)
        {
            if (string.IsNullOrWhiteSpace(configuredConnectionStringName))
                return null;

            // The ConfigurationManager indexer gives null for an unknown name, which the ?. turns
            // into a null raw string.
            var raw = ConfigurationManager.ConnectionStrings?[configuredConnectionStringName]?.ConnectionString;
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var parsed = ParseConnectionString(raw);

            // HasAnyAuth matches the three config branches in Resolve, so a non-null result here
            // always satisfies one of them.
            if (!HasAnyAuth(parsed))
                return null;

            parsed.ConnectionStringName = configuredConnectionStringName;
            parsed.Source = "ConnectionStrings.config";
            return parsed;
        }

        /// <summary>
        /// Splits on ';' and then on the first '=' only, so a value may contain '=' but not ';'.
        /// Pieces such as "Key=" or "=x" are skipped, and keys are trimmed and case-insensitive,
        /// with a later duplicate overwriting an earlier one. Text without any '=' gives an empty
        /// object, which HasAnyAuth then rejects.
        /// </summary>
        private AiProviderCredentials ParseConnectionString(string raw)
        {
            if (!raw.Contains("="))
                return new AiProviderCredentials();

            var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var parts = raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var idx = part.IndexOf('=');
                if (idx <= 0 || idx >= part.Length - 1)
                    continue;

                var key = part.Substring(0, idx).Trim();
                var val = part.Substring(idx + 1).Trim();

                if (!string.IsNullOrEmpty(key))
                    dict[key] = val;
            }

            // Aliases are tried left to right, so "ApiKey" beats "Key". "Secret" here means an API
            // key, separate from "ClientSecret".
            var apiKey = GetFirst(dict, "ApiKey", "API Key", "api_key", "Key", "Secret");
            var apiBaseUrl = GetFirst(dict, "BaseUrl", "API Base Url", "ApiBaseUrl", "Endpoint", "Url");
            var clientId = GetFirst(dict, "ClientId", "Client ID", "client_id");
            var clientSecret = GetFirst(dict, "ClientSecret", "Client Secret", "client_secret");
            var authUrl = GetFirst(dict, "AuthUrl", "Auth URL", "auth_url", "TokenUrl", "Token URL");
            var scope = GetFirst(dict, "Scope", "scope");
            // Only text that bool.TryParse reads as true enables this, e.g. "true" or "True"; "1"
            // or "yes" leave it false.
            var useADC = TryParseBool(GetFirst(dict, "UseApplicationDefaultCredentials", "UseADC", "ApplicationDefaultCredentials"));

            return new AiProviderCredentials
            {
                ApiKey = apiKey,
                BaseUrl = apiBaseUrl,
                ClientId = clientId,
                ClientSecret = clientSecret,
                AuthUrl = authUrl,
                Scope = scope,
                UseApplicationDefaultCredentials = useADC
            };
        }

        /// <summary>
        /// True for a non-blank API key, the ADC flag, or a full set of four OAuth fields, in that
        /// order.
        /// </summary>
        private static bool HasAnyAuth(AiProviderCredentials credentials)
        {
            if (credentials == null)
                return false;

            if (!string.IsNullOrWhiteSpace(credentials.ApiKey))
                return true;

            if (credentials.UseApplicationDefaultCredentials)
                return true;

            return !string.IsNullOrWhiteSpace(credentials.ClientId)
                   && !string.IsNullOrWhiteSpace(credentials.ClientSecret)
                   && !string.IsNullOrWhiteSpace(credentials.AuthUrl)
                   && !string.IsNullOrWhiteSpace(credentials.Scope);
        }

        /// <summary>
        /// Shared by the item branch and the config branch so both apply the same all-four-fields
        /// rule.
        /// </summary>
        private static bool HasOAuth(string clientId, string clientSecret, string authUrl, string scope)
        {
            return !string.IsNullOrWhiteSpace(clientId)
                   && !string.IsNullOrWhiteSpace(clientSecret)
                   && !string.IsNullOrWhiteSpace(authUrl)
                   && !string.IsNullOrWhiteSpace(scope);
        }

        /// <summary>
        /// Only the item name and the source label reach the log, never the credential values.
        /// </summary>
        private void LogResolvedSource(Item providerItem, string source)
        {
            _traceLog?.IfTracing<AiProviderSecretResolver>(log =>
                log.Debug($"Provider '{providerItem?.Name}' credentials resolved from '{source}'."));
        }

        /// <summary>
        /// Tries the file named by the environment variable, then the gcloud well-known file, then
        /// the metadata server, and returns the first non-blank token. Failures in the first two
        /// are logged and swallowed, so only this final throw leaves the method.
        /// </summary>
        private string ResolveApplicationDefaultCredentialsAccessToken()
        {
            var configuredCredentialsPath = GetConfiguredApplicationDefaultCredentialsPath();
            var token = TryResolveAccessTokenFromApplicationDefaultCredentialsFile(configuredCredentialsPath);
            if (!string.IsNullOrWhiteSpace(token))
                return token;

            var wellKnownCredentialsPath = GetWellKnownApplicationDefaultCredentialsPath();
            token = TryResolveAccessTokenFromApplicationDefaultCredentialsFile(wellKnownCredentialsPath);
            if (!string.IsNullOrWhiteSpace(token))
                return token;

            token = TryResolveAccessTokenFromMetadataServer();
            if (!string.IsNullOrWhiteSpace(token))
                return token;

            throw new InvalidOperationException(
                "Application Default Credentials are not available. Supported no-package ADC sources are the gcloud application_default_credentials.json file and the Google metadata server.");
        }


        /// <summary>
        /// Supports only the authorized_user type; other types are logged and give null, so the
        /// next source is tried. The refresh call runs inside the try, so a failed token exchange
        /// is also turned into a warning and null.
        /// </summary>
        private string TryResolveAccessTokenFromApplicationDefaultCredentialsFile(string credentialsPath)
        {
            if (string.IsNullOrWhiteSpace(credentialsPath) || !File.Exists(credentialsPath))
                return null;

            try
            {
                var json = File.ReadAllText(credentialsPath);
                var root = JObject.Parse(json);

                var type = root["type"]?.ToString();
                if (!string.Equals(type, "authorized_user", StringComparison.OrdinalIgnoreCase))
                {
                    _traceLog?.Warn<AiProviderSecretResolver>($"ADC file '{credentialsPath}' uses unsupported credential type '{type}'. Supported without extra packages: authorized_user.");
                    return null;
                }

                var clientId = root["client_id"]?.ToString();
                var clientSecret = root["client_secret"]?.ToString();
                var refreshToken = root["refresh_token"]?.ToString();

                if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret) || string.IsNullOrWhiteSpace(refreshToken))
                {
                    _traceLog?.Warn<AiProviderSecretResolver>($"ADC file '{credentialsPath}' is missing refresh-token fields.");
                    return null;
                }

                return RefreshGoogleAccessToken(clientId, clientSecret, refreshToken);
            }
            catch (Exception ex)
            {
                _traceLog?.Warn<AiProviderSecretResolver>($"Failed to read ADC file '{credentialsPath}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The short timeout keeps hosts without a metadata server from stalling Resolve for long.
        /// A non-success status or a body without access_token gives null, and any exception is
        /// logged at debug level.
        /// </summary>
        private string TryResolveAccessTokenFromMetadataServer()
        {
            try
            {
                using (var httpClient = new HttpClient())
                using (var metadataRequest = new HttpRequestMessage(HttpMethod.Get, MetadataServerTokenUrl))
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(3);
                    metadataRequest.Headers.TryAddWithoutValidation("Metadata-Flavor", "Google");

                    // GetAwaiter().GetResult() blocks the thread and rethrows the original
                    // exception instead of an AggregateException.
                    var response = httpClient.SendAsync(metadataRequest).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        return null;

                    var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var json = JObject.Parse(body);
                    return json["access_token"]?.ToString();
                }
            }
            catch (Exception ex)
            {
                _traceLog?.Debug<AiProviderSecretResolver>($"Google metadata server token lookup failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Posts a form-encoded refresh_token grant with the cloud-platform scope. The body is read
        /// before the status check so a failure message includes the server's reply. A non-success
        /// status or a missing access_token throws, and the caller catches it.
        /// </summary>
        private string RefreshGoogleAccessToken(string clientId, string clientSecret, string refreshToken)
        {
            using (var httpClient = new HttpClient())
            {
                var values = new Dictionary<string, string>
                {
                    ["client_id"] = clientId,
                    ["client_secret"] = clientSecret,
                    ["refresh_token"] = refreshToken,
                    ["grant_type"] = "refresh_token",
                    ["scope"] = CloudPlatformScope
                };

                using (var content = new FormUrlEncodedContent(values))
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    var response = httpClient.PostAsync(GoogleTokenUrl, content).GetAwaiter().GetResult();

                    var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"Google token refresh failed: {response.StatusCode} - {body}");

                    var json = JObject.Parse(body);
                    var accessToken = json["access_token"]?.ToString();
                    if (string.IsNullOrWhiteSpace(accessToken))
                        throw new InvalidOperationException("Google token refresh did not return an access_token.");

                    return accessToken;
                }
            }
        }

        /// <summary>
        /// A blank variable is treated the same as an unset one.
        /// </summary>
        private static string GetConfiguredApplicationDefaultCredentialsPath()
        {
            var value = Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS");
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Prefers the ApplicationData folder and falls back to HOME/.config only when that is
        /// blank; the file's existence is checked by the caller.
        /// </summary>
        private static string GetWellKnownApplicationDefaultCredentialsPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(appData))
            {
                return Path.Combine(appData, "gcloud", "application_default_credentials.json");
            }

            var home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrWhiteSpace(home))
            {
                return Path.Combine(home, ".config", "gcloud", "application_default_credentials.json");
            }

            return null;
        }

        /// <summary>
        /// Example: "True" gives true, while "false", "abc" or null give false.
        /// </summary>
        private static bool TryParseBool(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out var parsed) && parsed;
        }

        /// <summary>
        /// Returns the first alias with a non-blank value, so a blank earlier alias does not block
        /// a later one. For example, "ApiKey= ;Key=abc" stores ApiKey as empty, which is skipped,
        /// and yields "abc".
        /// </summary>
        private static string GetFirst(System.Collections.Generic.Dictionary<string, string> dict, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (dict.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return null;
        }
    }
}

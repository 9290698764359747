/*
 * Holds credentials for either a fixed API key or an OAuth client-credentials flow, and builds
 * HttpClients that send a bearer token to a provider endpoint. GetAccessToken prefers the API key.
 * Otherwise it caches an OAuth token in instance fields and fetches a new one with a blocking form
 * post when none is held or expiry is within five minutes. Both ConfigureHttpClient variants call
 * GetAccessToken each time they build a client. GetProviderItem resolves a model's provider item
 * with security checks disabled.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using Ixrovik.Sitecore.Templates;

namespace Ixrovik.Ai.Clients
{
    public abstract class OpenAiBaseClient
    {
        /// <summary>
        /// Set only by the API-key constructor; when it is non-blank, the OAuth fields are never
        /// consulted.
        /// </summary>
        private readonly string _apiKey;

        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _authUrl;
        private readonly string _scope;

        /// <summary>
        /// Cached token and its UTC expiry, both written only by GetAccessToken and
        /// FetchOAuthToken; the expiry stays at its default until the first fetch.
        /// </summary>
        private string _oAuthToken;
        private DateTime _tokenExpiry;

        protected readonly string BaseUrl;
        protected readonly ITraceLog TraceLog;

        protected OpenAiBaseClient(string apiKey, string baseUrl, ITraceLog traceLog)
        {
            _apiKey = apiKey;
            BaseUrl = baseUrl;
            TraceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        protected OpenAiBaseClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, ITraceLog traceLog)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _authUrl = authUrl;
            _scope = scope;
            BaseUrl = baseUrl;
            TraceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        protected static string CreateBaseUrl(string baseApiUrl, string apiPath)
        {
            var urlParts = baseApiUrl.Split('?');
            var version = urlParts.Length > 1 && urlParts[1].StartsWith("api-version=") ? urlParts[1].Split('=')[1] : null;
            var baseUrl = $"{urlParts[0].TrimEnd('/')}/{apiPath.TrimStart('/')}";
            return string.IsNullOrEmpty(version) ? baseUrl : $"{baseUrl}?api-version={version}";
        }

        protected string GetAccessToken()
        {
            if (!string.IsNullOrWhiteSpace(_apiKey))
                return _apiKey;
            // Check if token needs refreshing (fetch new token 5 minutes before expiry)
            if (string.IsNullOrEmpty(_oAuthToken) || DateTime.UtcNow >= _tokenExpiry.AddMinutes(-5))
            {
                // A token expiring at 12:00 is treated as stale from 11:55 on, so it is replaced
                // before requests near expiry go out.
                _oAuthToken = FetchOAuthToken();
            }

            return _oAuthToken;
        }

        private string FetchOAuthToken()
        {
            using (var client = new HttpClient())
            {
                // The token endpoint gets only two seconds, unlike the 90 seconds used for API
                // clients.
                client.Timeout = TimeSpan.FromSeconds(2);

                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent("client_credentials"), "grant_type");
                    content.Add(new StringContent(_clientId), "client_id");
                    content.Add(new StringContent(_clientSecret), "client_secret");
                    content.Add(new StringContent(_scope), "scope");
                    var request = new HttpRequestMessage(HttpMethod.Post, _authUrl) { Content = content };

                    try
                    {
                        // Waits synchronously on the send and the body read, so the method returns
                        // a plain string.
                        var response = client.SendAsync(request).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            var jsonResponse = response.Content.ReadAsStringAsync().Result;
                            dynamic tokenData = JsonConvert.DeserializeObject(jsonResponse);
                            // expires_in is read as seconds; the expiry is stored before the token
                            // is returned, so the next GetAccessToken call sees a matching pair.
                            _tokenExpiry = DateTime.UtcNow.AddSeconds((int)tokenData.expires_in);
                            TraceLog?.Info<OpenAiBaseClient>($"Fetched OAuth token. For client {_clientId}. Valid until {_tokenExpiry}.");
                            return tokenData.access_token;
                        }

                        // A non-success status is only logged here, then falls through to the
                        // InvalidOperationException at the end.
                        TraceLog?.Error<OpenAiBaseClient>("Failed to fetch OAuth token. For client " + _clientId + ". Message: " + response.ReasonPhrase + ".");
                    }
                    catch (TaskCanceledException ex) when (!ex.CancellationToken.IsCancellationRequested)
                    {
                        // A TaskCanceledException whose token was not cancelled comes from the
                        // HttpClient timeout, so it is reported as a TimeoutException.
                        throw new TimeoutException("The request timed out. Please try again later.");
                    }
                    catch (HttpRequestException ex)
                    {
                        throw new ApplicationException("An error occurred while sending the request.", ex);
                    }
                }
            }

            throw new InvalidOperationException("Unable to fetch OAuth token.");
        }

        protected HttpClient ConfigureHttpClient(string baseUrl, string model)
        {
            
            // Any "[MODEL]" placeholder in the base URL is replaced with the model name before the
            // Uri is built.
            var client = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.Replace("[MODEL]", model)),
                Timeout = TimeSpan.FromSeconds(90)
            };
            // The token is read once here, so this client keeps the same header for as long as it
            // is used.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetAccessToken());

            return client;
        }

        protected HttpClient ConfigureHttpClientForStreaming(string baseUrl, string model)
        {
            var client = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.Replace("[MODEL]", model)),
                Timeout = TimeSpan.FromSeconds(90)
            };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetAccessToken());
            // Asks the server for a server-sent event stream and for uncached responses.
            client.DefaultRequestHeaders.Add("Accept", "text/event-stream");
            client.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
            return client;
        }

        protected static Item GetProviderItem(AiModel model, Database database = null)
        {
            // Validate model
            if (model == null || model.ProviderItemId == null || model.ProviderItemId == ID.Null)
            {
                // Thrown before any database access when the model or its provider reference is
                // missing.
                throw new Exception($"AI Configuration Error: Model '{model?.Name}' does not have a provider item configured.\n\n" +
                    $"Technical Details:\n" +
                    $"- Model: {model?.Name}\n" +
                    $"- Provider ID: {model?.ProviderItemId}\n\n" +
                    $"Please ensure the model item has a valid provider reference configured.");
            }

            using (new SecurityDisabler())
            {
                // Falls back to the master database when no database is passed.
                var db = database ?? Factory.GetDatabase("master");
                if (db == null)
                {
                    throw new Exception($"AI Configuration Error: Cannot access Sitecore database.\n\n" +
                        $"Technical Details:\n" +
                        $"- Requested Database: {database?.Name ?? "master"}\n\n" +
                        $"Please ensure the database is configured correctly in Sitecore.");
                }

                // Returns null when no item has that ID; ImageBaseClient.Create logs an error and
                // returns null in that case.
                var providerItem = db.GetItem(model.ProviderItemId);
                return providerItem;
            }
        }
    }
}

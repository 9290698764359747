/*
 * Supplies shared plumbing for OpenAI-compatible clients. It holds credentials through an access
 * token provider built either from an API key or from client-credential settings. It also builds
 * HttpClients that already carry the authentication header, and looks up provider configuration
 * through the service locator. The second class caps concurrent requests per provider host, model
 * and limit using a shared dictionary of semaphores. Callers await AcquireAsync and dispose the
 * returned lease to free the slot.
 */
using Ixrovik;
using Ixrovik.Settings;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Clients
{
    public abstract class OpenAiBaseClient
    {
        /// <summary>
        /// Created once per client; each constructor picks a credential mode by passing nulls for
        /// the other mode's values.
        /// </summary>
        private readonly AiProviderAccessTokenProvider _accessTokenProvider;
        private readonly string _providerType;
        protected readonly string BaseUrl;
        protected readonly Ixrovik.ITraceLog TraceLog;

        protected OpenAiBaseClient(string apiKey, string baseUrl, Ixrovik.ITraceLog traceLog,
            string providerType = null)
        {
            BaseUrl = baseUrl;
            TraceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _providerType = providerType;
            // API-key mode: only the key is set, and the client-credential fields are null.
            _accessTokenProvider = new AiProviderAccessTokenProvider(apiKey, null, null, null, null, TraceLog);
        }

        protected OpenAiBaseClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl,
            Ixrovik.ITraceLog traceLog, string providerType = null)
        {
            BaseUrl = baseUrl;
            TraceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _providerType = providerType;
            // Client-credential mode: the API key is null and token acquisition uses the auth URL
            // and scope.
            _accessTokenProvider = new AiProviderAccessTokenProvider(null, clientId, clientSecret, authUrl, scope, TraceLog);
        }

        protected static string CreateBaseUrl(string baseApiUrl, string apiPath)
        {
            return ProviderEndpointUrl.Build(baseApiUrl, apiPath);
        }

        protected string GetAccessToken()
        {
            return _accessTokenProvider.GetAccessToken();
        }

        protected HttpClient ConfigureHttpClient(string baseUrl, string model)
        {
            // Each call creates a new HttpClient. The literal "[MODEL]" in the URL is replaced
            // with the model name; a null model removes the placeholder.
            HttpClient client = new HttpClient()
            {
                BaseAddress = new Uri(baseUrl.Replace("[MODEL]", model))
            };
            // Applies a 90-second HttpClient timeout to requests sent through this client.
            client.Timeout = TimeSpan.FromSeconds(90);
            // The token is fetched here, when the client is built, so each HttpClient keeps the
            // header value it got at creation.
            ApplyAuthenticationHeader(client);
            return client;
        }

        protected HttpClient ConfigureHttpClientForStreaming(string baseUrl, string model)
        {
            HttpClient client = new HttpClient()
            {
                BaseAddress = new Uri(baseUrl.Replace("[MODEL]", model))
            };
            client.Timeout = TimeSpan.FromSeconds(90);
            ApplyAuthenticationHeader(client);
            // Asks the server for a server-sent event stream and tells caches not to serve a
            // stored response.
            client.DefaultRequestHeaders.Add("Accept", "text/event-stream");
            client.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
            return client;
        }

        private void ApplyAuthenticationHeader(HttpClient client)
        {
            // ProviderAuthHeader picks both the header name and the value from the provider type
            // and from whether an API key or a fetched token is in use.
            var authHeader = ProviderAuthHeader.Resolve(_providerType, _accessTokenProvider.UsesApiKey, GetAccessToken());
            // Adds the header without format validation, so the value is passed through exactly as
            // resolved.
            client.DefaultRequestHeaders.TryAddWithoutValidation(authHeader.Name, authHeader.Value);
        }

        protected static AiProviderConfig GetProviderConfig(AiModel model)
        {
            // ProviderId is a nullable Guid; both null and Guid.Empty are treated as unconfigured
            // and raise an error naming the model.
            if (model?.ProviderId == null || model.ProviderId == Guid.Empty)
            {
                throw new Exception($"AI Configuration Error: Model '{model?.Name}' does not have a provider item configured.\n\n" +
                                    $"Technical Details:\n" +
                                    $"- Model: {model?.Name}\n" +
                                    $"- Provider ID: {model?.ProviderId}\n\n" +
                                    $"Please ensure the model item has a valid provider reference configured.");
            }
            // Yields null when no service provider is set or no IAiProviderStore is registered;
            // Create checks for this null.
            return Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?
                .GetService<IAiProviderStore>()?
                .Get(new SettingsId(model.ProviderId.Value));
        }
    }

    internal sealed class OpenAiCompatibleRequestConcurrencyLimiter
    {
        internal const string MaxConcurrentRequestsParameterKey = "ixrovik_max_concurrent_requests";
        /// <summary>
        /// A missing or unparsable limit uses 8; parsed values are clamped to the range 1 to 64 by
        /// the next two constants.
        /// </summary>
        internal const int DefaultMaxConcurrentRequests = 8;
        internal const int MinimumMaxConcurrentRequests = 1;
        internal const int MaximumMaxConcurrentRequests = 64;

        /// <summary>
        /// Gates live as long as this limiter instance and are never removed. Keys match
        /// case-insensitively, so URLs that differ only in case share one gate.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _requestGates =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        internal async Task<ProviderRequestLease> AcquireAsync(
            string baseUrl,
            string modelName,
            IReadOnlyDictionary<string, string> additionalParameters,
            CancellationToken cancellationToken)
        {
            int concurrencyLimit = ResolveConcurrencyLimit(additionalParameters);
            // The limit is part of the key, so changing the configured limit creates a new gate
            // rather than resizing the old one. Requests under the old and new limits then do not
            // count against each other.
            string gateKey = GetGateKey(baseUrl, modelName, concurrencyLimit);

            // If two callers race, only one semaphore is kept for the key; each semaphore starts
            // with all of its slots free.
            SemaphoreSlim gate = _requestGates.GetOrAdd(
                gateKey,
                _ => new SemaphoreSlim(concurrencyLimit, concurrencyLimit));

            Stopwatch waitTimer = Stopwatch.StartNew();
            // If cancellation ends the wait, an exception is thrown before any lease exists, so no
            // slot is taken.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            waitTimer.Stop();

            // WaitDuration records how long the caller queued for a slot.
            return new ProviderRequestLease(gate, concurrencyLimit, waitTimer.Elapsed);
        }

        internal static int ResolveConcurrencyLimit(IReadOnlyDictionary<string, string> additionalParameters)
        {
            if (additionalParameters == null)
            {
                return DefaultMaxConcurrentRequests;
            }

            string configuredValue = null;
            // A case-insensitive linear scan finds the key whatever comparer the supplied
            // dictionary uses; the first match wins.
            foreach (KeyValuePair<string, string> parameter in additionalParameters)
            {
                if (string.Equals(parameter.Key, MaxConcurrentRequestsParameterKey, StringComparison.OrdinalIgnoreCase))
                {
                    configuredValue = parameter.Value;
                    break;
                }
            }

            // A missing key leaves the value null, which fails TryParse. Examples: "100" gives 64,
            // "0" gives 1, and "abc" or no entry gives 8.
            if (!int.TryParse(configuredValue, out int configuredLimit))
            {
                return DefaultMaxConcurrentRequests;
            }

            return Math.Max(MinimumMaxConcurrentRequests, Math.Min(MaximumMaxConcurrentRequests, configuredLimit));
        }

        internal static bool IsInternalParameter(string parameterName)
        {
            // True only for the concurrency key, compared without regard to case.
            return string.Equals(parameterName, MaxConcurrentRequestsParameterKey, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetGateKey(string baseUrl, string modelName, int concurrencyLimit)
        {
            string normalizedBase = baseUrl ?? string.Empty;
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri parsedUrl))
            {
                normalizedBase = parsedUrl.GetLeftPart(UriPartial.Authority);
            }

            return $"{normalizedBase.TrimEnd('/')}|{(modelName ?? string.Empty).Trim()}|{concurrencyLimit}";
        }

        internal sealed class ProviderRequestLease : IDisposable
        {
            private SemaphoreSlim _semaphore;

            internal ProviderRequestLease(SemaphoreSlim semaphore, int concurrencyLimit, TimeSpan waitDuration)
            {
                _semaphore = semaphore;
                ConcurrencyLimit = concurrencyLimit;
                WaitDuration = waitDuration;
            }

            internal int ConcurrencyLimit { get; }
            internal TimeSpan WaitDuration { get; }

            public void Dispose()
            {
                // Exchanging the field for null means that only the first Dispose call releases
                // the semaphore; later calls do nothing.
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }
    }
}

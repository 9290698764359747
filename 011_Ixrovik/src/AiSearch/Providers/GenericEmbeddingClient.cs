/*
 * Sends text or multimodal inputs to an HTTP embeddings endpoint and returns one float vector per
 * input, placed in input order. The constructor lays resolved secrets over the config values field
 * by field, trims the base URL and builds an access token provider. Each public method checks its
 * inputs and passes them to PostEmbeddingsAsync. That method builds a fresh authenticated
 * HttpClient, posts a JSON body and maps the response rows back to slots by their index field.
 * HTTP failures are logged and then thrown as exceptions.
 */
using System.Text;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Settings;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.DependencyInjection;

namespace Ixrovik.AiSearch.Providers
{
    public class GenericEmbeddingClient : IEmbeddingClient, IMultimodalEmbeddingClient
    {
        private readonly AiProviderAccessTokenProvider _accessTokenProvider;
        private readonly string _baseUrl;
        private readonly string _providerType;
        private readonly ITraceLog _traceLog;
        private bool _disposed;

        public GenericEmbeddingClient(AiProviderConfig endpoint, ITraceLog traceLog)
        {
            if (endpoint == null)
                throw new ArgumentNullException("endpoint");

            // If no service provider or resolver is registered, secrets is null and every value
            // falls back to the endpoint config; otherwise each non-null resolver value wins for
            // its own field.
            var secrets = ServiceLocator.ServiceProvider?.GetService<IAiProviderSecretResolver>()?.Resolve(endpoint);
            var apiKey = secrets?.ApiKey ?? endpoint.ApiKey;
            var clientId = secrets?.ClientId ?? endpoint.ClientId;
            var clientSecret = secrets?.ClientSecret ?? endpoint.ClientSecret;
            var authUrl = secrets?.AuthUrl ?? endpoint.AuthUrl;
            var scope = secrets?.Scope ?? endpoint.Scope;

            // Normalize base URL: strip trailing slash.
            var normalized = secrets?.BaseUrl ?? endpoint.ApiBaseUrl ?? "https://api.openai.com/v1";
            // TrimEnd removes every trailing slash, so "…/v1//" becomes "…/v1" before it is joined
            // with the embeddings path.
            _baseUrl = normalized.TrimEnd('/');
            _providerType = endpoint.ProviderType;
            _traceLog = TraceLogAccess.Resolve(traceLog);
            // Built once per client instance and asked for a token again on each request in
            // CreateHttpClientAsync.
            _accessTokenProvider = new AiProviderAccessTokenProvider(
                apiKey,
                clientId,
                clientSecret,
                authUrl,
                scope,
                _traceLog);
        }

        /// <summary>
        /// Creates an embedding for a single text input
        /// </summary>
        public async Task<float[]> CreateEmbeddingAsync(string input, string model, int? dimensions = null)
        {
            // The single-text path rejects whitespace-only input; the batch overloads check only
            // that the list is non-empty.
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input cannot be empty", "input");

            var embeddings = await CreateEmbeddingsBatchAsync(new[] { input }, model, dimensions);
            // The batch result here always has exactly one slot; its entry may be an empty array,
            // or null when the response carried no data list.
            return embeddings.Length > 0 ? embeddings[0] : Array.Empty<float>();
        }

        /// <summary>
        /// Creates embeddings for multiple text inputs in a single API call
        /// </summary>
        public async Task<float[][]> CreateEmbeddingsBatchAsync(IList<string> inputs, string model, int? dimensions = null)
        {
            if (inputs == null || inputs.Count == 0)
                throw new ArgumentException("Inputs cannot be empty", "inputs");

            // The input count sizes the result array, so rows the provider returns beyond it are
            // ignored.
            return await PostEmbeddingsAsync(inputs, model, dimensions, inputs.Count);
        }

        /// <summary>
        /// Creates embeddings for multiple inputs with media attachment support.
        /// </summary>
        public async Task<float[][]> CreateEmbeddingsBatchAsync(IList<EmbeddingInput> inputs, string model,
            int? dimensions = null, string documentPrefix = null)
        {
            if (inputs == null || inputs.Count == 0)
                throw new ArgumentException("Inputs cannot be empty", "inputs");

            // The count of the original inputs, not anything derived from the built payload, sets
            // the result size.
            var requestInput = EmbeddingRequestPayload.CreateMultimodalInput(inputs, documentPrefix);
            return await PostEmbeddingsAsync(requestInput, model, dimensions, inputs.Count);
        }

        private async Task<float[][]> PostEmbeddingsAsync(object input, string model, int? dimensions, int expectedCount)
        {
            using (var client = await CreateHttpClientAsync())
            {
                var body = EmbeddingRequestPayload.CreateBody(model, input, dimensions);
                var bodyJson = JsonConvert.SerializeObject(body);
                var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

                var requestUrl = ProviderEndpointUrl.Build(_baseUrl, "embeddings", model);
                var response = await client.PostAsync(requestUrl, content);
                var jsonResponse = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _traceLog.Error<GenericEmbeddingClient>("Failed to create embeddings: " +
                        $"{response.StatusCode} - {jsonResponse} (URL: {requestUrl})");
                    throw new Exception($"Failed to create embeddings: {response.StatusCode} - " +
                        $"{jsonResponse} (URL: {requestUrl})");
                }

                // Parsed dynamically, so a missing or differently shaped data field yields null
                // rather than a typed deserialization error.
                dynamic? result = JsonConvert.DeserializeObject(jsonResponse);
                var data = result?.data;
                if (data == null)
                {
                    // In this case every slot stays null; the empty-array fill below is not
                    // reached.
                    return new float[expectedCount][];
                }

                // Rows are placed by their index field, not by arrival order. With expectedCount 3
                // and rows for index 2 then 0, slots 0 and 2 are filled and slot 1 becomes an
                // empty array.
                var embeddings = new float[expectedCount][];
                foreach (var item in data)
                {
                    // A row whose index is outside 0..expectedCount-1, or whose embedding is null,
                    // is skipped. A later row with a duplicate index overwrites the earlier one.
                    int index = (int)item.index;
                    var embedding = item.embedding;
                    if (embedding != null && index >= 0 && index < expectedCount)
                    {
                        var list = new List<float>();
                        foreach (var v in embedding)
                            list.Add((float)v);
                        embeddings[index] = list.ToArray();
                    }
                }

                // Fill in nulls with empty arrays
                for (int i = 0; i < embeddings.Length; i++)
                {
                    if (embeddings[i] == null)
                        embeddings[i] = Array.Empty<float>();
                }

                return embeddings;
            }
        }

        /// <summary>
        /// A new HttpClient is created for each request; the using block in PostEmbeddingsAsync
        /// disposes it. The auth header's name and value depend on the provider type and on whether
        /// an API key is in use.
        /// </summary>
        private async Task<HttpClient> CreateHttpClientAsync()
        {
            var client = new HttpClient();
            var accessToken = await _accessTokenProvider.GetAccessTokenAsync();
            var authHeader = ProviderAuthHeader.Resolve(_providerType, _accessTokenProvider.UsesApiKey, accessToken);

            // Do not add Content-Type to client; it is set on each POST request only.
            client.DefaultRequestHeaders.TryAddWithoutValidation(authHeader.Name, authHeader.Value);

            // A case-sensitive substring test on the base URL adds two extra identifying headers
            // for that host.
            if (_baseUrl.Contains("openrouter"))
            {
                client.DefaultRequestHeaders.Add("HTTP-Referer", "https://ixrovik.example");
                client.DefaultRequestHeaders.Add("X-Title", "Ixrovik Editor");
            }

            return client;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; repeat calls return early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _disposed = true;
        }
    }
}

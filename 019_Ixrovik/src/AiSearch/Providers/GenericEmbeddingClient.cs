/*
 * Turns text into float vectors by posting to an OpenAI-style /embeddings endpoint. The
 * constructor settles the API key and base URL once, taking them from a registered secret resolver
 * or else from the endpoint item's fields. CreateEmbeddingAsync wraps one input into a one-element
 * batch. CreateEmbeddingsBatchAsync builds the JSON body, sends it through a new HttpClient for
 * that call and maps the response entries back to input positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Sitecore.Data.Items;
using Ixrovik.Ai;
using Newtonsoft.Json;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// HTTP client for OpenAI-compatible embedding APIs.
    /// Supports any provider that implements the OpenAI embeddings API format
    /// (OpenAI, OpenRouter, Together AI, LocalAI, Ollama, etc.)
    ///
    /// API Documentation:
    /// OpenAI: https://platform.openai.com/docs/api-reference/embeddings
    /// OpenRouter: https://openrouter.ai/docs/api-reference/embeddings
    /// </summary>
    public class GenericEmbeddingClient : IEmbeddingClient
    {
        private readonly string _apiKey;
        private readonly string _baseUrl;
        private readonly ITraceLog _traceLog;
        private bool _disposed;

        public GenericEmbeddingClient(Item endpointItem, ITraceLog traceLog)
        {
            if (endpointItem == null) throw new ArgumentNullException(nameof(endpointItem));

            var resolver = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(Ai.IAiProviderSecretResolver)) as Ai.IAiProviderSecretResolver;
            var creds = resolver?.Resolve(endpointItem);
            // Resolver credentials win over the item fields, and the fallback happens only on
            // null, so an empty key from the resolver is kept and then rejected below.
            _apiKey = creds?.ApiKey ?? endpointItem["API Key"];
            // Trimming trailing slashes keeps the request URL single-slashed, so ".../v1/" becomes
            // ".../v1" and then ".../v1/embeddings".
            _baseUrl = (creds?.BaseUrl ?? endpointItem["API Base Url"] ?? "https://api.openai.com/v1").TrimEnd('/');
            _traceLog = traceLog ?? new DefaultTraceLog();

            if (string.IsNullOrEmpty(_apiKey))
                throw new InvalidOperationException("API Key is required for embedding provider");
        }

        public async Task<float[]> CreateEmbeddingAsync(string input, string model, int? dimensions = null)
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input cannot be empty", nameof(input));

            var results = await CreateEmbeddingsBatchAsync(new[] { input }, model, dimensions);
            // The batch result always has exactly one slot here, and that slot is an empty array
            // when the response had no entry for index 0.
            return results.Length > 0 ? results[0] : Array.Empty<float>();
        }

        public async Task<float[][]> CreateEmbeddingsBatchAsync(IList<string> inputs, string model, int? dimensions = null)
        {
            if (inputs == null || inputs.Count == 0)
                throw new ArgumentException("Inputs cannot be empty", nameof(inputs));

            // The client is disposed when this method returns, so the auth headers are rebuilt on
            // every call.
            using var client = CreateHttpClient();

            var body = new Dictionary<string, object>
            {
                ["model"] = model,
                ["input"] = inputs,
                ["encoding_format"] = "float"
            };

            if (dimensions.HasValue)
            {
                body["dimensions"] = dimensions.Value;
            }

            var json = JsonConvert.SerializeObject(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await client.PostAsync($"{_baseUrl}/embeddings", content);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _traceLog.Error<GenericEmbeddingClient>($"Failed to create embeddings batch: {response.StatusCode} - {responseContent}");
                // The error is logged and thrown with the same status and body text.
                throw new Exception($"Failed to create embeddings batch: {response.StatusCode} - {responseContent}");
            }

            dynamic? dyn = JsonConvert.DeserializeObject(responseContent);
            var dataArray = dyn?.data;
            if (dataArray == null)
            {
                // This path returns null entries, unlike the path below, which replaces missing
                // entries with empty arrays.
                return new float[inputs.Count][];
            }

            var results = new float[inputs.Count][];
            foreach (var item in dataArray)
            {
                // Entries are placed by their own index field, not by response order. Entries with
                // a missing embedding or an out-of-range index are dropped.
                int index = (int)item.index;
                var embeddingArr = item.embedding;

                if (embeddingArr != null && index >= 0 && index < inputs.Count)
                {
                    var embedding = new List<float>();
                    foreach (var v in embeddingArr)
                    {
                        // Each JSON number is narrowed to float.
                        embedding.Add((float)v);
                    }
                    results[index] = embedding.ToArray();
                }
            }

            // Fill any null results with empty
            for (int i = 0; i < results.Length; i++)
            {
                // With 3 inputs and a response holding indices 0 and 2, slot 1 ends up as an empty
                // array here.
                if (results[i] == null) results[i] = Array.Empty<float>();
            }

            return results;
        }

        private HttpClient CreateHttpClient()
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_apiKey}");

            // OpenRouter-specific headers
            if (_baseUrl.Contains("openrouter"))
            {
                httpClient.DefaultRequestHeaders.Add("HTTP-Referer", "https://editor-app.example");
                httpClient.DefaultRequestHeaders.Add("X-Title", "Ixrovik Editor");
            }

            return httpClient;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (_disposed) return;
            if (disposing)
            {
            }
            _disposed = true;
        }
    }
}

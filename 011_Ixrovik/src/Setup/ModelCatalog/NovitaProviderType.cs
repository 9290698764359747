/*
 * Builds the Novita AI model catalog from its OpenAI-compatible models endpoint and appends two
 * fixed embedding entries that the endpoint does not return. ListModelsAsync normalizes the base
 * URL with BuildModelsUrl and gets a bearer token through ResolveAccessTokenAsync. It then sends a
 * JSON GET built by CreateListModelsRequest and maps each element of the data array through
 * ParseModel. ParseModel derives the owner, type and pricing with ExtractProvider,
 * DetermineModelType and ParsePricing, and it keeps the raw price strings as JSON. The two
 * protected virtual methods let a subclass replace the HTTP client and the token source. Bad
 * entries are logged and skipped; HTTP or body failures are logged and thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Ai.Clients;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Novita AI provider type implementation.
    /// The model catalog is read from the OpenAI-compatible /openai/v1/models endpoint;
    /// embedding models are added statically.
    /// </summary>
    public class NovitaProviderType : IAiProviderType
    {
        /// <summary>
        /// Ends in /openai, so BuildModelsUrl turns it into the /openai/v1/models endpoint.
        /// </summary>
        private const string DefaultBaseUrlValue = "https://api.novita.ai/openai";
        private readonly ITraceLog _traceLog;

        public NovitaProviderType(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        /// <inheritdoc />
        public string ProviderId => "novita";

        /// <inheritdoc />
        public string DisplayName => "Novita AI";

        /// <inheritdoc />
        public string DefaultBaseUrl => DefaultBaseUrlValue;

        /// <inheritdoc />
        public bool IsStaticCatalog => false;

        /// <inheritdoc />
        public bool CanHandle(AiProviderConfig provider)
        {
            if (provider == null) return false;
            // Matches "novita" ignoring case; a null config or an empty ProviderType is never
            // handled.
            return !string.IsNullOrEmpty(provider.ProviderType) &&
                   provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            var modelsUrl = BuildModelsUrl(provider.BaseUrl);
            // The token is resolved before the request is built, so a token failure surfaces here
            // before the models endpoint is contacted.
            var apiKey = await ResolveAccessTokenAsync(provider);

            _traceLog?.Info<NovitaProviderType>("Fetching models from Novita AI: " + modelsUrl);

            using (var httpClient = CreateHttpClient())
            using (var request = CreateListModelsRequest(modelsUrl, apiKey))
            {
                // The timeout is set after creation, so it also applies to a client supplied by an
                // override.
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                var response = await httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    // The error body goes only to the log; the exception names just the status
                    // code.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _traceLog?.Error<NovitaProviderType>(
                        $"Novita AI API error: {response.StatusCode} - {errorContent}");
                    throw new HttpRequestException(
                        $"Failed to fetch models from Novita AI: {response.StatusCode}");
                }

                var content = await response.Content.ReadAsStringAsync();
                var models = new List<ProviderModelDto>();

                try
                {
                    var jsonObject = JObject.Parse(content);
                    var modelsArray = jsonObject["data"] as JArray;

                    if (modelsArray == null)
                    {
                        _traceLog?.Warn<NovitaProviderType>("Novita AI response did not contain 'data' array");
                        // A missing or non-array data field returns an empty list without the
                        // fixed embedding entries, which are added only after the array has been
                        // processed.
                        return models;
                    }

                    foreach (var modelToken in modelsArray)
                    {
                        // Catch per entry: one malformed model is logged and dropped without
                        // losing the rest.
                        try
                        {
                            var model = ParseModel(modelToken);
                            if (model != null)
                                models.Add(model);
                        }
                        catch (Exception ex)
                        {
                            _traceLog?.Warn<NovitaProviderType>(
                                "Failed to parse model: " + ex.Message);
                        }
                    }

                    // The fixed entries are appended after the API models and the list is not
                    // sorted, so they come last; the logged count includes them.
                    models.AddRange(GetKnownEmbeddingModels());

                    _traceLog?.Info<NovitaProviderType>($"Fetched {models.Count} models from Novita AI (including embeddings)");
                }
                catch (Exception ex)
                {
                    // Reached mainly for a non-JSON body; the error is logged and rethrown as is.
                    _traceLog?.Error<NovitaProviderType>(
                        "Failed to parse Novita AI response: " + ex.Message);
                    throw;
                }

                return models;
            }
        }

        /// <summary>
        /// Overridable HttpClient factory.
        /// </summary>
        protected virtual HttpClient CreateHttpClient()
        {
            // Virtual so a subclass can supply a client with its own handler; the caller disposes
            // whatever is returned.
            return new HttpClient();
        }

        /// <summary>
        /// Resolves the bearer token for request authentication.
        /// </summary>
        protected virtual Task<string> ResolveAccessTokenAsync(AiProviderConfig provider)
        {
            // Passes the key and the client-credential fields unchanged to
            // AiProviderAccessTokenProvider; the token it returns is used as is by
            // CreateListModelsRequest.
            var tokenProvider = new AiProviderAccessTokenProvider(
                provider.ApiKey,
                provider.ClientId,
                provider.ClientSecret,
                provider.AuthUrl,
                provider.Scope,
                _traceLog);

            return tokenProvider.GetAccessTokenAsync();
        }

        private static string BuildModelsUrl(string baseUrl)
        {
            // Null or blank falls back to the default. Examples after trimming the trailing slash:
            // "host/v1/" becomes "host/v1/models", "host/openai" and "host" both become
            // "host/openai/v1/models", and a URL already ending in /models is kept unchanged.
            var normalized = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrlValue : baseUrl.Trim();

            // Trimming first lets the suffix checks below see ".../v1" whether or not the config
            // had a trailing slash.
            normalized = normalized.TrimEnd('/');

            if (normalized.EndsWith("/models", StringComparison.OrdinalIgnoreCase))
                return normalized;

            if (normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                return normalized + "/models";

            // Novita's OpenAI-compatible catalog endpoint is /openai/v1/models.
            if (normalized.EndsWith("/openai", StringComparison.OrdinalIgnoreCase))
                return normalized + "/v1/models";

            return normalized + "/openai/v1/models";
        }

        private static HttpRequestMessage CreateListModelsRequest(string modelsUrl, string apiKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, modelsUrl);
            var normalizedApiKey = apiKey?.Trim();
            // A null or whitespace token leaves the request without an Authorization header.
            if (!string.IsNullOrWhiteSpace(normalizedApiKey))
            {
                // A value that already starts with "Bearer " is parsed whole so the scheme is not
                // doubled; any other token is wrapped as Bearer.
                request.Headers.Authorization = normalizedApiKey.StartsWith(
                    "Bearer ",
                    StringComparison.OrdinalIgnoreCase)
                    ? AuthenticationHeaderValue.Parse(normalizedApiKey)
                    : new AuthenticationHeaderValue("Bearer", normalizedApiKey);
            }
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Content-Type is a content header in HttpClient, so an empty body is attached only to
            // carry it on this GET.
            request.Content = new ByteArrayContent(Array.Empty<byte>());
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return request;
        }

        /// <summary>
        /// Returns known embedding models that are not listed by Novita's models API.
        /// </summary>
        private IEnumerable<ProviderModelDto> GetKnownEmbeddingModels()
        {
            // An iterator, so each enumeration creates new DTO objects. The owner is the id
            // prefix, and pricing sets only an input cost of 0.10 per million tokens.
            yield return new ProviderModelDto
            {
                Id = "baai/bge-m3",
                Name = "BGE-M3",
                Description = "BAAI BGE-M3 multilingual embedding model supporting 100+ languages, up to 8192 tokens",
                Provider = "baai",
                ContextLength = 8192,
                ModelType = "embeddings",
                InputModalities = new List<string> { "text" },
                OutputModalities = new List<string> { "embeddings" },
                Pricing = new ProviderModelPricingDto { InputCostPerMillionTokens = 0.10m }
            };
            yield return new ProviderModelDto
            {
                Id = "qwen/qwen3-embedding-8b",
                Name = "Qwen3 Embedding 8B",
                Description = "Qwen3 8B embedding model",
                Provider = "qwen",
                ContextLength = 8192,
                ModelType = "embeddings",
                InputModalities = new List<string> { "text" },
                OutputModalities = new List<string> { "embeddings" },
                Pricing = new ProviderModelPricingDto { InputCostPerMillionTokens = 0.10m }
            };
        }

        private ProviderModelDto ParseModel(JToken modelToken)
        {
            // An entry without an id returns null and is filtered out by the caller.
            var id = modelToken["id"]?.ToString();

            if (string.IsNullOrEmpty(id))
                return null;

            // The title is used as Name when present, otherwise the id. RawPricingJson keeps the
            // two raw price strings under the API's own field names, and absent fields serialize
            // as null.
            var model = new ProviderModelDto
            {
                Id = id,
                Name = modelToken["title"]?.ToString() ?? id,
                Description = modelToken["description"]?.ToString(),
                Provider = ExtractProvider(id),
                RawPricingJson = JsonConvert.SerializeObject(new NovitaPricingPayload
                {
                    InputTokenPricePerMillion = modelToken["input_token_price_per_m"]?.ToString(),
                    OutputTokenPricePerMillion = modelToken["output_token_price_per_m"]?.ToString()
                })
            };

            var contextLength = modelToken["context_size"];
            // Only a JSON integer sets ContextLength; a string such as "4096" or a float is
            // ignored and leaves it unset.
            if (contextLength != null && contextLength.Type == JTokenType.Integer)
            {
                model.ContextLength = contextLength.Value<int>();
            }

            model.ModelType = DetermineModelType(id);
            // Modalities are fixed as text in and text out, whatever ModelType was set just above.
            model.InputModalities = new List<string> { "text" };
            model.OutputModalities = new List<string> { "text" };
            model.Pricing = ParsePricing(modelToken);

            return model;
        }

        [PreserveNames]
        private sealed class NovitaPricingPayload
        {
            /// <summary>
            /// The JsonProperty names make RawPricingJson use the API's snake_case keys instead of
            /// the C# property names.
            /// </summary>
            [JsonProperty("input_token_price_per_m")]
            public string InputTokenPricePerMillion { get; set; }

            [JsonProperty("output_token_price_per_m")]
            public string OutputTokenPricePerMillion { get; set; }
        }

        private string ExtractProvider(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
                return "unknown";

            // An id like "org/model-x" gives "org"; a leading slash (index 0) or no slash falls
            // through to the prefix checks.
            var slashIndex = modelId.IndexOf('/');
            if (slashIndex > 0)
            {
                return modelId.Substring(0, slashIndex);
            }

            var lowerId = modelId.ToLowerInvariant();
            // Prefix checks run on the lowercased id, so "GPT-x" gives "openai"; an id that
            // matches none gives "other".
            if (lowerId.StartsWith("gpt") || lowerId.StartsWith("o1"))
                return "openai";
            if (lowerId.StartsWith("claude"))
                return "anthropic";
            if (lowerId.StartsWith("gemini"))
                return "google";
            if (lowerId.StartsWith("llama"))
                return "meta-llama";

            return "other";
        }

        /// <summary>
        /// Determines the model type from name patterns in the model ID.
        /// </summary>
        private string DetermineModelType(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
                return "chat";

            var lowerId = modelId.ToLowerInvariant();

            // Embedding patterns are tested before image patterns, so an id that matches both is
            // classed as embeddings; "baai/bge-m3" matches "bge-" here.
            if (lowerId.Contains("embed") ||
                lowerId.Contains("bge-") ||
                lowerId.Contains("e5-") ||
                lowerId.Contains("gte-") ||
                lowerId.Contains("jina-embedding"))
            {
                return "embeddings";
            }

            // These are substring tests, so any id containing "flux" anywhere is treated as an
            // image model.
            if (lowerId.Contains("dall-e") ||
                lowerId.Contains("stable-diffusion") ||
                lowerId.Contains("flux") ||
                lowerId.Contains("midjourney") ||
                lowerId.Contains("sdxl") ||
                lowerId.Contains("imagen"))
            {
                return "image";
            }

            return "chat";
        }

        /// <summary>
        /// Parses pricing data from Novita's input/output token price fields, dividing the
        /// raw values by 10,000 to get the cost per million tokens.
        /// </summary>
        private ProviderModelPricingDto ParsePricing(JToken modelToken)
        {
            var pricing = new ProviderModelPricingDto();

            // A missing or unparseable field leaves that cost unset. Example: a raw input price of
            // 3500 gives 3500 / 10000 = 0.35 per million tokens.
            var inputTokenPrice = modelToken["input_token_price_per_m"];
            if (inputTokenPrice != null && TryParseDecimal(inputTokenPrice.ToString(), out var inputPer10K))
            {
                pricing.InputCostPerMillionTokens = inputPer10K / 10000m;
            }

            var outputTokenPrice = modelToken["output_token_price_per_m"];
            if (outputTokenPrice != null && TryParseDecimal(outputTokenPrice.ToString(), out var outputPer10K))
            {
                pricing.OutputCostPerMillionTokens = outputPer10K / 10000m;
            }

            return pricing;
        }

        private bool TryParseDecimal(string value, out decimal result)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                result = default;
                return false;
            }

            // NumberStyles.Any with the invariant culture accepts forms such as "1,234.5", "1e3"
            // or "(5)", always with '.' as the decimal point whatever the machine culture.
            return decimal.TryParse(
                value,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out result);
        }

    }
}

/*
 * Fetches the model list for a Novita-type provider and maps it to ProviderModelDto entries.
 * ListModelsAsync calls the OpenAI-style "/v1/models" endpoint with a Bearer key and passes each
 * item in "data" to ParseModel. ParseModel derives the provider from the id prefix, classifies the
 * type with substring rules, converts the price fields from Novita's units into dollars per
 * million tokens, and also keeps the raw price strings as JSON. After the parsed models, two fixed
 * embedding entries from GetKnownEmbeddingModels are appended, with no sorting.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Novita AI provider type implementation.
    /// Connects to Novita AI's API to fetch available models with pricing and capabilities.
    /// </summary>
    public class NovitaProviderType : IAiProviderType
    {
        /// <summary>
        /// May be null; every use goes through the null-conditional operator.
        /// </summary>
        private readonly ITraceLog _traceLog;

        public NovitaProviderType(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public string ProviderId => "novita";

        public string DisplayName => "Novita AI";

        /// <summary>
        /// ListModelsAsync repeats this literal as its fallback instead of reading the property, so
        /// the two must be changed together.
        /// </summary>
        public string DefaultBaseUrl => "https://api.novita.ai/openai";

        public bool IsStaticCatalog => false;

        /// <summary>
        /// Matches on ProviderType alone, ignoring case; a null or empty type never matches.
        /// </summary>
        public bool CanHandle(AiProviderConfig provider)
        {
            if (provider == null)
                return false;

            return !string.IsNullOrEmpty(provider.ProviderType) &&
                   provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            if (string.IsNullOrEmpty(provider.ApiKey))
                throw new InvalidOperationException("API key is required to fetch models from Novita AI");

            var baseUrl = provider.BaseUrl?.TrimEnd('/') ?? "https://api.novita.ai/openai";
            var modelsUrl = $"{baseUrl}/v1/models";

            _traceLog?.Info<NovitaProviderType>($"Fetching models from Novita AI: {modelsUrl}");

            // A new client is created per call, and the Authorization header set on it applies
            // only to this request.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", provider.ApiKey);

                var response = await client.GetAsync(modelsUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // The body goes only to the log; the exception carries just the status code.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _traceLog?.Error<NovitaProviderType>($"Novita AI API error: {response.StatusCode} - {errorContent}");
                    throw new HttpRequestException($"Failed to fetch models from Novita AI: {response.StatusCode}");
                }

                var json = await response.Content.ReadAsStringAsync();
                var result = new List<ProviderModelDto>();

                // A malformed document is logged and rethrown, while failures on single items are
                // caught inside the loop and skipped.
                try
                {
                    var responseObj = JObject.Parse(json);
                    var modelsArray = responseObj["data"] as JArray;

                    // This early return also skips the fixed embedding models, so a response
                    // without "data" yields a completely empty list.
                    if (modelsArray == null)
                    {
                        _traceLog?.Warn<NovitaProviderType>("Novita AI response did not contain 'data' array");
                        return result;
                    }

                    foreach (var modelToken in modelsArray)
                    {
                        try
                        {
                            var model = ParseModel(modelToken);
                            if (model != null)
                            {
                                result.Add(model);
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog?.Warn<NovitaProviderType>($"Failed to parse model: {ex.Message}");
                        }
                    }

                    // Add known embedding models that should be supported by Novita AI
                    var embeddingModels = GetKnownEmbeddingModels();
                    // The fixed entries are appended without checking for duplicates. If the API
                    // also lists "baai/bge-m3", the result holds two entries with that id.
                    result.AddRange(embeddingModels);

                    // The logged count includes the two appended embedding entries.
                    _traceLog?.Info<NovitaProviderType>($"Fetched {result.Count} models from Novita AI (including embeddings)");
                }
                catch (Exception ex)
                {
                    _traceLog?.Error<NovitaProviderType>($"Failed to parse Novita AI response: {ex.Message}");
                    throw;
                }

                return result;
            }
        }

        /// <summary>
        /// As an iterator, it creates fresh DTO instances on each enumeration. Its prices are
        /// already in dollars per million tokens, not in Novita's 10000-per-dollar units, and
        /// Provider is set directly rather than through ExtractProvider.
        /// </summary>
        private IEnumerable<ProviderModelDto> GetKnownEmbeddingModels()
        {
            // Known embedding models that Novita AI should support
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
                Pricing = new ProviderModelPricingDto
                {
                    InputCostPerMillionTokens = 0.10m,
                }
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
                Pricing = new ProviderModelPricingDto
                {
                    InputCostPerMillionTokens = 0.10m,
                }
            };
        }

        /// <summary>
        /// Returns null when the item has no id. Name falls back to the id when "title" is absent,
        /// and Description may stay null. RawPricingJson keeps the two price fields as their
        /// original strings, so an absent field serializes as null alongside the converted Pricing.
        /// </summary>
        private ProviderModelDto? ParseModel(JToken modelToken)
        {
            var id = modelToken["id"]?.ToString();
            if (string.IsNullOrEmpty(id))
                return null;

            var dto = new ProviderModelDto
            {
                Id = id,
                Name = modelToken["title"]?.ToString() ?? id,
                Description = modelToken["description"]?.ToString(),
                Provider = ExtractProvider(id),
                RawPricingJson = JsonConvert.SerializeObject(new NovitaPricingPayload
                {
                    InputTokenPricePerMillion = modelToken["input_token_price_per_m"]?.ToString(),
                    OutputTokenPricePerMillion = modelToken["output_token_price_per_m"]?.ToString(),
                })
            };

            // Parse context size
            var contextSizeToken = modelToken["context_size"];
            // Only an integer token is used, so a context_size sent as a string or a float leaves
            // ContextLength unset.
            if (contextSizeToken != null && contextSizeToken.Type == JTokenType.Integer)
            {
                dto.ContextLength = (int)contextSizeToken;
            }

            dto.ModelType = DetermineModelType(id);
            // Modalities are fixed to text in and text out, even when DetermineModelType returns
            // embeddings or image.
            dto.InputModalities = new List<string> { "text" };
            dto.OutputModalities = new List<string> { "text" };
            dto.Pricing = ParsePricing(modelToken);

            return dto;
        }

        /// <summary>
        /// Returns the part before the first slash, so "meta-llama/llama-3-8b" gives "meta-llama".
        /// The check slashIndex &gt; 0 means a leading slash is not treated as a prefix. Ids
        /// without a prefix are matched by their start, for example "o1-mini" gives "openai", and
        /// anything unrecognised gives "other".
        /// </summary>
        private string ExtractProvider(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
                return "unknown";

            // Novita AI uses format: provider/model-name
            var slashIndex = modelId.IndexOf('/');
            if (slashIndex > 0)
            {
                return modelId.Substring(0, slashIndex);
            }

            // Handle special cases and known models without provider prefix
            var lowerModelId = modelId.ToLowerInvariant();
            if (lowerModelId.StartsWith("gpt") || lowerModelId.StartsWith("o1"))
                return "openai";
            if (lowerModelId.StartsWith("claude"))
                return "anthropic";
            if (lowerModelId.StartsWith("gemini"))
                return "google";
            if (lowerModelId.StartsWith("llama"))
                return "meta-llama";

            return "other";
        }

        /// <summary>
        /// Embedding markers are tested before image markers, using case-insensitive substrings:
        /// "baai/bge-m3" gives embeddings, "black-forest-labs/flux-1-dev" gives image, and anything
        /// else gives chat.
        /// </summary>
        private string DetermineModelType(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
                return "chat";

            var lowerModelId = modelId.ToLowerInvariant();

            if (lowerModelId.Contains("embed") ||
                lowerModelId.Contains("bge-") ||
                lowerModelId.Contains("e5-") ||
                lowerModelId.Contains("gte-") ||
                lowerModelId.Contains("jina-embedding"))
                return "embeddings";

            if (lowerModelId.Contains("dall-e") ||
                lowerModelId.Contains("stable-diffusion") ||
                lowerModelId.Contains("flux") ||
                lowerModelId.Contains("midjourney") ||
                lowerModelId.Contains("sdxl") ||
                lowerModelId.Contains("imagen"))
                return "image";

            return "chat";
        }

        /// <summary>
        /// Each price is divided by 10000 to get dollars per million tokens, so "3500" becomes
        /// 0.35. A missing or unparsable field leaves that cost at its default.
        /// </summary>
        private ProviderModelPricingDto ParsePricing(JToken modelToken)
        {
            var pricing = new ProviderModelPricingDto();

            // Parse input pricing - Novita uses 10000 = USD $1
            var inputPriceToken = modelToken["input_token_price_per_m"];
            if (inputPriceToken != null && TryParseDecimal(inputPriceToken.ToString(), out var inputPrice))
            {
                pricing.InputCostPerMillionTokens = inputPrice / 10000m;
            }

            // Parse output pricing
            var outputPriceToken = modelToken["output_token_price_per_m"];
            if (outputPriceToken != null && TryParseDecimal(outputPriceToken.ToString(), out var outputPrice))
            {
                pricing.OutputCostPerMillionTokens = outputPrice / 10000m;
            }

            return pricing;
        }

        private bool TryParseDecimal(string? value, out decimal result)
        {
            // Null, empty or whitespace input is rejected before parsing and reports zero.
            if (string.IsNullOrWhiteSpace(value))
            {
                result = 0;
                return false;
            }

            // The invariant culture with NumberStyles.Any accepts forms such as "1,000" or
            // "1.5E3", whatever the machine's locale.
            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        [PreserveNames]
        private sealed class NovitaPricingPayload
        {
            /// <summary>
            /// The JSON names match Novita's own field names, so RawPricingJson keeps the API's
            /// keys.
            /// </summary>
            [JsonProperty("input_token_price_per_m")]
            public string InputTokenPricePerMillion { get; set; }

            [JsonProperty("output_token_price_per_m")]
            public string OutputTokenPricePerMillion { get; set; }
        }
    }
}

/*
 * Lists the models offered by an OpenRouter-style API for a configured provider, turning each JSON
 * entry into a ProviderModelDto with provider, type, modalities and per-million pricing.
 * ListModelsAsync queries the general models endpoint and the embeddings models endpoint
 * concurrently on one HttpClient that sends the provider's API key as a bearer token. A failure on
 * the general endpoint propagates to the caller, while the embeddings endpoint is optional and
 * yields an empty list when its request or parse fails. Both use ParseModel; embeddings-endpoint
 * entries then have their type forced to embeddings and replace general entries with the same id.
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
    public class OpenRouterProviderType : IAiProviderType
    {
        private readonly ITraceLog _traceLog;

        public OpenRouterProviderType(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public string ProviderId
        {
            get { return "openrouter"; }
        }

        public string DisplayName
        {
            get { return "OpenRouter"; }
        }

        public string DefaultBaseUrl
        {
            get { return "https://openrouter.ai/api/v1"; }
        }

        public bool IsStaticCatalog
        {
            get { return false; }
        }

        /// <summary>
        /// Matches only when ProviderType equals "openrouter" ignoring case; a null provider or
        /// empty type returns false instead of throwing.
        /// </summary>
        public bool CanHandle(AiProviderConfig provider)
        {
            if (provider == null) return false;
            return !string.IsNullOrEmpty(provider.ProviderType)
                && provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            if (string.IsNullOrEmpty(provider.ApiKey))
                throw new InvalidOperationException("API key is required to fetch models from OpenRouter");

            var baseUrl = provider.BaseUrl?.TrimEnd('/') ?? DefaultBaseUrl;

            // The client is created and disposed per call, so both fetches must finish inside this
            // block, which the WhenAll below ensures.
            using (var client = new HttpClient())
            {
                // HttpClient.Timeout applies to each request, so the two fetches each get their
                // own 30-second limit.
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", provider.ApiKey);

                // Fetch general models and embeddings models in parallel
                var modelsTask = FetchModelsFromEndpointAsync(client, $"{baseUrl}/models", "general");
                var embeddingsTask = FetchEmbeddingsModelsAsync(client, $"{baseUrl}/embeddings/models");

                // WhenAll faults if the general fetch throws; the embeddings fetch catches
                // failures of its request and parsing and returns a list instead.
                await Task.WhenAll(modelsTask, embeddingsTask);

                // Both tasks have completed here, so these awaits only unwrap their results.
                var generalModels = await modelsTask;
                var embeddingsModels = await embeddingsTask;

                // Deduplicate: remove embeddings models from general list, keep from embeddings endpoint
                var embeddingsModelIds = new HashSet<string>(
                    embeddingsModels.Select(m => m.Id),
                    StringComparer.OrdinalIgnoreCase
                );

                // Example: with general ids "a/embed-x" and "a/chat-y" and embeddings id
                // "A/EMBED-X", only "a/chat-y" is kept, because the set ignores case.
                var filteredGeneralModels = generalModels
                    .Where(m => !embeddingsModelIds.Contains(m.Id))
                    .ToList();

                // Combine: general models first, then embeddings
                var result = filteredGeneralModels.Concat(embeddingsModels).ToList();

                // The general count in this message is taken before filtering, so the two figures
                // can add up to more than the total when ids overlap.
                _traceLog?.Info<OpenRouterProviderType>($"Fetched {result.Count} total models from OpenRouter ({generalModels.Count} general, {embeddingsModels.Count} embeddings)");

                return result;
            }
        }

        /// <summary>
        /// Fetches models from a specific OpenRouter endpoint (/models or /embeddings/models)
        /// </summary>
        private async Task<List<ProviderModelDto>> FetchModelsFromEndpointAsync(HttpClient client, string url, string endpointName)
        {
            _traceLog?.Info<OpenRouterProviderType>($"Fetching models from OpenRouter {endpointName} endpoint: {url}");

            var result = new List<ProviderModelDto>();

            try
            {
                var response = await client.GetAsync(url);

                // The body is read only for the log; the HttpRequestException is then caught
                // below, logged again and rethrown to the caller.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _traceLog?.Error<OpenRouterProviderType>($"OpenRouter API error ({endpointName}): {response.StatusCode} - {errorContent}");
                    throw new HttpRequestException($"Failed to fetch models from OpenRouter {endpointName} endpoint: {response.StatusCode}");
                }

                var json = await response.Content.ReadAsStringAsync();
                // JObject.Parse throws on a body that is not a JSON object, which the outer catch
                // logs and rethrows.
                var responseObj = JObject.Parse(json);
                // A missing "data" key or a non-array value gives an empty list rather than an
                // error.
                var modelsArray = responseObj["data"] as JArray;

                if (modelsArray == null)
                {
                    _traceLog?.Warn<OpenRouterProviderType>($"OpenRouter {endpointName} response did not contain 'data' array");
                    return result;
                }

                foreach (var modelToken in modelsArray)
                {
                    // One malformed entry is logged and skipped so the rest still load; entries
                    // without an id come back null and are dropped without a log.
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
                        _traceLog?.Warn<OpenRouterProviderType>($"Failed to parse model from {endpointName} endpoint: {ex.Message}");
                    }
                }

                _traceLog?.Info<OpenRouterProviderType>($"Fetched {result.Count} models from OpenRouter {endpointName} endpoint");
            }
            catch (Exception ex)
            {
                _traceLog?.Error<OpenRouterProviderType>($"Failed to fetch/parse OpenRouter {endpointName} response: {ex.Message}");
                // Rethrowing keeps the original exception, so Task.WhenAll in ListModelsAsync
                // faults with it.
                throw;
            }

            return result;
        }

        /// <summary>
        /// Fetches embeddings models from dedicated OpenRouter endpoint with embeddings-specific metadata
        /// </summary>
        private async Task<List<ProviderModelDto>> FetchEmbeddingsModelsAsync(HttpClient client, string url)
        {
            _traceLog?.Info<OpenRouterProviderType>($"Fetching embeddings models from OpenRouter: {url}");

            var result = new List<ProviderModelDto>();

            try
            {
                var response = await client.GetAsync(url);

                // Unlike the general fetch, a bad status here ends with an empty list and only a
                // warning.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _traceLog?.Warn<OpenRouterProviderType>($"OpenRouter embeddings API returned {response.StatusCode} - falling back to general endpoint detection. Error: {errorContent}");
                    // Don't throw - we can fall back to detecting embeddings from general models
                    return result;
                }

                var json = await response.Content.ReadAsStringAsync();
                var responseObj = JObject.Parse(json);
                var modelsArray = responseObj["data"] as JArray;

                if (modelsArray == null)
                {
                    _traceLog?.Warn<OpenRouterProviderType>("OpenRouter embeddings response did not contain 'data' array");
                    return result;
                }

                foreach (var modelToken in modelsArray)
                {
                    try
                    {
                        // Same per-entry parsing as the general endpoint; the modality-based type
                        // it computes is overwritten below.
                        var model = ParseModel(modelToken);
                        if (model != null)
                        {
                            // Force the type to embeddings since this is from the embeddings endpoint
                            model.ModelType = "embeddings";
                            result.Add(model);
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog?.Warn<OpenRouterProviderType>($"Failed to parse embeddings model: {ex.Message}");
                    }
                }

                _traceLog?.Info<OpenRouterProviderType>($"Fetched {result.Count} embeddings models from dedicated OpenRouter endpoint");
            }
            catch (Exception ex)
            {
                // Don't fail completely - embeddings endpoint is supplementary
                _traceLog?.Warn<OpenRouterProviderType>($"Failed to fetch embeddings models (will use general endpoint detection): {ex.Message}");
            }

            // After a failed request, status or parse this list is empty, so ListModelsAsync keeps
            // the general list alone, where DetermineModelType still classifies embeddings models
            // by modality or id.
            return result;
        }

        /// <summary>
        /// Parses a single model from OpenRouter API response
        /// </summary>
        private ProviderModelDto ParseModel(JToken modelToken)
        {
            // Extract basic fields from root level
            var id = modelToken["id"]?.ToString();
            if (string.IsNullOrEmpty(id))
            {
                return null; // Skip models without ID
            }

            // Name falls back to the id: an entry with only "id": "openai/gpt-4" gets that as Name
            // and "openai" as Provider. The pricing object is also kept as compact JSON text.
            var model = new ProviderModelDto
            {
                Id = id,
                Name = modelToken["name"]?.ToString() ?? id,
                Description = modelToken["description"]?.ToString(),
                Provider = ExtractProvider(id),
                RawPricingJson = modelToken["pricing"]?.ToString(Formatting.None)
            };

            // Extract context length
            var contextLength = modelToken["context_length"];
            // Only a JSON integer is accepted; a string such as "8192" or a float leaves
            // ContextLength null.
            if (contextLength != null && contextLength.Type == JTokenType.Integer)
            {
                model.ContextLength = contextLength.Value<int>();
            }

            // Extract max completion tokens from top_provider
            var topProvider = modelToken["top_provider"];
            if (topProvider != null)
            {
                var maxCompletionTokens = topProvider["max_completion_tokens"];
                // An explicit JSON null leaves the value null; a non-numeric value throws here,
                // and the calling fetcher's per-entry catch skips the whole model.
                if (maxCompletionTokens != null && maxCompletionTokens.Type != JTokenType.Null)
                {
                    model.MaxCompletionTokens = maxCompletionTokens.Value<int?>();
                }
            }

            // Extract modality information from root level architecture field
            var architecture = modelToken["architecture"];
            if (architecture != null)
            {
                // Modality lists are replaced only when present as arrays; otherwise they stay the
                // empty defaults, which DetermineModelType treats as undecided.
                var inputModalities = architecture["input_modalities"] as JArray;
                if (inputModalities != null)
                {
                    model.InputModalities = inputModalities.Select(m => m.ToString()).ToList();
                }

                var outputModalities = architecture["output_modalities"] as JArray;
                if (outputModalities != null)
                {
                    model.OutputModalities = outputModalities.Select(m => m.ToString()).ToList();
                }
            }

            // Determine model type from architecture
            model.ModelType = DetermineModelType(model.OutputModalities, id);

            // Parse pricing at root level
            var pricing = modelToken["pricing"];
            if (pricing != null)
            {
                // Pricing is parsed after the type is set because image-only prices are read only
                // for image models.
                model.Pricing = ParsePricing(pricing, model.ModelType);
            }

            return model;
        }

        /// <summary>
        /// Extracts provider name from model ID (e.g., "openai" from "openai/gpt-4")
        /// </summary>
        private string ExtractProvider(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
                return "unknown";

            var slashIndex = modelId.IndexOf('/');
            // slashIndex > 0 needs text before the slash: "openai/gpt-4" gives "openai", while
            // "/gpt-4" and ids without a slash go to the prefix checks below.
            if (slashIndex > 0)
            {
                return modelId.Substring(0, slashIndex);
            }

            // Fallback: try to infer from common patterns
            var lower = modelId.ToLowerInvariant();
            // Matching is on the lowercased id, e.g. "GPT-4o" maps to openai; an id matching no
            // prefix becomes "other".
            if (lower.StartsWith("gpt") || lower.StartsWith("o1") || lower.StartsWith("dall-e"))
                return "openai";
            if (lower.StartsWith("claude"))
                return "anthropic";
            if (lower.StartsWith("gemini"))
                return "google";

            return "other";
        }

        /// <summary>
        /// Determines model type from output modalities and model ID
        /// </summary>
        private string DetermineModelType(List<string> outputModalities, string modelId)
        {
            // Check output modalities first
            if (outputModalities != null && outputModalities.Count > 0)
            {
                // Declared outputs win over name matching, and embeddings is checked before image,
                // so a model with image output is image-typed even if its id contains "embed".
                if (outputModalities.Any(m => m.Equals("embeddings", StringComparison.OrdinalIgnoreCase)))
                    return "embeddings";

                if (outputModalities.Any(m => m.Equals("image", StringComparison.OrdinalIgnoreCase)))
                    return "image";
            }

            // Reached when modalities are missing or list neither embeddings nor image, e.g.
            // text-only output: "text-embedding-3-small" still returns embeddings because it
            // contains "embed".
            if (!string.IsNullOrEmpty(modelId))
            {
                var lower = modelId.ToLowerInvariant();

                // Embeddings detection
                if (lower.Contains("embed") ||
                    lower.Contains("bge-") ||
                    lower.Contains("e5-") ||
                    lower.Contains("gte-") ||
                    lower.Contains("jina-embedding"))
                    return "embeddings";

                // Image generation detection
                if (lower.Contains("dall-e") ||
                    lower.Contains("stable-diffusion") ||
                    lower.Contains("flux") ||
                    lower.Contains("midjourney") ||
                    lower.Contains("sdxl") ||
                    lower.Contains("imagen"))
                    return "image";
            }

            // Default to chat
            return "chat";
        }

        /// <summary>
        /// Parses pricing structure from OpenRouter API.
        /// Keys: prompt, completion, input_cache_read, input_cache_write, request, image, image_output, image_token
        /// </summary>
        private ProviderModelPricingDto ParsePricing(JToken pricing, string modelType)
        {
            // Each price stays null when its key is missing or unparsable; a price of "0" parses
            // to 0 and is kept, so null and zero stay distinct.
            var result = new ProviderModelPricingDto();

            // prompt: per input token (per million = value * 1,000,000)
            var inputCost = pricing["prompt"];
            if (inputCost != null && TryParseDecimal(inputCost.ToString(), out var inputPerToken))
            {
                // Per-token prices are scaled by a million, e.g. a prompt price of "0.000003"
                // becomes 3 per million tokens.
                result.InputCostPerMillionTokens = inputPerToken * 1_000_000m;
            }

            // completion: per output token (per million = value * 1,000,000)
            var outputCost = pricing["completion"];
            if (outputCost != null && TryParseDecimal(outputCost.ToString(), out var outputPerToken))
            {
                result.OutputCostPerMillionTokens = outputPerToken * 1_000_000m;
            }

            // input_cache_read: per cached input token
            var cachedInputCost = pricing["input_cache_read"];
            if (cachedInputCost != null && TryParseDecimal(cachedInputCost.ToString(), out var cachedInputPerToken))
            {
                result.CachedInputCostPerMillionTokens = cachedInputPerToken * 1_000_000m;
            }

            // input_cache_write: per cache-write token
            var cacheWriteCost = pricing["input_cache_write"];
            if (cacheWriteCost != null && TryParseDecimal(cacheWriteCost.ToString(), out var cacheWritePerToken))
            {
                result.CacheWriteCostPerMillionTokens = cacheWritePerToken * 1_000_000m;
            }

            // Image-specific pricing
            if (modelType == "image")
            {
                // request: flat per-request fee
                var requestCost = pricing["request"];
                // Request, image and image_output prices are stored as given, without scaling to
                // per-million.
                if (requestCost != null && TryParseDecimal(requestCost.ToString(), out var requestPerCall))
                {
                    result.RequestCost = requestPerCall;
                }

                // image: cost per generated image
                var imageCost = pricing["image"];
                if (imageCost != null && TryParseDecimal(imageCost.ToString(), out var imagePerCall))
                {
                    result.ImageCost = imagePerCall;
                }

                // image_output: per generated image output (Gemini)
                var imageOutputCost = pricing["image_output"];
                if (imageOutputCost != null && TryParseDecimal(imageOutputCost.ToString(), out var imageOutputPerCall))
                {
                    result.ImageOutputCost = imageOutputPerCall;
                }

                // image_token: per image token (Flux, Gemma)
                var imageTokenCost = pricing["image_token"];
                if (imageTokenCost != null && TryParseDecimal(imageTokenCost.ToString(), out var imageTokenPerDigit))
                {
                    // A single image_token price fills both the input and output image-token
                    // rates.
                    var perMillion = imageTokenPerDigit * 1_000_000m;
                    result.InputImageTokenCostPerMillion = perMillion;
                    result.OutputImageTokenCostPerMillion = perMillion;
                }

                // For image models, prompt is used as the text token cost
                result.InputTextTokenCostPerMillion = result.InputCostPerMillionTokens;
                // Fallback example: prompt "0.000001" with no image_token sets both image-token
                // rates to 1 per million; with prompt also missing they stay null.
                if (result.InputImageTokenCostPerMillion == null)
                {
                    // If prompt exists for an image model, use it as default image token cost
                    result.InputImageTokenCostPerMillion = result.InputCostPerMillionTokens;
                }

                if (result.OutputImageTokenCostPerMillion == null)
                {
                    result.OutputImageTokenCostPerMillion = result.InputCostPerMillionTokens;
                }
            }

            return result;
        }

        private bool TryParseDecimal(string value, out decimal result)
        {
            // Blank strings fail without calling decimal.TryParse and leave result at 0.
            if (string.IsNullOrWhiteSpace(value))
            {
                result = 0;
                return false;
            }

            // NumberStyles.Any with the invariant culture accepts exponent forms such as "3E-06"
            // and reads "." as the decimal point whatever the server culture.
            return decimal.TryParse(
                value,
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out result
            );
        }
    }
}

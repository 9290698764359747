/*
 * Fetches the model list for an Anthropic-type provider and turns each entry into a
 * ProviderModelDto. CanHandle selects this handler only by ProviderType. ListModelsAsync sends one
 * GET with the API key and version headers, reads the JSON "data" array, and passes each item to
 * ParseModel. ParseModel builds the DTO, using InferModelType and the two modality builders to
 * derive type, description and modalities from the id and the image capability flag. Items that
 * fail to parse are logged and dropped, and the surviving models are returned sorted by Name.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Anthropic provider type implementation.
    /// Connects to Anthropic's API to fetch available models with their capabilities.
    /// </summary>
    public class AnthropicProviderType : IAiProviderType
    {
        /// <summary>
        /// Sent as the anthropic-version header on every models request.
        /// </summary>
        private const string AnthropicVersion = "2023-06-01";
        /// <summary>
        /// May be null; every use goes through the null-conditional operator, so logging is
        /// optional.
        /// </summary>
        private readonly ITraceLog _traceLog;

        public AnthropicProviderType(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public string ProviderId => "anthropic";

        public string DisplayName => "Anthropic";

        public string DefaultBaseUrl => "https://api.anthropic.com/v1";

        public bool IsStaticCatalog => false;

        /// <summary>
        /// Only ProviderType is compared, ignoring case, so "ANTHROPIC" matches while a null or
        /// empty type never does; BaseUrl plays no part.
        /// </summary>
        public bool CanHandle(AiProviderConfig provider)
        {
            if (provider == null)
                return false;

            return !string.IsNullOrEmpty(provider.ProviderType) &&
                   provider.ProviderType.Equals(this.ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            // Checked before any network call, so a missing key fails fast instead of producing an
            // HTTP error.
            if (string.IsNullOrEmpty(provider.ApiKey))
                throw new InvalidOperationException("API key is required to fetch models from Anthropic");

            var baseUrl = provider.BaseUrl?.TrimEnd('/') ?? DefaultBaseUrl;
            var modelsUrl = $"{baseUrl}/models?limit=1000"; // Request up to 1000 models

            _traceLog?.Info<AnthropicProviderType>($"Fetching models from Anthropic: {modelsUrl}");

            // A new client is created per call and disposed when the using block ends, so the
            // headers added below apply only to this request.
            using (var client = new HttpClient())
            {
                // If the request runs past 30 seconds, GetAsync throws, and that exception
                // propagates to the caller.
                client.Timeout = TimeSpan.FromSeconds(30);

                client.DefaultRequestHeaders.Add("x-api-key", provider.ApiKey);
                client.DefaultRequestHeaders.Add("anthropic-version", AnthropicVersion);

                var response = await client.GetAsync(modelsUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // The response body is written only to the log; the thrown exception carries
                    // just the status code.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _traceLog?.Error<AnthropicProviderType>($"Anthropic API error: {response.StatusCode} - {errorContent}");
                    throw new HttpRequestException($"Failed to fetch models from Anthropic: {response.StatusCode}");
                }

                var json = await response.Content.ReadAsStringAsync();
                var result = new List<ProviderModelDto>();

                try
                {
                    // Malformed JSON throws here, and the outer catch logs it and rethrows it
                    // unchanged.
                    var responseObj = JObject.Parse(json);

                    // Anthropic returns models in "data" array with pagination fields
                    var modelsArray = responseObj["data"] as JArray;

                    // A missing "data" key, or one that is not an array, yields an empty list
                    // rather than an error.
                    if (modelsArray == null)
                    {
                        _traceLog?.Warn<AnthropicProviderType>("Anthropic response did not contain 'data' array");
                        return result;
                    }

                    foreach (var modelToken in modelsArray)
                    {
                        // A failure on one item is logged and skipped, so one bad entry does not
                        // discard the rest of the list.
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
                            _traceLog?.Warn<AnthropicProviderType>($"Failed to parse Anthropic model: {ex.Message}");
                        }
                    }

                    // Sort models by name for consistent ordering
                    result = result.OrderBy(m => m.Name).ToList();

                    _traceLog?.Info<AnthropicProviderType>($"Fetched {result.Count} models from Anthropic");
                }
                catch (Exception ex)
                {
                    _traceLog?.Error<AnthropicProviderType>($"Failed to parse Anthropic response: {ex.Message}");
                    throw;
                }

                return result;
            }
        }

        /// <summary>
        /// Returns null when the item has no id. For an item with an id, no display_name and
        /// capabilities.image_input.supported = true, Name falls back to the id, Description reads
        /// "Anthropic multimodal chat model", and InputModalities is text plus image.
        /// </summary>
        private static ProviderModelDto? ParseModel(JToken modelToken)
        {
            var id = modelToken["id"]?.ToString();
            if (string.IsNullOrEmpty(id))
                return null;

            // Get capabilities object
            var capabilities = modelToken["capabilities"];
            // Any missing level of the path gives false. A value that cannot convert to bool
            // throws, and the per-item catch in ListModelsAsync handles it.
            var supportsImages = capabilities?["image_input"]?["supported"]?.Value<bool>() ?? false;

            // Infer model type from the model ID
            var modelType = InferModelType(id);

            var dto = new ProviderModelDto
            {
                Id = id,
                Name = modelToken["display_name"]?.ToString() ?? id,
                Provider = "anthropic",
                Description = supportsImages ? $"Anthropic multimodal {modelType} model" : $"Anthropic {modelType} model",
                ContextLength = modelToken["max_input_tokens"]?.Value<int?>(),
                MaxCompletionTokens = modelToken["max_tokens"]?.Value<int?>(),
                ModelType = modelType,
                InputModalities = BuildInputModalities(modelType, supportsImages),
                OutputModalities = BuildOutputModalities(modelType),
            };

            return dto;
        }

        /// <summary>
        /// Uses case-insensitive substring checks in order, so an id that contains both "embed" and
        /// "image" is classed as embeddings.
        /// </summary>
        private static string InferModelType(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return "chat";

            var lowerModelId = modelId.ToLowerInvariant();
            if (lowerModelId.Contains("embed")) return "embeddings";
            if (lowerModelId.Contains("image")) return "image";
            return "chat";
        }

        /// <summary>
        /// Embeddings always take text only and image models always take text and image, whatever
        /// the flag says; only chat models use supportsImages.
        /// </summary>
        private static List<string> BuildInputModalities(string modelType, bool supportsImages)
        {
            if (modelType == "embeddings") return new List<string> { "text" };
            if (modelType == "image") return new List<string> { "text", "image" };
            var modalities = new List<string> { "text" };
            if (supportsImages)
            {
                modalities.Add("image");
            }
            return modalities;
        }

        private static List<string> BuildOutputModalities(string modelType)
        {
            // Output mirrors the model type: embeddings produce embeddings, image models produce
            // images, and everything else produces text.
            return modelType switch
            {
                "embeddings" => new List<string> { "embeddings" },
                "image" => new List<string> { "image" },
                _ => new List<string> { "text" }
            };
        }
    }
}

/*
 * Fetches Anthropic's model list over HTTP and turns each entry into a ProviderModelDto for the
 * catalog. ListModelsAsync checks the config and sends one authenticated GET. It then passes every
 * element of the response's data array through ParseModel, which uses InferModelType to pick a
 * type and the two Build methods to derive modalities from that type. A malformed entry is logged
 * and skipped, while an HTTP failure or an unparseable body is logged and thrown. The remaining
 * models come back sorted by display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Ixrovik;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Anthropic provider type implementation.
    /// Lists models through the Anthropic models API.
    /// </summary>
    public class AnthropicProviderType : IAiProviderType
    {
        /// <summary>
        /// Optional: every use goes through ?. so a null log just disables tracing.
        /// </summary>
        private readonly ITraceLog _traceLog;
        private const string AnthropicVersion = "2023-06-01";

        public AnthropicProviderType(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        /// <inheritdoc />
        public string ProviderId => "anthropic";

        /// <inheritdoc />
        public string DisplayName => "Anthropic";

        /// <inheritdoc />
        public string DefaultBaseUrl => "https://api.anthropic.com/v1";

        /// <inheritdoc />
        public bool IsStaticCatalog => false;

        /// <inheritdoc />
        public bool CanHandle(AiProviderConfig provider)
        {
            // A null config or an empty ProviderType is never claimed; the match on "anthropic"
            // ignores case, so "Anthropic" also matches.
            if (provider == null) return false;
            return !string.IsNullOrEmpty(provider.ProviderType) &&
                   provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            // Checked before any request is built, so a missing key fails without network traffic.
            if (string.IsNullOrEmpty(provider.ApiKey))
                throw new InvalidOperationException("API key is required to fetch models from Anthropic");

            // A null BaseUrl falls back to the default, and a trailing slash is trimmed, so
            // ".../v1/" and ".../v1" both give ".../v1/models".
            var baseUrl = provider.BaseUrl?.TrimEnd('/') ?? DefaultBaseUrl;
            // One request with a limit of 1000; only this single response is read.
            var modelsUrl = $"{baseUrl}/models?limit=1000";

            _traceLog?.Info<AnthropicProviderType>("Fetching models from Anthropic: " + modelsUrl);

            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                // Headers go on DefaultRequestHeaders because this client serves only this one
                // request.
                httpClient.DefaultRequestHeaders.Add("x-api-key", provider.ApiKey);
                httpClient.DefaultRequestHeaders.Add("anthropic-version", AnthropicVersion);
                // The workspace header is sent only for a non-blank WorkspaceId, with surrounding
                // spaces trimmed.
                if (!string.IsNullOrWhiteSpace(provider.WorkspaceId))
                {
                    httpClient.DefaultRequestHeaders.Add("anthropic-workspace-id", provider.WorkspaceId.Trim());
                }

                var response = await httpClient.GetAsync(modelsUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // The body is read only for the log; the thrown exception carries just the
                    // status code.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _traceLog?.Error<AnthropicProviderType>(
                        $"Anthropic API error: {response.StatusCode} - {errorContent}");
                    throw new HttpRequestException(
                        $"Failed to fetch models from Anthropic: {response.StatusCode}");
                }

                var content = await response.Content.ReadAsStringAsync();
                var models = new List<ProviderModelDto>();

                try
                {
                    var jsonObject = JObject.Parse(content);
                    // "as JArray" gives null both when data is missing and when it is not an
                    // array, and both cases return an empty list instead of throwing.
                    var modelsArray = jsonObject["data"] as JArray;

                    if (modelsArray == null)
                    {
                        _traceLog?.Warn<AnthropicProviderType>("Anthropic response did not contain 'data' array");
                        return models;
                    }

                    foreach (var modelToken in modelsArray)
                    {
                        // The inner catch isolates one bad entry, for example a non-boolean
                        // "supported" flag that makes Value<bool>() throw, so the other models are
                        // still returned.
                        try
                        {
                            var model = ParseModel(modelToken);
                            if (model != null)
                                models.Add(model);
                        }
                        catch (Exception ex)
                        {
                            _traceLog?.Warn<AnthropicProviderType>(
                                "Failed to parse Anthropic model: " + ex.Message);
                        }
                    }

                    // Sorted by Name with the default string comparer; Name is the display name
                    // or, when that is missing, the id.
                    models = models.OrderBy(m => m.Name).ToList();
                    _traceLog?.Info<AnthropicProviderType>($"Fetched {models.Count} models from Anthropic");
                }
                catch (Exception ex)
                {
                    // Reached mainly when the body is not JSON; the error is logged and rethrown
                    // unchanged.
                    _traceLog?.Error<AnthropicProviderType>(
                        "Failed to parse Anthropic response: " + ex.Message);
                    throw;
                }

                return models;
            }
        }

        /// <summary>
        /// Parses a model definition from the Anthropic API response
        /// (id, display_name, capabilities, max_input_tokens, max_tokens).
        /// </summary>
        private static ProviderModelDto ParseModel(JToken modelToken)
        {
            // An entry without an id is dropped by returning null, which the caller filters out.
            var id = modelToken["id"]?.ToString();
            if (string.IsNullOrEmpty(id))
                return null;

            var capabilities = modelToken["capabilities"];
            // Any missing link in capabilities.image_input.supported gives false. Example: a chat
            // id with supported set to true gets Description "Anthropic multimodal chat model" and
            // inputs text and image.
            var supportsImages = capabilities?["image_input"]?["supported"]?.Value<bool>() ?? false;
            var modelType = InferModelType(id);

            // The raw capabilities token, possibly null, goes to the reasoning-level mapping.
            // ContextLength and MaxCompletionTokens stay null when their fields are absent.
            var model = new ProviderModelDto
            {
                Id = id,
                SupportedReasoningLevels = ProviderReasoningLevelMapping.FromAnthropicCapabilities(capabilities),
                Name = modelToken["display_name"]?.ToString() ?? id,
                Provider = "anthropic",
                Description = supportsImages
                    ? $"Anthropic multimodal {modelType} model"
                    : $"Anthropic {modelType} model",
                ContextLength = modelToken["max_input_tokens"]?.Value<int?>(),
                MaxCompletionTokens = modelToken["max_tokens"]?.Value<int?>(),
                ModelType = modelType,
                InputModalities = BuildInputModalities(modelType, supportsImages),
                OutputModalities = BuildOutputModalities(modelType)
            };

            return model;
        }

        /// <summary>
        /// Infers the model type from the Anthropic model ID.
        /// Embedding and image models are detected by name patterns.
        /// </summary>
        private static string InferModelType(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return "chat";

            var lowerId = modelId.ToLowerInvariant();
            // "embed" is tested before "image", so an id containing both, such as "x-image-embed",
            // is classed as embeddings. Matching ignores case.
            if (lowerId.Contains("embed"))
                return "embeddings";
            if (lowerId.Contains("image"))
                return "image";

            return "chat";
        }

        /// <summary>
        /// Builds input modality list based on model type and image capability.
        /// </summary>
        private static List<string> BuildInputModalities(string modelType, bool supportsImages)
        {
            // Embedding and image types fix their inputs whatever the capability flag says; only
            // chat models consult supportsImages.
            if (modelType == "embeddings")
                return new List<string> { "text" };

            if (modelType == "image")
                return new List<string> { "text", "image" };

            var modalities = new List<string> { "text" };
            if (supportsImages)
                modalities.Add("image");
            return modalities;
        }

        /// <summary>
        /// Builds output modality list based on model type.
        /// </summary>
        private static List<string> BuildOutputModalities(string modelType)
        {
            // Output follows the type alone: "embeddings" for embedding models, "image" for image
            // models, and "text" for everything else, chat included.
            switch (modelType)
            {
                case "embeddings":
                    return new List<string> { "embeddings" };
                case "image":
                    return new List<string> { "image" };
                default:
                    return new List<string> { "text" };
            }
        }
    }
}

/*
 * Builds the OpenAI entry of the model catalog by fetching the provider's live /models list and
 * turning each entry into a ProviderModelDto. ListModelsAsync resolves an access token, calls the
 * endpoint, and passes each item in the "data" array to ParseModel. ParseModel enriches each id
 * from the built-in KnownModels table, using FindKnownMetadata's exact, suffix-stripped or prefix
 * match. Ids with no match get a name, type and modalities inferred from the id text alone. The
 * result puts exact table matches first and then sorts by display name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Provides models from OpenAI's /models API endpoint.
    /// Supports GPT-4, GPT-4o, o1, o3, embeddings, and other OpenAI models.
    /// </summary>
    public class OpenAiProviderType : IAiProviderType
    {
        /// <summary>
        /// Every use goes through ?., so logging is skipped rather than failing when no trace log
        /// is present.
        /// </summary>
        private readonly ITraceLog? _traceLog;

        /// <summary>
        /// Known OpenAI model metadata for rich information.
        /// </summary>
        private static readonly Dictionary<string, OpenAiModelMetadata> KnownModels = new(StringComparer.OrdinalIgnoreCase)
        {
            // GPT-4.1 series (latest)
            ["gpt-4.1"] = new("GPT-4.1", "Latest GPT-4.1 model with improved capabilities", "chat", 1047576, 32768,
                2.00m, 8.00m, null),
            ["gpt-4.1-mini"] = new("GPT-4.1 Mini", "Smaller, faster GPT-4.1 variant", "chat", 1047576, 32768,
                0.40m, 1.60m, null),
            ["gpt-4.1-nano"] = new("GPT-4.1 Nano", "Smallest GPT-4.1 variant for simple tasks", "chat", 1047576, 32768,
                0.10m, 0.40m),

            // GPT-4o series (omni)
            ["gpt-4o"] = new("GPT-4o", "Most capable GPT-4 model with vision capabilities", "chat", 128000, 16384,
                2.50m, 10.00m, 1.25m),
            ["gpt-4o-mini"] = new("GPT-4o Mini", "Smaller, faster, and cheaper version of GPT-4o", "chat", 128000, 16384,
                0.15m, 0.60m, 0.075m),

            // o1 and o3 series (reasoning models)
            ["o1"] = new("o1", "Advanced reasoning model for complex tasks", "chat", 200000, 100000,
                15.00m, 60.00m, 7.50m),
            ["o1-mini"] = new("o1 Mini", "Faster reasoning model for coding and STEM", "chat", 128000, 65536,
                1.10m, 4.40m, 0.55m),
            ["o1-pro"] = new("o1 Pro", "Most powerful reasoning model", "chat", 200000, 100000,
                150.00m, 600.00m),
            ["o3-mini"] = new("o3 Mini", "Latest mini reasoning model", "chat", 200000, 100000,
                1.10m, 4.40m, 0.55m),

            // GPT-4 series
            ["gpt-4-turbo"] = new("GPT-4 Turbo", "GPT-4 Turbo with vision, 128K context", "chat", 128000, 4096,
                10.00m, 30.00m),
            ["gpt-4-turbo-preview"] = new("GPT-4 Turbo Preview", "Preview of GPT-4 Turbo", "chat", 128000, 4096,
                10.00m, 30.00m),
            ["gpt-4"] = new("GPT-4", "Original GPT-4 model", "chat", 8192, 4096,
                30.00m, 60.00m),
            ["gpt-4-32k"] = new("GPT-4 32K", "GPT-4 with extended context", "chat", 32768, 4096,
                60.00m, 120.00m),

            // GPT-3.5 series
            ["gpt-3.5-turbo"] = new("GPT-3.5 Turbo", "Fast and cost-effective model for simpler tasks", "chat", 16385, 4096,
                0.50m, 1.50m),
            ["gpt-3.5-turbo-16k"] = new("GPT-3.5 Turbo 16K", "GPT-3.5 with extended context", "chat", 16385, 4096,
                3.00m, 4.00m),
            ["gpt-3.5-turbo-instruct"] = new("GPT-3.5 Turbo Instruct", "Instruction-following model", "chat", 4096, 4096,
                1.50m, 2.00m),

            // Embedding models
            ["text-embedding-3-large"] = new("Text Embedding 3 Large", "Most capable embedding model, 3072 dimensions", "embeddings", 8191, null,
                0.13m),
            ["text-embedding-3-small"] = new("Text Embedding 3 Small", "Efficient embedding model, 1536 dimensions", "embeddings", 8191, null,
                0.02m),
            ["text-embedding-ada-002"] = new("Text Embedding Ada 002", "Legacy embedding model, 1536 dimensions", "embeddings", 8191, null,
                0.10m),

            // Image models
            ["dall-e-3"] = new("DALL-E 3", "Latest image generation model with high quality output", "image"),
            ["dall-e-2"] = new("DALL-E 2", "Previous generation image model", "image"),

            // Audio models
            ["whisper-1"] = new("Whisper", "Speech-to-text transcription model", "audio"),
            ["tts-1"] = new("TTS-1", "Text-to-speech model", "audio"),
            ["tts-1-hd"] = new("TTS-1 HD", "High-definition text-to-speech model", "audio"),

            // Moderation
            ["text-moderation-latest"] = new("Text Moderation Latest", "Latest content moderation model", "moderation"),
            ["text-moderation-stable"] = new("Text Moderation Stable", "Stable content moderation model", "moderation"),
            ["omni-moderation-latest"] = new("Omni Moderation Latest", "Multimodal content moderation model", "moderation")
        };

        /// <summary>
        /// Metadata for known OpenAI models.
        /// </summary>
        private sealed class OpenAiModelMetadata
        {
            /// <summary>
            /// Numeric members stay null when one of the shorter constructors is used, so callers
            /// must treat missing context or cost as unknown.
            /// </summary>
            public string DisplayName { get; }
            public string Description { get; }
            public string ModelType { get; }
            public int? ContextLength { get; }
            public int? MaxCompletionTokens { get; }
            public decimal? InputCostPerMillion { get; }
            public decimal? OutputCostPerMillion { get; }
            public decimal? CachedInputCostPerMillion { get; }

            /// <summary>
            /// Used for chat models; the cached-input price defaults to null when only input and
            /// output prices are given, as for gpt-4.1-nano.
            /// </summary>
            public OpenAiModelMetadata(string displayName, string description, string modelType,
                int contextLength, int? maxCompletionTokens,
                decimal inputCostPerMillion, decimal outputCostPerMillion,
                decimal? cachedInputCostPerMillion = null)
            {
                DisplayName = displayName;
                Description = description;
                ModelType = modelType;
                ContextLength = contextLength;
                MaxCompletionTokens = maxCompletionTokens;
                InputCostPerMillion = inputCostPerMillion;
                OutputCostPerMillion = outputCostPerMillion;
                CachedInputCostPerMillion = cachedInputCostPerMillion;
            }

            /// <summary>
            /// Used for embedding entries: only an input price is set, so OutputCostPerMillion and
            /// CachedInputCostPerMillion remain null.
            /// </summary>
            public OpenAiModelMetadata(string displayName, string description, string modelType,
                int contextLength, int? maxCompletionTokens,
                decimal inputCostPerMillion)
            {
                DisplayName = displayName;
                Description = description;
                ModelType = modelType;
                ContextLength = contextLength;
                MaxCompletionTokens = maxCompletionTokens;
                InputCostPerMillion = inputCostPerMillion;
            }

            /// <summary>
            /// Used for image, audio and moderation entries, which carry no context length, token
            /// limit or prices.
            /// </summary>
            public OpenAiModelMetadata(string displayName, string description, string modelType)
            {
                DisplayName = displayName;
                Description = description;
                ModelType = modelType;
            }
        }

        /// <summary>
        /// Initializes a new instance of the OpenAiProviderType class.
        /// </summary>
        /// <param name="traceLog">The trace log for logging.</param>
        public OpenAiProviderType(ITraceLog traceLog)
        {
            // Stored as given; a null here only disables logging.
            _traceLog = traceLog;
        }

        /// <summary>
        /// CanHandle compares a config's ProviderType to this value ignoring case, so "OpenAI" and
        /// "openai" both match.
        /// </summary>
        public string ProviderId => "openai";

        public string DisplayName => "OpenAI";

        public string DefaultBaseUrl => "https://api.openai.com/v1";

        public bool IsStaticCatalog => false;

        public bool CanHandle(AiProviderConfig provider)
        {
            // A null config or an empty ProviderType means "not handled" instead of an exception.
            if (provider == null) return false;
            return !string.IsNullOrEmpty(provider.ProviderType) &&
                   provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            var baseUrl = provider.BaseUrl?.TrimEnd('/') ?? DefaultBaseUrl;
            // Token resolution sits outside the try block, so its exceptions reach the caller
            // unwrapped and unlogged by this method.
            var accessToken = await ResolveAccessTokenAsync(provider);

            _traceLog?.Info<OpenAiProviderType>($"Fetching models from OpenAI API: {baseUrl}/models");

            // A fresh client is created for each listing and disposed when the method returns; the
            // 30-second timeout covers the whole request.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            try
            {
                var response = await httpClient.GetAsync($"{baseUrl}/models");

                // For a non-success status, the response body is written to the log only; the
                // thrown exception carries just the status code.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _traceLog?.Error<OpenAiProviderType>($"OpenAI API error: {response.StatusCode} - {errorContent}");
                    throw new HttpRequestException($"Failed to fetch models from OpenAI: {response.StatusCode}");
                }

                var content = await response.Content.ReadAsStringAsync();
                // Invalid JSON, or a top-level array instead of an object, makes Parse throw; the
                // general catch below wraps that in HttpRequestException.
                var json = JObject.Parse(content);
                // A missing "data" key or a non-array value both yield null here and lead to an
                // empty list rather than an error.
                var dataArray = json["data"] as JArray;

                if (dataArray == null)
                {
                    _traceLog?.Warn<OpenAiProviderType>("OpenAI response did not contain 'data' array");
                    return new List<ProviderModelDto>();
                }

                // Later ordering puts ids that are exact KnownModels keys first. For example,
                // "gpt-4o" ranks ahead of "gpt-4o-2024-08-06" even though both get GPT-4o
                // metadata, because the sort checks only the exact id.
                var models = new List<ProviderModelDto>();
                foreach (var modelToken in dataArray)
                {
                    // Each entry is parsed in isolation, so one malformed item is logged and
                    // skipped without losing the rest of the list.
                    try
                    {
                        var model = ParseModel(modelToken);
                        // ParseModel returns null for entries without an id; these are dropped
                        // without a log message.
                        if (model != null)
                        {
                            models.Add(model);
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog?.Warn<OpenAiProviderType>($"Failed to parse model: {ex.Message}");
                    }
                }

                // Sort known models first, then by name
                var sortedModels = models
                    .OrderByDescending(m => KnownModels.ContainsKey(m.Id))
                    .ThenBy(m => m.Name)
                    .ToList();

                _traceLog?.Info<OpenAiProviderType>($"Fetched {sortedModels.Count} models from OpenAI API");
                return sortedModels;
            }
            catch (HttpRequestException)
            {
                // HttpRequestException, from the status check above or from the network call
                // itself, is rethrown unchanged so it is not wrapped twice.
                throw;
            }
            catch (Exception ex)
            {
                // Everything else is logged and wrapped in HttpRequestException with the original
                // as inner exception, so callers only need to handle one exception type. Examples
                // are parse failures and the TaskCanceledException that HttpClient raises on
                // timeout.
                _traceLog?.Error<OpenAiProviderType>($"Failed to fetch/parse OpenAI models: {ex.Message}");
                throw new HttpRequestException($"Failed to fetch models from OpenAI: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Resolves an access token for the provider.
        /// </summary>
        protected virtual Task<string> ResolveAccessTokenAsync(AiProviderConfig provider)
        {
            // Both the API key and the client-credential settings are passed on, and the token
            // provider decides how to authenticate. A new instance is built per call, so this
            // method keeps no token between listings. Being virtual, subclasses can replace token
            // acquisition.
            var tokenProvider = new Ai.Clients.AiProviderAccessTokenProvider(
                provider.ApiKey,
                provider.ClientId,
                provider.ClientSecret,
                provider.AuthUrl,
                provider.Scope,
                _traceLog);

            return tokenProvider.GetAccessTokenAsync();
        }

        /// <summary>
        /// Parses a model from OpenAI API response.
        /// </summary>
        private ProviderModelDto? ParseModel(JToken modelToken)
        {
            // A missing or empty "id" makes the whole entry unusable, so null is returned and the
            // caller skips it.
            var modelId = modelToken["id"]?.ToString();
            if (string.IsNullOrEmpty(modelId)) return null;

            // Look up known model metadata
            var metadata = FindKnownMetadata(modelId);

            // Reasoning levels are derived from the raw id whether or not table metadata is found.
            var model = new ProviderModelDto
            {
                Id = modelId,
                SupportedReasoningLevels = ProviderReasoningLevelMapping.FromOpenAiModelId(modelId)
            };

            // Apply known metadata if available
            if (metadata != null)
            {
                // With metadata, the curated display name, limits and type replace anything the
                // API returned; only the id comes from the response.
                model.Name = metadata.DisplayName;
                model.Description = metadata.Description;
                model.Provider = "openai";
                model.ContextLength = metadata.ContextLength;
                model.MaxCompletionTokens = metadata.MaxCompletionTokens;
                model.ModelType = metadata.ModelType;
                model.InputModalities = GetInputModalities(metadata.ModelType);
                model.OutputModalities = GetOutputModalities(metadata.ModelType);

                // Prices copy straight from the table, so the nulls left by the shorter
                // constructors (for example output cost for embeddings) pass through unchanged.
                model.Pricing = new ProviderModelPricingDto
                {
                    InputCostPerMillionTokens = metadata.InputCostPerMillion,
                    OutputCostPerMillionTokens = metadata.OutputCostPerMillion,
                    CachedInputCostPerMillionTokens = metadata.CachedInputCostPerMillion
                };

                // Add image cost for image generation models
                if (metadata.ModelType == "image")
                {
                    // This flat cost is set for every entry whose metadata type is "image",
                    // including dall-e-2 and any id prefix-matched to a DALL-E key.
                    model.Pricing.ImageCost = 0.04m; // Default DALL-E 3 cost
                }
            }
            else
            {
                // Fallback: infer from model ID
                model.Name = FormatModelName(modelId);
                // Without metadata, Pricing, ContextLength and MaxCompletionTokens stay unset on
                // the DTO.
                model.Description = $"OpenAI model: {modelId}";
                model.Provider = "openai";
                model.ModelType = InferModelType(modelId);
                model.InputModalities = GetInputModalities(model.ModelType);
                model.OutputModalities = GetOutputModalities(model.ModelType);
            }

            return model;
        }

        /// <summary>
        /// Finds known model metadata by matching ID or prefix.
        /// </summary>
        private OpenAiModelMetadata? FindKnownMetadata(string modelId)
        {
            // Try exact match first
            if (KnownModels.TryGetValue(modelId, out var metadata))
            {
                // The dictionary ignores case, so "GPT-4O" resolves here to the gpt-4o entry.
                return metadata;
            }

            // Try matching without version suffix (e.g., gpt-4-0613 -> gpt-4)
            var baseModelId = StripVersionSuffix(modelId);
            if (!string.IsNullOrEmpty(baseModelId) && baseModelId != modelId &&
                KnownModels.TryGetValue(baseModelId, out metadata))
            {
                // Second attempt after removing a trailing date. For example, "gpt-4o-2024-08-06"
                // becomes "gpt-4o" and "gpt-3.5-turbo-1106" becomes "gpt-3.5-turbo".
                return metadata;
            }

            // Try prefix matching for model families
            foreach (var kvp in KnownModels)
            {
                // The separator must follow the key, so "gpt-4-x" can match "gpt-4" but "gpt-40"
                // cannot. The first matching key in enumeration order wins, not the longest one.
                // So "gpt-4o-mini-audio" may resolve to "gpt-4o" if that key is enumerated before
                // "gpt-4o-mini".
                if (modelId.StartsWith(kvp.Key + "-", StringComparison.OrdinalIgnoreCase) ||
                    modelId.StartsWith(kvp.Key + ":", StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value;
                }
            }

            // No stage matched; ParseModel then infers fields from the id text.
            return null;
        }

        /// <summary>
        /// Strips version suffixes from OpenAI model IDs (e.g., gpt-4-0613 -> gpt-4).
        /// </summary>
        private string? StripVersionSuffix(string? modelId)
        {
            // Null or empty input is returned as is; FindKnownMetadata then skips the stripped
            // lookup.
            if (string.IsNullOrEmpty(modelId)) return modelId;

            // Remove full date suffixes like -2024-08-06
            var datePattern = new Regex(@"-\d{4}-\d{2}-\d{2}$");
            // Removes only a date that ends the id; "gpt-4o-2024-08-06" becomes "gpt-4o", while an
            // embedded date is left alone.
            var result = datePattern.Replace(modelId, "");

            // Remove simple MMDD suffixes like -0613
            var simpleDatePattern = new Regex(@"-\d{4}$");
            // Runs on the already-stripped text and removes any trailing dash plus four digits, so
            // "gpt-4-0613" becomes "gpt-4".
            result = simpleDatePattern.Replace(result, "");

            return result;
        }

        /// <summary>
        /// Formats a model ID into a readable name.
        /// </summary>
        private string FormatModelName(string modelId)
        {
            // Guards the character indexing in the loop below.
            if (string.IsNullOrEmpty(modelId)) return modelId;

            // Dashes, underscores and dots all become word breaks. For example, "gpt-3.5-turbo"
            // splits into "gpt", "3", "5" and "turbo". Adjacent separators produce empty parts
            // that are kept, so the join leaves double spaces.
            var parts = modelId.Replace("-", " ").Replace("_", " ").Replace(".", " ").Split(' ');
            for (int i = 0; i < parts.Length; i++)
            {
                if (!string.IsNullOrEmpty(parts[i]))
                {
                    // Only the first character is upper-cased and the rest is kept, giving "Gpt 3
                    // 5 Turbo" and "Gpt 4o Mini".
                    parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
                }
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Infers the model type from the model ID.
        /// </summary>
        private string InferModelType(string modelId)
        {
            // An empty id defaults to the most common type rather than failing.
            if (string.IsNullOrEmpty(modelId)) return "chat";

            // Matching is on the lower-cased id, so "DALL-E-3" and "dall-e-3" infer the same type.
            var lowerId = modelId.ToLowerInvariant();

            // The checks run in order and the first hit wins. An id containing both "embed" and
            // "image" is classed as embeddings, and "gpt-4o-mini-tts" reaches the audio rule.
            if (lowerId.Contains("embed")) return "embeddings";
            if (lowerId.Contains("dall-e") || lowerId.Contains("image")) return "image";
            if (lowerId.Contains("whisper") || lowerId.Contains("tts")) return "audio";
            if (lowerId.Contains("moderation")) return "moderation";
            return "chat";
        }

        /// <summary>
        /// Gets input modalities for a model type.
        /// </summary>
        private List<string> GetInputModalities(string? modelType)
        {
            // The match is case-sensitive on the lower-case type strings used in this class. Only
            // "audio" accepts audio input, and any other or null type falls back to text.
            return modelType switch
            {
                "embeddings" => new List<string> { "text" },
                "chat" => new List<string> { "text" },
                "image" => new List<string> { "text" },
                "audio" => new List<string> { "audio", "text" },
                "moderation" => new List<string> { "text" },
                _ => new List<string> { "text" }
            };
        }

        /// <summary>
        /// Gets output modalities for a model type.
        /// </summary>
        private List<string> GetOutputModalities(string? modelType)
        {
            // Embeddings report "embeddings" as their output modality; moderation and unknown
            // types report text.
            return modelType switch
            {
                "embeddings" => new List<string> { "embeddings" },
                "chat" => new List<string> { "text" },
                "image" => new List<string> { "image" },
                "audio" => new List<string> { "audio" },
                "moderation" => new List<string> { "text" },
                _ => new List<string> { "text" }
            };
        }
    }
}

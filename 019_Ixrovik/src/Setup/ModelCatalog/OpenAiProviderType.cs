/*
 * Lists the models an OpenAI-style endpoint reports and turns each entry into a ProviderModelDto,
 * enriched from a built-in table of display names, limits and per-million-token prices.
 * ListModelsAsync sends an authenticated GET to the base URL plus "/models", reads the "data"
 * array and passes each entry to ParseModel. ParseModel looks up table metadata through
 * FindKnownMetadata, which tries the exact id, then the id with a date or four-digit suffix
 * stripped, then a key prefix. Ids with no match get a formatted name, a type inferred from
 * substrings of the id, and no limits or pricing. The static table is shared by all instances, and
 * results list exact table keys first, then sort by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Provider type for OpenAI models.
    /// Fetches available models from OpenAI's /v1/models API endpoint.
    /// </summary>
    public class OpenAiProviderType : IAiProviderType
    {
        /// <summary>
        /// May be null; every logging call in this class goes through ?. so tracing is optional.
        /// </summary>
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Known OpenAI model metadata, including display names and pricing per million tokens.
        /// </summary>
        private static readonly Dictionary<string, OpenAiModelMetadata> KnownModels = new Dictionary<string, OpenAiModelMetadata>(StringComparer.OrdinalIgnoreCase)
        {
            // GPT-4.1 models
            ["gpt-4.1"] = new OpenAiModelMetadata("GPT-4.1", "Latest GPT-4.1 model with improved capabilities", "chat", 1047576, 32768, 2.00m, 8.00m),
            ["gpt-4.1-mini"] = new OpenAiModelMetadata("GPT-4.1 Mini", "Smaller, faster GPT-4.1 variant", "chat", 1047576, 32768, 0.40m, 1.60m),
            ["gpt-4.1-nano"] = new OpenAiModelMetadata("GPT-4.1 Nano", "Smallest GPT-4.1 variant for simple tasks", "chat", 1047576, 32768, 0.10m, 0.40m),

            // GPT-4o models
            ["gpt-4o"] = new OpenAiModelMetadata("GPT-4o", "Most capable GPT-4 model with vision capabilities", "chat", 128000, 16384, 2.50m, 10.00m, 1.25m),
            ["gpt-4o-mini"] = new OpenAiModelMetadata("GPT-4o Mini", "Smaller, faster, and cheaper version of GPT-4o", "chat", 128000, 16384, 0.15m, 0.60m, 0.075m),

            // o1 reasoning models
            ["o1"] = new OpenAiModelMetadata("o1", "Advanced reasoning model for complex tasks", "chat", 200000, 100000, 15.00m, 60.00m, 7.50m),
            ["o1-mini"] = new OpenAiModelMetadata("o1 Mini", "Faster reasoning model for coding and STEM", "chat", 128000, 65536, 1.10m, 4.40m, 0.55m),
            ["o1-pro"] = new OpenAiModelMetadata("o1 Pro", "Most powerful reasoning model", "chat", 200000, 100000, 150.00m, 600.00m),

            // o3 reasoning models
            ["o3-mini"] = new OpenAiModelMetadata("o3 Mini", "Latest mini reasoning model", "chat", 200000, 100000, 1.10m, 4.40m, 0.55m),

            // GPT-4 Turbo models
            ["gpt-4-turbo"] = new OpenAiModelMetadata("GPT-4 Turbo", "GPT-4 Turbo with vision, 128K context", "chat", 128000, 4096, 10.00m, 30.00m),
            ["gpt-4-turbo-preview"] = new OpenAiModelMetadata("GPT-4 Turbo Preview", "Preview of GPT-4 Turbo", "chat", 128000, 4096, 10.00m, 30.00m),

            // GPT-4 models
            ["gpt-4"] = new OpenAiModelMetadata("GPT-4", "Original GPT-4 model", "chat", 8192, 4096, 30.00m, 60.00m),
            ["gpt-4-32k"] = new OpenAiModelMetadata("GPT-4 32K", "GPT-4 with extended context", "chat", 32768, 4096, 60.00m, 120.00m),

            // GPT-3.5 Turbo models
            ["gpt-3.5-turbo"] = new OpenAiModelMetadata("GPT-3.5 Turbo", "Fast and cost-effective model for simpler tasks", "chat", 16385, 4096, 0.50m, 1.50m),
            ["gpt-3.5-turbo-16k"] = new OpenAiModelMetadata("GPT-3.5 Turbo 16K", "GPT-3.5 with extended context", "chat", 16385, 4096, 3.00m, 4.00m),
            ["gpt-3.5-turbo-instruct"] = new OpenAiModelMetadata("GPT-3.5 Turbo Instruct", "Instruction-following model", "chat", 4096, 4096, 1.50m, 2.00m),

            // Embedding models
            ["text-embedding-3-large"] = new OpenAiModelMetadata("Text Embedding 3 Large", "Most capable embedding model, 3072 dimensions", "embeddings", 8191, null, 0.13m),
            ["text-embedding-3-small"] = new OpenAiModelMetadata("Text Embedding 3 Small", "Efficient embedding model, 1536 dimensions", "embeddings", 8191, null, 0.02m),
            ["text-embedding-ada-002"] = new OpenAiModelMetadata("Text Embedding Ada 002", "Legacy embedding model, 1536 dimensions", "embeddings", 8191, null, 0.10m),

            // Image models
            ["dall-e-3"] = new OpenAiModelMetadata("DALL-E 3", "Latest image generation model with high quality output", "image"),
            ["dall-e-2"] = new OpenAiModelMetadata("DALL-E 2", "Previous generation image model", "image"),

            // Audio models
            ["whisper-1"] = new OpenAiModelMetadata("Whisper", "Speech-to-text transcription model", "audio"),
            ["tts-1"] = new OpenAiModelMetadata("TTS-1", "Text-to-speech model", "audio"),
            ["tts-1-hd"] = new OpenAiModelMetadata("TTS-1 HD", "High-definition text-to-speech model", "audio"),

            // Moderation models
            ["text-moderation-latest"] = new OpenAiModelMetadata("Text Moderation Latest", "Latest content moderation model", "moderation"),
            ["text-moderation-stable"] = new OpenAiModelMetadata("Text Moderation Stable", "Stable content moderation model", "moderation"),
            ["omni-moderation-latest"] = new OpenAiModelMetadata("Omni Moderation Latest", "Multimodal content moderation model", "moderation")
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenAiProviderType"/> class.
        /// </summary>
        /// <param name="traceLog">Trace log for debugging.</param>
        public OpenAiProviderType(ITraceLog traceLog)
        {
            // No null check here, because a missing trace log is tolerated at each use.
            _traceLog = traceLog;
        }

        /// <inheritdoc />
        public string ProviderId => "openai";

        /// <inheritdoc />
        public string DisplayName => "OpenAI";

        /// <inheritdoc />
        public string DefaultBaseUrl => "https://api.openai.com/v1";

        /// <inheritdoc />
        public bool IsStaticCatalog => false;

        /// <inheritdoc />
        public bool CanHandle(AiProviderConfig provider)
        {
            // A null config yields false here, whereas ListModelsAsync throws for the same input.
            if (provider == null)
                return false;

            // Check it's an OpenAI provider type
            if (!string.IsNullOrEmpty(provider.ProviderType) &&
                provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase))
                return true;

            // Only ProviderType decides, compared case-insensitively, so "OpenAI" matches
            // "openai"; null, empty or any other value ends here as false, and BaseUrl is never
            // consulted.
            return false;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            // An empty key fails before any network call is made.
            if (string.IsNullOrEmpty(provider.ApiKey))
                throw new InvalidOperationException("API key is required to fetch models from OpenAI");

            var baseUrl = provider.BaseUrl?.TrimEnd('/') ?? DefaultBaseUrl;

            _traceLog?.Info<OpenAiProviderType>($"Fetching models from OpenAI API: {baseUrl}/models");

            // A fresh client is created per call and disposed when the using block ends.
            using (var client = new HttpClient())
            {
                // A request exceeding 30 seconds ends in a cancellation exception, which the
                // general catch below wraps as HttpRequestException.
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", provider.ApiKey);

                try
                {
                    var response = await client.GetAsync($"{baseUrl}/models");

                    // On a non-success status the body goes only to the trace log; the thrown
                    // message carries just the status code.
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        _traceLog?.Error<OpenAiProviderType>($"OpenAI API error: {response.StatusCode} - {errorContent}");
                        // Because this is an HttpRequestException, the first catch below rethrows
                        // it unchanged instead of wrapping it again.
                        throw new HttpRequestException($"Failed to fetch models from OpenAI: {response.StatusCode}");
                    }

                    var json = await response.Content.ReadAsStringAsync();
                    // Invalid JSON, or a top-level array instead of an object, throws here and is
                    // wrapped by the general catch.
                    var responseObj = JObject.Parse(json);

                    // A missing "data" key, or one that is not an array, yields an empty list
                    // rather than an error.
                    var modelsArray = responseObj["data"] as JArray;
                    if (modelsArray == null)
                    {
                        _traceLog?.Warn<OpenAiProviderType>("OpenAI response did not contain 'data' array");
                        return new List<ProviderModelDto>();
                    }

                    // After the loop, OrderByDescending on a bool puts entries whose id is an
                    // exact (case-insensitive) table key first, then ThenBy orders by display
                    // name. A dated id such as gpt-4o-2024-08-06 that got metadata through suffix
                    // or prefix matching is not an exact key, so it sorts in the second group.
                    var models = new List<ProviderModelDto>();

                    foreach (var modelToken in modelsArray)
                    {
                        // Each entry has its own try, so one malformed entry is logged and skipped
                        // instead of failing the whole listing.
                        try
                        {
                            var model = ParseModel(modelToken);
                            // ParseModel returns null for entries without an id; those are dropped
                            // silently.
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

                    // Sort: known models first, then by name
                    var sortedModels = models
                        .OrderByDescending(m => KnownModels.ContainsKey(m.Id))
                        .ThenBy(m => m.Name)
                        .ToList();

                    _traceLog?.Info<OpenAiProviderType>($"Fetched {sortedModels.Count} models from OpenAI API");
                    return sortedModels;
                }
                catch (HttpRequestException)
                {
                    // Rethrowing with bare throw keeps the original exception and stack trace.
                    throw;
                }
                catch (Exception ex)
                {
                    _traceLog?.Error<OpenAiProviderType>($"Failed to fetch/parse OpenAI models: {ex.Message}");
                    // Any other failure, such as a parse error or timeout, reaches the caller as
                    // HttpRequestException with the original as inner exception.
                    throw new HttpRequestException($"Failed to fetch models from OpenAI: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Parses a model from OpenAI's API response.
        /// </summary>
        private ProviderModelDto ParseModel(JToken modelToken)
        {
            // A missing or empty "id" makes the entry unusable, signalled by returning null.
            var modelId = modelToken["id"]?.ToString();
            if (string.IsNullOrEmpty(modelId))
                return null;

            // Check if this is a known model with metadata
            var knownMetadata = FindKnownMetadata(modelId);

            // The model type comes from table metadata when found, otherwise from InferModelType,
            // and the same choice feeds both modality lists; ContextLength and MaxCompletionTokens
            // stay null for unmatched ids.
            var model = new ProviderModelDto
            {
                Id = modelId,
                Name = knownMetadata?.DisplayName ?? FormatModelName(modelId),
                Description = knownMetadata?.Description ?? $"OpenAI model: {modelId}",
                Provider = "openai",
                ContextLength = knownMetadata?.ContextLength,
                MaxCompletionTokens = knownMetadata?.MaxCompletionTokens,
                ModelType = knownMetadata?.ModelType ?? InferModelType(modelId),
                InputModalities = GetInputModalities(knownMetadata?.ModelType ?? InferModelType(modelId)),
                OutputModalities = GetOutputModalities(knownMetadata?.ModelType ?? InferModelType(modelId))
            };

            // Add pricing info if we have it
            if (knownMetadata != null)
            {
                // Pricing is attached only for table matches. Entries built with the
                // three-argument constructor (image, audio, moderation) get a Pricing object whose
                // token costs are all null, and embedding entries have only the input cost set.
                model.Pricing = new ProviderModelPricingDto
                {
                    InputCostPerMillionTokens = knownMetadata.InputCostPerMillion,
                    OutputCostPerMillionTokens = knownMetadata.OutputCostPerMillion,
                    CachedInputCostPerMillionTokens = knownMetadata.CachedInputCostPerMillion
                };

                // Set image cost for image models
                if (knownMetadata.ModelType == "image")
                {
                    // The fixed image cost applies only when the type came from the table; ids
                    // inferred as "image" get no Pricing at all.
                    model.Pricing.ImageCost = 0.04m; // Approximate DALL-E pricing
                }
            }

            return model;
        }

        /// <summary>
        /// Finds known metadata for a model by exact ID or prefix match.
        /// OpenAI model IDs often include version suffixes (e.g., gpt-4o-2024-11-20).
        /// </summary>
        private OpenAiModelMetadata FindKnownMetadata(string modelId)
        {
            // Try exact match first
            if (KnownModels.TryGetValue(modelId, out var metadata))
                return metadata;

            // Try base ID (without version suffix)
            var baseId = StripVersionSuffix(modelId);
            // Example: "gpt-4-0613" misses exactly, strips to "gpt-4" and matches. The baseId !=
            // modelId test skips a repeat of the exact lookup when nothing was stripped.
            if (!string.IsNullOrEmpty(baseId) && baseId != modelId && KnownModels.TryGetValue(baseId, out var baseMetadata))
                return baseMetadata;

            // Try prefix match for models like gpt-4o-2024-08-06
            foreach (var knownModel in KnownModels)
            {
                // The first key in enumeration order whose key plus "-" or ":" starts the id wins.
                // An id such as "gpt-4-turbo-preview-x" fits "gpt-4", "gpt-4-turbo" and
                // "gpt-4-turbo-preview", so the result depends on that order, not on the longest
                // key.
                if (modelId.StartsWith(knownModel.Key + "-", StringComparison.OrdinalIgnoreCase) ||
                    modelId.StartsWith(knownModel.Key + ":", StringComparison.OrdinalIgnoreCase))
                    return knownModel.Value;
            }

            // Null marks an unknown model, and ParseModel then falls back to formatting and
            // inference.
            return null;
        }

        /// <summary>
        /// Strips version suffix from model ID (e.g., gpt-4o-2024-11-20 -> gpt-4o).
        /// </summary>
        private string StripVersionSuffix(string modelId)
        {
            // Null or empty ids are returned as given, and FindKnownMetadata's IsNullOrEmpty check
            // handles that case.
            if (string.IsNullOrEmpty(modelId))
                return modelId;

            // Pattern: anything-YYYY-MM-DD at the end
            var regex = new System.Text.RegularExpressions.Regex(@"-\d{4}-\d{2}-\d{2}$");
            // Only a trailing -YYYY-MM-DD is removed, so "gpt-4o-2024-11-20" becomes "gpt-4o"; a
            // date in the middle is left alone.
            var stripped = regex.Replace(modelId, "");

            // Also try removing a four-digit suffix (e.g., -0613)
            regex = new System.Text.RegularExpressions.Regex(@"-\d{4}$");
            // Runs on the already date-stripped text, so "gpt-4-0613" becomes "gpt-4";
            // "gpt-3.5-turbo-16k" is untouched because "16k" is not four digits.
            stripped = regex.Replace(stripped, "");

            return stripped;
        }

        /// <summary>
        /// Formats a model ID into a human-readable name.
        /// </summary>
        private string FormatModelName(string modelId)
        {
            // Null or empty ids come back unchanged.
            if (string.IsNullOrEmpty(modelId))
                return modelId;

            // Replace common separators with spaces and title case
            var formatted = modelId
                .Replace("-", " ")
                .Replace("_", " ")
                .Replace(".", " ");

            // Title case each word
            var words = formatted.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                if (!string.IsNullOrEmpty(words[i]))
                {
                    // Only the first character of each word is uppercased and the rest is kept, so
                    // "gpt-3.5-turbo" becomes "Gpt 3 5 Turbo". Empty words from doubled separators
                    // are skipped, and Join later turns them back into extra spaces.
                    words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
                }
            }

            return string.Join(" ", words);
        }

        /// <summary>
        /// Infers the model type from the model ID.
        /// </summary>
        private string InferModelType(string modelId)
        {
            // With no id to inspect, chat is the default.
            if (string.IsNullOrEmpty(modelId))
                return "chat";

            var lower = modelId.ToLowerInvariant();

            // Checks run in order on the lower-cased id and the first substring hit wins, so
            // "text-embedding-x" is embeddings even if later words would also match.
            if (lower.Contains("embed"))
                return "embeddings";
            if (lower.Contains("dall-e") || lower.Contains("image"))
                return "image";
            if (lower.Contains("whisper") || lower.Contains("tts"))
                return "audio";
            if (lower.Contains("moderation"))
                return "moderation";

            // Any id matching none of the substrings is treated as chat.
            return "chat";
        }

        /// <summary>
        /// Gets input modalities based on model type.
        /// </summary>
        private List<string> GetInputModalities(string modelType)
        {
            // Every type, including unrecognised ones, maps to text input except audio.
            switch (modelType)
            {
                case "embeddings":
                case "chat":
                case "moderation":
                    return new List<string> { "text" };
                case "image":
                    return new List<string> { "text" };
                case "audio":
                    // Audio gets both audio and text, since this type covers speech-to-text and
                    // text-to-speech entries alike.
                    return new List<string> { "audio", "text" };
                default:
                    return new List<string> { "text" };
            }
        }

        /// <summary>
        /// Gets output modalities based on model type.
        /// </summary>
        private List<string> GetOutputModalities(string modelType)
        {
            // Unlike the input mapping, each recognised type here has its own output, and
            // unrecognised types default to text.
            switch (modelType)
            {
                case "embeddings":
                    return new List<string> { "embeddings" };
                case "chat":
                case "moderation":
                    return new List<string> { "text" };
                case "image":
                    return new List<string> { "image" };
                case "audio":
                    return new List<string> { "audio" };
                default:
                    return new List<string> { "text" };
            }
        }

        /// <summary>
        /// Metadata about known OpenAI models.
        /// </summary>
        private sealed class OpenAiModelMetadata
        {
            /// <summary>
            /// Properties are nullable because the shorter constructors leave the lengths and costs
            /// they omit at null.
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
            /// Used for chat entries; the non-nullable context length and costs are stored in
            /// nullable properties, and cached-input cost stays null when omitted.
            /// </summary>
            public OpenAiModelMetadata(
                string displayName,
                string description,
                string modelType,
                int contextLength,
                int? maxCompletionTokens,
                decimal inputCostPerMillion,
                decimal outputCostPerMillion,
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

            // Non-text models without pricing
            public OpenAiModelMetadata(string displayName, string description, string modelType)
            {
                // Context length, completion limit and every cost stay null, which is why such
                // entries carry a Pricing object with no token prices.
                DisplayName = displayName;
                Description = description;
                ModelType = modelType;
            }

            // Embeddings without cached pricing
            public OpenAiModelMetadata(string displayName, string description, string modelType, int contextLength, int? maxCompletionTokens, decimal inputCostPerMillion)
            {
                // Output and cached-input costs stay null, so embedding pricing shows only an
                // input cost.
                DisplayName = displayName;
                Description = description;
                ModelType = modelType;
                ContextLength = contextLength;
                MaxCompletionTokens = maxCompletionTokens;
                InputCostPerMillion = inputCostPerMillion;
            }
        }
    }
}

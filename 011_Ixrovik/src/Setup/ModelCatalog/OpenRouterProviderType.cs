/*
 * Builds the model list for an "openrouter" provider configuration by calling two OpenRouter
 * endpoints at the same time through one bearer-authenticated HttpClient and merging their
 * results. The general models endpoint is required: any HTTP or parse failure there is logged and
 * rethrown. The dedicated embeddings endpoint is optional: its failures are logged and turn into
 * an empty list, so the general results still come back. Each JSON entry is turned into a
 * ProviderModelDto by ParseModel, which classifies the model type and converts per-token prices to
 * per-million prices. CreateHttpClient and ResolveAccessTokenAsync are virtual so a subclass can
 * replace the network client and the token lookup.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Ixrovik;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Setup.ModelCatalog;

public class OpenRouterProviderType : IAiProviderType
{
    /// <summary>
    /// May be null; every log call uses the null-conditional operator, so a null log only turns
    /// logging off.
    /// </summary>
    private readonly ITraceLog? _traceLog;

    public OpenRouterProviderType(ITraceLog? traceLog)
    {
        _traceLog = traceLog;
    }

    /// <inheritdoc />
    public string ProviderId => "openrouter";

    /// <inheritdoc />
    public string DisplayName => "OpenRouter";

    /// <inheritdoc />
    public string DefaultBaseUrl => "https://openrouter.ai/api/v1";

    /// <inheritdoc />
    public bool IsStaticCatalog => false;

    /// <inheritdoc />
    public bool CanHandle(AiProviderConfig provider)
    {
        // An empty or missing ProviderType never matches, and the comparison ignores case, so
        // "OpenRouter" is accepted as well as "openrouter".
        if (provider == null) return false;
        return !string.IsNullOrEmpty(provider.ProviderType) &&
               provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));

        var baseUrl = provider.BaseUrl?.TrimEnd('/') ?? DefaultBaseUrl;
        // The token is resolved before any request is made, so a token failure propagates out of
        // this method without touching the model endpoints.
        var accessToken = await ResolveAccessTokenAsync(provider);

        // The client is disposed when the method returns, which is only after both fetch tasks
        // have been awaited below.
        using var client = CreateHttpClient();
        // The 30-second timeout applies to each of the two requests separately.
        client.Timeout = TimeSpan.FromSeconds(30);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // Fetch general models and dedicated embeddings endpoint in parallel
        var modelsTask = FetchModelsFromEndpointAsync(client, $"{baseUrl}/models?output_modalities=text,image,decisions", "general");
        // Both tasks are started before either is awaited, so the two GET requests run
        // concurrently on the shared client.
        var embeddingsTask = FetchEmbeddingsModelsAsync(client, $"{baseUrl}/embeddings/models");

        // Only the general task can fault, because the embeddings fetch catches everything. A
        // general failure therefore surfaces here and ends the method with no partial list.
        await Task.WhenAll(modelsTask, embeddingsTask);

        var generalModels = await modelsTask;
        var embeddingsModels = await embeddingsTask;

        // Build set of embeddings IDs from dedicated endpoint
        var embeddingsModelIds = new HashSet<string>(embeddingsModels.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);

        // Remove embeddings models from general list (they'll be added from dedicated endpoint with correct type)
        var nonEmbeddingsModels = generalModels.Where(m => !embeddingsModelIds.Contains(m.Id)).ToList();

        // Combine: non-embeddings from general + embeddings from dedicated endpoint
        var allModels = nonEmbeddingsModels.Concat(embeddingsModels).ToList();

        // The general count is taken before embeddings IDs were removed, so the two parts can add
        // up to more than the total. For example, 300 general entries with 5 embeddings IDs plus
        // 20 embeddings entries gives a total of 315.
        _traceLog?.Info<OpenRouterProviderType>($"Fetched {allModels.Count} total models from OpenRouter ({generalModels.Count} general, {embeddingsModels.Count} embeddings)");

        return allModels;
    }

    /// <summary>
    /// Creates the HttpClient to use for requests. Separated out for testability.
    /// </summary>
    protected virtual HttpClient CreateHttpClient()
    {
        // A fresh client is made per ListModelsAsync call; the caller owns it and disposes it.
        return new HttpClient();
    }

    /// <summary>
    /// Resolves the OAuth access token for the provider. Separated out for testability.
    /// </summary>
    protected virtual Task<string> ResolveAccessTokenAsync(AiProviderConfig provider)
    {
        // A new token provider is built on every call from the config's API key and OAuth fields,
        // so nothing is cached at this level.
        var tokenProvider = new AiProviderAccessTokenProvider(
            provider.ApiKey,
            provider.ClientId,
            provider.ClientSecret,
            provider.AuthUrl,
            provider.Scope,
            _traceLog);
        return tokenProvider.GetAccessTokenAsync();
    }

    private async Task<List<ProviderModelDto>> FetchModelsFromEndpointAsync(HttpClient client, string url, string endpointName)
    {
        _traceLog?.Info<OpenRouterProviderType>($"Fetching models from OpenRouter {endpointName} endpoint: {url}");

        var result = new List<ProviderModelDto>();

        try
        {
            var response = await client.GetAsync(url);
            // The response body is read only to log it. The thrown exception is then caught by the
            // outer catch, logged again and rethrown.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _traceLog?.Error<OpenRouterProviderType>($"OpenRouter API error ({endpointName}): {response.StatusCode} - {error}");
                throw new HttpRequestException($"Failed to fetch models from OpenRouter {endpointName} endpoint: {response.StatusCode}");
            }

            var json = await response.Content.ReadAsStringAsync();
            // A body that is not a JSON object makes Parse throw, which reaches the outer catch
            // and is rethrown.
            var jsonObj = JObject.Parse(json);

            // A "data" field of any type other than an array is treated as missing, and the method
            // returns an empty list rather than throwing.
            var dataArray = jsonObj["data"] as JArray;
            if (dataArray == null)
            {
                _traceLog?.Warn<OpenRouterProviderType>($"OpenRouter {endpointName} response did not contain 'data' array");
                return result;
            }

            foreach (var modelToken in dataArray)
            {
                // Each entry is parsed in its own try block, so one malformed model is logged and
                // skipped while the rest of the list survives.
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
            // Rethrowing keeps the failure visible to ListModelsAsync, where Task.WhenAll
            // propagates it.
            _traceLog?.Error<OpenRouterProviderType>($"Failed to fetch/parse OpenRouter {endpointName} response: {ex.Message}");
            throw;
        }

        return result;
    }

    /// <summary>
    /// Fetches embeddings models from the dedicated /embeddings/models endpoint
    /// </summary>
    private async Task<List<ProviderModelDto>> FetchEmbeddingsModelsAsync(HttpClient client, string url)
    {
        // Unlike the general fetch, this method never throws. A non-success status, a missing data
        // array or any exception all yield the list gathered so far, which is empty in each of
        // those cases.
        _traceLog?.Info<OpenRouterProviderType>($"Fetching embeddings models from OpenRouter: {url}");

        var result = new List<ProviderModelDto>();

        try
        {
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                // Don't throw - embeddings endpoint may not be available, fall back to general endpoint
                _traceLog?.Warn<OpenRouterProviderType>($"OpenRouter embeddings API returned {response.StatusCode} - falling back to general endpoint detection. Error: {error}");
                return result;
            }

            var json = await response.Content.ReadAsStringAsync();
            var jsonObj = JObject.Parse(json);

            var dataArray = jsonObj["data"] as JArray;
            if (dataArray == null)
            {
                _traceLog?.Warn<OpenRouterProviderType>($"OpenRouter embeddings response did not contain 'data' array");
                return result;
            }

            foreach (var modelToken in dataArray)
            {
                try
                {
                    var model = ParseModel(modelToken);
                    if (model != null)
                    {
                        // Force type to embeddings since it came from the embeddings endpoint
                        model.ModelType = "embeddings";
                        // Pricing was already parsed in ParseModel using the type derived from the
                        // modalities, so this override changes only ModelType and not the
                        // image-specific price fields.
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
            // Don't throw - embeddings endpoint is optional, fall back to general endpoint detection
            _traceLog?.Warn<OpenRouterProviderType>($"Failed to fetch embeddings models (will use general endpoint detection): {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Returns null for entries with no id, and the callers drop them. The name falls back to the
    /// id, and RawPricingJson keeps the pricing object as compact JSON alongside the parsed values.
    /// </summary>
    private ProviderModelDto? ParseModel(JToken modelToken)
    {
        var id = modelToken["id"]?.ToString();
        if (string.IsNullOrEmpty(id)) return null;

        var model = new ProviderModelDto
        {
            Id = id,
            SupportedReasoningLevels = ProviderReasoningLevelMapping.FromOpenRouterModel(modelToken),
            Name = modelToken["name"]?.ToString() ?? id,
            Description = modelToken["description"]?.ToString(),
            Provider = ExtractProvider(id),
            RawPricingJson = modelToken["pricing"]?.ToString(Newtonsoft.Json.Formatting.None)
        };

        // Parse context length
        var contextLength = modelToken["context_length"];
        // Only a JSON integer is accepted, so a string such as "8192" leaves ContextLength unset.
        // An integer beyond the int range throws, and the caller skips that entry.
        if (contextLength != null && contextLength.Type == JTokenType.Integer)
        {
            model.ContextLength = contextLength.Value<int>();
        }

        // Parse max completion tokens
        var topProvider = modelToken["top_provider"];
        if (topProvider != null)
        {
            var maxTokens = topProvider["max_completion_tokens"];
            // An explicit JSON null leaves MaxCompletionTokens at its default instead of
            // converting.
            if (maxTokens != null && maxTokens.Type != JTokenType.Null)
            {
                model.MaxCompletionTokens = maxTokens.Value<int?>();
            }
        }

        // Parse modalities from architecture field
        var architecture = modelToken["architecture"];
        if (architecture != null)
        {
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

        // Determine model type based on output modalities
        model.ModelType = DetermineModelType(model.OutputModalities, id);

        // Parse pricing
        var pricing = modelToken["pricing"];
        // This runs after the type is set, because ParsePricing reads extra fields only when the
        // type is "image".
        if (pricing != null)
        {
            model.Pricing = ParsePricing(pricing, model.ModelType);
        }

        return model;
    }

    /// <summary>
    /// Takes the prefix before the first slash and strips leading '~', so "~anthropic/claude-x"
    /// gives "anthropic" and "openai/gpt-4o" gives "openai".
    /// </summary>
    private string ExtractProvider(string modelId)
    {
        if (string.IsNullOrEmpty(modelId)) return "unknown";

        var slashIndex = modelId.IndexOf('/');
        // The check is slashIndex > 0, so an id starting with '/' skips this branch and goes to
        // the prefix checks below.
        if (slashIndex > 0)
        {
            return modelId.Substring(0, slashIndex).TrimStart('~');
        }

        // Infer from well-known model prefixes when no slash present
        var lower = modelId.ToLowerInvariant();
        // Ids with no usable slash are matched by prefix only; anything unmatched becomes "other".
        if (lower.StartsWith("gpt") || lower.StartsWith("o1") || lower.StartsWith("dall-e"))
            return "openai";
        if (lower.StartsWith("claude"))
            return "anthropic";
        if (lower.StartsWith("gemini"))
            return "google";

        return "other";
    }

    /// <summary>
    /// Modalities are checked first, in a fixed order: embeddings beats decisions, which beats
    /// image. So outputs ["text","image"] give "image". Note that the type returned is "decision",
    /// while the modality it matches is "decisions".
    /// </summary>
    private string DetermineModelType(List<string>? outputModalities, string modelId)
    {
        // When the modalities hold none of those values, such as ["text"], the id substrings below
        // still apply; for example, "openai/text-embedding-3-small" matches "embed" and gives
        // "embeddings".
        if (outputModalities != null && outputModalities.Count > 0)
        {
            // Check for explicit model types in output modalities
            if (outputModalities.Any(m => m.Equals("embeddings", StringComparison.OrdinalIgnoreCase)))
            {
                return "embeddings";
            }
            if (outputModalities.Any(m => m.Equals("decisions", StringComparison.OrdinalIgnoreCase)))
            {
                return "decision";
            }
            if (outputModalities.Any(m => m.Equals("image", StringComparison.OrdinalIgnoreCase)))
            {
                return "image";
            }
        }

        // Fallback: check model ID for hints
        if (!string.IsNullOrEmpty(modelId))
        {
            // These are plain substring checks on the lowercased id, so a hint anywhere in the id
            // counts, including inside the vendor prefix.
            var modelIdLower = modelId.ToLowerInvariant();
            if (modelIdLower.Contains("embed") || modelIdLower.Contains("bge-") || modelIdLower.Contains("e5-") ||
                modelIdLower.Contains("gte-") || modelIdLower.Contains("jina-embedding"))
            {
                return "embeddings";
            }
            if (modelIdLower.Contains("dall-e") || modelIdLower.Contains("stable-diffusion") ||
                modelIdLower.Contains("flux") || modelIdLower.Contains("midjourney") ||
                modelIdLower.Contains("sdxl") || modelIdLower.Contains("imagen"))
            {
                return "image";
            }
        }

        // Default to chat
        return "chat";
    }

    /// <summary>
    /// OpenRouter prices are decimal strings per token and are scaled to per million tokens; for
    /// example, prompt "0.000003" becomes 3. A missing or unparseable field leaves its property
    /// null.
    /// </summary>
    private ProviderModelPricingDto ParsePricing(JToken pricing, string modelType)
    {
        var pricingDto = new ProviderModelPricingDto();

        // Parse per-token pricing (convert to per-million-tokens)
        var promptPrice = pricing["prompt"];
        if (promptPrice != null && TryParseDecimal(promptPrice.ToString(), out var promptCost))
        {
            pricingDto.InputCostPerMillionTokens = promptCost * 1_000_000m;
        }

        var completionPrice = pricing["completion"];
        if (completionPrice != null && TryParseDecimal(completionPrice.ToString(), out var completionCost))
        {
            pricingDto.OutputCostPerMillionTokens = completionCost * 1_000_000m;
        }

        var cachedInput = pricing["input_cache_read"];
        if (cachedInput != null && TryParseDecimal(cachedInput.ToString(), out var cachedCost))
        {
            pricingDto.CachedInputCostPerMillionTokens = cachedCost * 1_000_000m;
        }

        var cacheWrite = pricing["input_cache_write"];
        if (cacheWrite != null && TryParseDecimal(cacheWrite.ToString(), out var cacheWriteCost))
        {
            pricingDto.CacheWriteCostPerMillionTokens = cacheWriteCost * 1_000_000m;
        }

        // Parse image-specific pricing (OpenRouter provides per-image costs, not per-token)
        if (modelType == "image")
        {
            // Some image models charge a flat request rate
            var requestPrice = pricing["request"];
            // The request, image and image_output prices are stored as given, not scaled, because
            // they are per request or per image rather than per token.
            if (requestPrice != null && TryParseDecimal(requestPrice.ToString(), out var requestCost))
            {
                pricingDto.RequestCost = requestCost;
            }

            var imagePrice = pricing["image"];
            if (imagePrice != null && TryParseDecimal(imagePrice.ToString(), out var imageCost))
            {
                pricingDto.ImageCost = imageCost;
            }

            var imageOutputPrice = pricing["image_output"];
            if (imageOutputPrice != null && TryParseDecimal(imageOutputPrice.ToString(), out var imageOutputCost))
            {
                pricingDto.ImageOutputCost = imageOutputCost;
            }

            // For image models, also populate token costs from image-specific pricing
            var imageTokenPrice = pricing["image_token"];
            // A single image_token price sets both the input and the output image token rates.
            if (imageTokenPrice != null && TryParseDecimal(imageTokenPrice.ToString(), out var imageTokenCost))
            {
                var imageTokenCostPerMillion = imageTokenCost * 1_000_000m;
                pricingDto.InputImageTokenCostPerMillion = imageTokenCostPerMillion;
                pricingDto.OutputImageTokenCostPerMillion = imageTokenCostPerMillion;
            }

            // For image models, use the prompt price as the text token rate
            if (pricingDto.InputCostPerMillionTokens.HasValue)
            {
                // For image models the text token rate mirrors the prompt rate.
                pricingDto.InputTextTokenCostPerMillion = pricingDto.InputCostPerMillionTokens.Value;
            }

            // For image models, default image token costs to the input token cost if not specified
            if (!pricingDto.InputImageTokenCostPerMillion.HasValue)
            {
                // With no image_token price, both image token rates fall back to the prompt rate.
                // For example, prompt "0.0000025" alone gives 2.5 for input, text, input image and
                // output image.
                if (pricingDto.InputCostPerMillionTokens.HasValue)
                {
                    pricingDto.InputImageTokenCostPerMillion = pricingDto.InputCostPerMillionTokens.Value;
                }
            }
            if (!pricingDto.OutputImageTokenCostPerMillion.HasValue)
            {
                if (pricingDto.InputCostPerMillionTokens.HasValue)
                {
                    pricingDto.OutputImageTokenCostPerMillion = pricingDto.InputCostPerMillionTokens.Value;
                }
            }
        }

        return pricingDto;
    }

    /// <summary>
    /// Null or blank input returns false and sets result to 0, so callers leave the field unset.
    /// </summary>
    private bool TryParseDecimal(string? value, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        // InvariantCulture means '.' is always the decimal separator whatever the machine locale.
        // NumberStyles.Any also accepts exponents such as "1e-6", as well as signs and thousands
        // separators.
        return decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out result);
    }
}

/*
 * Sends image generation and image edit requests to an OpenAI-style HTTP endpoint and returns the
 * result as JPEG bytes along with a cost figure. The static factory looks up endpoint settings and
 * credentials, picks API-key or client-credential authentication, and points the base URL at the
 * generations path. The edit method later rewrites that path to the edits path. Generation either
 * posts once and reads a JSON body, or, when a partial-image callback is supplied, reads a
 * server-sent event stream and forwards each partial image before returning the completed one.
 * Cost comes from token usage and the model's per-million prices, and error bodies are condensed
 * into exception messages.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Settings;
using Newtonsoft.Json;
using Ixrovik;

namespace Ixrovik.Ai.Clients;

public class OpenAIImageClient : ImageBaseClient
{
    /// <summary>
    /// Holds the model whose per-million token prices CalculateCost reads for every successful
    /// non-streamed or edited image.
    /// </summary>
    private readonly AiImageModel _model;

    /// <summary>
    /// Tells callers that GetImageDataStreaming can deliver intermediate images through its
    /// callback.
    /// </summary>
    public override bool SupportsPartialImageStreaming => true;

    public class OpenAiResponsesRequest
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("input")]
        public string Input { get; set; }

        [JsonProperty("stream")]
        public bool Stream { get; set; }

        [JsonProperty("tools")]
        public ResponsesTool[] Tools { get; set; }
    }

    public class ResponsesTool
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("quality")]
        public string Quality { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("moderation")]
        public string Moderation { get; set; }

        [JsonProperty("partial_images")]
        public int PartialImages { get; set; }
    }

    /// <summary>
    /// Used for API-key access. The model is read with a null-conditional, so a null model passes a
    /// null name to the base class.
    /// </summary>
    public OpenAIImageClient(string apiKey, string baseUrl, AiImageModel model, ITraceLog traceLog) : base(apiKey, baseUrl, model?.Name, traceLog)
    {
        _model = model;
    }

    /// <summary>
    /// Used for client-credential access. Here model.Name is dereferenced directly, so the model
    /// must not be null.
    /// </summary>
    public OpenAIImageClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, AiImageModel model, ITraceLog traceLog) 
        : base(clientId, clientSecret, authUrl, scope, baseUrl, model.Name, traceLog)
    {
        _model = model;
    }

    /// <summary>
    /// Returns null in two cases: when no provider config exists (this case is logged), or when
    /// neither an API key nor a complete set of client credentials can be found (this case is not
    /// logged).
    /// </summary>
    public static OpenAIImageClient CreateOpenAiImageClient(AiImageModel model, ITraceLog traceLog)
    {
        // The scope is disposed only when the method returns, so the config and secret lookups
        // below all run inside it.
        using var systemScope = Security.SystemContentScope.Enter();

        var endPointSettings = OpenAiBaseClient.GetProviderConfig(model);
        if (endPointSettings == null)
        {
            traceLog.Error<ChatGptApiClient>("Could not find AI endpoint settings");
            // Provider config not found -> cannot create client
            return null;
        }

        // The resolver is optional. If there is no service provider, no registered resolver, or
        // Resolve returns null, each value below falls back field by field to the endpoint
        // settings.
        var credentialResolver = DependencyInjection.ServiceLocator.ServiceProvider?
            .GetService<IAiProviderSecretResolver>();
        var credentials = credentialResolver?.Resolve(endPointSettings);
        var apiKey = credentials?.ApiKey ?? endPointSettings.ApiKey;
        var baseUrl = OpenAiBaseClient.CreateBaseUrl((credentials?.BaseUrl ?? endPointSettings.ApiBaseUrl ?? string.Empty).TrimEnd('/'), "/images/generations");

        // An API key wins over client credentials. The credential fields are only read when no key
        // is available.
        if (!string.IsNullOrEmpty(apiKey))
        {
            return new OpenAIImageClient(apiKey, baseUrl, model, traceLog);
        }

        var clientId = credentials?.ClientId ?? endPointSettings.ClientId;
        var clientSecret = credentials?.ClientSecret ?? endPointSettings.ClientSecret;
        var authUrl = credentials?.AuthUrl ?? endPointSettings.AuthUrl;
        var scope = credentials?.Scope ?? endPointSettings.Scope;

        // All four credential parts are required, and any single blank one makes the factory
        // return null.
        if (string.IsNullOrEmpty(clientId) ||
            string.IsNullOrEmpty(clientSecret) ||
            string.IsNullOrEmpty(authUrl) ||
            string.IsNullOrEmpty(scope))
        {
            return null;
        }

        return new OpenAIImageClient(clientId, clientSecret, authUrl, scope, baseUrl, model, traceLog);
    }

    /// <summary>
    /// Returns null for an empty topic, for cancellation during streaming, and whenever no image
    /// data arrives. HTTP failures throw HttpRequestException with a condensed server message.
    /// </summary>
    public override async Task<ImageGenerationResult> GetImageDataStreaming(
        string topicValue,
        string quality,
        PartialImageCallback onPartialImage,
        ITraceLog logger,
        CancellationToken cancellationToken,
        long jpegQuality,
        string size = null,
        string moderation = null)
    {
        if (string.IsNullOrEmpty(topicValue)) return null;

        // The fallback is null, so an absent size stays null and is left out of the JSON. For
        // example, "16:9" becomes "1536x1024", while "1024x1024" passes through unchanged.
        size = ResolveSupportedSize(size, null);
        var model = string.IsNullOrWhiteSpace(ModelName) ? "gpt-image-1" : ModelName;
        var isStreaming = onPartialImage != null;

        // The topic is wrapped in a fixed prompt prefix. Quality is trimmed and lower-cased unless
        // it is blank, in which case it is passed through as given. Two partial images are
        // requested only when a callback exists.
        var generationRequest = new OpenAiImageRequest
        {
            Model = model,
            Prompt = $"Generate an image: {topicValue}",
            NumberOfImages = 1,
            Size = size,
            Moderation = moderation,
            quality = string.IsNullOrWhiteSpace(quality) ? quality : quality.Trim().ToLowerInvariant(),
            PartialImages = isStreaming ? 2 : 0,
            Stream = isStreaming
        };

        // Null properties are dropped, so unset Size, Moderation, quality and ResponseFormat never
        // reach the server. The JsonProperty names take precedence over camel casing, which
        // therefore only affects the unattributed quality property.
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
            }
        };

        var requestBody = JsonConvert.SerializeObject(generationRequest, jsonSettings);

        // The full request body, including the user's prompt, is written to the log.
        logger?.Info($"Posting request: {requestBody}");

        if (isStreaming)
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the event body can be read
            // line by line while the server is still producing it.
            using var responsesClient = ConfigureHttpClientForStreaming(BaseUrl, generationRequest.Model);

            var streamContent = new StringContent(requestBody, Encoding.UTF8, "application/json");
            var streamRequest = new HttpRequestMessage(HttpMethod.Post, "") { Content = streamContent };

            var streamResponse = await responsesClient.SendAsync(streamRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            logger?.Debug<OpenAIImageClient>("Image request response status code: " + streamResponse.StatusCode);

            if (!streamResponse.IsSuccessStatusCode)
            {
                var errorBody = await streamResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                logger?.Error<OpenAIImageClient>("Error generating image. Response body: " + errorBody);
                // The exception carries the parsed API error text rather than the raw body, which
                // is logged on the line above.
                throw new HttpRequestException(ExtractOpenAiErrorMessage(errorBody));
            }

            using (var stream = await streamResponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
            {
                string line;
                // Cancellation is checked once per received line, and returns null instead of
                // throwing. Lines without the "data: " prefix, such as event names or blank
                // separators, are skipped.
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    if (cancellationToken.IsCancellationRequested) return null;
                    if (!line.StartsWith("data: ")) continue;

                    var eventData = line.Substring(6);
                    // The "[DONE]" sentinel ends the loop without a result, and the method then
                    // returns null.
                    if (eventData.Trim() == "[DONE]") break;

                    try
                    {
                        dynamic streamEvent = JsonConvert.DeserializeObject(eventData);
                        if (streamEvent?.type == "image_generation.partial_image")
                        {
                            // Each partial image is converted to JPEG before the callback is
                            // invoked. The callback is awaited, so reading further events pauses
                            // until it finishes.
                            int partialIndex = (int)streamEvent.partial_image_index;
                            var partialBase64 = streamEvent.b64_json?.ToString();
                            if (!string.IsNullOrEmpty(partialBase64))
                            {
                                var partialBytes = Convert.FromBase64String(partialBase64);
                                var partialJpeg = ConvertPngToJpeg(partialBytes, jpegQuality);
                                await onPartialImage(new PartialImageResult
                                {
                                    ImageData = partialJpeg,
                                    PartialIndex = partialIndex,
                                    IsComplete = false
                                });
                            }
                        }

                        // A completed event always ends the method. Cost is reported as 0 because
                        // no usage data is read from the stream, and a completed event without
                        // image data yields null.
                        if (streamEvent?.type == "image_generation.completed")
                        {
                            var finalBase64 = streamEvent.b64_json?.ToString();
                            if (!string.IsNullOrEmpty(finalBase64))
                            {
                                var finalBytes = Convert.FromBase64String(finalBase64);
                                return new ImageGenerationResult
                                {
                                    ImageData = ConvertPngToJpeg(finalBytes, jpegQuality),
                                    Cost = 0
                                };
                            }

                            return null;
                        }
                    }
                    catch (JsonException)
                    {
                        // Skip events that are not valid JSON.
                    }
                }
            }

            // Reached when the stream ends or sends "[DONE]" before any completed event.
            return null;
        }

        // Non-streaming path, which expects a single JSON response.
        using var streamingClient = ConfigureHttpClient(BaseUrl, generationRequest.Model);

        var content = new StringContent(requestBody, Encoding.UTF8, "application/json");

        var response = await streamingClient.PostAsync("", content, cancellationToken).ConfigureAwait(false);

        logger?.Debug<OpenAIImageClient>("Image request response status code: " + response.StatusCode);

        // The body is read before the status check so that an error body can be both logged and
        // parsed.
        var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            logger?.Error<OpenAIImageClient>("Error generating image. Response body: " + responseBody);
            throw new HttpRequestException(ExtractOpenAiErrorMessage(responseBody));
        }

        // Only the first data entry is used, even though the request always asks for n = 1. Cost
        // is derived from usage whether or not an image follows.
        var result = JsonConvert.DeserializeObject<OpenAiImageGenerationResponse>(responseBody);
        var imageData = result?.Data?.FirstOrDefault();
        var cost = CalculateCost(result?.Usage);

        if (!string.IsNullOrEmpty(imageData?.B64Json))
        {
            var imageDataBytes = Convert.FromBase64String(imageData.B64Json);
            return new ImageGenerationResult
            {
                ImageData = ConvertPngToJpeg(imageDataBytes, jpegQuality),
                Cost = cost
            };
        }

        // Fall back to downloading the image from its URL.
        if (string.IsNullOrEmpty(imageData?.Url)) return null;

        // The image is downloaded with the same configured client. A download failure is logged
        // and turns into a null result rather than an exception.
        try
        {
            var imageBytes = await streamingClient.GetByteArrayAsync(imageData.Url).ConfigureAwait(false);
            return new ImageGenerationResult
            {
                ImageData = ConvertPngToJpeg(imageBytes, jpegQuality),
                Cost = cost
            };
        }
        catch (Exception ex)
        {
            logger?.Error<OpenAIImageClient>($"Failed to download image URL: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Shared request body for generation. ResponseFormat is never set here, so the null handling
    /// omits it. The quality property has no attribute and is serialized under its own name.
    /// </summary>
    public class OpenAiImageRequest
    {
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("n")]
        public int NumberOfImages { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("moderation")]
        public string Moderation { get; set; }

        [JsonProperty("partial_images")]
        public int PartialImages { get; set; }

        [JsonProperty("stream")]
        public bool Stream { get; set; }

        [JsonProperty("response_format")]
        public string ResponseFormat { get; set; }

        public string quality { get; internal set; }
    }

    /// <summary>
    /// Error envelope that ExtractOpenAiErrorMessage tries to parse from failed responses.
    /// </summary>
    private sealed class OpenAiErrorResponse
    {
        [JsonProperty("error")]
        public OpenAiError Error { get; set; }
    }

    private sealed class OpenAiError
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("param")]
        public string Param { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
    }

    /// <summary>
    /// Response shape for both generation and edit. Data holds either base64 image content or a
    /// URL, and Usage feeds CalculateCost.
    /// </summary>
    private sealed class OpenAiImageGenerationResponse
    {
        [JsonProperty("created")]
        public long Created { get; set; }

        [JsonProperty("data")]
        public List<OpenAiImageGenerationData> Data { get; set; }

        [JsonProperty("usage")]
        public OpenAiTokenUsage Usage { get; set; }
    }

    /// <summary>
    /// TotalTokens is parsed but not used in pricing. Output tokens are all priced at the image
    /// output rate.
    /// </summary>
    private sealed class OpenAiTokenUsage
    {
        [JsonProperty("input_tokens")]
        public int InputTokens { get; set; }

        [JsonProperty("input_tokens_details")]
        public OpenAiInputTokensDetails InputTokensDetails { get; set; }

        [JsonProperty("output_tokens")]
        public int OutputTokens { get; set; }

        [JsonProperty("total_tokens")]
        public int TotalTokens { get; set; }
    }

    private sealed class OpenAiInputTokensDetails
    {
        [JsonProperty("image_tokens")]
        public int ImageTokens { get; set; }

        [JsonProperty("text_tokens")]
        public int TextTokens { get; set; }
    }

    private sealed class OpenAiImageGenerationData
    {
        [JsonProperty("b64_json")]
        public string B64Json { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Each token count is multiplied by its per-million price and divided by one million, and a
    /// missing price counts as zero. For example, 4000 output tokens at 40, plus 50 text input
    /// tokens at 5, gives 0.16 + 0.00025 = 0.16025.
    /// </summary>
    private decimal CalculateCost(OpenAiTokenUsage usage)
    {
        if (usage == null) return 0;

        var inputDetails = usage.InputTokensDetails;
        var inputTextTokens = inputDetails?.TextTokens ?? 0;
        var inputImageTokens = inputDetails?.ImageTokens ?? 0;
        var outputImageTokens = usage.OutputTokens;

        decimal cost = 0;
        cost += outputImageTokens * (_model.OutputImageTokenCostPerMillionTokens ?? decimal.Zero) / 1000000;
        cost += inputTextTokens * (_model.InputTextTokenCostPerMillionTokens ?? decimal.Zero) / 1000000;
        cost += inputImageTokens * (_model.InputImageTokenCostPerMillionTokens ?? decimal.Zero) / 1000000;
        return cost;
    }

    /// <summary>
    /// Maps a "w:h" aspect ratio to one of three fixed sizes. Blank input returns the fallback.
    /// Anything that is not two positive integers separated by a colon, such as "1024x1024" or
    /// "auto", is returned trimmed but otherwise unchanged.
    /// </summary>
    internal static string ResolveSupportedSize(string sizeOrRatio, string fallback)
    {
        var value = sizeOrRatio?.Trim();
        if (string.IsNullOrEmpty(value)) return fallback;

        var parts = value.Split(':');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var first) ||
            !int.TryParse(parts[1], out var second) ||
            first <= 0 ||
            second <= 0)
        {
            return value;
        }

        // The portrait bound 0.8333… is the reciprocal of the landscape bound 1.2. So 4:3 (1.333)
        // and 5:4 (1.25) become landscape, 2:3 (0.667) becomes portrait, and 1:1 or 10:9 (1.11)
        // stay square.
        var ratio = first / (double)second;
        if (ratio >= 1.2) return "1536x1024";
        if (ratio <= 0.8333333333333334) return "1024x1536";
        return "1024x1024";
    }


    public override async Task<ImageGenerationResult> EditImageData(
        IReadOnlyList<byte[]> imageDataList,
        string prompt,
        byte[] maskData = null,
        string size = "1024x1024",
        int numberOfImages = 1,
        ITraceLog logger = null,
        long jpegQuality = 85,
        string moderation = null)
    {
        // Only the first image is checked here. Later null or empty entries are skipped silently
        // in the loop below.
        if (imageDataList == null || imageDataList.Count == 0 || imageDataList[0] == null || imageDataList[0].Length == 0)
        {
            throw new ArgumentException("Image data list cannot be null or empty", nameof(imageDataList));
        }

        if (string.IsNullOrEmpty(prompt))
        {
            throw new ArgumentException("Prompt cannot be null or empty", nameof(prompt));
        }

        size = ResolveSupportedSize(size, "1024x1024");

        // The edit endpoint is derived from the generation URL built by the factory. If BaseUrl
        // lacks "/images/generations", the URL is left unchanged.
        var editUrl = BaseUrl.Replace("/images/generations", "/images/edits");
        // Pass model in config for edit requests
        var editModel = string.IsNullOrWhiteSpace(ModelName) ? "gpt-image-1" : ModelName;
        using var client = ConfigureHttpClient(editUrl, editModel);

        using var content = new MultipartFormDataContent();
        
        // Each image is converted to PNG at the resolved size and sent under the repeated
        // "image[]" field. File names keep the list index, so a skipped entry leaves a gap, for
        // example image0.png followed by image2.png.
        for (var i = 0; i < imageDataList.Count; i++)
        {
            var imageData = imageDataList[i];
            if (imageData == null || imageData.Length == 0) continue;
            var processedData = ConvertAndResizeImageToPng(imageData, size);
            content.Add(new ByteArrayContent(processedData), "image[]", $"image{i}.png");
        }

        content.Add(new StringContent(prompt), "prompt");

        // The optional mask is resized to the same size as the images.
        if (maskData != null && maskData.Length != 0)
        {
            var processedMaskData = ConvertAndResizeImageToPng(maskData, size);
            content.Add(new ByteArrayContent(processedMaskData), "mask", "mask.png");
        }

        content.Add(new StringContent(numberOfImages.ToString()), "n");
        content.Add(new StringContent(size), "size");

        // NOTE: We intentionally do NOT send 'moderation' for image edit requests.

        // Include model in multipart form data
        content.Add(new StringContent(editModel), "model");

        // imageCount reports the list length, which includes any entries skipped above.
        logger?.Info($"Posting image edit request: prompt='{prompt}', size={size}, n={numberOfImages}, imageCount={imageDataList.Count}");

        var response = await client.PostAsync("", content);

        logger?.Debug<OpenAIImageClient>("Image edit response status code: " +response.StatusCode.ToString());

        // Unlike the generation path, the exception message here contains the status code and the
        // raw error body.
        if (response.IsSuccessStatusCode == false)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            logger?.Error<OpenAIImageClient>("Error editing image. Response: " + errorContent);
            throw new HttpRequestException($"Image editing failed: {response.StatusCode} - {errorContent}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var imageResponse = JsonConvert.DeserializeObject<OpenAiImageGenerationResponse>(responseContent);

        // Only the first returned image is used, even when numberOfImages is greater than 1.
        if (imageResponse?.Data?.Any() == true)
        {
            var imageBytes = Convert.FromBase64String(imageResponse.Data.First().B64Json);
            var convertedData = ConvertPngToJpeg(imageBytes, jpegQuality);
            return new ImageGenerationResult
            {
                ImageData = convertedData,
                Cost = CalculateCost(imageResponse.Usage)
            };
        }
        return null;
    }

    /// <summary>
    /// A blank body gives a fixed message. A parsed error message gets its code appended, as in
    /// "Invalid size (invalid_value)". Otherwise the trimmed raw body is returned, cut to 500
    /// characters plus an ellipsis.
    /// </summary>
    private static string ExtractOpenAiErrorMessage(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return "Image generation failed.";

        try
        {
            var parsed = JsonConvert.DeserializeObject<OpenAiErrorResponse>(responseBody);
            var message = parsed?.Error?.Message;
            if (!string.IsNullOrWhiteSpace(message))
            {
                var code = parsed?.Error?.Code;
                return string.IsNullOrWhiteSpace(code) ? message : $"{message} ({code})";
            }
        }
        catch
        {
            // Ignore JSON parsing failures and return a short raw excerpt below.
        }

        var trimmed = responseBody.Trim();
        return trimmed.Length <= 500 ? trimmed : $"{trimmed[..500]}…";
    }
}

/*
 * Generates and edits images through an OpenAI-style images API and returns the result as JPEG
 * bytes with an estimated cost. The static factory reads a provider settings item, lets resolved
 * credentials override its fields, builds a base URL ending in /images/generations, and picks
 * API-key or client-credential construction. Generation either posts one request and reads one
 * JSON response, or, when a partial-image callback is given, reads a server-sent event stream and
 * hands each partial image to the callback until the completed image arrives. Editing derives the
 * /images/edits URL from that same base URL and posts multipart form data. Only non-streamed
 * responses are priced, using token usage and the per-million rates on the model.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Net.Http;

using System.Text;

using System.Threading;

using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;

using Newtonsoft.Json.Serialization;

using Sitecore.Data;

using Sitecore.DependencyInjection;

using Sitecore.Diagnostics;

using Sitecore.SecurityModel;



namespace Ixrovik.Ai.Clients

{

    /// <summary>
    /// Image client built on ImageBaseClient; the base supplies the configured HttpClient
    /// instances, BaseUrl, ModelName and the PNG/JPEG conversion helpers used below.
    /// </summary>
    public class OpenAIImageClient : ImageBaseClient

    {

        /// <summary>
        /// Model settings kept for pricing; CalculateCost reads its three per-million token rates.
        /// </summary>
        private readonly AiImageModel _model;



        /// <summary>
        /// API-key constructor; unlike the client-credential constructor below, it does not forward
        /// model.Name to the base.
        /// </summary>
        public OpenAIImageClient(string apiKey, string baseUrl, AiImageModel model, ITraceLog traceLog)

            : base(apiKey, baseUrl, traceLog)

        {

            _model = model;

        }



        /// <summary>
        /// Client-credential constructor; the OAuth values and model.Name go to the base, and the
        /// model is kept for cost calculation.
        /// </summary>
        public OpenAIImageClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, AiImageModel model, ITraceLog traceLog)

            : base(clientId, clientSecret, authUrl, scope, baseUrl, model.Name, traceLog)

        {

            _model = model;

        }


        /// <summary>
        /// Returns null when no settings item is found or when neither an API key nor a complete
        /// set of client-credential values is available, so callers must check for null.
        /// </summary>
        public static OpenAIImageClient CreateOpenAiImageClient(AiImageModel model, ITraceLog traceLog, Database database = null)

        {

            // Settings are read with security checks turned off, so the item and its fields load
            // whatever the current user's rights.
            using (new SecurityDisabler())

            {

                var item = OpenAiBaseClient.GetProviderItem(model, database);


                // Both the service provider and the resolver are optional; if either is missing,
                // credentials stays null and every value below comes from the item's fields.
                var credentialResolver = ServiceLocator.ServiceProvider?.GetService<IAiProviderSecretResolver>();

                var credentials = credentialResolver?.Resolve(item);


                if (item == null)

                {

                    traceLog.Error<ChatGptApiClient>("Could not find AI endpoint settings item");

                    return null;

                }


                // Each value is chosen separately: a non-null resolved value wins, otherwise the
                // matching item field is used, so resolved and item values can be mixed.
                var apiKey = credentials?.ApiKey ?? item["API Key"];

                var baseUrl = credentials?.BaseUrl ?? item["API Base Url"];


                // Build the image generation endpoint URL


                var finalBaseUrl = OpenAiBaseClient.CreateBaseUrl((baseUrl ?? string.Empty).TrimEnd('/'), "/images/generations");


                // An API key takes precedence; the client-credential fields are only consulted
                // when the key is null or empty.
                if (!string.IsNullOrEmpty(apiKey))

                {

                    return new OpenAIImageClient(apiKey, finalBaseUrl, model, traceLog);

                }


                    // The OAuth path is used only when all four of these values are non-empty; if
                    // even one is missing, the method returns null.
                    var clientId = credentials?.ClientId ?? item["Client ID"];

                    var clientSecret = credentials?.ClientSecret ?? item["Client Secret"];

                    var authUrl = credentials?.AuthUrl ?? item["Auth URL"];

                    var scope = credentials?.Scope ?? item["Scope"];


                if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret) && !string.IsNullOrEmpty(authUrl) && !string.IsNullOrEmpty(scope))

                {

                    return new OpenAIImageClient(clientId, clientSecret, authUrl, scope, finalBaseUrl, model, traceLog);

                }


                return null;

            }

        }



        /// <summary>
        /// Returns null for an empty topic, for a non-streamed response carrying neither base64
        /// data nor a downloadable URL, and for a stream that ends, is cancelled or sends [DONE]
        /// before a usable completed event. Non-success HTTP statuses throw HttpRequestException.
        /// </summary>
        public override async Task<ImageGenerationResult> GetImageDataStreaming(string topicValue,

                                                                                string quality,

                                                                                PartialImageCallback onPartialImage,

                                                                                ITraceLog logger,

                                                                                CancellationToken cancellationToken,

                                                                                long jpegQuality,

                                                                                string size = null,

                                                                                string moderation = null)

        {

            // An empty or null topic returns null before any request is built or sent.
            if (string.IsNullOrEmpty(topicValue))

            {

                return null;

            }


            // Falls back to gpt-image-1 when the base has no model name, including one that is
            // only whitespace.
            var model = string.IsNullOrWhiteSpace(ModelName) ? "gpt-image-1" : ModelName;


            // For partial image streaming, we need to use server-sent events (SSE)

            // The OpenAI API will stream partial images as they're generated

            var streamingEnabled = onPartialImage != null;


            // Build the request JSON with streaming enabled

            var requestBody = new OpenAiImageRequest

            {

                Model = model,

                Prompt = "Generate an image: " + topicValue,

                NumberOfImages = 1,

                Size = size,

                Moderation = moderation,

                quality = string.IsNullOrWhiteSpace(quality) ? quality : quality.Trim().ToLowerInvariant(),

                PartialImages = streamingEnabled ? 2 : 0, // 0-3 partial images

                Stream = streamingEnabled

            };


            // NullValueHandling drops only nulls, so the unset response_format and a null size,
            // moderation or quality are left out, while partial_images 0 and stream false are
            // still sent. Names fixed by JsonProperty keep their snake_case form; only the plain
            // quality property goes through the camel-case strategy.
            var json = JsonConvert.SerializeObject(requestBody, new JsonSerializerSettings

            {

                NullValueHandling = NullValueHandling.Ignore,

                ContractResolver = new DefaultContractResolver

                {

                    NamingStrategy = new CamelCaseNamingStrategy()

                }

            });


            // The full request body, including the user's prompt, is written to the log at info
            // level.
            logger?.Info($"Posting request: {json}");


            // With no callback, the request asks for no partial images and no stream, so the whole
            // answer arrives as a single JSON document.
            if (!streamingEnabled)

            {

                // Non-streaming path with partial_images=0: use standard HttpClient

                using (var httpClient = ConfigureHttpClient(BaseUrl, requestBody.Model))

                {

                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await httpClient.PostAsync("", content, cancellationToken).ConfigureAwait(false);

                    logger?.Debug<OpenAIImageClient>($"Image request response status code: {response.StatusCode}");


                    // The body is read before the status check so that the error branch can log it
                    // and derive the exception message from it.
                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);


                    if (!response.IsSuccessStatusCode)
                    {
                        logger?.Error<OpenAIImageClient>("Error generating image. Response body: " + responseJson);
                        throw new HttpRequestException(ExtractOpenAiErrorMessage(responseJson));
                    }


                    // Only the first data entry is used; any additional images in the response are
                    // ignored.
                    var responseObj = JsonConvert.DeserializeObject<OpenAiImageGenerationResponse>(responseJson);

                    var imageData0 = responseObj?.Data?.FirstOrDefault();

                    // Cost is worked out before the image is chosen, so the same value is returned
                    // whether the bytes came from base64 or from the URL.
                    decimal cost0 = CalculateCost(responseObj?.Usage);


                    // Inline base64 data is preferred over a URL when both are present.
                    if (!string.IsNullOrEmpty(imageData0?.B64Json))
                    {
                        var imageBytes = Convert.FromBase64String(imageData0.B64Json);
                        return new ImageGenerationResult
                        {
                            ImageData = ConvertPngToJpeg(imageBytes, jpegQuality),
                            Cost = cost0
                        };
                    }

                    // The URL is fetched with the same configured client; a failed download is
                    // logged and swallowed, so control falls through to return null instead of
                    // throwing.
                    if (!string.IsNullOrEmpty(imageData0?.Url))
                    {
                        try
                        {
                            var imageBytes = await httpClient.GetByteArrayAsync(imageData0.Url).ConfigureAwait(false);
                            return new ImageGenerationResult
                            {
                                ImageData = ConvertPngToJpeg(imageBytes, jpegQuality),
                                Cost = cost0
                            };
                        }
                        catch (Exception ex)
                        {
                            logger?.Error<OpenAIImageClient>($"Failed to download image URL: {ex.Message}");
                        }
                    }

                    return null;
                }

            }


            // Streaming path: use SendAsync with HttpCompletionOption.ResponseHeadersRead so the
            // client returns as soon as headers arrive, then consume the SSE body line by line.
            using (var httpClient = ConfigureHttpClientForStreaming(BaseUrl, requestBody.Model))

            {

                // The streaming path builds an HttpRequestMessage because the HttpCompletionOption
                // overload of SendAsync needs one.
                var content = new StringContent(json, Encoding.UTF8, "application/json");


                var request = new HttpRequestMessage(HttpMethod.Post, "")
                {
                    Content = content
                };

                // ResponseHeadersRead makes this call return once the headers arrive, so events
                // can be read while the server is still generating.
                var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

                logger?.Debug<OpenAIImageClient>($"Image request response status code: {response.StatusCode}");


                if (response.IsSuccessStatusCode)

                {

                    var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                    // The reader is created with leaveOpen true, so the underlying stream is
                    // released by this outer using rather than by the reader.
                    using (stream)

                    using (var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))

                    {

                        string line;

                        // Reads one line at a time until the server closes the stream; blank lines
                        // and lines without the data prefix, such as event names, are skipped.
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)

                        {

                            // Cancellation is checked between lines and ends the loop quietly, so
                            // the method then returns null instead of throwing.
                            if (cancellationToken.IsCancellationRequested)

                            {

                                break;

                            }


                            // SSE format: "data: {json}" or "data: [DONE]"

                            if (line.StartsWith("data: "))

                            {

                                // Six characters is the length of the "data: " prefix, so "data:
                                // {...}" leaves only the JSON text.
                                var data = line.Substring(6); // Remove "data: " prefix


                                // The [DONE] sentinel ends the loop; reaching it without a
                                // completed event leads to the null return at the end.
                                if (data.Trim() == "[DONE]")

                                {

                                    break;

                                }


                                try

                                {

                                    // Parsed dynamically so that each event type can be checked by
                                    // its type field without a dedicated class.
                                    var parsed = JsonConvert.DeserializeObject<dynamic>(data);


                                    if (parsed?.type == "image_generation.partial_image")

                                    {

                                        // The server's partial index is passed on unchanged, so
                                        // the callback can order or replace earlier previews.
                                        var partialIndex = (int)parsed.partial_image_index;

                                        var partialB64 = parsed.b64_json?.ToString();


                                        if (!string.IsNullOrEmpty(partialB64))

                                        {

                                            var partialBytes = Convert.FromBase64String(partialB64);


                                            var result = new PartialImageResult

                                            {

                                                ImageData = ConvertPngToJpeg(partialBytes, jpegQuality),

                                                PartialIndex = partialIndex,

                                                IsComplete = false

                                            };


                                            // The callback is awaited before the next line is
                                            // read, so a slow callback holds back reading the
                                            // stream.
                                            await onPartialImage(result);


                                        }

                                    }

                                    else if (parsed?.type == "image_generation.completed")

                                    {

                                        // A completed event ends the method whether or not it
                                        // carries image data; without b64_json it returns null.
                                        var imageB64 = parsed.b64_json?.ToString();


                                        if (!string.IsNullOrEmpty(imageB64))

                                        {

                                            var imageBytes = Convert.FromBase64String(imageB64);


                                            // Streamed results are returned with zero cost,
                                            // because no usage block is read from the stream.
                                            return new ImageGenerationResult

                                            {

                                                ImageData = ConvertPngToJpeg(imageBytes, jpegQuality),

                                                Cost = decimal.Zero

                                            };

                                        }


                                        // A completed event that has no image data still stops
                                        // reading the stream and returns null.
                                        return null;

                                    }

                                }

                                catch (JsonException)

                                {

                                    // Ignore parse errors for status messages

                                }

                            }

                        }

                    }

                }

                else

                {

                    // On failure the body is read as text to build the error message; the stream
                    // is never opened in this branch.
                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    logger?.Error<OpenAIImageClient>("Error generating image. Response body: " + responseJson);
                    throw new HttpRequestException(ExtractOpenAiErrorMessage(responseJson));
                }


                // Reached when the stream ends, the loop breaks on cancellation or [DONE], or no
                // completed event arrives.
                return null;

            }

        }



        /// <summary>
        /// Request shape for a responses-style call in which image generation is configured through
        /// a tools array rather than top-level fields.
        /// </summary>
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


        /// <summary>
        /// One entry in that tools array, carrying the image options under the tool instead of on
        /// the request.
        /// </summary>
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
        /// Sole purpose is to serialize with correct names, for use with eg https://api.openai.com/v1/images/generations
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

            /// <summary>
            /// Has no JsonProperty attribute, so its name comes from the camel-case naming strategy
            /// and serializes as quality; the internal setter limits assignment to this assembly.
            /// </summary>
            public string quality { get; internal set; }
        }



        /// <summary>
        /// Error envelope used only by ExtractOpenAiErrorMessage to pull out a readable message and
        /// code.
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
        /// Non-streamed generation and edit response; the usage block feeds CalculateCost.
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
        /// Token counts returned by the API; TotalTokens is read into the object but not used in
        /// pricing.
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


        /// <summary>
        /// One image entry, which may carry inline base64 data, a URL, or both.
        /// </summary>
        private sealed class OpenAiImageGenerationData

        {

            [JsonProperty("b64_json")]
            public string B64Json { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

        }


        /// <summary>
        /// Each token count is multiplied by its rate per million and divided by one million; a
        /// missing rate counts as zero. For example, 2000 output tokens at 40 per million cost 2000
        /// × 40 / 1,000,000 = 0.08.
        /// </summary>
        private decimal CalculateCost(OpenAiTokenUsage usage)

        {

            // No usage block, as in streamed responses, means a cost of zero.
            if (usage == null)

            {

                return decimal.Zero;

            }


            // A missing details object makes both text and image input tokens count as zero, so
            // only output tokens are priced.
            var inputDetails = usage.InputTokensDetails;


            var outputCost = (decimal)usage.OutputTokens * _model.OutputImageTokenCostPerMillionTokens.GetValueOrDefault() / 1000000M;

            var textInputCost = (decimal)(inputDetails?.TextTokens ?? 0) * _model.InputTextTokenCostPerMillionTokens.GetValueOrDefault() / 1000000M;

            var imageInputCost = (decimal)(inputDetails?.ImageTokens ?? 0) * _model.InputImageTokenCostPerMillionTokens.GetValueOrDefault() / 1000000M;


            return outputCost + textInputCost + imageInputCost;

        }



        /// <summary>
        /// Takes one or more source images plus an optional mask and returns the first edited image
        /// as JPEG, or null when a successful response has no data. Only the first list entry is
        /// validated; later null or empty entries are skipped.
        /// </summary>
        public override async Task<ImageGenerationResult> EditImageData(IReadOnlyList<byte[]> imageDataList,

                                                                 string prompt,

                                                                 byte[] maskData = null,

                                                                 string size = "1024x1024",

                                                                 int numberOfImages = 1,

                                                                 ITraceLog logger = null,

                                                                 long jpegQuality = 85L,

                                                                 string moderation = null)

        {

            // The first image must be present and non-empty; otherwise an ArgumentException is
            // thrown before any request is made.
            if (imageDataList == null || imageDataList.Count == 0 || imageDataList[0] == null || imageDataList[0].Length == 0)

            {

                throw new ArgumentException("Image data list cannot be null or empty", nameof(imageDataList));

            }


            if (string.IsNullOrEmpty(prompt))

            {

                throw new ArgumentException("Prompt cannot be null or empty", nameof(prompt));

            }


            // Relies on the factory having built BaseUrl with the /images/generations suffix; if
            // that text is absent, the URL is left unchanged.
            var editUrl = BaseUrl.Replace("/images/generations", "/images/edits");

            var model = string.IsNullOrWhiteSpace(ModelName) ? "gpt-image-1" : ModelName;


            // Configure HTTP client with the edit endpoint

            using (var httpClient = ConfigureHttpClient(editUrl, model))

            {

                using (var formData = new MultipartFormDataContent())

                {

                    // Add all images (multi-image editing for gpt-image-1)

                    for (int i = 0; i < imageDataList.Count; i++)

                    {

                        var imageData = imageDataList[i];

                        if (imageData != null && imageData.Length > 0)

                        {

                            // Each image is converted to PNG at the requested size before it is
                            // added to the form.
                            var pngImageData = ConvertAndResizeImageToPng(imageData, size);

                            // File names keep the original list index, so skipped entries leave
                            // gaps; with entries 0 and 2 present, the parts are image0.png and
                            // image2.png.
                            formData.Add(new ByteArrayContent(pngImageData), "image[]", $"image{i}.png");

                            pngImageData = null; // Release reference for GC

                        }

                    }


                    // Add prompt

                    formData.Add(new StringContent(prompt), "prompt");


                    // Add mask if provided

                    if (maskData != null && maskData.Length > 0)

                    {

                        // The mask goes through the same resize as the images, so its dimensions
                        // match the requested size.
                        var pngMaskData = ConvertAndResizeImageToPng(maskData, size);

                        formData.Add(new ByteArrayContent(pngMaskData), "mask", "mask.png");

                        pngMaskData = null; // Release reference for GC

                    }


                    // Add optional parameters

                    formData.Add(new StringContent(numberOfImages.ToString()), "n");

                    formData.Add(new StringContent(size), "size");

                    formData.Add(new StringContent(model), "model");


                    // imageCount is the length of the input list, including any skipped null or
                    // empty entries.
                    logger?.Info($"Posting image edit request: prompt='{prompt}', size={size}, n={numberOfImages}, imageCount={imageDataList.Count}");


                    // Unlike generation, this post takes no cancellation token, so it runs until
                    // the HttpClient completes or times out.
                    var response = await httpClient.PostAsync("", formData);

                    logger?.Debug<OpenAIImageClient>($"Image edit response status code: {response.StatusCode}");


                    if (response.IsSuccessStatusCode)

                    {

                        var responseJson = await response.Content.ReadAsStringAsync();

                        var responseObj = JsonConvert.DeserializeObject<OpenAiImageGenerationResponse>(responseJson);

                        

                        // Only the first returned image is used, even when numberOfImages asks for
                        // more than one.
                        if (responseObj?.Data != null && responseObj.Data.Any())

                        {

                            // OpenAI returns base64-encoded PNG, convert to JPEG

                            var base64ImageData = responseObj.Data.First().B64Json;

                            var imageBytes = Convert.FromBase64String(base64ImageData);

                            // Edits are priced from the usage block in the same way as
                            // non-streamed generation.
                            var cost = CalculateCost(responseObj.Usage);


                            return new ImageGenerationResult { ImageData = ConvertPngToJpeg(imageBytes, jpegQuality), Cost = cost };

                        }

                    }

                    else

                    {

                        var errorResponse = await response.Content.ReadAsStringAsync();

                        logger?.Error<OpenAIImageClient>($"Error editing image. Response: {errorResponse}");

                        // Unlike generation, the exception message here carries the status code
                        // and the raw body rather than an extracted error message.
                        throw new HttpRequestException($"Image editing failed: {response.StatusCode} - {errorResponse}");

                    }


                    // Reached only on a success status whose response has no data entries.
                    return null;

                }

            }

        }



        /// <summary>
        /// Turns an error body into a short message: the structured message, with its code appended
        /// in parentheses when one is present, or else the trimmed raw body.
        /// </summary>
        private static string ExtractOpenAiErrorMessage(string responseBody)

        {

            // An empty or whitespace-only body yields a fixed generic message.
            if (string.IsNullOrWhiteSpace(responseBody))

            {

                return "Image generation failed.";

            }


            try

            {

                var errorResponse = JsonConvert.DeserializeObject<OpenAiErrorResponse>(responseBody);

                var message = errorResponse?.Error?.Message;


                if (!string.IsNullOrWhiteSpace(message))

                {

                    var code = errorResponse?.Error?.Code;

                    // For example, an error with message "Invalid size" and code "bad_param"
                    // becomes "Invalid size (bad_param)"; without a code, only the message is
                    // returned.
                    return string.IsNullOrWhiteSpace(code) ? message : message + " (" + code + ")";

                }

            }

            catch

            {

                // Not a structured error response; fall back to the raw body

            }


            // A body that is not JSON, or JSON without an error message, falls back to the raw
            // text.
            var trimmedBody = responseBody.Trim();

            // Bodies longer than 500 characters keep their first 500 characters and get an
            // ellipsis appended, which keeps the exception message short.
            return trimmedBody.Length > 500 ? trimmedBody.Substring(0, 500) + "…" : trimmedBody;

        }

    }

}

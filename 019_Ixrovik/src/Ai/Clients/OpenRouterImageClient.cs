/*
 * Builds OpenRouter chat/completions requests that ask for image output, sends them, and turns the
 * first base64 image in the reply into a JPEG result together with the reported cost. A static
 * factory reads provider settings, preferring values from an optional secret resolver over the
 * provider item's fields, and builds a client from either an API key or client ID/secret settings.
 * Text-to-image generation and image editing each build an OpenRouterImageRequest, serialize it
 * with Newtonsoft.Json, post it, and share ReadImageFromResponseJSON for parsing. Generation
 * returns null on an empty prompt or a failed HTTP call, while editing throws on bad arguments and
 * on HTTP failure.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Helpers;
using Sitecore.Data.Items;
using Sitecore.StringExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Thin OpenRouter chat/completions request wrappers. OpenRouter uses
    /// chat-completions, not OpenAI's /images/generations or /images/edits.
    /// </summary>
    public class OpenRouterImageRequest
    {
        [JsonProperty("model")]
        public string? Model { get; set; }

        [JsonProperty("messages")]
        public OpenRouterImageMessage[]? Messages { get; set; }

        /// <summary>
        /// Both callers ask for text and image output, because the image comes back inside the chat
        /// message rather than from a separate images endpoint.
        /// </summary>
        [JsonProperty("modalities")]
        public string[]? Modalities { get; set; }

        [JsonProperty("image_config")]
        public OpenRouterImageConfig? ImageConfig { get; set; }

        /// <summary>
        /// Both callers leave this false, so the reply is read as one complete JSON document.
        /// </summary>
        [JsonProperty("stream")]
        public bool Stream { get; set; } = false;
    }

    public class OpenRouterImageMessage
    {
        [JsonProperty("role")]
        public string? Role { get; set; }

        /// <summary>
        /// Typed as object so it can hold a plain string, as in generation, or an array of content
        /// parts, as in editing; Newtonsoft serializes whichever runtime type is stored.
        /// </summary>
        [JsonProperty("content")]
        public object? Content { get; set; }
    }

    public class OpenRouterImageConfig
    {
        /// <summary>
        /// Holds a ratio such as "2:3" or "1:1", not a pixel size.
        /// </summary>
        [JsonProperty("aspectRatio")]
        public string? AspectRatio { get; set; }
    }

    /// <summary>
    /// Wrappers for multimodal content parts supported by OpenRouter's
    /// chat/completions API for image editing. Image is passed as an
    /// image_url content part with a data URL.
    /// </summary>
    public class OpenRouterTextContent
    {
        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("text")]
        public string? Text { get; set; }
    }

    public class OpenRouterImageUrlContent
    {
        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("image_url")]
        public OpenRouterImageUrl? ImageUrl { get; set; }
    }

    public class OpenRouterImageUrl
    {
        [JsonProperty("url")]
        public string? Url { get; set; }
    }

    /// <summary>
    /// Image client that generates and edits images through OpenRouter.
    /// </summary>
    public class OpenRouterImageClient : ImageBaseClient
    {
        public OpenRouterImageClient(string apiKey, string baseUrl, string modelName, ITraceLog traceLog)
            : base(apiKey, baseUrl, modelName, traceLog)
        {
        }

        public OpenRouterImageClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, string modelName, ITraceLog traceLog)
            : base(clientId, clientSecret, authUrl, scope, baseUrl, modelName, traceLog)
        {
        }

        /// <summary>
        /// Creates an OpenRouterImageClient from AI model settings retrieved from Sitecore.
        /// </summary>
        public static OpenRouterImageClient? CreateOpenrouterImageClient(AiImageModel model, ITraceLog traceLog, Sitecore.Data.Database? database = null)
        {
            // Disables Sitecore security checks so the provider item and its fields can be read
            // whatever the rights of the context user.
            using (new Sitecore.SecurityModel.SecurityDisabler())
            {
                Item providerItem = OpenAiBaseClient.GetProviderItem(model, database);

                // The resolver is optional: if none is registered, or the service provider is
                // null, creds stays null and every setting below comes from the item's fields.
                var resolver = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider
                    ?.GetService<IAiProviderSecretResolver>();
                var creds = resolver?.Resolve(providerItem);
                // Without a provider item no settings can be read, so the factory logs and returns
                // null.
                if (providerItem == null)
                {
                    traceLog.Error<OpenRouterImageClient>("Could not find AI endpoint settings item");
                    return null;
                }

                // The ?? operator falls back to the item field only when the resolver value is
                // null, so an empty string from the resolver is kept and counts as no key.
                string? apiKey = creds?.ApiKey ?? (string?)providerItem?["API Key"];
                string endpoint = creds?.BaseUrl ?? providerItem?["API Base Url"] ?? string.Empty;
                // Trailing slashes are trimmed before the endpoint and the fixed chat/completions
                // path are combined by CreateBaseUrl.
                endpoint = endpoint.TrimEnd('/');
                string configuredPath = "/chat/completions";
                string normalizedBaseUrl = OpenAiBaseClient.CreateBaseUrl(endpoint, configuredPath);

                // A non-empty API key takes precedence, and the client ID/secret settings are then
                // never read.
                if (!string.IsNullOrEmpty(apiKey))
                {
                    return new OpenRouterImageClient(apiKey, normalizedBaseUrl, model.Name, traceLog);
                }

                string clientId = creds?.ClientId ?? providerItem?["Client ID"];
                string clientSecret = creds?.ClientSecret ?? providerItem?["Client Secret"];
                string authUrl = creds?.AuthUrl ?? providerItem?["Auth URL"];
                string scope = creds?.Scope ?? providerItem?["Scope"];

                // Client ID, secret and auth URL are all required, and a missing scope makes the
                // factory return null without logging.
                if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret) && !string.IsNullOrEmpty(authUrl))
                {
                    if (string.IsNullOrEmpty(scope))
                        return null;

                    return new OpenRouterImageClient(clientId, clientSecret, authUrl, scope, normalizedBaseUrl, model.Name, traceLog);
                }

                // Reached when neither an API key nor a complete set of client settings is
                // available.
                return null;
            }
        }

        /// <summary>
        /// Generates an image from a text prompt via OpenRouter's chat/completions
        /// endpoint with image modality enabled.
        /// </summary>
        public override async Task<ImageGenerationResult?> GetImageDataStreaming(string topicValue, string quality, PartialImageCallback onPartialImage, ITraceLog logger, CancellationToken cancellationToken, long jpegQuality, string size = null!, string moderation = null!)
        {
            // An empty prompt returns null before any request is built.
            if (string.IsNullOrEmpty(topicValue))
                return null;

            // A null system message makes GenerateWithOpenRouter fall back to its default system
            // prompt.
            return await GenerateWithOpenRouter(topicValue, logger, cancellationToken, jpegQuality, size, null);
        }

        private async Task<ImageGenerationResult?> GenerateWithOpenRouter(
            string topicValue,
            ITraceLog logger,
            CancellationToken cancellationToken,
            long jpegQuality,
            string? size,
            string? systemMessage)
        {
            // The size is sent as the aspect ratio text with only trimming, so " 16:9 " becomes
            // "16:9", while null or empty gives "2:3".
            string aspectRatio = size.IsNullOrEmpty() ? "2:3" : size!.Trim();

            var chatPayload = new OpenRouterImageRequest
            {
                Model = this.ModelName,
                Messages = new[]
                {
                    new OpenRouterImageMessage { Role = "system", Content = !systemMessage.IsNullOrEmpty() ? systemMessage : "You generate images from text prompts." },
                    new OpenRouterImageMessage { Role = "user", Content = topicValue }
                },
                Modalities = new[] { "text", "image" },
                ImageConfig = new OpenRouterImageConfig { AspectRatio = aspectRatio },
                Stream = false
            };

            var jsonBody = JsonConvert.SerializeObject(chatPayload);
            // The HttpClient comes from the base class and is disposed when this method returns.
            using var client = ConfigureHttpClient(this.BaseUrl, this.ModelName);
            // An empty request URI makes HttpClient send to its BaseAddress, so the full endpoint
            // has to come from the client that ConfigureHttpClient returns.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "");
            httpRequest.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            var httpResponse = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

            // On a non-success status the response body is logged and null is returned instead of
            // throwing.
            if (!httpResponse.IsSuccessStatusCode)
            {
                var error = await httpResponse.Content.ReadAsStringAsync();
                this.TraceLog?.Error<OpenRouterImageClient>("OpenRouter image generation error: " + error);
                return null;
            }

            var jsonString = await httpResponse.Content.ReadAsStringAsync();
            // Invalid JSON makes Parse throw here, outside the try block in
            // ReadImageFromResponseJSON, so the exception reaches the caller.
            var json = JsonDocument.Parse(jsonString);

            return ReadImageFromResponseJSON(json, jpegQuality);
        }

        /// <summary>
        /// Parses an OpenRouter chat/completions response and extracts the base64 image
        /// from choices[0].message.images[0].image_url.url.
        /// </summary>
        private ImageGenerationResult? ReadImageFromResponseJSON(JsonDocument json, long jpegQuality)
        {
            byte[]? imageData = null;
            // Cost stays 0 when usage.cost is missing, is not a number, or does not fit in a
            // decimal.
            decimal cost = 0m;

            try
            {
                if (json.RootElement.TryGetProperty("usage", out JsonElement usage))
                {
                    if (usage.TryGetProperty("cost", out JsonElement costEl) && costEl.ValueKind == JsonValueKind.Number)
                    {
                        if (costEl.TryGetDecimal(out decimal costVal))
                        {
                            cost = costVal;
                        }
                    }
                }

                // Only the first choice is inspected, and any further choices are ignored.
                if (json.RootElement.TryGetProperty("choices", out JsonElement choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
                {
                    if (choices[0].TryGetProperty("message", out JsonElement message))
                    {
                        if (message.TryGetProperty("images", out JsonElement images) && images.ValueKind == JsonValueKind.Array && images.GetArrayLength() > 0)
                        {
                            // Entries are scanned in order until one decodes; entries without
                            // image_url or with an empty URL are skipped.
                            foreach (var img in images.EnumerateArray())
                            {
                                if (!img.TryGetProperty("image_url", out JsonElement imageUrlEl))
                                    continue;

                                string? urlString = null;
                                // image_url is accepted either as an object with a string url
                                // property or as a bare string.
                                if (imageUrlEl.ValueKind == JsonValueKind.Object && imageUrlEl.TryGetProperty("url", out JsonElement urlEl) && urlEl.ValueKind == JsonValueKind.String)
                                {
                                    urlString = urlEl.GetString();
                                }
                                else if (imageUrlEl.ValueKind == JsonValueKind.String)
                                {
                                    urlString = imageUrlEl.GetString();
                                }

                                if (string.IsNullOrEmpty(urlString))
                                    continue;

                                // Everything after the first comma is treated as base64, so
                                // "data:image/png;base64,iVBOR" yields "iVBOR"; a URL with no
                                // comma, or one ending in its comma, is skipped.
                                int commaIndex = urlString.IndexOf(',');
                                if (commaIndex >= 0 && commaIndex < urlString.Length - 1)
                                {
                                    string base64 = urlString.Substring(commaIndex + 1);
                                    // Invalid base64 throws FormatException, which the catch below
                                    // logs, leaving imageData null so that null is returned.
                                    imageData = Convert.FromBase64String(base64);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any parse failure is logged with its message only, and control continues to the
                // null check below.
                this.TraceLog?.Error<OpenRouterImageClient>("Failed to parse OpenRouter image response: " + e.Message);
            }

            if (imageData == null)
            {
                this.TraceLog?.Error<OpenRouterImageClient>("OpenRouter response did not contain an image.");
                return null;
            }

            // The decoded bytes go to the base class's ConvertPngToJpeg with the caller's
            // jpegQuality, and the cost read above is attached.
            return new ImageGenerationResult
            {
                ImageData = ConvertPngToJpeg(imageData, jpegQuality),
                Cost = cost
            };
        }

        #region EditImageData (image-to-image via image_url content parts)

        public override async Task<ImageGenerationResult?> EditImageData(IReadOnlyList<byte[]> imageDataList, string prompt, byte[]? maskData = null, string size = "1024x1024", int numberOfImages = 1, ITraceLog? logger = null, long jpegQuality = 85L, string? moderation = null)
        {
            // Unlike generation, editing throws ArgumentException on bad input instead of
            // returning null.
            if (imageDataList == null || imageDataList.Count == 0)
                throw new ArgumentException("Image data list cannot be null or empty", nameof(imageDataList));
            if (imageDataList.Any(d => d == null || d.Length == 0))
                throw new ArgumentException("Image data list contains an empty image", nameof(imageDataList));
            if (string.IsNullOrEmpty(prompt))
                throw new ArgumentException("Prompt cannot be null or empty", nameof(prompt));

            // Content parts go in a fixed order: the text prompt first, then each image in list
            // order, then the mask if one is given.
            var contentItems = new List<object>
            {
                new OpenRouterTextContent { Type = "text", Text = prompt }
            };

            foreach (byte[] img in imageDataList)
            {
                string imgBase64 = Convert.ToBase64String(img);
                // Every image is labelled image/png in its data URL, whatever format its bytes are
                // in.
                string imgDataUrl = "data:image/png;base64," + imgBase64;
                contentItems.Add(new OpenRouterImageUrlContent
                {
                    Type = "image_url",
                    ImageUrl = new OpenRouterImageUrl { Url = imgDataUrl }
                });
            }

            // The mask is added as one more image_url part, told apart from the images only by
            // coming last.
            if (maskData != null && maskData.Length > 0)
            {
                string maskBase64 = Convert.ToBase64String(maskData);
                string maskDataUrl = "data:image/png;base64," + maskBase64;
                contentItems.Add(new OpenRouterImageUrlContent
                {
                    Type = "image_url",
                    ImageUrl = new OpenRouterImageUrl { Url = maskDataUrl }
                });
            }

            // Converting to an array makes Content serialize as a JSON array of parts rather than
            // a string.
            var userContent = contentItems.ToArray();

            string systemMessage = "You are an image editor. Edit the provided image according to the user's instructions. Generate a modified version of the image.";

            // A pixel size such as the default "1024x1024" is reduced to a ratio, here "1:1",
            // while an empty size gives "1:1" directly.
            string aspectRatio = size.IsNullOrEmpty() ? "1:1" : ConvertSizeToAspectRatio(size);

            var chatPayload = new OpenRouterImageRequest
            {
                Model = this.ModelName,
                Messages = new[]
                {
                    new OpenRouterImageMessage { Role = "system", Content = systemMessage },
                    new OpenRouterImageMessage { Role = "user", Content = userContent }
                },
                Modalities = new[] { "text", "image" },
                ImageConfig = new OpenRouterImageConfig { AspectRatio = aspectRatio },
                Stream = false
            };

            var jsonBody = JsonConvert.SerializeObject(chatPayload);
            using var client = ConfigureHttpClient(this.BaseUrl, this.ModelName);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "");
            httpRequest.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            // The full prompt text is written to the log.
            logger?.Info($"Posting image edit request via OpenRouter: prompt='{prompt}', size={size}");

            var httpResponse = await client.SendAsync(httpRequest).ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
            {
                var error = await httpResponse.Content.ReadAsStringAsync();
                logger?.Error<OpenRouterImageClient>($"OpenRouter image edit error: {error}");
                // HTTP failures throw HttpRequestException carrying the status code and response
                // body, after logging the body.
                throw new HttpRequestException($"Image editing failed: {httpResponse.StatusCode} - {error}");
            }

            var jsonString = await httpResponse.Content.ReadAsStringAsync();
            var json = JsonDocument.Parse(jsonString);

            return ReadImageFromResponseJSON(json, jpegQuality);
        }

        /// <summary>
        /// Converts an aspect-ratio expressed as width x height
        /// (e.g. "1024x1024") into the simplified aspect-ratio string
        /// OpenRouter expects (e.g. "1:1").
        /// </summary>
        private static string ConvertSizeToAspectRatio(string size)
        {
            if (string.IsNullOrEmpty(size)) return "1:1";

            // The split is on lowercase 'x' only, so "1024X768" or "1024 x 768" does not give two
            // integers and the method returns "1:1".
            string[] parts = size.Split('x');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int width) || !int.TryParse(parts[1], out int height))
                return "1:1";

            // Both sides are divided by their greatest common divisor, for example "1792x1024"
            // gives a divisor of 256 and returns "7:4".
            int gcd = Gcd(width, height);
            int ratioW = width / gcd;
            int ratioH = height / gcd;
            return $"{ratioW}:{ratioH}";
        }

        /// <summary>
        /// Euclid's algorithm: Gcd(1792, 1024) steps through (1024, 768), (768, 256) and (256, 0),
        /// then returns 256.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int t = b;
                b = a % b;
                a = t;
            }
            return a;
        }

        #endregion
    }
}

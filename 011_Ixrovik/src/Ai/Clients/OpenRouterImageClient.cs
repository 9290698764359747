/*
 * Builds OpenRouter image requests and turns each answer into JPEG bytes with a cost. The static
 * factory resolves the provider entry, API key and endpoint, logging an error and returning null
 * when the entry or key is missing. Generation and editing both shape a single user message
 * through NewRequest and hand it to SendAsync. SendAsync posts the request, takes the first
 * returned image from a data URL or by download, and converts it to JPEG. Sizes written as width
 * by height are sent as a reduced aspect ratio.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;

namespace Ixrovik.Ai.Clients;

/// <summary>
/// Image generation and editing through OpenRouter's chat completions: the request asks for the
/// image modality and the answer carries the images as data URLs.
/// </summary>
public class OpenRouterImageClient : ImageBaseClient
{
    public OpenRouterImageClient(string apiKey, string baseUrl, AiImageModel model, ITraceLog traceLog) : base(apiKey, baseUrl, model?.Name, traceLog)
    {
    }

    public static OpenRouterImageClient CreateOpenrouterImageClient(AiImageModel model, ITraceLog traceLog)
    {
        // The system scope stays open until the method returns, so it covers the settings and
        // secret lookups below.
        using var systemScope = Security.SystemContentScope.Enter();

        var endPointSettings = OpenAiBaseClient.GetProviderConfig(model);
        if (endPointSettings == null)
        {
            traceLog.Error<OpenRouterImageClient>("Could not find AI endpoint settings");
            return null;
        }

        var credentialResolver = DependencyInjection.ServiceLocator.ServiceProvider?
            .GetService<IAiProviderSecretResolver>();
        // Resolved credentials take precedence over the stored settings for both the key and the
        // base URL, and an absent resolver leaves the settings values in use.
        var credentials = credentialResolver?.Resolve(endPointSettings);
        var apiKey = credentials?.ApiKey ?? endPointSettings.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
        {
            traceLog.Error<OpenRouterImageClient>("The OpenRouter endpoint has no API key");
            return null;
        }

        // A trailing slash is trimmed before the path is appended, and a missing base URL becomes
        // an empty string rather than null.
        var baseUrl = OpenAiBaseClient.CreateBaseUrl((credentials?.BaseUrl ?? endPointSettings.ApiBaseUrl ?? string.Empty).TrimEnd('/'), "/chat/completions");
        return new OpenRouterImageClient(apiKey, baseUrl, model, traceLog);
    }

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
        // An empty topic sends no request and yields null, the same result as an answer without an
        // image.
        if (string.IsNullOrEmpty(topicValue)) return null;

        var request = NewRequest(size, $"Generate an image: {topicValue}");
        return await SendAsync(request, logger, jpegQuality, cancellationToken).ConfigureAwait(false);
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
        // Only the first entry must hold bytes; later null or empty entries are filtered out when
        // the parts are built.
        if (imageDataList == null || imageDataList.Count == 0 || imageDataList[0] == null || imageDataList[0].Length == 0)
        {
            throw new ArgumentException("Image data list cannot be null or empty", nameof(imageDataList));
        }

        if (string.IsNullOrEmpty(prompt))
        {
            throw new ArgumentException("Prompt cannot be null or empty", nameof(prompt));
        }

        var parts = new List<object> { new OpenRouterTextContent { Type = "text", Text = prompt } };
        foreach (var imageData in imageDataList.Where(data => data != null && data.Length > 0))
        {
            parts.Add(ImagePart(imageData));
        }

        // The mask goes last, after a text part that names it, so the model can tell it apart from
        // the source images, which follow the prompt in list order.
        if (maskData != null && maskData.Length != 0)
        {
            parts.Add(new OpenRouterTextContent { Type = "text", Text = "The last image is a mask: edit only its transparent area." });
            parts.Add(ImagePart(maskData));
        }

        // The request starts with null content, which is replaced here by the multipart array
        // before sending.
        var request = NewRequest(size, null);
        request.Messages[0].Content = parts.ToArray();
        return await SendAsync(request, logger, jpegQuality, CancellationToken.None).ConfigureAwait(false);
    }

    private OpenRouterImageRequest NewRequest(string size, string prompt)
    {
        var aspectRatio = AspectRatioOf(size);
        // Only one user message is sent, and ImageConfig stays null when no ratio can be derived.
        return new OpenRouterImageRequest
        {
            Model = ModelName,
            Messages = new[] { new OpenRouterImageMessage { Role = "user", Content = prompt } },
            Modalities = new[] { "image", "text" },
            ImageConfig = aspectRatio == null ? null : new OpenRouterImageConfig { AspectRatio = aspectRatio },
            Stream = false
        };
    }

    private async Task<ImageGenerationResult> SendAsync(OpenRouterImageRequest request, ITraceLog logger, long jpegQuality, CancellationToken cancellationToken)
    {
        // Ignoring nulls keeps an absent image config out of the JSON body altogether.
        var requestBody = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        using var client = ConfigureHttpClient(BaseUrl, ModelName);
        using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
        var response = await client.PostAsync("", content, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that a failure can both log it and carry it
        // in the exception.
        var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        logger?.Debug<OpenRouterImageClient>("Image request response status code: " + response.StatusCode);
        if (!response.IsSuccessStatusCode)
        {
            logger?.Error<OpenRouterImageClient>("Error generating image. Response body: " + responseBody);
            throw new HttpRequestException($"Image generation failed: {response.StatusCode} - {responseBody}");
        }

        var answer = JObject.Parse(responseBody);
        // Only the first image of the first choice is used; no choice or no image gives a null
        // result rather than an error.
        var url = answer.SelectToken("choices[0].message.images[0].image_url.url")?.ToString();
        if (string.IsNullOrEmpty(url)) return null;

        byte[] imageBytes;
        var comma = url.IndexOf(',');
        // A data URL is decoded from the base64 text after its first comma; any other URL is
        // fetched with the same client and cancellation token.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
        {
            imageBytes = Convert.FromBase64String(url.Substring(comma + 1));
        }
        else
        {
            imageBytes = await client.GetByteArrayAsync(url, cancellationToken).ConfigureAwait(false);
        }

        // The bytes are converted to JPEG at the requested quality, and a missing usage.cost is
        // recorded as zero.
        return new ImageGenerationResult
        {
            ImageData = ConvertPngToJpeg(imageBytes, jpegQuality),
            Cost = answer.SelectToken("usage.cost")?.Value<decimal?>() ?? 0m
        };
    }

    /// <summary>
    /// Every image is sent as a base64 data URL tagged image/png, whatever format the bytes
    /// actually hold.
    /// </summary>
    private static OpenRouterImageUrlContent ImagePart(byte[] imageData)
    {
        return new OpenRouterImageUrlContent
        {
            Type = "image_url",
            ImageUrl = new OpenRouterImageUrl { Url = "data:image/png;base64," + Convert.ToBase64String(imageData) }
        };
    }

    /// <summary>
    /// "1536x1024" becomes "3:2"; a value that already is a ratio passes unchanged; anything else
    /// ("auto", blank) sends no ratio.
    /// </summary>
    internal static string AspectRatioOf(string size)
    {
        var value = size?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        if (value.Contains(':')) return value;

        // Lowercasing lets "1024X1024" split as well; anything that is not two positive integers,
        // such as "1024x" or "0x0", sends no ratio and never reaches the division with a zero
        // divisor.
        var parts = value.ToLowerInvariant().Split('x');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height) || width <= 0 || height <= 0)
        {
            return null;
        }

        // Both sides are divided by their greatest common divisor, so "1792x1024" has divisor 256
        // and gives "7:4".
        var divisor = Gcd(width, height);
        return $"{width / divisor}:{height / divisor}";
    }

    /// <summary>
    /// Euclid's algorithm by recursion: Gcd(1536, 1024) goes to Gcd(1024, 512), then to Gcd(512,
    /// 0), giving 512.
    /// </summary>
    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
}

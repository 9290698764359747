/*
 * Provides the image layer on top of the OpenAI-style base client. Subclasses implement streaming
 * generation and image editing, and Create picks OpenRouterImageClient or OpenAIImageClient by
 * looking at the provider's base URL. GetImageData is the non-streaming entry point: it forwards
 * to GetImageDataStreaming with no partial-image callback, no cancellation and JPEG quality 85.
 * Two protected helpers reshape images for subclasses. ConvertPngToJpeg turns provider output into
 * JPEG and falls back to the input bytes when decoding fails. ConvertAndResizeImageToPng
 * letterboxes input into a PNG of a requested size and reports failures as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Imaging;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Clients
{
    public abstract class ImageBaseClient : OpenAiBaseClient
    {
        /// <summary>
        /// Receives partial images while a streaming generation runs; GetImageData passes null
        /// here, so implementations have to accept a missing callback.
        /// </summary>
        public delegate Task PartialImageCallback(PartialImageResult partialImage);

        protected readonly string ModelName;
        public abstract Task<ImageGenerationResult> GetImageDataStreaming(string topicValue, string quality, PartialImageCallback onPartialImage, Ixrovik.ITraceLog logger, CancellationToken cancellationToken, long jpegQuality, string size = null, string moderation = null);
        public abstract Task<ImageGenerationResult> EditImageData(IReadOnlyList<byte[]> imageDataList, string prompt, byte[] maskData = null, string size = "1024x1024", int numberOfImages = 1, ITraceLog logger = null, long jpegQuality = 85L, string moderation = null);
        /// <summary>
        /// Defaults to false; subclasses that can emit partial images override it to report true.
        /// </summary>
        public virtual bool SupportsPartialImageStreaming => false;

        public class PartialImageResult
        {
            public byte[] ImageData { get; set; }
            public int PartialIndex { get; set; }
            public bool IsComplete { get; set; }
        }

        protected ImageBaseClient(string apiKey, string baseUrl, Ixrovik.ITraceLog traceLog) 
            : base(apiKey, baseUrl, traceLog)
        {
            // Constructors without a model name leave ModelName null.
            ModelName = null;
        }

        protected ImageBaseClient(string apiKey, string baseUrl, string modelName, Ixrovik.ITraceLog traceLog) 
            : base(apiKey, baseUrl, traceLog)
        {
            ModelName = modelName;
        }

        protected ImageBaseClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, Ixrovik.ITraceLog traceLog) 
            : base(clientId, clientSecret, authUrl, scope, baseUrl, traceLog)
        {
            ModelName = null;
        }

        protected ImageBaseClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, string modelName, Ixrovik.ITraceLog traceLog) 
            : base(clientId, clientSecret, authUrl, scope, baseUrl, traceLog)
        {
            ModelName = modelName;
        }

        public static ImageBaseClient Create(AiImageModel model, Ixrovik.ITraceLog traceLog)
        {
            // The scope covers both the provider lookup and the client creation, and is disposed
            // on every return path, including the early null return.
            using (Ixrovik.Security.SystemContentScope.Enter())
            {
            // GetProviderConfig throws when the model has no provider id, so a null here means the
            // lookup itself found no configuration.
            var endpoint = GetProviderConfig(model);
            if (endpoint == null)
            {
                traceLog.Error<ImageBaseClient>("Could not find AI endpoint settings");
                return null;
            }

            var baseUrl = (endpoint.ApiBaseUrl ?? string.Empty).TrimEnd('/');
            if (baseUrl.ToLower().Contains("openrouter"))
            {
                return OpenRouterImageClient.CreateOpenrouterImageClient(model, traceLog);
            }
            else
            {
                return OpenAIImageClient.CreateOpenAiImageClient(model, traceLog);
            }
            }
        }

        public async Task<ImageGenerationResult> GetImageData(string topicValue, string quality, Ixrovik.ITraceLog logger)
        {
            return await GetImageDataStreaming(topicValue, quality, null, logger, CancellationToken.None, 85L);
        }

        protected byte[] ConvertPngToJpeg(byte[] imageData, long quality = 85L)
        {
            // Null or empty input is returned as is, without any decoding.
            if (imageData == null || imageData.Length == 0)
                return imageData;

            try
            {
                // Any decode or encode exception is caught below, and the original bytes are
                // returned instead, so callers can still receive non-JPEG data.
                using var decoded = DecodedImage.Decode(imageData);
                // If already JPEG, keep original bytes untouched
                if (decoded.IsJpeg)
                    return imageData;

                return decoded.ToJpeg(quality);
            }
            catch (Exception)
            {
                // Fallback: return original bytes if conversion fails
                return imageData;
            }
        }

        protected byte[] ConvertAndResizeImageToPng(byte[] imageData, string targetSize)
        {
            // Parse target dimensions
            var parts = targetSize.Split('x');
            // "1536x1024" gives 1536 by 1024. "auto" splits into one part, and "12xabc" fails to
            // parse, so both fall back to 1024 by 1024.
            if (parts.Length != 2 || !int.TryParse(parts[0], out int targetWidth) || !int.TryParse(parts[1], out int targetHeight))
            {
                // Default to square if parsing fails
                targetWidth = targetHeight = 1024;
            }

            try
            {
                using var decoded = DecodedImage.Decode(imageData);
                return decoded.LetterboxPng(targetWidth, targetHeight);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and its message is
                // repeated in the new one.
                throw new ArgumentException($"Failed to process image data: {ex.Message}", ex);
            }
        }
    }
}

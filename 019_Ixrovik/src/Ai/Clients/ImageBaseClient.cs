using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Sitecore.Templates;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Base for image clients. Subclasses supply streaming generation and editing, and this class
    /// provides provider selection and image format helpers.
    /// </summary>
    public abstract class ImageBaseClient : OpenAiBaseClient
    {
        /// <summary>
        /// Null when built through a constructor without a model name.
        /// </summary>
        protected readonly string ModelName;

        /// <summary>
        /// Optional callback for receiving partial images during streaming generation
        /// </summary>
        /// <param name="partialImage">Partial image result with progress information</param>
        public delegate Task PartialImageCallback(PartialImageResult partialImage);

        /// <summary>
        /// Represents a partial image result during streaming generation
        /// </summary>
        public class PartialImageResult
        {
            public byte[] ImageData { get; set; }
            public int PartialIndex { get; set; }
            public bool IsComplete { get; set; }
        }

        public abstract Task<ImageGenerationResult> GetImageDataStreaming(string topicValue, string quality,
            PartialImageCallback onPartialImage, ITraceLog logger, CancellationToken cancellationToken,
            long jpegQuality, string size = null, string moderation = null);

        public abstract Task<ImageGenerationResult> EditImageData(IReadOnlyList<byte[]> imageDataList, string prompt,
            byte[] maskData = null, string size = "1024x1024", int numberOfImages = 1,
            ITraceLog logger = null, long jpegQuality = 85, string moderation = null);
        
        protected ImageBaseClient(string apiKey, string baseUrl, ITraceLog traceLog) : base(apiKey, baseUrl, traceLog)
        {
            ModelName = null;
        }
        
        protected ImageBaseClient(string apiKey, string baseUrl, string modelName, ITraceLog traceLog)
            : base(apiKey, baseUrl, traceLog)
        {
            ModelName = modelName;
        }

        protected ImageBaseClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, ITraceLog traceLog)
            : base(clientId, clientSecret, authUrl, scope, baseUrl, traceLog)
        {
            ModelName = null;
        }

        protected ImageBaseClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, string modelName, ITraceLog traceLog)
            : base(clientId, clientSecret, authUrl, scope, baseUrl, traceLog)
        {
            ModelName = modelName;
        }

        /// <summary>
        /// Creates the appropriate ImageBaseClient based on the provider URL and model configuration
        /// </summary>
        /// <param name="modelItem">The AI image model item</param>
        /// <param name="traceLog">Logger instance</param>
        /// <returns>Configured image client instance</returns>
        public static ImageBaseClient Create(global::Sitecore.Data.Items.Item modelItem, ITraceLog traceLog)
        {
            var model = AiImageModel.FromItem(modelItem);
            // A null item passes a null database, and the provider lookup then falls back to the
            // master database.
            return Create(model, traceLog, modelItem?.Database);
        }

        /// <summary>
        /// Creates the appropriate ImageBaseClient based on the provider URL and model configuration
        /// </summary>
        /// <param name="model">The AI image model object</param>
        /// <param name="traceLog">Logger instance</param>
        /// <param name="database">Optional database context</param>
        /// <returns>Configured image client instance</returns>
        public static ImageBaseClient Create(AiImageModel model, ITraceLog traceLog, global::Sitecore.Data.Database database = null)
        {
            // Provider lookup runs without the current user's security checks, so items that user
            // cannot read still resolve.
            using (new global::Sitecore.SecurityModel.SecurityDisabler())
            {
                var provider = GetProviderItem(model, database);
                if (provider == null)
                {
                    // A missing provider item yields null rather than an exception, so callers
                    // must check the result. A model without a provider ID throws instead.
                    traceLog.Error<ImageBaseClient>("Could not find AI endpoint settings item");
                    return null;
                }

                var baseUrl = provider["API Base Url"].TrimEnd('/');
                // Case-insensitive substring match: any base URL containing "openrouter" goes to
                // the OpenRouter client, and every other URL goes to the OpenAI one.
                var isOpenRouter = baseUrl.ToLower().Contains("openrouter");
                
                if (isOpenRouter)
                {
                    return OpenRouterImageClient.CreateOpenrouterImageClient(model, traceLog, database);
                }
                
                return OpenAIImageClient.CreateOpenAiImageClient(model, traceLog, database);
            }
        }

        /// <summary>
        /// Runs the streaming call with no partial-image callback, no cancellation, JPEG quality 85
        /// and the subclass's default size.
        /// </summary>
        public async Task<ImageGenerationResult> GetImageData(string topicValue, string quality, ITraceLog logger)
        {
            // This is now a wrapper around the streaming version for backward compatibility
            return await GetImageDataStreaming(topicValue, quality, null, logger, CancellationToken.None, 85, null);
        }

        /// <summary>
        /// Converts PNG image data to JPEG format with specified quality
        /// </summary>
        /// <param name="imageData">PNG image data</param>
        /// <param name="quality">JPEG quality (0-100, default 85)</param>
        /// <returns>JPEG image data</returns>
        protected byte[] ConvertPngToJpeg(byte[] imageData, long quality = 85)
        {
            // Null or empty input is returned unchanged.
            if (imageData == null || imageData.Length == 0)
                return imageData;

            // Any decoding or encoding failure returns the original bytes, so a caller cannot tell
            // from the result whether conversion happened.
            try
            {
                using (var inputStream = new MemoryStream(imageData))
                using (var image = System.Drawing.Image.FromStream(inputStream))
                {
                    // If already JPEG, return as-is
                    if (image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
                    {
                        // JPEG input is returned byte for byte, so the requested quality is not
                        // applied to it. Any other decodable format, not only PNG, gets
                        // re-encoded.
                        return imageData;
                    }

                    using (var outputStream = new MemoryStream())
                    {
                        // Set JPEG encoder with quality settings
                        var jpegEncoder = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                        var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                        // The Quality encoder parameter takes a long, which is why quality is
                        // typed long here.
                        encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                            System.Drawing.Imaging.Encoder.Quality, quality);

                        // Convert to JPEG
                        image.Save(outputStream, jpegEncoder, encoderParams);
                        return outputStream.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                // If conversion fails, return original data
                return imageData;
            }
        }

        /// <summary>
        /// Converts any image format to PNG (OpenAI preference for input images)
        /// </summary>
        /// <param name="imageData">Input image data</param>
        /// <param name="targetSize">Target size string (e.g. "1024x1024")</param>
        /// <returns>PNG image data</returns>
        protected byte[] ConvertAndResizeImageToPng(byte[] imageData, string targetSize)
        {
            var dimensions = targetSize.Split('x');
            // Size must be "WIDTHxHEIGHT" with integer parts. Anything else becomes 1024x1024.
            if (!(dimensions.Length == 2 && int.TryParse(dimensions[0], out var width) && int.TryParse(dimensions[1], out var height)))
            {
                width = height = 1024; // fallback default size
            }

            try
            {
                using (var inputStream = new MemoryStream(imageData))
                using (var image = System.Drawing.Image.FromStream(inputStream))
                using (var resizedImage = new System.Drawing.Bitmap(width, height))
                using (var graphics = System.Drawing.Graphics.FromImage(resizedImage))
                {
                    // Start from a transparent background
                    graphics.Clear(System.Drawing.Color.Transparent);

                    // Calculate scaling to fit image within target size while maintaining aspect ratio
                    var scaleX = (float)width / image.Width;
                    var scaleY = (float)height / image.Height;
                    // The smaller scale wins so the whole image fits, letterboxed, and images
                    // smaller than the target are scaled up. Example: 2048x1024 into 1024x1024
                    // gives scale 0.5, drawn at 1024x512 with a y offset of 256, leaving
                    // transparent bands above and below.
                    var scale = Math.Min(scaleX, scaleY);

                    var scaledWidth = (int)(image.Width * scale);
                    var scaledHeight = (int)(image.Height * scale);

                    var x = (width - scaledWidth) / 2;
                    var y = (height - scaledHeight) / 2;

                    graphics.DrawImage(image, x, y, scaledWidth, scaledHeight);

                    using (var outputStream = new MemoryStream())
                    {
                        // PNG keeps the transparent padding.
                        resizedImage.Save(outputStream, System.Drawing.Imaging.ImageFormat.Png);
                        return outputStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Decode and draw failures surface as ArgumentException with the original
                // exception as inner.
                throw new ArgumentException($"Failed to process image data: {ex.Message}", ex);
            }
        }

        protected static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            var codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
            return codecs.FirstOrDefault(codec => codec.FormatID == format.Guid);
        }
    }
}

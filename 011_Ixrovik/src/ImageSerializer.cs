using System;
using System.IO;
using Ixrovik.Content;
using Ixrovik.Imaging;

namespace Ixrovik
{
    /// <summary>
    /// Serializes the image media item as Base64 data from a media source.
    /// </summary>
    public class ImageSerializer
    {
        /// <summary>
        /// Gets the media item's image as scaled Base64 PNG data, and its original width and height.
        /// </summary>
        public static string GetScaledBase64Image(
            string databaseName,
            Guid itemId,
            out int sourceWidth,
            out int sourceHeight,
            int maxDimension = 512,
            IMediaEditor mediaEditor = null)
        {
            // The stream is disposed here once the scaled copy is produced; the current editor is
            // used when none is passed.
            using (var originalStream = (mediaEditor ?? MediaEditorAccess.Current).OpenMediaStream(databaseName, itemId))
            {
                return GetScaledBase64Image(originalStream, out sourceWidth, out sourceHeight, maxDimension);
            }
        }

        /// <summary>
        /// Gets a Base64 image from <paramref name="originalStream"/> scaled if needed, and its
        /// original width and height.
        /// </summary>
        /// <param name="maxDimension">Max pixels in any dimension. If the image is bigger it will be scaled down to fit.</param>
        public static string GetScaledBase64Image(
            Stream originalStream,
            out int sourceWidth,
            out int sourceHeight,
            int maxDimension = 512)
        {
            if (originalStream == null)
            {
                throw new InvalidOperationException("Media stream is null. The media might not be an image.");
            }

            // Width and height are read before scaling, so the out values report the source size,
            // not the output size.
            using (var image = DecodedImage.Decode(originalStream))
            {
                sourceWidth = image.Width;
                sourceHeight = image.Height;

                // Output is always PNG, which is why the data URL below hardcodes image/png.
                byte[] scaledBytes = image.ScaleToFitPng(maxDimension);
                return Convert.ToBase64String(scaledBytes);
            }
        }

        /// <summary>
        /// Gets the scaled image as a Base64 data URL.
        /// </summary>
        /// <param name="databaseName">The database name.</param>
        /// <param name="mediaId">The media item ID.</param>
        /// <param name="maxDimension">Max pixels in any dimension.</param>
        /// <returns>A data URL string that can be used directly in img src attributes.</returns>
        public static string GetScaledImageDataUrl(string databaseName, Guid mediaId, int maxDimension = 512, IMediaEditor mediaEditor = null)
        {
            string base64 = GetScaledBase64Image(databaseName, mediaId, out int _, out int _, maxDimension, mediaEditor);
            return $"data:image/png;base64,{base64}";
        }

        /// <summary>
        /// Gets the scaled image as a Base64 data URL from raw image bytes.
        /// </summary>
        /// <param name="imageBytes">The raw image bytes.</param>
        /// <param name="contentType">The content type (e.g., "image/png").</param>
        /// <param name="fileName">The filename, used for extension detection.</param>
        /// <param name="maxDimension">Max pixels in any dimension.</param>
        /// <returns>A data URL string that can be used directly in img src attributes, or null if conversion fails.</returns>
        public static string GetScaledImageDataUrlFromBytes(byte[] imageBytes, string contentType, string fileName, int maxDimension = 512)
        {
            // Null covers both empty input and decode failure.
            string base64 = GetScaledBase64ImageFromBytes(imageBytes, contentType, fileName, maxDimension);
            if (string.IsNullOrEmpty(base64))
            {
                return null;
            }
            // The MIME type must agree with the byte choice below: WebP keeps its own bytes and
            // type, everything else is PNG.
            return $"data:{GetImageMimeType(contentType, fileName)};base64,{base64}";
        }

        /// <summary>
        /// Gets image bytes as Base64, scaling raster images to PNG.
        /// WebP input is preserved as it may be animated.
        /// </summary>
        /// <param name="imageBytes">The image bytes.</param>
        /// <param name="contentType">The content type, used for WebP detection when extension is absent.</param>
        /// <param name="fileName">The filename, used for WebP extension detection.</param>
        /// <param name="maxDimension">Max pixels in any dimension.</param>
        /// <returns>Base64-encoded image data, or null if conversion fails.</returns>
        public static string GetScaledBase64ImageFromBytes(byte[] imageBytes, string contentType, string fileName, int maxDimension = 512)
        {
            // Null or empty input returns null without trying to decode.
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            try
            {
                // Extension match is case-insensitive; a null file name leaves only the content
                // type to detect WebP.
                string extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
                string normalizedContentType = contentType?.ToLowerInvariant() ?? "";

                // Check if it's a WebP file that needs to preserve animation.
                bool isWebP = extension == ".webp" || normalizedContentType.Contains("webp");
                // WebP is not scaled at all, so maxDimension is ignored and the full original size
                // is returned.
                if (isWebP)
                {
                    // Preserve the original bytes so animated WebP stays animated.
                    return Convert.ToBase64String(imageBytes);
                }

                // Other image types are scaled and re-encoded as PNG.
                using (var image = DecodedImage.Decode(imageBytes))
                {
                    // Non-WebP input, including formats like SVG, must be decodable here or the
                    // catch returns null.
                    byte[] scaledBytes = image.ScaleToFitPng(maxDimension);
                    return Convert.ToBase64String(scaledBytes);
                }
            }
            catch (Exception)
            {
                // If image conversion fails, return null and let the caller handle it.
                return null;
            }
        }

        /// <summary>
        /// Gets the appropriate MIME type for image data URLs.
        /// WebP files preserve their original MIME type to maintain animation support.
        /// </summary>
        /// <param name="contentType">The content type from the upload.</param>
        /// <param name="fileName">The filename to check for WebP extension.</param>
        /// <returns>The MIME type to use for the data URL.</returns>
        public static string GetImageMimeType(string contentType, string fileName)
        {
            string normalizedContentType = contentType?.ToLowerInvariant() ?? string.Empty;
            // The content type is checked first, so a WebP content type wins over any file name.
            if (normalizedContentType.Contains("webp"))
            {
                return "image/webp";
            }
            
            string extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            if (extension == ".webp")
            {
                return "image/webp";
            }
            
            // All other scaled images become PNG for consistency
            return "image/png";
        }
    }
}

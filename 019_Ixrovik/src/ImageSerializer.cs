/*
 * Turns images into Base64 strings, from a Sitecore media item or from raw bytes, shrinking them
 * so neither side exceeds a limit. It also picks a MIME type for an image. Both entry points
 * decode with System.Drawing, size the output through the shared GetScaledDimensions, draw into a
 * new bitmap with high-quality bicubic settings, and encode to PNG through ConvertImageToBase64.
 * The media-item path throws on bad input. The byte path returns null on empty input or on any
 * failure.
 */
using Sitecore.Data.Items;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;

namespace Ixrovik
{
    public class ImageSerializer
    {
        public static string GetScaledBase64Image(MediaItem mediaItem, int maxDimension = 512)
        {
            if (mediaItem == null)
            {
                throw new ArgumentNullException(nameof(mediaItem));
            }
            // A using block accepts a null stream and simply skips Dispose. That is why the null
            // check can sit inside it and still throw its own message.
            Stream mediaStream;
            mediaStream = mediaItem.GetMediaStream();

            using (mediaStream)
            {
                if (mediaStream == null)
                {
                    throw new InvalidOperationException("Media stream is null. The media might not be an image.");
                }

                using (var image = System.Drawing.Image.FromStream(mediaStream))
                {
                    // Example: a 2000x1000 image with the default limit of 512 becomes 512x256. A
                    // 400x300 image is returned at its own size, but still re-encoded as PNG.
                    var (newWidth, newHeight) = GetScaledDimensions(image.Width, image.Height, maxDimension);

                    // If no scaling needed, return original
                    if (newWidth == image.Width && newHeight == image.Height)
                    {
                        return ConvertImageToBase64(image);
                    }

                    using (var resized = new Bitmap(newWidth, newHeight))
                    {
                        // Copies the source DPI, so the resized bitmap reports the same resolution
                        // as the original.
                        resized.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                        using (var g = Graphics.FromImage(resized))
                        {
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(image, 0, 0, newWidth, newHeight);
                        }

                        return ConvertImageToBase64(resized);
                    }
                }
            }
        }

        /// <summary>
        /// Scales by the smaller of the two ratios, so the longer side lands on maxSize and the
        /// aspect ratio is kept. For 2000x1000 and 512, ratioX is 0.256 and ratioY is 0.512, which
        /// gives (512, 256). The int casts truncate, so a very thin image can yield a side of 0,
        /// and new Bitmap rejects that size.
        /// </summary>
        private static (int width, int height) GetScaledDimensions(int originalWidth, int originalHeight, int maxSize)
        {
            if (originalWidth <= maxSize && originalHeight <= maxSize)
            {
                return (originalWidth, originalHeight);
            }

            var ratioX = (float)maxSize / originalWidth;
            var ratioY = (float)maxSize / originalHeight;
            var ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(originalWidth * ratio);
            var newHeight = (int)(originalHeight * ratio);

            return (newWidth, newHeight);
        }

        /// <summary>
        /// Always encodes as PNG, so a JPEG source comes back as Base64 PNG data.
        /// </summary>
        private static string ConvertImageToBase64(System.Drawing.Image image)
        {
            using (var memoryStream = new MemoryStream())
            {
                image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                memoryStream.Position = 0;
                var imageBytes = memoryStream.ToArray();
                return Convert.ToBase64String(imageBytes);
            }
        }

        /// <summary>
        /// Returns null for null or empty input and for any exception, such as bytes that
        /// System.Drawing cannot decode. The default limit is 512 pixels per side.
        /// </summary>
        public static string GetScaledBase64ImageFromBytes(byte[] imageBytes, string contentType, string fileName, int maxDimension = 512)
        {
            if (imageBytes == null || imageBytes.Length == 0)
                return null;

            try
            {
                var extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
                var mimeTypeLower = contentType?.ToLowerInvariant() ?? "";
                // WebP is detected by a .webp extension or by "webp" anywhere in the content type.
                // Its bytes are returned unscaled and not re-encoded, so only this case can exceed
                // maxDimension or come back as something other than PNG.
                bool isWebP = extension == ".webp" || mimeTypeLower.Contains("webp");

                // WebP support can be limited, return original if it's WebP
                if (isWebP)
                {
                    return Convert.ToBase64String(imageBytes);
                }

                using (var memoryStream = new MemoryStream(imageBytes))
                using (var image = System.Drawing.Image.FromStream(memoryStream))
                {
                    var (newWidth, newHeight) = GetScaledDimensions(image.Width, image.Height, maxDimension);

                    // If no scaling needed, return original
                    if (newWidth == image.Width && newHeight == image.Height)
                    {
                        return ConvertImageToBase64(image);
                    }

                    using (var resized = new Bitmap(newWidth, newHeight))
                    {
                        resized.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                        using (var g = Graphics.FromImage(resized))
                        {
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(image, 0, 0, newWidth, newHeight);
                        }

                        // Always output PNG to preserve transparency, regardless of input format
                        return ConvertImageToBase64(resized);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the MIME type for an image based on content type or file extension.
        /// </summary>
        public static string GetImageMimeType(string contentType, string fileName)
        {
            // A content type is used only when it starts with "image/", and it is lowercased
            // first: "IMAGE/JPEG" gives "image/jpeg". Otherwise the file extension decides, so
            // "application/octet-stream" with "photo.JPG" gives "image/jpeg". An unknown or
            // missing extension falls back to "image/png".
            if (!string.IsNullOrWhiteSpace(contentType))
            {
                var lower = contentType.ToLowerInvariant();
                if (lower.StartsWith("image/"))
                    return lower;
            }

            var extension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => "image/png"
            };
        }
    }
}

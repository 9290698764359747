using System;
using System.Drawing;
using System.IO;
using ImageMagick;

namespace Ixrovik.Imaging;

/// <summary>
/// Wraps a decoded Magick image; every output method works on a clone, so one instance can produce
/// several encodings.
/// </summary>
internal sealed class DecodedImage : IDisposable
{
    private readonly MagickImage _image;

    private DecodedImage(MagickImage image)
    {
        _image = image;
    }

    public int Width => (int)_image.Width;
    public int Height => (int)_image.Height;
    /// <summary>True for images decoded as JPEG (either JPEG format name).</summary>
    public bool IsJpeg => _image.Format == MagickFormat.Jpeg || _image.Format == MagickFormat.Jpg;

    /// <summary>Decodes a stream whose format is taken from its content, not from any extension.</summary>
    public static DecodedImage Decode(Stream source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return Decode(buffer.ToArray());
    }

    /// <summary>
    /// Decodes raster data whose format is taken from its leading bytes, so an unsupported format
    /// fails here rather than later.
    /// </summary>
    public static DecodedImage Decode(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));

        var format = RasterFormat(data);
        if (format == null)
        {
            throw new ArgumentException("The data is not a supported raster image (PNG, JPEG, GIF, BMP, TIFF, ICO or WebP).");
        }

        return Read(() => new MagickImage(data, new MagickReadSettings { Format = format.Value }));
    }

    private static DecodedImage Read(Func<MagickImage> read)
    {
        try
        {
            return new DecodedImage(read());
        }
        catch (MagickException ex)
        {
            throw new ArgumentException($"The data is not a decodable image: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads only the pixel dimensions from a stream, seeking back to where it started so the
    /// caller's copy still yields the full image. Null for data that is not a supported raster.
    /// </summary>
    public static (int Width, int Height)? TryReadDimensions(Stream source)
    {
        // Restores the original position after sniffing, so the stream must be seekable.
        var position = source.Position;

        var header = new byte[12];
        var read = source.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        source.Position = position;

        var format = RasterFormat(header.AsSpan(0, read));
        if (format == null)
        {
            return null;
        }

        try
        {
            // MagickImageInfo reads the header from the current position, which is why the
            // position was reset first.
            var info = new MagickImageInfo(source, new MagickReadSettings { Format = format.Value });
            return ((int)info.Width, (int)info.Height);
        }
        catch (MagickException)
        {
            return null;
        }
    }

    /// <summary>
    /// The format comes only from magic bytes; anything not matched here, including SVG, is
    /// rejected before Magick sees it.
    /// </summary>
    private static MagickFormat? RasterFormat(ReadOnlySpan<byte> header)
    {
        if (StartsWith(header, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return MagickFormat.Png;
        if (StartsWith(header, 0, 0xFF, 0xD8, 0xFF)) return MagickFormat.Jpeg;
        if (StartsWith(header, 0, 0x47, 0x49, 0x46, 0x38)) return MagickFormat.Gif;
        if (StartsWith(header, 0, 0x42, 0x4D)) return MagickFormat.Bmp;
        if (StartsWith(header, 0, 0x49, 0x49, 0x2A, 0x00) || StartsWith(header, 0, 0x4D, 0x4D, 0x00, 0x2A)) return MagickFormat.Tiff;
        if (StartsWith(header, 0, 0x00, 0x00, 0x01, 0x00)) return MagickFormat.Ico;
        // WebP needs a RIFF header at offset 0 and the WEBP tag at offset 8, so 12 header bytes
        // are read.
        if (StartsWith(header, 0, 0x52, 0x49, 0x46, 0x46) && StartsWith(header, 8, 0x57, 0x45, 0x42, 0x50)) return MagickFormat.WebP;

        return null;
    }

    private static bool StartsWith(ReadOnlySpan<byte> data, int offset, params byte[] signature)
    {
        return data.Length >= offset + signature.Length && data.Slice(offset, signature.Length).SequenceEqual(signature);
    }

    /// <summary>
    /// Returns the size <paramref name="width"/> x <paramref name="height"/> must shrink to so
    /// neither edge exceeds <paramref name="maxDimension"/>. Nothing grows, so an image already
    /// within the bound keeps its size.
    /// </summary>
    public static (int Width, int Height) FitWithin(int width, int height, int maxDimension)
    {
        if (width <= maxDimension && height <= maxDimension)
        {
            return (width, height);
        }

        // Scales both edges by the smaller ratio, e.g. 4000x2000 with max 1000 gives 1000x500;
        // truncation can make an edge one pixel short.
        var ratio = Math.Min(maxDimension / (float)width, maxDimension / (float)height);
        return ((int)(width * ratio), (int)(height * ratio));
    }

    /// <summary>
    /// Resizes to fit within <paramref name="maxDimension"/> on both edges and encodes as PNG.
    /// Metadata is stripped.
    /// </summary>
    public byte[] ScaleToFitPng(int maxDimension)
    {
        var (width, height) = FitWithin(Width, Height, maxDimension);

        using var image = (MagickImage)_image.Clone();
        if (width != Width || height != Height)
        {
            // The exact fitted size is forced because Magick's own aspect handling could round an
            // edge differently.
            image.Resize(new MagickGeometry((uint)width, (uint)height) { IgnoreAspectRatio = true });
        }

        return Encode(image, MagickFormat.Png);
    }

    /// <summary>
    /// Crops <paramref name="rect"/> out of the image and encodes the piece as JPEG for a JPEG
    /// source, GIF for a GIF source and PNG otherwise.
    /// </summary>
    public (byte[] Bytes, string MimeType, string Extension) Crop(Rectangle rect, string sourceContentType)
    {
        var normalizedType = (sourceContentType ?? string.Empty).ToLowerInvariant();
        var keepsJpeg = normalizedType is "image/jpeg" or "image/jpg";

        // The region must lie wholly inside the image with positive size; it is never clamped.
        if (rect.X < 0 || rect.Y < 0 || rect.Width <= 0 || rect.Height <= 0 || rect.Right > Width || rect.Bottom > Height)
        {
            throw new ArgumentException($"The crop region {rect} is outside the {Width}x{Height} image.");
        }

        using var image = (MagickImage)_image.Clone();
        image.Crop(new MagickGeometry(rect.X, rect.Y, (uint)rect.Width, (uint)rect.Height));
        // Clears the page offset left by cropping, so GIF and PNG outputs do not keep a virtual
        // canvas position.
        image.ResetPage();

        if (keepsJpeg)
        {
            image.Quality = 90;
            return (Encode(image, MagickFormat.Jpeg), "image/jpeg", ".jpg");
        }

        if (normalizedType == "image/gif")
        {
            return (Encode(image, MagickFormat.Gif), "image/gif", ".gif");
        }

        return (Encode(image, MagickFormat.Png), "image/png", ".png");
    }

    /// <summary>Re-encodes the image as JPEG at the given quality, preserving its full original dimensions.</summary>
    public byte[] ToJpeg(long quality)
    {
        using var image = (MagickImage)_image.Clone();
        // Quality is clamped to 1–100, so 0 becomes 1 and 150 becomes 100.
        image.Quality = (uint)Math.Max(1L, Math.Min(100L, quality));
        return Encode(image, MagickFormat.Jpeg);
    }

    /// <summary>
    /// Fits the image centred inside a transparent <paramref name="width"/> x <paramref name="height"/>
    /// canvas as PNG. Both dimensions stay fixed; the empty space is transparent.
    /// </summary>
    public byte[] LetterboxPng(int width, int height)
    {
        // Contain-fit: e.g. 400x200 into 100x100 gives ratio 0.25, 100x50 drawn at offset (0,25).
        // Smaller images are scaled up.
        var ratio = Math.Min(width / (float)Width, height / (float)Height);
        var fittedWidth = (int)(Width * ratio);
        var fittedHeight = (int)(Height * ratio);
        var offsetX = (width - fittedWidth) / 2;
        var offsetY = (height - fittedHeight) / 2;

        using var canvas = new MagickImage(MagickColors.Transparent, (uint)width, (uint)height);
        using var resized = (MagickImage)_image.Clone();
        // At least one pixel on each edge, since a very thin image could fit to zero.
        resized.Resize(new MagickGeometry((uint)Math.Max(1, fittedWidth), (uint)Math.Max(1, fittedHeight)) { IgnoreAspectRatio = true });

        canvas.Composite(resized, offsetX, offsetY, CompositeOperator.Over);
        return Encode(canvas, MagickFormat.Png);
    }

    public void Dispose()
    {
        _image.Dispose();
    }

    /// <summary>
    /// Removes metadata and PNG date and time chunks, so the same input always encodes to the same
    /// bytes.
    /// </summary>
    private static byte[] Encode(MagickImage image, MagickFormat format)
    {
        image.Strip();
        image.Settings.SetDefine(MagickFormat.Png, "exclude-chunks", "date,time");
        image.Format = format;
        return image.ToByteArray();
    }
}

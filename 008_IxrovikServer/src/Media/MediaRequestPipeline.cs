/*
 * Serves stored media binaries over HTTP, optionally cropping, resizing or filling the background
 * of images before sending them. Each of the three entry points validates its input, finds the
 * binary and then hands an opener delegate, MIME type and variant cache key to ServeBinary. Serve
 * asks the injected resolvers in order, ServeQualified checks access through the static Contract
 * types, and ServeRequestQualifiedAsync works through a per-request read operation and the store's
 * capabilities. ServeBinary sends plain content straight through and routes transformable images
 * through TransformImage, keeping the results in a shared VariantCache. Failed validation or
 * lookups end in a 404 rather than an error.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Media;
using Ixrovik.Operations;
using Ixrovik.Server.Content;
using Ixrovik.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;
using DrawingDrawing2D = System.Drawing.Drawing2D;

namespace Ixrovik.Server.Media;

internal sealed class MediaRequestPipeline
{
    /// <summary>
    /// Only these MIME types are decoded and re-encoded, and the match ignores case. SaveAs
    /// lowercases the type before choosing an encoder, so both sides agree.
    /// </summary>
    private static readonly HashSet<string> ProcessableImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/jpeg", "image/png", "image/gif", "image/bmp", "image/tiff"
    };

    private readonly IReadOnlyList<IMediaResolver> _resolvers;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds transformed image bytes across requests and is shared by all three entry points; its
    /// size limit comes from the constructor.
    /// </summary>
    private readonly VariantCache _variantCache;

    public MediaRequestPipeline(IReadOnlyList<IMediaResolver> resolvers, ILogger logger, long maxCacheBytes)
    {
        _resolvers = resolvers;
        _logger = logger;
        _variantCache = new VariantCache(maxCacheBytes);
    }

    public IResult Serve(HttpContext context, string? mediaPath)
    {
        // Paths named "qualified" or starting with "qualified/" are refused here, so that
        // namespace is served only by the qualified endpoints, which check store, locale and
        // version.
        if (IsQualifiedNamespace(mediaPath))
            return Results.NotFound();

        var request = MediaRequestPath.TryParse(mediaPath);
        if (request == null || request.IsEmpty)
            return Results.NotFound();

        var options = MediaTransformOptions.FromQuery(context.Request.Query);

        // Resolvers are tried in list order. The first one that resolves the item and yields an
        // openable stream wins, and a null stream falls through to the next resolver.
        foreach (var resolver in _resolvers)
        {
            var resolved = resolver.Resolve(request, databaseName: null);
            if (resolved == null) continue;

            var contentType = resolved.ContentType;
            // Unqualified requests have no store and a fixed version of 0, so variants are told
            // apart only by item, language, revision and transform options.
            var cacheKey = new MediaVariantCacheKey(null, resolved.ItemId, resolved.LanguageName, 0,
                resolved.Revision, options.CacheKeyPart);
            var result = ServeBinary(resolved.Open, contentType, resolved.ItemId, options, cacheKey);
            if (result != null)
                return result;
        }

        return Results.NotFound();
    }

    public IResult ServeQualified(HttpContext context, Guid mediaId)
    {
        // Each of store, locale and version must appear exactly once. NumberStyles.None rejects
        // signs, whitespace and separators, so "-1", " 3" and "1,000" all fail to parse.
        if (mediaId == Guid.Empty
            || !Single(context.Request.Query, "store", out var store) || !ContentMediaPreview.ValidStore(store)
            || !Single(context.Request.Query, "locale", out var locale) || !ContentMediaPreview.ValidLocale(locale)
            || !Single(context.Request.Query, "version", out var versionText)
            || !int.TryParse(versionText, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var version)
            || version < 0)
        {
            return Results.NotFound();
        }

        // Both checks return nullable bools, and GetValueOrDefault treats an unknown answer (null)
        // as a denial.
        if (!ContractAccess.MayReadAt(store, mediaId, locale, version, null).GetValueOrDefault()
            || !ContractAccess.MayReadLocale(store, locale, null).GetValueOrDefault())
        {
            return Results.NotFound();
        }

        var reference = ContractPublishReads.ReferenceFor(store, mediaId, locale, version);
        // A moving reference is re-described once through the browse tree. If it is still moving,
        // or cannot be described, the next line yields no image.
        if (reference is { IsMoving: true })
            reference = ContractBrowseTree.DescribeAt(reference)?.Reference;

        var image = reference is null || reference.IsMoving ? null : ContractMediaReads.OpenBinary(reference);
        // The opened binary must be for the requested id and the exact locale (ordinal
        // comparison); otherwise the result is treated as not found.
        if (image?.Reference.ItemId != mediaId || !string.Equals(image.Reference.Locale, locale, StringComparison.Ordinal))
            return Results.NotFound();

        var options = MediaTransformOptions.FromQuery(context.Request.Query);
        var key = new MediaVariantCacheKey(store, mediaId, locale, version, image.Revision?.Value, options.CacheKeyPart);
        return ServeBinary(image.Open, image.MimeType, mediaId, options, key) ?? Results.NotFound();
    }

    internal async Task<IResult> ServeRequestQualifiedAsync(
        HttpContext context,
        Guid mediaId,
        IRequestContentViewFactory viewFactory,
        IActingSubjectAccessor subjects,
        IContentStores stores)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(viewFactory);
        ArgumentNullException.ThrowIfNull(subjects);
        ArgumentNullException.ThrowIfNull(stores);
        // Set before validation, so 404 responses also carry no-store.
        context.Response.Headers.CacheControl = "no-store";

        if (mediaId == Guid.Empty
            || !Single(context.Request.Query, "store", out var store) || !ContentMediaPreview.ValidStore(store)
            || !Single(context.Request.Query, "locale", out var locale) || !ContentMediaPreview.ValidLocale(locale)
            || !Single(context.Request.Query, "version", out var versionText)
            || !int.TryParse(versionText, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var version)
            || version < 0)
            return Results.NotFound();

        // The read operation is disposed when this method returns. ServeBinary opens the stream
        // and reads all of its bytes synchronously, so the content is already buffered by then.
        await using var read = await RequestContentReadOperation.OpenAsync(
            viewFactory, subjects, stores, context.RequestAborted).ConfigureAwait(false);
        var registration = read.FindRegistration(store);
        if (registration == null
            || !read.Access.MayReadPairAt(store, mediaId, locale, version)
            || registration.GetCapability<IContentMedia>() is not { } media
            || registration.GetCapability<IEditableContent>() is not { } editable
            || ExactReference(editable, store, mediaId, locale, version) is not { } reference)
            return Results.NotFound();
        var file = media.OpenBinary(reference);
        // The returned reference must match the requested id, store and locale. Its version
        // selector must also map back to the exact requested version. PersistedVersionOf returns
        // -1 on failure, and that can never equal a parsed version, which is never negative.
        if (file is null || file.Reference.ItemId != mediaId
            || !string.Equals(file.Reference.StoreId, store, StringComparison.Ordinal)
            || !string.Equals(file.Reference.Locale, locale, StringComparison.Ordinal)
            || PersistedVersionOf(editable, file.Reference.Version) != version)
            return Results.NotFound();

        var options = MediaTransformOptions.FromQuery(context.Request.Query);
        var key = new MediaVariantCacheKey(store, mediaId, locale, version, file.Revision?.Value, options.CacheKeyPart);
        return ServeBinary(file.Open, file.MimeType, mediaId, options, key) ?? Results.NotFound();
    }

    /// <summary>
    /// Any exception while resolving the version becomes null. Moving selectors are also rejected,
    /// so only a fixed persisted version can be served.
    /// </summary>
    private static ContentRef? ExactReference(IEditableContent editable, string store, Guid mediaId, string locale, int version)
    {
        VersionSelector selector;
        try { selector = editable.SelectorForPersistedVersion(version); }
        catch (Exception) { return null; }
        return selector != null && !selector.IsMoving ? new ContentRef(store, mediaId, locale, selector) : null;
    }

    private static int PersistedVersionOf(IEditableContent editable, VersionSelector selector)
    {
        try { return editable.PersistedVersionOf(selector); }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Returns null only when the opener yields no stream, and callers read that as "not found".
    /// </summary>
    private IResult? ServeBinary(
        Func<Stream?> open,
        string contentType,
        Guid itemId,
        MediaTransformOptions options,
        MediaVariantCacheKey cacheKey)
    {
        // Requests with no transform, or types outside the processable set, are streamed fully
        // into memory and sent as is, without using the variant cache.
        if (!options.HasTransformations || !ProcessableImageTypes.Contains(contentType))
        {
            using var stream = open();
            return stream is null ? null : Results.Bytes(ReadAll(stream), contentType);
        }

        // A cache hit answers without opening the source stream at all.
        if (_variantCache.TryGet(cacheKey, out var cached))
            return Results.Bytes(cached, contentType);

        using var image = open();
        if (image is null) return null;

        var blob = ReadAll(image);
        byte[] output;
        try
        {
            // A null from TransformImage means the options would change nothing, so the original
            // bytes are served.
            output = TransformImage(blob, contentType, options) ?? blob;
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(_logger, ex, "[Media] Transform failed for {ItemId}; serving original.", itemId);
            output = blob;
        }

        // The bytes are cached whether they came from a transform, a no-op or a failed transform.
        // In the failed case, later requests for this key get the original from the cache.
        _variantCache.Store(cacheKey, output);
        return Results.Bytes(output, contentType);
    }

    private static bool Single(IQueryCollection query, string key, out string value)
    {
        var values = query[key];
        // A present but null entry becomes an empty string. With "?store=a&store=b", Count is 2,
        // so the method returns false.
        value = values.Count == 1 ? values[0] ?? string.Empty : string.Empty;
        return values.Count == 1;
    }

    private static bool IsQualifiedNamespace(string? mediaPath)
        => string.Equals(mediaPath, "qualified", StringComparison.OrdinalIgnoreCase)
           || (mediaPath?.StartsWith("qualified/", StringComparison.OrdinalIgnoreCase) ?? false);

    private static byte[] ReadAll(Stream stream) =>
        stream is MemoryStream ms ? ms.ToArray() : ReadFromStream(stream);

    private static byte[] ReadFromStream(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static byte[]? TransformImage(byte[] blob, string contentType, MediaTransformOptions options)
    {
        using var bitmap = new Drawing.Bitmap(new MemoryStream(blob));

        // The requested region is clamped to the image bounds. For example, region (50,50,200,200)
        // on a 100x100 image becomes (50,50,50,50).
        var sourceRect = options.HasRegion
            ? Drawing.Rectangle.Intersect(
                new Drawing.Rectangle(options.RegionX, options.RegionY, options.RegionWidth, options.RegionHeight),
                new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height))
            : new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);

        // A region lying wholly outside the image intersects to an empty rectangle, and the full
        // image is used instead.
        if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
            sourceRect = new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);

        Drawing.Size target;
        // Fixed-size cropping needs both dimensions. Otherwise GetTargetSize derives the size from
        // the source rectangle.
        if (options.Crop && options.Width > 0 && options.Height > 0)
        {
            sourceRect = ClipToAspectRatio(sourceRect, options);
            target = new Drawing.Size(options.Width, options.Height);
        }
        else
        {
            var (tw, th) = options.GetTargetSize(sourceRect.Width, sourceRect.Height);
            target = new Drawing.Size(tw, th);
        }

        var background = options.GetBackgroundColor();

        // With no size change, no region and no background, nothing would change, so null is
        // returned and the caller serves the original bytes.
        if (target.Width == bitmap.Width && target.Height == bitmap.Height &&
            sourceRect.X == 0 && sourceRect.Y == 0 && sourceRect.Width == bitmap.Width && sourceRect.Height == bitmap.Height &&
            background == null)
        {
            return null;
        }

        using var resized = new Drawing.Bitmap(target.Width, target.Height);
        using (var graphics = Drawing.Graphics.FromImage(resized))
        {
            graphics.InterpolationMode = DrawingDrawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = DrawingDrawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = DrawingDrawing2D.PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = DrawingDrawing2D.CompositingQuality.HighQuality;

            var isJpegTarget = contentType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase);
            // When no background is given, JPEG output is filled with white and the other formats
            // stay transparent.
            graphics.Clear(background ?? (isJpegTarget ? Drawing.Color.White : Drawing.Color.Transparent));
            graphics.DrawImage(bitmap, new Drawing.Rectangle(0, 0, target.Width, target.Height),
                sourceRect, Drawing.GraphicsUnit.Pixel);
        }

        using var output = new MemoryStream();
        SaveAs(resized, contentType, output);
        return output.ToArray();
    }

    private static Drawing.Rectangle ClipToAspectRatio(Drawing.Rectangle sourceRect, MediaTransformOptions options)
    {
        var targetRatio = (double)options.Width / options.Height;
        var sourceRatio = (double)sourceRect.Width / sourceRect.Height;

        // Ratios within 0.0001 of each other count as equal, so no clipping happens.
        if (Math.Abs(targetRatio - sourceRatio) < 0.0001)
            return sourceRect;

        if (targetRatio > sourceRatio)
        {
            // For a 400x300 source and a 200x100 target (ratio 2), the new height is floor(400/2)
            // = 200. The default offset is (300-200)/2 = 50, "t" gives 100 and "b" gives 0.
            var newHeight = (int)Math.Floor(sourceRect.Width / targetRatio);
            var offset = options.ClipVertical switch
            {
                "t" => sourceRect.Height - newHeight,
                "b" => 0,
                _ => (sourceRect.Height - newHeight) / 2
            };
            return new Drawing.Rectangle(sourceRect.X, sourceRect.Y + offset, sourceRect.Width, newHeight);
        }
        else
        {
            // For a 400x300 source and a 100x100 target (ratio 1), the new width is floor(300*1) =
            // 300. The default offset is 50, "l" gives 100 and "r" gives 0.
            var newWidth = (int)Math.Floor(sourceRect.Height * targetRatio);
            var offset = options.ClipHorizontal switch
            {
                "l" => sourceRect.Width - newWidth,
                "r" => 0,
                _ => (sourceRect.Width - newWidth) / 2
            };
            return new Drawing.Rectangle(sourceRect.X + offset, sourceRect.Y, newWidth, sourceRect.Height);
        }
    }

    private static void SaveAs(Drawing.Bitmap bitmap, string contentType, Stream output)
    {
        // Any type not listed falls back to PNG, which also covers "image/png" itself.
        DrawingImaging.ImageFormat format = contentType.ToLowerInvariant() switch
        {
            "image/jpeg" => DrawingImaging.ImageFormat.Jpeg,
            "image/gif" => DrawingImaging.ImageFormat.Gif,
            "image/bmp" => DrawingImaging.ImageFormat.Bmp,
            "image/tiff" => DrawingImaging.ImageFormat.Tiff,
            _ => DrawingImaging.ImageFormat.Png
        };

        if (format.Guid == DrawingImaging.ImageFormat.Jpeg.Guid)
        {
            // If no JPEG encoder is registered, First throws. TransformImage runs inside
            // ServeBinary's try block, so that failure leads to the original bytes being served.
            var jpegCodec = DrawingImaging.ImageCodecInfo.GetImageEncoders()
                .First(codec => codec.FormatID == DrawingImaging.ImageFormat.Jpeg.Guid);
            using var parameters = new DrawingImaging.EncoderParameters(1);
            // JPEG output is re-encoded at quality 90 and does not keep the source's quality
            // setting.
            parameters.Param[0] = new DrawingImaging.EncoderParameter(
                DrawingImaging.Encoder.Quality, 90L);
            bitmap.Save(output, jpegCodec, parameters);
        }
        else
        {
            bitmap.Save(output, format);
        }
    }
}

/*
 * Turns an incoming upload into a seekable copy of its bytes plus its metadata. ResolveAsync first
 * refuses a declared size over the limit. SpoolAsync then copies the stream into memory, moving it
 * to a prefixed temp file once the threshold is passed. Only after that are the extension, the
 * MIME type and, for image types when a probe was given, the width and height worked out. The
 * returned ResolvedMediaContent owns the spool and must be disposed to release it;
 * CleanupOrphanedTempFiles sweeps spool files that were never released.
 */
using Ixrovik.Content;

namespace Ixrovik.Media;

/// <summary>
/// Reads what an upload is before it is written: spools its bytes (<see cref="MediaSpoolOptions"/>), takes its
/// extension and MIME type from the file name, and measures an image's dimensions through the probe.
/// </summary>
public sealed class MediaMetadataResolver
{
    /// <summary>
    /// Every spool file name starts with this, which is how the cleanup sweep tells spool files
    /// from anything else in the directory.
    /// </summary>
    private const string SpoolPrefix = "upload-";

    /// <summary>
    /// Keys are bare extensions without a dot, matched case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
        ["bmp"] = "image/bmp", ["tif"] = "image/tiff", ["tiff"] = "image/tiff", ["webp"] = "image/webp",
        ["svg"] = "image/svg+xml", ["ico"] = "image/x-icon", ["avif"] = "image/avif",
        ["pdf"] = "application/pdf", ["zip"] = "application/zip", ["json"] = "application/json",
        ["xml"] = "application/xml", ["txt"] = "text/plain", ["csv"] = "text/csv", ["htm"] = "text/html",
        ["html"] = "text/html", ["css"] = "text/css", ["js"] = "text/javascript",
        ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ["ppt"] = "application/vnd.ms-powerpoint", ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ["mp3"] = "audio/mpeg", ["wav"] = "audio/wav", ["ogg"] = "audio/ogg",
        ["mp4"] = "video/mp4", ["webm"] = "video/webm", ["mov"] = "video/quicktime",
    };

    /// <summary>
    /// Optional; without a probe no upload ever gets a width or height.
    /// </summary>
    private readonly IImageDimensionsProbe? _imageDimensions;
    private readonly MediaSpoolOptions _spool;

    public MediaMetadataResolver(IImageDimensionsProbe? imageDimensions = null, MediaSpoolOptions? spool = null)
    {
        _imageDimensions = imageDimensions;
        _spool = spool ?? new MediaSpoolOptions();
    }

    /// <summary>The MIME type of a file extension (with or without its dot); null for an unknown one.</summary>
    public static string? ResolveMimeType(string extension)
    {
        // A null extension becomes empty and misses the table; all leading dots are trimmed, so
        // ".PNG" and "png" both give image/png.
        var key = (extension ?? string.Empty).Trim().TrimStart('.');
        return MimeTypes.TryGetValue(key, out var mimeType) ? mimeType : null;
    }

    /// <summary>
    /// Spools <paramref name="data"/> and describes it. An upload over the size limit is refused; an unknown
    /// extension is sent as <c>application/octet-stream</c>.
    /// </summary>
    public async Task<ResolvedMediaContent> ResolveAsync(string name, string fileName, Stream data, long? declaredSize,
        string? altText, string? languageName, CancellationToken cancellationToken = default)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        // A null declared size compares false here and passes, so the real length is still checked
        // while spooling.
        if (declaredSize > _spool.MaxUploadBytes) throw TooLarge();

        // Lowercased and without its dot; a name with no extension gives an empty string, which
        // resolves to application/octet-stream.
        var extension = Path.GetExtension(fileName ?? string.Empty).TrimStart('.').ToLowerInvariant();
        var spool = await SpoolAsync(data, cancellationToken).ConfigureAwait(false);
        try
        {
            var content = new MediaContent(name, extension, ResolveMimeType(extension) ?? "application/octet-stream")
            {
                DeclaredSize = declaredSize,
                AltText = altText,
                LanguageName = languageName,
            };
            // The check is on the resolved MIME type, so an upload with an unknown extension is
            // never probed.
            if (_imageDimensions != null && content.MimeType.StartsWith("image/", StringComparison.Ordinal))
            {
                spool.Rewind();
                if (_imageDimensions.TryGetDimensions(spool.Stream, extension) is { } size)
                {
                    content.Width = size.Width;
                    content.Height = size.Height;
                }
            }

            // The probe may have moved the position, so the caller always receives the stream at
            // its first byte.
            spool.Rewind();
            return new ResolvedMediaContent(content, spool);
        }
        catch
        {
            // On any failure the spool, and any file behind it, is released here because no caller
            // ever receives it; on success ownership passes to the returned object.
            spool.Dispose();
            throw;
        }
    }

    /// <summary>Deletes spool files older than <paramref name="age"/>, left by uploads that never finished.</summary>
    public void CleanupOrphanedTempFiles(TimeSpan age)
    {
        if (!Directory.Exists(_spool.TempDirectory)) return;
        var cutoff = DateTime.UtcNow - age;
        foreach (var path in Directory.EnumerateFiles(_spool.TempDirectory, SpoolPrefix + "*"))
        {
            try
            {
                // A file that cannot be read or deleted is skipped, and the sweep carries on with
                // the rest.
                if (File.GetLastWriteTimeUtc(path) < cutoff) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private async Task<MediaSpool> SpoolAsync(Stream data, CancellationToken cancellationToken)
    {
        var buffer = new MemoryStream();
        string? path = null;
        Stream target = buffer;
        try
        {
            var chunk = new byte[81920];
            long total = 0;
            int read;
            while ((read = await data.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The limit is checked before each chunk is written, so no more than
                // MaxUploadBytes are ever stored.
                if (total > _spool.MaxUploadBytes) throw TooLarge();
                // The switch happens once, on the first chunk that takes the total past
                // ThresholdBytes. With the defaults and full 81920-byte chunks, 51 chunks
                // (4,177,920 bytes) stay in memory, and the 52nd (total 4,259,840) triggers the
                // move and is then written to the file. A total exactly equal to the threshold
                // stays in memory.
                if (path == null && total > _spool.ThresholdBytes)
                {
                    // Past the threshold the bytes held so far move to a spool file.
                    Directory.CreateDirectory(_spool.TempDirectory);
                    path = Path.Combine(_spool.TempDirectory, SpoolPrefix + Guid.NewGuid().ToString("N"));
                    target = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, useAsync: true);
                    buffer.Position = 0;
                    await buffer.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                    buffer.Dispose();
                }

                await target.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // An empty input ends here as an empty memory stream with no file.
            target.Position = 0;
            return new MediaSpool(target, path);
        }
        catch
        {
            target.Dispose();
            // Removes a partly written spool file so a failed or cancelled upload leaves nothing
            // behind for the sweep.
            if (path != null) File.Delete(path);
            throw;
        }
    }

    private InvalidDataException TooLarge()
        => new("The upload is larger than the " + _spool.MaxUploadBytes + " bytes allowed.");
}

/*
 * Fetches one dictionary variant over HTTP into a staging folder and then writes version.json
 * describing what arrived. DownloadAsync uses one HttpClient for every file it passes to
 * DownloadFileAsync. Missing or empty affix and word-list files abort the download, while missing
 * license files are skipped. Any failure, including cancellation or timeout, deletes the staging
 * folder and comes back as a Failed result instead of an exception; only a null descriptor throws.
 */
namespace Ixrovik.SpellCheck;

public sealed class SpellCheckDictionaryDownloader : ISpellCheckDictionaryDownloader
{
    /// <summary>
    /// Called once per download; the client is disposed when that download ends.
    /// </summary>
    private readonly Func<HttpClient> _clientFactory;
    private readonly ISpellCheckOptionsProvider _options;
    private readonly ITraceLog _traceLog;
    private readonly Func<DateTime> _utcNow;

    public SpellCheckDictionaryDownloader(
        Func<HttpClient> clientFactory,
        ISpellCheckOptionsProvider options,
        ITraceLog traceLog,
        Func<DateTime>? utcNow = null)
    {
        _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public async Task<SpellCheckDictionaryDownloadResult> DownloadAsync(
        SpellCheckDictionaryDescriptor descriptor,
        string baseUrl,
        string sourceRef,
        string installId,
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        if (descriptor == null)
        {
            throw new ArgumentNullException(nameof(descriptor));
        }

        // A blank base URL fails before anything is written to disk.
        if (String.IsNullOrWhiteSpace(baseUrl))
        {
            return SpellCheckDictionaryDownloadResult.Failed("No dictionary download URL is configured.");
        }

        try
        {
            Directory.CreateDirectory(stagingDirectory);

            using var client = _clientFactory();
            // Zero or a negative timeout leaves the client's own default in place.
            var timeout = _options.Get().DownloadTimeout;
            if (timeout > TimeSpan.Zero)
            {
                client.Timeout = timeout;
            }

            // Local names come from the id, not the remote path: for de_AT, "de/de_AT_frami.aff"
            // is stored as "de_AT.aff". URLs are joined by plain concatenation, so the base URL
            // must end with a separator.
            var affFile = descriptor.Id + ".aff";
            var dicFile = descriptor.Id + ".dic";
            // The affix file is fetched first; if it fails, the word list is never requested.
            await DownloadFileAsync(client, baseUrl + descriptor.AffPath, Path.Combine(stagingDirectory, affFile), required: true, cancellationToken).ConfigureAwait(false);
            await DownloadFileAsync(client, baseUrl + descriptor.DicPath, Path.Combine(stagingDirectory, dicFile), required: true, cancellationToken).ConfigureAwait(false);

            var licenseFiles = new List<string>();
            // License files keep their remote file name, and a path with no file name part is
            // skipped.
            foreach (var path in descriptor.LicensePaths)
            {
                var fileName = Path.GetFileName(path);
                if (String.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                var downloaded = await DownloadFileAsync(client, baseUrl + path, Path.Combine(stagingDirectory, fileName), required: false, cancellationToken).ConfigureAwait(false);
                if (downloaded)
                {
                    licenseFiles.Add(fileName);
                }
            }

            // Only license files that actually arrived are recorded.
            var manifest = new SpellCheckVersionManifest
            {
                Id = descriptor.Id,
                InstallId = installId,
                SourceBaseUrl = baseUrl,
                SourceRef = sourceRef,
                AffFile = affFile,
                DicFile = dicFile,
                LicenseFiles = licenseFiles.ToArray(),
                DownloadedUtc = _utcNow()
            };

            // The manifest is written only after every file is in place.
            SpellCheckVersionManifest.Write(stagingDirectory, manifest);
            return SpellCheckDictionaryDownloadResult.Succeeded(licenseFiles);
        }
        catch (Exception ex)
        {
            TryDelete(stagingDirectory);
            // Cancellation by the token and an HttpClient timeout both arrive as
            // OperationCanceledException, so both get the same message.
            var message = ex is OperationCanceledException
                ? "Dictionary download was cancelled or timed out."
                : ex.Message;
            return SpellCheckDictionaryDownloadResult.Failed($"Download of {descriptor.Id} failed: {message}");
        }
    }

    // When optional and unavailable, the file is skipped rather than failing the
    // whole download.
    private async Task<bool> DownloadFileAsync(HttpClient client, string url, string targetPath, bool required, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once headers arrive, so the status is checked before the
        // body is read.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            if (required)
            {
                throw new InvalidOperationException($"{url} returned {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            _traceLog.Warn<SpellCheckDictionaryDownloader>($"Optional dictionary file {url} returned {(int)response.StatusCode}; continuing without it.");
            return false;
        }

        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        // An empty optional file is still written.
        if (required && bytes.Length == 0)
        {
            throw new InvalidOperationException($"{url} returned an empty file.");
        }

        // Writing to a unique temp name and then moving keeps a partial write out of the target
        // name; the existing target is deleted first because File.Move without an overwrite flag
        // fails when the target exists.
        var tempPath = targetPath + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(tempPath, bytes);
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        File.Move(tempPath, targetPath);
        return true;
    }

    /// <summary>
    /// Errors are swallowed so cleanup never hides the original failure.
    /// </summary>
    private static void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch
        {
            // best-effort cleanup
        }
    }
}

using System.Net;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful;

/// <summary>
/// Reads an asset's file from the address the space shows it under (its CDN url), for the media
/// surface's binary reads. A file the address no longer serves reads as none.
/// </summary>
public sealed class ContentfulAssetFiles : IDisposable
{
    private readonly HttpClient _http;
    private readonly ILogger _logger;

    /// <param name="handler">The handler the files are fetched through; the default one when null.</param>
    public ContentfulAssetFiles(HttpMessageHandler? handler, ILogger logger)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _logger = logger;
    }

    /// <summary>
    /// The file's bytes; null when the address serves none. A protocol-relative address, as
    /// Contentful gives file urls, is read over https.
    /// </summary>
    public byte[]? Read(string address)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        var absolute = address.StartsWith("//", StringComparison.Ordinal) ? "https:" + address : address;
        if (!Uri.TryCreate(absolute, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("An asset file is read from an http or https address.", nameof(address));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = _http.Send(request, HttpCompletionOption.ResponseContentRead);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            _logger?.LogInformation("Contentful asset file {Path} is no longer served.", uri.AbsolutePath);
            return null;
        }
        response.EnsureSuccessStatusCode();
        using var content = response.Content.ReadAsStream();
        using var buffer = new MemoryStream();
        content.CopyTo(buffer);
        return buffer.ToArray();
    }

    public void Dispose() => _http.Dispose();
}

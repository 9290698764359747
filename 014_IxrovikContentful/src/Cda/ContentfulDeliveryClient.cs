/*
 * Fetches the locales, content types and entries of one environment over HTTP GET. The constructor
 * fixes the base address and the token once from the options. Every public read then goes through
 * ReadAllAsync, which pages through a collection until the total the server reported is reached.
 * Entry lookups split the ids into batches and run one paged read per batch, appending the results
 * in batch order.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Ixrovik.Contentful.Cda;

/// <summary>
/// Reads one Contentful environment through the Content Delivery API, or through the Content
/// Preview API when the options ask for preview. Entries come with every locale's values.
/// </summary>
public sealed class ContentfulDeliveryClient : ICdaGateway, IDisposable
{
    /// <summary>The most items Contentful answers on one page.</summary>
    private const int PageSize = 1000;

    /// <summary>How many ids one entry query names, keeping the address short.</summary>
    private const int IdsPerQuery = 100;

    /// <summary>
    /// Web defaults match the camelCase names in the answer, such as "items", "total" and "sys", to
    /// these Pascal-case properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string _environmentPath;
    private readonly string _token;

    public ContentfulDeliveryClient(ContentfulOptions options, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Dispose frees only an HttpClient this class created, so a client the caller passed in
        // stays open.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient();
        // Trimming keeps a base address that ends in '/' from producing "//spaces".
        var baseUrl = (options.UsePreview ? options.PreviewApiBaseUrl : options.DeliveryApiBaseUrl).TrimEnd('/');
        _token = options.UsePreview ? options.PreviewToken : options.DeliveryToken;
        // Escaping keeps a space id or environment name that holds '/' or '?' from changing the
        // path.
        _environmentPath = $"{baseUrl}/spaces/{Uri.EscapeDataString(options.SpaceId)}/environments/{Uri.EscapeDataString(options.Environment)}";
    }

    public Task<List<CdaLocale>> GetLocalesAsync(CancellationToken cancellationToken = default) =>
        ReadAllAsync<CdaLocale>("locales", null, cancellationToken);

    public Task<List<CdaContentType>> GetContentTypesAsync(CancellationToken cancellationToken = default) =>
        ReadAllAsync<CdaContentType>("content_types", null, cancellationToken);

    public async Task<List<CdaEntry?>> GetEntriesByIdsAsync(IReadOnlyList<string> entryIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entryIds);
        var result = new List<CdaEntry?>();
        // Empty ids are dropped, duplicates are removed by ordinal comparison, and the rest go in
        // chunks of 100. For example, 250 distinct ids give queries of 100, 100 and 50. An empty
        // list sends no request and returns an empty list.
        foreach (var batch in entryIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).Chunk(IdsPerQuery))
        {
            // locale=* asks for the values of every locale. Each id is escaped on its own, so the
            // commas stay unescaped as list separators.
            var query = "locale=*&sys.id[in]=" + string.Join(",", batch.Select(Uri.EscapeDataString));
            // Entries come back in the server's order within each batch, not in the order of
            // entryIds.
            result.AddRange(await ReadAllAsync<CdaEntry>("entries", query, cancellationToken).ConfigureAwait(false));
        }
        return result;
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }

    /// <summary>Reads every page of a collection.</summary>
    private async Task<List<T>> ReadAllAsync<T>(string collection, string? query, CancellationToken cancellationToken)
    {
        var items = new List<T>();
        var skip = 0;
        while (true)
        {
            // On the second page skip is 1000, so the address asks for items from 1000 onwards.
            var address = $"{_environmentPath}/{collection}?limit={PageSize}&skip={skip}" + (query is null ? "" : "&" + query);
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is not read, so the exception carries only the status code and the
            // collection name.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"Contentful delivery answered {(int)response.StatusCode} for {collection}.", null, response.StatusCode);
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // A body that is the JSON literal null deserializes to null and is turned into a
            // JsonException here.
            var page = await JsonSerializer.DeserializeAsync<Page<T>>(body, Json, cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException($"Contentful delivery answered no {collection} page.");
            // An answer without "items" counts as an empty page.
            var pageItems = page.Items ?? [];
            items.AddRange(pageItems);
            // skip advances by the items actually received, not by PageSize, so the next request
            // starts right after them.
            skip += pageItems.Count;
            // With a total of 2300, pages of 1000, 1000 and 300 bring skip to 2300 and end the
            // loop. An empty page also ends it, even when the total claims more.
            if (pageItems.Count == 0 || skip >= page.Total)
                return items;
        }
    }

    private sealed class Page<T>
    {
        /// <summary>
        /// The size of the whole collection as reported, compared against skip.
        /// </summary>
        public int Total { get; set; }

        public List<T>? Items { get; set; }
    }
}

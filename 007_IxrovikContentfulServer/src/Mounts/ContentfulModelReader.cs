/*
 * Reads a Contentful space's name, content types, entry counts and published entries. Every
 * request goes through GetAsync, which joins baseUrl and a path, sends a GET with the bearer token
 * and parses the body into a JsonDocument that the caller disposes. Environment calls share
 * EnvironmentPath, with ids URL-escaped. EntriesAsync pages each content type in PageSize steps
 * under one shared EntryLimit and reports whether entries were left out. Fields flattens each
 * entry's localised fields to a single locale.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// Reads the content model and the published entries of a space, authenticating every
/// call with the bearer token the reader was given.
/// </summary>
internal sealed class ContentfulModelReader
{
    /// <summary>The entries pulled per graph, above which the remainder is left out.</summary>
    public const int EntryLimit = 500;

    /// <summary>
    /// Page size for EntriesAsync requests; with EntryLimit 500, one large type fills the limit on
    /// its third page (200, 200, then 100 of that page's items).
    /// </summary>
    private const int PageSize = 200;

    /// <summary>
    /// The client is used but never disposed here; the token is set on each request rather than on
    /// the client.
    /// </summary>
    private readonly HttpClient http;
    private readonly string baseUrl;
    private readonly string token;
    private readonly string spaceId;
    private readonly string environment;

    public ContentfulModelReader(HttpClient http, string baseUrl, string token, string spaceId, string environment)
    {
        this.http = http;
        this.baseUrl = baseUrl;
        this.token = token;
        this.spaceId = spaceId;
        this.environment = environment;
    }

    public async Task<string?> SpaceNameAsync(CancellationToken cancellationToken)
    {
        // Uses the space path, not the environment path; gives null when "name" is missing or not
        // a string.
        using var space = await GetAsync($"spaces/{Escape(spaceId)}", cancellationToken).ConfigureAwait(false);
        return space.RootElement.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString() : null;
    }

    public async Task<IReadOnlyList<Ixrovik.Contentful.Cda.CdaContentType>> ContentTypesAsync(CancellationToken cancellationToken)
    {
        // A single request with limit=1000 and no paging. A missing "items" or a JSON null there
        // both give an empty list; web defaults make property matching camelCase and
        // case-insensitive.
        using var response = await GetAsync($"{EnvironmentPath}/content_types?limit=1000", cancellationToken).ConfigureAwait(false);
        return response.RootElement.TryGetProperty("items", out var items)
            ? JsonSerializer.Deserialize<List<Ixrovik.Contentful.Cda.CdaContentType>>(items, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? []
            : [];
    }

    /// <summary>The number of published entries of a content type, without reading any of them.</summary>
    public async Task<int?> EntryCountAsync(string contentType, CancellationToken cancellationToken)
    {
        // limit=1 keeps the body small, because the count comes from "total"; gives null when
        // "total" is missing or not an Int32.
        using var document = await GetAsync($"{EnvironmentPath}/entries?content_type={Escape(contentType)}&limit=1", cancellationToken).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("total", out var total) && total.TryGetInt32(out var count) ? count : null;
    }

    /// <summary>The published entries of the graph, for the preview. Bounded by <see cref="EntryLimit"/>.</summary>
    public async Task<(IReadOnlyList<ContentfulPreviewEntry> Entries, bool Truncated)> EntriesAsync(
        IEnumerable<string> contentTypes, CancellationToken cancellationToken)
    {
        // Entries accumulate across all content types, so EntryLimit bounds the total rather than
        // each type.
        var entries = new List<ContentfulPreviewEntry>();
        var truncated = false;

        foreach (var contentType in contentTypes)
        {
            var skip = 0;
            while (true)
            {
                // Checked before each request, so no page is fetched once the limit is reached,
                // and any remaining types are skipped with Truncated true.
                if (entries.Count >= EntryLimit)
                {
                    return (entries, true);
                }

                using var page = await GetAsync(
                    $"{EnvironmentPath}/entries?content_type={Escape(contentType)}&skip={skip}&limit={PageSize}",
                    cancellationToken).ConfigureAwait(false);

                // Materialised so Length can drive the paging test; the elements belong to page,
                // which is disposed at the end of each loop pass.
                var items = page.RootElement.TryGetProperty("items", out var pageItems)
                    ? pageItems.EnumerateArray().ToArray()
                    : [];
                foreach (var item in items)
                {
                    // Stops filling mid-page; the check at the loop top then returns, unless this
                    // page already ended the type.
                    if (entries.Count >= EntryLimit)
                    {
                        truncated = true;
                        break;
                    }

                    // Items without sys.id are dropped but still counted by skip.
                    if (item.TryGetProperty("sys", out var sys) && sys.TryGetProperty("id", out var id))
                    {
                        entries.Add(new ContentfulPreviewEntry(id.GetString()!, contentType, Fields(item)));
                    }
                }

                // A missing total counts as 0, which ends paging after this page.
                var total = page.RootElement.TryGetProperty("total", out var totalElement) && totalElement.TryGetInt32(out var count) ? count : 0;
                // For example, with total 450: skip 0 gives 200 (200<450), skip 200 gives 400,
                // skip 400 gives 50 and 450>=450 stops.
                if (items.Length == 0 || skip + items.Length >= total)
                {
                    break;
                }

                // Advances by PageSize, not by the number of items returned.
                skip += PageSize;
            }
        }

        return (entries, truncated);
    }

    private string EnvironmentPath => $"spaces/{Escape(spaceId)}/environments/{Escape(environment)}";

    /// <summary>
    /// The entry's fields. A localised value (an object without <c>sys</c>) is unwrapped to
    /// its first locale; every other value is kept as it stands.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement> Fields(JsonElement item)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (!item.TryGetProperty("fields", out var object_) || object_.ValueKind != JsonValueKind.Object)
        {
            return fields;
        }

        foreach (var field in object_.EnumerateObject())
        {
            var value = field.Value;
            // Objects that carry sys, such as links, stay whole; any other object is taken as a
            // locale map.
            if (value.ValueKind == JsonValueKind.Object && !value.TryGetProperty("sys", out _))
            {
                // A localised value: the mount reads one locale, whichever one is present.
                var localised = value.EnumerateObject().ToArray();
                if (localised.Length > 0)
                {
                    // The first locale in document order wins, so {"en-US":"Hi","de":"Hallo"}
                    // becomes "Hi". An empty map stays as the empty object.
                    value = localised[0].Value;
                }
            }

            // Clone detaches the value from the page document, which is disposed after the page; a
            // repeated field name keeps its last value.
            fields[field.Name] = value.Clone();
        }

        return fields;
    }

    private async Task<JsonDocument> GetAsync(string path, CancellationToken cancellationToken)
    {
        // TrimEnd keeps a trailing '/' on baseUrl from doubling the separator.
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only the status code is reported; the body is not read.
            throw new HttpRequestException($"Contentful answered {(int)response.StatusCode} reading the content model.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes '/', '?' and '&amp;', so an id cannot change the path or the query.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
}

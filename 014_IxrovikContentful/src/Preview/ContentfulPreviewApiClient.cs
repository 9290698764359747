/*
 * Sends preview reads as GETs to a REST base address and GraphQL queries as POSTs to a per-space,
 * per-environment address, both with a bearer token. Each answer keeps the status code, the body
 * if it is a JSON object, and a retry delay. Both public calls check their input and the key, then
 * share one send-and-read path. Without an injected client, all instances share one static client
 * with a 30-second timeout.
 */
using System.Net.Http.Headers;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful.Preview;

internal sealed class ContentfulPreviewApiClient : IContentfulPreviewApi
{
    static readonly HttpClient SharedHttp = new(MountHttpHandlers.Default())
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    readonly HttpClient _http;
    readonly Uri _baseUri;
    readonly Uri _graphQLUri;
    readonly string _key;

    internal ContentfulPreviewApiClient(ContentfulOptions options, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _http = http ?? SharedHttp;
        _baseUri = new Uri(options.PreviewApiBaseUrl);
        _graphQLUri = GraphQLAddress(options);
        // A missing token becomes empty, so HasKey is false and both calls throw instead of
        // sending an empty bearer token.
        _key = options.PreviewToken ?? string.Empty;
    }

    /// <summary>
    /// A trailing slash on the base is dropped before the fixed segments are added. Each id is
    /// escaped, so a space id "a b" becomes "a%20b".
    /// </summary>
    internal static Uri GraphQLAddress(ContentfulOptions options) => new(
        options.GraphQLApiBaseUrl.TrimEnd('/') + "/content/v1/spaces/"
        + Uri.EscapeDataString(options.SpaceId) + "/environments/"
        + Uri.EscapeDataString(options.Environment));

    public bool HasKey => !string.IsNullOrWhiteSpace(_key);

    public async Task<ContentfulPreviewApiAnswer> GetAsync(string pathAndQuery, CancellationToken cancellationToken)
    {
        // The path must start with "/spaces/". Resolved against the base, this absolute path
        // replaces any path the base carries and keeps only its scheme and host.
        if (string.IsNullOrEmpty(pathAndQuery) || !pathAndQuery.StartsWith("/spaces/", StringComparison.Ordinal))
            throw new ArgumentException("A Content Preview API read names a space path.", nameof(pathAndQuery));
        if (!HasKey)
            throw new InvalidOperationException("The mount holds no Content Preview API key.");

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, pathAndQuery));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        request.Headers.Accept.ParseAdd("application/vnd.contentful.delivery.v1+json, application/json");
        return await AnswerOf(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ContentfulPreviewApiAnswer> PostGraphQLAsync(string query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
            throw new ArgumentException("A GraphQL request carries a query.", nameof(query));
        if (!HasKey)
            throw new InvalidOperationException("The mount holds no Content Preview API key.");

        using var request = new HttpRequestMessage(HttpMethod.Post, _graphQLUri)
        {
            Content = JsonContent(query),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        request.Headers.Accept.ParseAdd("application/json");
        return await AnswerOf(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wrapping the query as {"query": ...} lets the serializer escape its quotes and newlines.
    /// </summary>
    static StringContent JsonContent(string query) => new(
        System.Text.Json.JsonSerializer.Serialize(new { query }),
        System.Text.Encoding.UTF8,
        "application/json");

    async Task<ContentfulPreviewApiAnswer> AnswerOf(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The whole body is buffered before this returns. Error statuses do not throw here; the
        // caller reads the code.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
            .ConfigureAwait(false);

        System.Text.Json.Nodes.JsonObject? body = null;
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // Valid JSON that is not an object, such as an array, yields null through the
                // cast. Malformed text is caught and also leaves null.
                body = System.Text.Json.Nodes.JsonNode.Parse(text) as System.Text.Json.Nodes.JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                body = null;
            }
        }

        TimeSpan? retryAfter = null;
        // Only a 429 gets a delay. The Retry-After delta is tried first, then the reset header in
        // whole seconds. A reset of "3" gives 3 s, and a missing or unreadable one gives 1 s.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            retryAfter = response.Headers.RetryAfter?.Delta;
            retryAfter ??= response.Headers.TryGetValues("X-Contentful-RateLimit-Reset", out var resets)
                && int.TryParse(resets.FirstOrDefault(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var seconds)
                    ? TimeSpan.FromSeconds(seconds)
                    : TimeSpan.FromSeconds(1);
        }

        return new ContentfulPreviewApiAnswer((int)response.StatusCode, body, retryAfter);
    }
}

/*
 * Wraps the Contentful Management API to list spaces and environments, create and delete API keys
 * and webhook definitions, and revoke the caller's own access token. Each call builds a
 * bearer-authenticated request through Request against one base URI fixed at construction. JSON
 * calls go through SendJsonAsync, and paged listings go through ListAsync, which repeats
 * skip/limit requests until the reported total is reached. ThrowAsync turns failure responses into
 * exceptions, except where a method handles 404 or 401 as an expected outcome. Response fields are
 * read by path with Required and Optional, and the HttpClient is disposed only when this instance
 * created it.
 */
using Ixrovik.Integrations.Kit;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Cma;

public sealed class ContentfulOrganizationClient : IDisposable
{
    /// <summary>
    /// Delays before each check that a revoked token has stopped working: the first check runs at
    /// once and the second after one second. The number of entries sets how many checks run.
    /// </summary>
    private static readonly TimeSpan[] RevocationChecks =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(1)
    ];

    /// <summary>
    /// Sent as the limit on every paged request; skip advances by this amount on each page.
    /// </summary>
    private const int PageSize = 100;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when no HttpClient was passed in, so Dispose leaves a caller-supplied client to
    /// its owner.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly Uri _baseUri;

    public ContentfulOrganizationClient(string managementApiBaseUrl, HttpClient? http = null)
    {
        _ownsClient = http is null;
        _http = http ?? new HttpClient(MountHttpHandlers.Default());
        // A base address already set on a supplied client takes precedence, and
        // managementApiBaseUrl is then not parsed at all. Paths given to Request start with '/',
        // so they replace any path part of this base URI.
        _baseUri = _http.BaseAddress ?? new Uri(managementApiBaseUrl);
    }

    public Task<IReadOnlyList<ContentfulSpaceSummary>> ListSpacesAsync(
        string managementToken,
        CancellationToken cancellationToken = default) =>
        ListAsync("/spaces", managementToken, item => new ContentfulSpaceSummary(
            Required(item, "sys", "id"),
            Optional(item, "name") ?? Required(item, "sys", "id")),
            cancellationToken);

    public Task<IReadOnlyList<ContentfulEnvironmentSummary>> ListEnvironmentsAsync(
        string managementToken,
        string spaceId,
        CancellationToken cancellationToken = default) =>
        ListAsync($"/spaces/{Escape(spaceId)}/environments", managementToken,
            item => new ContentfulEnvironmentSummary(
                Required(item, "sys", "id"),
                Optional(item, "name") ?? Required(item, "sys", "id")),
            cancellationToken);

    public async Task<ContentfulApiKey> CreateApiKeyAsync(
        string managementToken, string spaceId, string environment, string name,
        CancellationToken cancellationToken = default)
    {
        // The key is linked to exactly one environment. The result needs both a delivery token and
        // a preview token.
        JsonObject payload = new()
        {
            ["name"] = name,
            ["environments"] = new JsonArray(new JsonObject
            {
                ["sys"] = new JsonObject
                {
                    ["type"] = "Link",
                    ["linkType"] = "Environment",
                    ["id"] = environment
                }
            })
        };

        JsonObject created = await SendJsonAsync(HttpMethod.Post,
            $"/spaces/{Escape(spaceId)}/api_keys", managementToken, payload,
            cancellationToken).ConfigureAwait(false);

        string id = Required(created, "sys", "id");
        string deliveryToken = Required(created, "accessToken");
        string? previewToken = Optional(created, "preview_api_key", "accessToken");
        // The preview key id is looked for under two property spellings, snake_case first.
        string? previewId = Optional(created, "preview_api_key", "sys", "id") ??
            Optional(created, "previewApiKey", "sys", "id");
        // When the create response carries no usable preview token but does name the preview key,
        // that key is fetched separately to read its token.
        if (string.IsNullOrWhiteSpace(previewToken) && !string.IsNullOrWhiteSpace(previewId))
        {
            JsonObject preview = await SendJsonAsync(HttpMethod.Get,
                $"/spaces/{Escape(spaceId)}/preview_api_keys/{Escape(previewId)}",
                managementToken, null, cancellationToken).ConfigureAwait(false);
            previewToken = Required(preview, "accessToken");
        }
        if (string.IsNullOrWhiteSpace(previewToken))
            throw new InvalidOperationException(
                "Contentful created an API key without a linked Preview token.");

        // If the response has no string name, the requested name is used.
        return new ContentfulApiKey(id, Optional(created, "name") ?? name, deliveryToken,
            previewToken);
    }

    public async Task DeleteApiKeyAsync(
        string managementToken, string spaceId, string apiKeyId,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = Request(HttpMethod.Delete,
            $"/spaces/{Escape(spaceId)}/api_keys/{Escape(apiKeyId)}", managementToken);
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // A 404 counts as done, so deleting a key that is already gone does not throw.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
            return;
        await ThrowAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ContentfulTokenRevocation> RevokeOwnAccessTokenAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // The lookup matches on the last four characters, so a blank token or one shorter than
        // four characters cannot be identified.
        if (string.IsNullOrWhiteSpace(accessToken) || accessToken.Length < 4)
            return ContentfulTokenRevocation.NotIdentified;

        // For example, a token ending in "wxyz" is searched with query=wxyz and compared against
        // each entry's sys.redactedValue.
        string redacted = accessToken[^4..];
        // Maps a token id to whether its sys.application is present. Keying by id keeps an entry
        // that appears on two pages from being counted twice.
        Dictionary<string, bool> carriers = new(StringComparer.Ordinal);
        for (int skip = 0; ; skip += PageSize)
        {
            using HttpRequestMessage request = Request(HttpMethod.Get,
                $"/users/me/access_tokens?query={Escape(redacted)}&skip={skip}&limit={PageSize}",
                accessToken);
            using (HttpResponseMessage response = await _http.SendAsync(request, cancellationToken)
                       .ConfigureAwait(false))
            {
                // A 401 while listing means the token itself no longer authenticates, so there is
                // nothing left to revoke.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    return ContentfulTokenRevocation.AlreadyEnded;
                if (!response.IsSuccessStatusCode)
                    await ThrowAsync(response, cancellationToken).ConfigureAwait(false);

                JsonObject listing = JsonNode
                    .Parse(await response.Content.ReadAsStringAsync(cancellationToken)
                        .ConfigureAwait(false))?.AsObject()
                    ?? throw new HttpRequestException("Contentful returned an empty JSON response.");
                List<JsonObject> items = (listing["items"] as JsonArray ?? [])
                    .OfType<JsonObject>()
                    .ToList();
                // Only entries whose revokedAt is absent or JSON null, and whose redacted value
                // equals the suffix exactly, are kept as candidates.
                foreach (JsonObject item in items.Where(item =>
                             item["revokedAt"] is null && string.Equals(
                                 Optional(item, "sys", "redactedValue"), redacted,
                                 StringComparison.Ordinal)))
                    carriers[Required(item, "sys", "id")] = item["sys"]?["application"] is not null;

                // With total 250 and pages of 100, 100 and 50, the loop stops at skip 200 because
                // 200 + 50 >= 250. A missing total reads as 0, so only the first page is fetched.
                int total = listing["total"]?.GetValue<int>() ?? 0;
                if (items.Count == 0 || skip + items.Count >= total)
                    break;
            }
        }
        // Revocation goes ahead only when exactly one candidate remains and it has an application
        // link. Zero matches, several matches, or one match without that link return NotIdentified
        // without revoking anything.
        if (carriers.Count != 1 || !carriers.Single().Value)
            return ContentfulTokenRevocation.NotIdentified;

        using HttpRequestMessage revoke = Request(HttpMethod.Put,
            $"/users/me/access_tokens/{Escape(carriers.Single().Key)}/revoked",
            accessToken);
        using HttpResponseMessage revoked = await _http.SendAsync(revoke, cancellationToken)
            .ConfigureAwait(false);
        // A 401 or 404 on the revoke call is treated as the token having already ended.
        if (revoked.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound)
            return ContentfulTokenRevocation.AlreadyEnded;
        if (!revoked.IsSuccessStatusCode)
            await ThrowAsync(revoked, cancellationToken).ConfigureAwait(false);

        // After each delay, /users/me is requested with the same token, and a 401 confirms the
        // revocation. Other statuses are not thrown; if no check gets a 401, the result is
        // NotConfirmed.
        foreach (TimeSpan delay in RevocationChecks)
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            using HttpRequestMessage check = Request(HttpMethod.Get, "/users/me", accessToken);
            using HttpResponseMessage ack = await _http.SendAsync(check, cancellationToken)
                .ConfigureAwait(false);
            if (ack.StatusCode == HttpStatusCode.Unauthorized)
                return ContentfulTokenRevocation.Revoked;
        }
        return ContentfulTokenRevocation.NotConfirmed;
    }

    public async Task<string> CreateWebhookAsync(
        string managementToken, string spaceId, JsonObject definition,
        CancellationToken cancellationToken = default)
    {
        // The definition is posted as given, and only the new webhook's sys.id is returned.
        ArgumentNullException.ThrowIfNull(definition);
        JsonObject created = await SendJsonAsync(HttpMethod.Post,
            $"/spaces/{Escape(spaceId)}/webhook_definitions", managementToken, definition,
            cancellationToken).ConfigureAwait(false);
        return Required(created, "sys", "id");
    }

    public async Task<ContentfulWebhookSummary?> GetWebhookAsync(
        string managementToken,
        string spaceId,
        string webhookId,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = Request(HttpMethod.Get,
            $"/spaces/{Escape(spaceId)}/webhook_definitions/{Escape(webhookId)}", managementToken);
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // A missing webhook yields null instead of an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        if (!response.IsSuccessStatusCode)
            await ThrowAsync(response, cancellationToken).ConfigureAwait(false);
        JsonObject item = JsonNode
            .Parse(await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false))?.AsObject()
            ?? throw new HttpRequestException("Contentful returned an empty JSON response.");
        // The name is empty when the response has no string name.
        return new ContentfulWebhookSummary(
            Required(item, "sys", "id"), Optional(item, "name") ?? string.Empty);
    }

    public async Task<ContentfulWebhookSummary?> FindWebhookByNameAsync(
        string managementToken,
        string spaceId,
        string name,
        CancellationToken cancellationToken = default)
    {
        // Every page is fetched before matching, and the first exact ordinal name match in listing
        // order wins. Null is returned when no webhook matches.
        IReadOnlyList<ContentfulWebhookSummary> webhooks = await ListAsync(
            $"/spaces/{Escape(spaceId)}/webhook_definitions",
            managementToken,
            item => new ContentfulWebhookSummary(
                Required(item, "sys", "id"),
                Optional(item, "name") ?? string.Empty),
            cancellationToken).ConfigureAwait(false);
        return webhooks.FirstOrDefault(webhook =>
            string.Equals(webhook.Name, name, StringComparison.Ordinal));
    }

    public async Task DeleteWebhookAsync(
        string managementToken, string spaceId, string webhookId,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = Request(HttpMethod.Delete,
            $"/spaces/{Escape(spaceId)}/webhook_definitions/{Escape(webhookId)}",
            managementToken);
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // A 404 counts as already deleted.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
            return;
        await ThrowAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<T>> ListAsync<T>(
        string path, string token, Func<JsonObject, T> map, CancellationToken cancellationToken)
    {
        List<T> result = [];
        for (int skip = 0; ; skip += PageSize)
        {
            // Uses '&' when the path already has a query string, so the paging parameters append
            // instead of starting a second query.
            char marker = path.Contains('?') ? '&' : '?';
            JsonObject root = await SendJsonAsync(HttpMethod.Get,
                $"{path}{marker}skip={skip}&limit={PageSize}", token, null, cancellationToken)
                .ConfigureAwait(false);
            JsonArray items = root["items"] as JsonArray ?? [];
            result.AddRange(items.OfType<JsonObject>().Select(map));
            // When total is missing, the running count is used, which ends the loop after the
            // first page. An empty page also stops it, even if total claims more items.
            int total = root["total"]?.GetValue<int>() ?? result.Count;
            if (result.Count >= total || items.Count == 0)
                return result;
        }
    }

    private async Task<JsonObject> SendJsonAsync(
        HttpMethod method, string path, string token, JsonObject? payload,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = Request(method, path, token);
        if (payload is not null)
        {
            // A body is attached only when a payload is given, serialised as UTF-8 with the
            // management API's versioned JSON media type.
            request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8,
                "application/vnd.contentful.management.v1+json");
        }
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            await ThrowAsync(response, cancellationToken).ConfigureAwait(false);
        // A body holding the JSON literal null becomes an HttpRequestException. A body that is
        // valid JSON but not an object fails in AsObject.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false))?.AsObject()
            ?? throw new HttpRequestException("Contentful returned an empty JSON response.");
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string token)
    {
        // Every request, including the revocation calls, goes through here, so a blank token
        // throws ArgumentException before anything is sent.
        if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("A management token is required.", nameof(token));
        return new HttpRequestMessage(method, new Uri(_baseUri, path))
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };
    }

    private static async Task ThrowAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A 401 or 403 becomes UnauthorizedAccessException; any other failure becomes
        // HttpRequestException. This method never returns normally.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException(
                "Contentful refused the management credential or the requested operation.");
        // The body is read but not included in the message, which carries only the status, for
        // example "Contentful CMA 429 TooManyRequests.".
        _ = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new HttpRequestException($"Contentful CMA {(int)response.StatusCode} {response.StatusCode}.");
    }

    /// <summary>
    /// The error names the joined path, for example "sys.id".
    /// </summary>
    private static string Required(JsonObject root, params string[] path) =>
        Optional(root, path) ?? throw new HttpRequestException(
            $"Contentful response is missing {string.Join('.', path)}.");

    private static string? Optional(JsonObject root, params string[] path)
    {
        JsonNode? node = root;
        foreach (string part in path) node = node?[part];
        // A missing segment along the path, or a final value that is not a string (such as a
        // numeric id), yields null.
        return node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;
    }

    /// <summary>
    /// Percent-encodes each id so that characters such as '/' or '?' cannot change the route or the
    /// query.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);

    public void Dispose()
    {
        // Only a client this instance created is disposed.
        if (_ownsClient) _http.Dispose();
    }
}

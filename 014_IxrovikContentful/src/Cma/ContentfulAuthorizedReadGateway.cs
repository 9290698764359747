/*
 * Reads Contentful collections and single resources for a mount's space and environment over
 * authenticated GET requests, and checks each JSON answer against the mount it was asked for.
 * Every request goes through ContentfulCmaReadScope.SendAsync with SendNotedAsync as the callback
 * that actually transmits it. SendNotedAsync either uses the credential's guest access or uses the
 * shared client and notes the exchange in the optional ledger. Answers with status 429 are retried
 * after the header's reset wait, for at most MaximumAttempts sends and only while each wait stays
 * within RetryWaitBudget. ProbeAsync and the paged reads parse through shared Required* helpers,
 * which throw HttpRequestException on the first mismatch.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The primary-constructor parameters feed the field initializers below. A null http makes the
/// gateway build and own its client, a null delay falls back to Task.Delay, and a null ledger turns
/// off noting.
/// </summary>
internal sealed class ContentfulAuthorizedReadGateway(
    string managementApiBaseUrl,
    HttpClient? http = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null,
    ContentfulCmaAnswerLedger? answers = null)
    : IContentfulCmaReadGateway, IContentfulScopedReadTransport, IDisposable
{
    /// <summary>
    /// GetPageAsync rejects any requested limit above this value before it sends anything.
    /// </summary>
    internal const int MaximumPageSize = 1000;
    private const string MediaType = "application/vnd.contentful.management.v1+json";
    /// <summary>
    /// This is a cap on each single rate-limit wait, not on the total. A reset of 12 seconds throws
    /// at once, while a reset of 2.5 seconds is waited out.
    /// </summary>
    internal static readonly TimeSpan RetryWaitBudget = TimeSpan.FromSeconds(10);
    /// <summary>
    /// This counts sends, not retries. With four 429 answers in a row, the first three are each
    /// followed by a wait and the fourth throws CmaRateLimitException.
    /// </summary>
    internal const int MaximumAttempts = 4;
    private readonly HttpClient _http = http ?? new HttpClient(MountHttpHandlers.Default());
    /// <summary>
    /// Dispose releases the client only when the gateway created it, so an injected client stays
    /// usable for its owner.
    /// </summary>
    private readonly bool _ownsClient = http is null;
    /// <summary>
    /// An injected client with a BaseAddress must share scheme, host and port with the normalized
    /// management URL, or construction fails. A client with no BaseAddress is accepted, because
    /// every request is built as an absolute URI from _baseUri.
    /// </summary>
    private readonly Uri _baseUri = http is { BaseAddress: { } origin } &&
                                    !HasSameOrigin(
                                        new Uri(ContentfulCmaReadAuthorityProbe.NormalizeManagementApiBaseUrl(managementApiBaseUrl), UriKind.Absolute),
                                        origin)
        ? throw new ArgumentException(
            "The supplied HTTP client origin does not match the configured Contentful management API origin.",
            nameof(http))
        : new Uri(ContentfulCmaReadAuthorityProbe.NormalizeManagementApiBaseUrl(managementApiBaseUrl), UriKind.Absolute);
    /// <summary>
    /// The delay is injectable so that retry waits can be replaced. It receives the cancellation
    /// token, so a cancelled read stops waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;
    private readonly ContentfulCmaAnswerLedger? _answers = answers;

    /// <summary>
    /// The probe checks that the space answers as a Space with the mount's id, then fetches one
    /// ordered entry page purely for its checks. The page itself is thrown away.
    /// </summary>
    public async Task ProbeAsync(CmaReadProbeContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The response is disposed when this block ends, before the entry page is requested.
        using (var response = await SendAsync(context, "/spaces/" + Escape(context.Mount.SpaceId), cancellationToken)
                   .ConfigureAwait(false))
        {
            var space = RequiredObject(await ParseObjectAsync(response, cancellationToken).ConfigureAwait(false), "sys", "CMA space response");
            RequireExact(RequiredString(space, "type", "CMA space response"), "Space", "CMA space type");
            // The id must match the mount's SpaceId exactly, using ordinal comparison, so a
            // difference in case fails the probe.
            RequireExact(RequiredString(space, "id", "CMA space response"), context.Mount.SpaceId, "CMA space identity");
        }

        // A limit of 1 with requireResourceCoordinates set makes the first entry prove that it
        // links back to this space and environment.
        await GetPageAsync(
                context,
                CmaReadResourceKind.Entry,
                "entries",
                skip: 0,
                limit: 1,
                requireResourceCoordinates: true,
                stableOrder: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches one skip/limit page of a collection, checks that the echoed pagination and each
    /// item's sys block agree with the request, and returns detached copies of the items.
    /// </summary>
    private async Task<CmaReadPage> GetPageAsync(
        CmaCapturedReadContext context,
        CmaReadResourceKind kind,
        string collection,
        int skip,
        int limit,
        bool requireResourceCoordinates,
        bool stableOrder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentOutOfRangeException.ThrowIfNegative(skip);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        // With these checks a limit of 0 or 1001, or a negative skip, throws before any request is
        // sent.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, MaximumPageSize);

        var mount = context.Mount;
        // The numbers use the invariant culture so the query stays plain digits. For example, skip
        // 200 and limit 100 with stableOrder give ".../entries?skip=200&limit=100&order=sys.id".
        var address = $"/spaces/{Escape(mount.SpaceId)}/environments/{Escape(mount.EnvironmentId)}/{collection}" +
                      $"?skip={skip.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                      $"&limit={limit.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                      (stableOrder ? "&order=sys.id" : string.Empty);
        using var response = await SendAsync(context, address, cancellationToken).ConfigureAwait(false);
        var root = await ParseObjectAsync(response, cancellationToken).ConfigureAwait(false);
        var actualSkip = RequiredInt32(root, "skip", "CMA collection page");
        var actualLimit = RequiredInt32(root, "limit", "CMA collection page");
        var total = RequiredInt32(root, "total", "CMA collection page");
        // The server must echo the exact skip and limit. A skip past the total is invalid, while
        // skip 0 with total 0 passes.
        if (actualSkip != skip || actualLimit != limit || total < 0 || skip > total)
        {
            throw new HttpRequestException("CMA collection page has invalid pagination metadata.");
        }

        RequireExact(
            RequiredString(RequiredObject(root, "sys", "CMA collection page"), "type", "CMA collection page"),
            "Array",
            "CMA collection type");
        // Casting to long keeps skip plus the item count from overflowing. For example, skip 90,
        // 20 items and total 100 gives 110, which is above 100 and fails.
        if (root["items"] is not JsonArray items || items.Count > limit || (long)skip + items.Count > total)
        {
            throw new HttpRequestException("CMA collection page has invalid pagination metadata.");
        }

        // An empty page is only valid at or past the end. For example, skip 50 with total 80 and
        // no items throws.
        if (items.Count == 0 && skip < total)
        {
            throw new HttpRequestException("CMA collection page stopped before its reported total.");
        }

        var expectedType = kind switch
        {
            CmaReadResourceKind.Entry => "Entry",
            CmaReadResourceKind.Asset => "Asset",
            CmaReadResourceKind.ContentType => "ContentType",
            CmaReadResourceKind.Locale => "Locale",
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        var resources = new List<CmaReadResource>(items.Count);
        // Ids are compared ordinally and only within this page. The same id on two different pages
        // is not detected here.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            if (item is not JsonObject resource)
            {
                throw new HttpRequestException("CMA collection page contains an invalid resource.");
            }

            var sys = RequiredObject(resource, "sys", "CMA collection resource");
            var id = RequiredString(sys, "id", "CMA collection resource");
            RequireExact(RequiredString(sys, "type", "CMA collection resource"), expectedType, "CMA resource type");
            if (!identities.Add(id))
            {
                throw new HttpRequestException("CMA collection page contains a duplicate resource identity.");
            }

            // When requested, each item's sys.space and sys.environment must be Link objects of
            // the right linkType whose ids equal the mount's.
            if (requireResourceCoordinates)
            {
                RequireExact(
                    RequiredLinkId(sys, "space", "Space", "CMA collection resource"),
                    mount.SpaceId,
                    "CMA resource space");
                RequireExact(
                    RequiredLinkId(sys, "environment", "Environment", "CMA collection resource"),
                    mount.EnvironmentId,
                    "CMA resource environment");
            }

            // The clone detaches the item from the parsed array, so it can live in the result
            // without its parent tree.
            resources.Add(new CmaReadResource(id, (JsonObject)resource.DeepClone()));
        }

        return new CmaReadPage(mount, kind, skip, limit, total, resources.AsReadOnly());
    }

    /// <summary>
    /// Builds an absolute URI under the mount's environment path. The collection segment is
    /// inserted as given, while the id and every query key and value are escaped.
    /// </summary>
    public Uri Address(CmaReadCallContext context, string collection, string? id,
        IReadOnlyList<KeyValuePair<string, string>> parameters)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(collection);
        var path = EnvironmentPath(context.Mount) + "/" + collection + (id is null ? "" : "/" + Escape(id));
        // For example, the pair ("fields.slug", "a b") becomes "fields.slug=a%20b". An empty
        // parameter list produces no "?".
        var query = string.Join("&", parameters.Select(pair => Escape(pair.Key) + "=" + Escape(pair.Value)));
        return new Uri(_baseUri, query.Length == 0 ? path : path + "?" + query);
    }

    /// <summary>
    /// Resolves a server-supplied next-page path against the base URI and accepts it only if it
    /// stays on this origin and under this environment's entries or assets path.
    /// </summary>
    public Uri Continuation(CmaReadCallContext context, string next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(next);
        // A leading "//" would be read as a network-path reference that names another host, and a
        // path with no leading slash would resolve relative to the base path. Both are refused
        // before resolving.
        if (!next.StartsWith('/') || next.StartsWith("//", StringComparison.Ordinal))
        {
            throw new HttpRequestException("CMA cursor continuation is not a path of this environment.");
        }

        var uri = new Uri(_baseUri, next);
        var environment = EnvironmentPath(context.Mount) + "/";
        // Both prefixes start from the environment path with a trailing slash, so a continuation
        // into another environment or space fails this test.
        var isEntries = uri.AbsolutePath.StartsWith(environment + "entries", StringComparison.Ordinal);
        if (!HasSameOrigin(uri, _baseUri) ||
            (!isEntries && !uri.AbsolutePath.StartsWith(environment + "assets", StringComparison.Ordinal)))
        {
            throw new HttpRequestException("CMA cursor continuation is not a path of this environment.");
        }

        return uri;
    }

    /// <summary>
    /// Sends one GET to an address already scoped to the mount's environment and maps the status to
    /// an answer. 200, 404 and 403 are returned, a 400 "Response size too big" becomes TooLarge,
    /// 429 is retried, and every other status throws.
    /// </summary>
    public async Task<ContentfulReadAnswer> ReadAsync(CmaReadCallContext context, Uri address,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(address);
        // Paths are compared ordinally as prefixes, so an address built by Address or Continuation
        // for this same mount passes.
        if (!HasSameOrigin(address, _baseUri) ||
            !address.AbsolutePath.StartsWith(EnvironmentPath(context.Mount) + "/", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A scoped read names an address of its own mount's environment only.",
                nameof(address));
        }

        // The loop only repeats through the 429 case. Every other branch returns or throws, and a
        // 200 body that is not a JSON object throws too.
        for (var attempt = 1; ; attempt++)
        {
            // A request message cannot be sent twice, so each attempt builds a fresh one. The
            // using declarations dispose the request and response at the end of each pass.
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.Token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaType));
            using var response = await ContentfulCmaReadScope
                .SendAsync(request, sent => SendNotedAsync(context, sent, cancellationToken)).ConfigureAwait(false);
            switch ((int)response.StatusCode)
            {
                case 200:
                {
                    var body = await ParseObjectAsync(response, cancellationToken).ConfigureAwait(false);
                    return new ContentfulReadAnswer(ContentfulReadStatus.Found, body);
                }
                case 404:
                    return new ContentfulReadAnswer(ContentfulReadStatus.NotFound, null);
                case 403:
                    return new ContentfulReadAnswer(ContentfulReadStatus.Forbidden, null);
                case 401:
                    throw new CmaUnauthorizedException(context.CredentialReference);
                case 400:
                    var refusal = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    // The match is a case-insensitive substring test on the raw body. Any other
                    // 400 is turned into CmaReadRefusedException using that same body text.
                    if (refusal.Contains("Response size too big", StringComparison.OrdinalIgnoreCase))
                    {
                        return new ContentfulReadAnswer(ContentfulReadStatus.TooLarge, null);
                    }

                    throw CmaReadRefusedException.FromBody(
                        response.StatusCode, refusal, address, EnvironmentPath(context.Mount));
                case 402:
                    throw CmaReadRefusedException.FromBody(
                        response.StatusCode,
                        await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                        address,
                        EnvironmentPath(context.Mount));
                case 429:
                    var wait = RateLimitReset(response);
                    // The budget is checked before waiting, so a reset above ten seconds throws
                    // even on the first attempt.
                    if (attempt >= MaximumAttempts || wait > RetryWaitBudget)
                    {
                        throw new CmaRateLimitException(wait);
                    }

                    await _delay(wait, cancellationToken).ConfigureAwait(false);
                    // This break leaves the switch, not the loop, so control returns to the top
                    // for the next attempt.
                    break;
                default:
                    throw CmaReadRefusedException.FromBody(
                        response.StatusCode,
                        await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                        address,
                        EnvironmentPath(context.Mount));
            }
        }
    }

    // A read whose credential carries a review guest goes through the guest
    // access; any other read goes through the shared client and is noted.
    private async Task<HttpResponseMessage> SendNotedAsync(
        CmaCapturedReadContext context, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The guest path skips both the shared client and the ledger.
        if (context.Credential is { GuestAccess: { } guestAccess, ReviewGuest: { } guest })
        {
            return await guestAccess.SendAsync(request, guest, cancellationToken).ConfigureAwait(false);
        }

        // The time is taken before sending so the ledger records when the request left. It stays
        // default when there is no ledger.
        var sentAt = _answers?.Now ?? default;
        var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A note is written only after a response arrives. A send that throws leaves no entry.
        _answers?.Note(
            context.Token,
            request.RequestUri?.AbsolutePath,
            context.Mount.SpaceId,
            context.Mount.EnvironmentId,
            sentAt,
            (int)response.StatusCode);
        return response;
    }

    /// <summary>
    /// Both ids are escaped, so an id containing "/" cannot add path segments. This same string is
    /// the prefix that ReadAsync and Continuation check against.
    /// </summary>
    private static string EnvironmentPath(ContentfulMountIdentity mount) =>
        "/spaces/" + Escape(mount.SpaceId) + "/environments/" + Escape(mount.EnvironmentId);

    /// <summary>
    /// The path may carry a query, and it is resolved against _baseUri the same way Address builds
    /// its URIs.
    /// </summary>
    private HttpRequestMessage CreateRequest(CmaCapturedReadContext context, string path) => new(HttpMethod.Get, new Uri(_baseUri, path))
    {
        Headers =
        {
            Authorization = new AuthenticationHeaderValue("Bearer", context.Token),
            Accept = { new MediaTypeWithQualityHeaderValue(MediaType) }
        }
    };

    // The probe, listing and cursor escalation cross the same enforced
    // boundary as an entry read: a throttle beyond the wait budget is typed and
    // non-retryable; only an ordinary short rate-limit reset is waited out.
    private async Task<HttpResponseMessage> SendAsync(
        CmaCapturedReadContext context, string path, CancellationToken cancellationToken)
    {
        // Unlike ReadAsync, this loop hands back only success responses. Every failure status
        // becomes an exception in Classified.
        for (var attempt = 1; ; attempt++)
        {
            using var request = CreateRequest(context, path);
            var response = await ContentfulCmaReadScope
                .SendAsync(request, sent => SendNotedAsync(context, sent, cancellationToken)).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var wait = RateLimitReset(response);
                // The throttled response is released before waiting, so its connection is not held
                // during the delay.
                response.Dispose();
                if (attempt >= MaximumAttempts || wait > RetryWaitBudget)
                {
                    throw new CmaRateLimitException(wait);
                }

                await _delay(wait, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The caller owns the returned response and disposes it through its using.
            return Classified(response, context);
        }
    }

    // Header absence or an unreadable value: wait one second (never zero —
    // that would tighten the storm), still bounded by the same budgets.
    private static TimeSpan RateLimitReset(HttpResponseMessage response) =>
        TimeSpan.FromSeconds(Math.Max(
            0.1,
            response.Headers.TryGetValues("X-Contentful-RateLimit-Reset", out var values) &&
            double.TryParse(values.FirstOrDefault(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds)
                ? seconds
                : 1.0));

    /// <summary>
    /// Passes success responses through unchanged. For failures it builds a typed exception (401
    /// and 403 get their own types, any other status becomes HttpRequestException carrying the
    /// status) and disposes the response in finally before the exception leaves.
    /// </summary>
    private static HttpResponseMessage Classified(HttpResponseMessage response, CmaCapturedReadContext context)
    {
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        try
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new CmaUnauthorizedException(context.CredentialReference);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new CmaForbiddenException(context.CredentialReference);
            }

            throw new HttpRequestException(
                $"Contentful CMA read failed with {(int)response.StatusCode} {response.StatusCode}.",
                null,
                response.StatusCode);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// Malformed JSON surfaces as the parser's own exception. Valid JSON that is not an object,
    /// such as an array or null, throws HttpRequestException instead.
    /// </summary>
    private static async Task<JsonObject> ParseObjectAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) is JsonObject obj
            ? obj
            : throw new HttpRequestException("CMA read response is not a JSON object.");
    }

    /// <summary>
    /// A missing property, a JSON null, or a non-object value all give the same "is missing" error.
    /// </summary>
    private static JsonObject RequiredObject(JsonObject parent, string property, string source) => parent[property] as JsonObject ??
                                                                                                  throw new HttpRequestException(source + " is missing " + property + ".");

    private static string RequiredString(JsonObject parent, string property, string source)
    {
        // Only a JSON string value is accepted, and empty or whitespace-only text counts as
        // missing. A number is not converted to text.
        if (parent[property] is not JsonValue value ||
            !value.TryGetValue<string>(out var text) ||
            string.IsNullOrWhiteSpace(text))
        {
            throw new HttpRequestException(source + " is missing " + property + ".");
        }

        return text;
    }

    private static int RequiredInt32(JsonObject parent, string property, string source)
    {
        // The value must be readable as an int. Anything else, including a missing or null
        // property, is reported as missing.
        if (parent[property] is not JsonValue value || !value.TryGetValue<int>(out var number))
        {
            throw new HttpRequestException(source + " is missing " + property + ".");
        }

        return number;
    }

    private static string RequiredLinkId(
        JsonObject sys,
        string property,
        string expectedLinkType,
        string source)
    {
        // The property must hold an object whose own sys is a Link of the expected linkType, and
        // the returned value is that link's id.
        var link = RequiredObject(RequiredObject(sys, property, source), "sys", source);
        RequireExact(RequiredString(link, "type", source), "Link", source + " " + property + " link type");
        RequireExact(
            RequiredString(link, "linkType", source),
            expectedLinkType,
            source + " " + property + " linked resource type");
        return RequiredString(link, "id", source);
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive. Every mismatch, including a type check, throws
    /// with the same wording after the source label.
    /// </summary>
    private static void RequireExact(string actual, string expected, string source)
    {
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new HttpRequestException(source + " does not match the captured mount identity.");
        }
    }

    /// <summary>
    /// Escapes every reserved character, including "/", "?" and "&amp;", so a value cannot change
    /// the path or query structure.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);

    /// <summary>
    /// Contentful cursors point at the same environment, but the authority boundary
    /// still verifies origin rather than testing path suffix strings.
    /// </summary>
    private static bool HasSameOrigin(Uri left, Uri right) =>
        left.IsAbsoluteUri
        && right.IsAbsoluteUri
        && string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
        && left.Port == right.Port;

    /// <summary>
    /// Only a client the gateway created is disposed. An injected client is left to its owner.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
        {
            _http.Dispose();
        }
    }
}

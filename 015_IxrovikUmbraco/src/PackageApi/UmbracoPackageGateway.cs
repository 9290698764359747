using System.Net.Http.Headers;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.PackageApi;

/// <summary>Speaks the Ixrovik package's document, route and management endpoints.</summary>
/// <remarks>
/// The package is its own surface under <c>/umbraco/ixrovik</c> so its routes, documents and subscriptions never collide
/// with an Umbraco one. Only the document-delivery relay reaches the delivery API.
/// </remarks>
public sealed class UmbracoPackageGateway
{
    /// <summary>The path root every package endpoint hangs off, relative to a site root.</summary>
    internal const string Root = "/umbraco/ixrovik";

    private readonly UmbracoHttpChannel _channel;

    /// <summary>The path of the delivery relay below <see cref="Root"/>.</summary>
    internal const string DeliveryRoute = "delivery/v2";

    /// <summary>Initializes a gateway over an Umbraco delivery origin and a token source.</summary>
    /// <remarks>
    /// <paramref name="journal"/> records the HTTP answers this gateway reads from the origin, and <paramref name="pacer"/>
    /// caps what it sends to the origin.
    /// </remarks>
    public UmbracoPackageGateway(HttpClient http, Uri baseUri, IUmbracoAccessTokenSource tokens, UmbracoCallJournal? journal = null, SlidingWindowPacer? pacer = null)
    {
        // Only tokens is checked here; http and baseUri are handed on as they are.
        _channel = new UmbracoHttpChannel(http, baseUri, tokens ?? throw new ArgumentNullException(nameof(tokens)), journal, pacer);
    }

    /// <summary>The journal of HTTP answers this gateway reads, handed to its owner.</summary>
    internal UmbracoCallJournal Journal => _channel.Journal;

    /// <summary>The credential kind this gateway sends with.</summary>
    internal UmbracoCredentialKind Credential => _channel.CredentialKind;

    /// <summary>Gets the package's view of this installation and of the text its endpoints answer in.</summary>
    public Task<IxrovikStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => _channel.GetJsonAsync<IxrovikStatus>(UmbracoApi.Package, Root + "/status", cancellationToken);

    /// <summary>Reads published documents with their rendered routes and authored fields in one round trip.</summary>
    /// <remarks>
    /// Serves the bounded document deliveries use to adopt content without walking the tree node by node.
    /// </remarks>
    public Task<IxrovikDocumentsResponse> GetDocumentsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        CheckIds(ids);
        // CheckIds refuses a null or empty set before anything is sent, so an empty query never
        // reaches the package.
        return _channel.GetJsonAsync<IxrovikDocumentsResponse>(UmbracoApi.Package, Root + "/documents" + UmbracoQuery.Of(("ids", ids)), cancellationToken);
    }

    /// <summary>Reads the store's published content paths for a set of ids.</summary>
    public Task<IxrovikRoutesResponse> GetRoutesAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        CheckIds(ids);
        return _channel.GetJsonAsync<IxrovikRoutesResponse>(UmbracoApi.Package, Root + "/routes" + UmbracoQuery.Of(("ids", ids)), cancellationToken);
    }

    /// <summary>Pages the revision ledger's inserts after a point in their one order.</summary>
    /// <remarks>
    /// A caller passes the last row it read as <paramref name="after"/> and may cap the page with <paramref name="take"/>.
    /// </remarks>
    public Task<IxrovikChainResponse> GetRevisionChainAsync(Guid id, long after, int? take = null, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(after);
        // A null take leaves the page size to the package; zero or a negative value is refused
        // before any request.
        if (take is < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(take), take, "A page holds at least one row.");
        }

        return _channel.GetJsonAsync<IxrovikChainResponse>(
            UmbracoApi.Package,
            Root + "/revisions/" + id.ToString("D") + UmbracoQuery.Of(("after", after), ("take", take)),
            cancellationToken);
    }

    /// <summary>Reads what editors composed once for the embedded blocks a preview named.</summary>
    public Task<IxrovikPartsResponse> GetPartsAsync(IReadOnlyCollection<Guid> blockKeys, CancellationToken cancellationToken = default)
    {
        CheckIds(blockKeys);
        return _channel.GetJsonAsync<IxrovikPartsResponse>(UmbracoApi.Package, Root + "/parts" + UmbracoQuery.Of(("keys", blockKeys)), cancellationToken);
    }

    /// <summary>Reads the revisions the provider holds for a set of documents.</summary>
    /// <remarks>
    /// One round trip rather than one per document.
    /// </remarks>
    public Task<IxrovikRevisionsResponse> GetRevisionsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        CheckIds(ids);
        return _channel.GetJsonAsync<IxrovikRevisionsResponse>(UmbracoApi.Package, Root + "/revisions" + UmbracoQuery.Of(("ids", ids)), cancellationToken);
    }

    /// <summary>Reads one subscription, which the package keys by <paramref name="id"/>.</summary>
    public Task<IxrovikSubscription> GetSubscriptionAsync(Guid id, CancellationToken cancellationToken = default)
        => _channel.GetJsonAsync<IxrovikSubscription>(UmbracoApi.Package, SubscriptionPath(id), cancellationToken);

    /// <summary>Creates a subscription under the given id or replaces it when it already exists.</summary>
    public async Task<IxrovikSubscription> PutSubscriptionAsync(Guid id, IxrovikSubscriptionDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);

        string path = SubscriptionPath(id);
        UmbracoAnswer answer = await _channel.SendAsync(
            UmbracoApi.Package,
            HttpMethod.Put,
            path,
            () => UmbracoHttpChannel.JsonContent(definition),
            cancellationToken).ConfigureAwait(false);

        // The answer is read with the method and path it was sent with, so that a refusal can name
        // the call that failed.
        return UmbracoHttpChannel.Read<IxrovikSubscription>(UmbracoApi.Package, "PUT", path, answer);
    }

    /// <summary>Deletes a subscription.</summary>
    public async Task DeleteSubscriptionAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The answer body is not read; a delete only needs the send to succeed.
        await _channel.SendAsync(UmbracoApi.Package, HttpMethod.Delete, SubscriptionPath(id), null, cancellationToken).ConfigureAwait(false);
    }

    private static string SubscriptionPath(Guid id)
        => id == Guid.Empty ? throw new ArgumentException("A subscription id is required.", nameof(id)) : Root + "/subscriptions/" + id.ToString("D");

    /// <summary>Relays an Umbraco-hosted delivery call through the package, untouched.</summary>
    /// <remarks>
    /// <paramref name="route"/> is the path after the relay root, including any query string; it is never re-encoded, so it
    /// travels exactly as the caller wrote it.
    /// </remarks>
    internal Task<UmbracoRelayAnswer> RelayDeliveryAsync(string route, string? culture, string? reviewScope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(route);
        return _channel.RelayAsync(
            UmbracoApi.Package,
            Root + "/" + DeliveryRoute + "/" + route.TrimStart('/'),
            headers =>
            {
                headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (!string.IsNullOrWhiteSpace(culture))
                {
                    // TryAddWithoutValidation passes the culture on as written, without parsing it
                    // as a language list.
                    headers.TryAddWithoutValidation("Accept-Language", culture);
                }

                if (!string.IsNullOrWhiteSpace(reviewScope))
                {
                    // The review scope only travels when one is given, so a call without a scope
                    // sends no header at all.
                    headers.TryAddWithoutValidation("Ixrovik-Review-Scope", reviewScope);
                }
            },
            cancellationToken);
    }

    private static void CheckIds(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0)
        {
            throw new ArgumentException("At least one id.", nameof(ids));
        }
    }
}

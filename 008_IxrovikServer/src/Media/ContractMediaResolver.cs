using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Media;
using Ixrovik.Providers;

namespace Ixrovik.Server.Media;

/// <summary>
/// A media resolver backed by the content stores. It yields nothing for a
/// request it cannot answer, leaving every other resolver registered beside it
/// a chance to serve the same path (<see cref="IMediaResolver"/>). It holds no cache.
/// </summary>
internal sealed class ContractMediaResolver : IMediaResolver
{
    /// <summary>
    /// The store used when the request names no database.
    /// </summary>
    private const string DefaultStoreName = "master";

    private readonly IContentStores? _stores;

    public ContractMediaResolver(IContentStores? stores = null)
    {
        _stores = stores;
    }

    public MediaBinary? Resolve(MediaRequestPath request, string databaseName)
    {
        // A null request is a caller error and throws before the catch below, which would
        // otherwise turn it into a silent miss.
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            // the store this request addresses — the named database, falling back
            // to the default store.
            ContentStore? store = _stores?.StoreNamed(databaseName ?? DefaultStoreName);
            // The backend is resolved by the store's id, not the requested name, so aliases land
            // on one backend.
            ContentBackend? backend = store is null ? null : _stores!.Resolve(store.Id);
            // A backend lacking either browse or media support cannot answer, and the request
            // falls to the other resolvers.
            if (store is null || backend?.Browse is not { } browse || backend.Media is not { } media)
            {
                return null;
            }
            string? locale = backend.DefaultLocale;
            // Lookups need a locale; without a default one there is nothing to look up under.
            if (string.IsNullOrWhiteSpace(locale))
            {
                return null;
            }

            ContentRef? exact = ExactOf(browse, store.Id, request, locale);
            if (exact is null)
            {
                return null;
            }

            // The binary is served under the locale it was actually found in.
            ContentMediaBinary? found = media.OpenBinary(exact);
            // A binary whose reference names another item is refused, so the served id always
            // matches the pinned item; a null binary fails this check too.
            if (found?.Reference.ItemId != exact.ItemId)
            {
                return null;
            }
            return new MediaBinary(
                exact.ItemId,
                found.Reference.Locale,
                found.Revision?.Value,
                found.MimeType,
                found.Open);
        }
        catch (Exception error) when (error is not OperationCanceledException
                                           and not ObjectDisposedException)
        {
            // A failed resolve leaves the request to the other resolvers.
            return null;
        }
    }

    /// <summary>
    /// Finds the item a media request names: first by each id candidate, then
    /// by each relative path below a media root. Only an item that describes
    /// back as the same, unmoved item in the same store is an answer.
    /// </summary>
    private static ContentRef? ExactOf(
        IContentBrowse browse, string storeId, MediaRequestPath request, string locale)
    {
        // Id candidates win over paths: the first id that pins an item ends the search.
        foreach (Guid candidate in request.IdCandidates)
        {
            // An empty Guid is never looked up.
            if (candidate == Guid.Empty)
            {
                continue;
            }
            ContentRef? pinned = Pinned(browse, new ContentRef(
                storeId, candidate, locale, VersionSelector.Current));
            if (pinned is not null)
            {
                return pinned;
            }
        }
        // A path answered by place, below each media root of the store.
        if (request.RelativePathCandidates.Count == 0)
        {
            return null;
        }
        foreach (string root in MediaRootsOf(browse, storeId))
        {
            foreach (string relative in request.RelativePathCandidates)
            {
                ContentRef? candidate = browse.Resolve(
                    storeId, MediaRequestPath.Below(root, relative), locale);
                // A path that resolves into another store is skipped, keeping answers within the
                // addressed store.
                if (candidate is null || !string.Equals(candidate.StoreId, storeId,
                        StringComparison.Ordinal))
                {
                    continue;
                }
                ContentRef? pinned = Pinned(browse, candidate);
                if (pinned is not null)
                {
                    return pinned;
                }
            }
        }
        return null;
    }

    private static IEnumerable<string> MediaRootsOf(IContentBrowse browse, string storeId)
    {
        // Blocks synchronously on the async roots lookup, as Resolve is synchronous; it passes no
        // cancellation token.
        IReadOnlyList<ContentBrowseRoot>? roots = ContentModelDocument.RootsOfAsync(browse, storeId, default)
            .GetAwaiter().GetResult();
        // Only media roots addressed by a non-blank place in this same store contribute; with no
        // roots the path search yields nothing.
        return roots is null
            ? Array.Empty<string>()
            : roots.Where(root => root.Kind == ContentBrowseRootKind.Media
                    && root.Stub.PlaceIsAddress
                    && !string.IsNullOrWhiteSpace(root.Stub.Place)
                    && string.Equals(root.Stub.Reference.StoreId, storeId,
                        StringComparison.Ordinal))
                .Select(root => root.Stub.Place!)
                .ToArray();
    }

    private static ContentRef? Pinned(IContentBrowse browse, ContentRef reference)
    {
        ContentStub? stub = browse.Describe(reference);
        // The description must round-trip to the same item id and store, so a redirecting or
        // aliased stub is not accepted.
        if (stub is null || stub.Reference.ItemId != reference.ItemId
            || !string.Equals(stub.Reference.StoreId, reference.StoreId, StringComparison.Ordinal))
        {
            return null;
        }
        // A moved item is never an answer to the request.
        return stub.Reference.IsMoving ? null : stub.Reference;
    }
}

/// <summary>
/// Maps the server host's media endpoints onto the shared media pipeline.
/// </summary>
public static class IxrovikMediaEndpoints
{
    /// <summary>
    /// The configuration key for the bound, in bytes, on the rendition variant
    /// cache this host builds. Absent means 64 MB.
    /// </summary>
    public const string VariantCacheConfigKey = "MediaVariantCacheMaxBytes";

    /// <summary>
    /// Maps the media routes onto <paramref name="app"/>: the qualified route
    /// <c>/-/media/qualified/{mediaId}</c> first, then both media path prefixes.
    /// All routes share one pipeline built over every registered
    /// <see cref="IMediaResolver"/>. Outside a guest review, a qualified request is
    /// named to the current prefetch scope and served under the person's read
    /// refusals.
    /// </summary>
    public static WebApplication MapIxrovikMedia(this WebApplication app)
    {
        long? configuredBound = app.Configuration.GetValue<long?>(VariantCacheConfigKey);
        // An absent setting gives 64 × 1024 × 1024 = 67,108,864 bytes.
        long maxBytes = configuredBound ?? 64L * 1024 * 1024;
        // Resolvers are captured once at mapping time; ones registered later are not consulted.
        MediaRequestPipeline pipeline = new(
            app.Services.GetServices<IMediaResolver>().ToArray(),
            app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Server.Media"),
            maxBytes);

        Func<HttpContext, string, IResult> serve = (context, mediaPath) => pipeline.Serve(context, mediaPath);
        IContentStores stores = app.Services.GetRequiredService<IContentStores>();

        // The guid constraint keeps non-guid ids off this route, so they fall to the catch-all
        // media routes.
        app.MapGet("/-/media/qualified/{mediaId:guid}",
            (HttpContext context, Guid mediaId) =>
            {
                // Under a guest review the pipeline serves the item directly.
                if (Ixrovik.Extensions.Preview.ReviewGuestReading.CurrentReview.HasValue)
                {
                    return Task.FromResult<IResult>(pipeline.ServeQualified(context, mediaId));
                }
                // Otherwise the item is named to the prefetch scope and served
                // under the person's read refusals.
                Ixrovik.Content.Contracts.ContentPrefetchScope.Current?
                    .Name(new[] { new Ixrovik.Content.Contracts.ContentPrefetchName(
                        mediaId,
                        context.Request.Query["store"].ToString(),
                        null,
                        context.Request.Query["locale"].ToString(),
                        Ixrovik.Content.Contracts.ContentPrefetchCoverage.Full) });
                // Outside a review, serving runs as the person so their read refusals apply to the
                // qualified item.
                return Ixrovik.Server.Content.PersonReadRefusals.RunAsPersonAsync<IResult>(
                    context, stores,
                    () => Task.FromResult<IResult>(pipeline.ServeQualified(context, mediaId)));
            });
        // Both prefixes share the same pipeline and serve delegate.
        app.MapGet("/-/media/{**mediaPath}", serve);
        app.MapGet("/~/media/{**mediaPath}", serve);
        return app;
    }
}

/*
 * Serves authenticated GET answers for a read-only content browser: the roots to show, the content
 * types below a root, and a paged list of entries under a root. There are two families of
 * handlers. The host-view handlers resolve stores through IContentStores and IContentExtensions.
 * The Request* handlers open a RequestContentReadOperation and answer only from the acting
 * subject's registrations. Every entry or type answer on the host side passes through
 * EntryAnswerAsync, which settles the store id and sends person-read stores to the person's own
 * view. Roots answers first fill a per-request dictionary of declared roots, which IsQueryable and
 * ContractRoots then read. Responses are JSON with web defaults, and null members are left out.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Query;
using Ixrovik.Hosting;
using Ixrovik.Integrations;
using Ixrovik.Utils;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Server.Content;
using Ixrovik.Users;

namespace Ixrovik.Server;

/// <summary>Serves the read-only content browser — the open shell's "Content" activity.</summary>
/// <remarks>
/// The roots come from the integration registry (<see cref="IContentIntegrationRegistry"/>), so the
/// tree can only ever offer what this host declared reachable.
/// Children (<c>/ixrovik/browse/entries</c>) are the provider's hierarchy answer verbatim: which roots
/// appear, which items belong to them and in what order are the provider's decision, never reshaped
/// here.
/// </remarks>
internal static class BrowseEndpoints
{
    /// <summary>
    /// Registers three routes; roots and entries go to named handlers, and types is answered inline
    /// with the same authentication, root and store checks as entries.
    /// </summary>
    public static void MapContentBrowse(this WebApplication app)
    {
        app.MapGet("/ixrovik/browse/roots", Task<IResult> (HttpContext context) => RootsAsync(context));

        // Uses the synchronous EntryAnswerAsync overload, because listing types needs only the
        // query extension and not media or the store id.
        app.MapGet("/ixrovik/browse/types", async (HttpContext context) =>
        {
            if (!IsAuthenticated(context))
            {
                return Results.Unauthorized();
            }

            // A missing or unparsable root gives 404, the same answer as a root that no store
            // serves, not a 400.
            if (!TryParseRootId(context.Request.Query["root"], out var rootId))
            {
                return Results.NotFound();
            }

            return await EntryAnswerAsync(
                context,
                context.Request.Query["database"],
                rootId,
                entries =>
                {
                    // A null from TypesBelow means the provider has nothing to list for this root,
                    // so the route answers 404; the truncated flag is passed through unchanged.
                    var types = entries.TypesBelow(rootId);

                    return types is null
                        ? Results.NotFound()
                        : Results.Json(
                            new BrowseTypesResponse(
                                types.Types.Select(BrowseTypeDto.Of).ToList(),
                                types.Truncated),
                            SerializerOptions);
                }).ConfigureAwait(false);
        });

        app.MapGet("/ixrovik/browse/entries", Task<IResult> (HttpContext context) => EntriesAsync(context));
    }

    /// <summary>The content rows one root-scoped request asks for — the paging and narrowing the rows
    /// endpoint reads.</summary>
    /// <remarks>
    /// The browser's query keys map one for one: <c>type</c>, <c>q</c>, <c>sort</c>, <c>desc</c>,
    /// <c>skip</c> and <c>take</c> are the same names it sends, so neither caller packs a bespoke
    /// request dialect. Blank values mean "no narrowing"; <see cref="ContentQueryRequest.SortBy"/> is
    /// passed through as given and the provider decides whether a name sorts anything.
    /// </remarks>
    internal static async Task<IResult> EntriesAsync(HttpContext context)
    {
        // Authentication is checked before any query key is read, so an anonymous call learns
        // nothing about roots or stores.
        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }

        if (!TryParseRootId(context.Request.Query["root"], out var rootId))
        {
            return Results.NotFound();
        }

        // Takes the asynchronous overload because thumbnails need the media capability and the
        // resolved store id that EntryAnswerAsync supplies.
        return await EntryAnswerAsync(
            context,
            context.Request.Query["database"],
            rootId,
            async (entries, media, storeId) =>
            {
                // Failure is set only when the provider rejected the continuation token; a null
                // page without a failure is still answered as not found.
                var (page, failure) = await EntriesPageAsync(context, entries, rootId).ConfigureAwait(false);

                if (failure is not null)
                {
                    return failure;
                }

                if (page is null)
                {
                    return Results.NotFound();
                }

                // A blank language becomes null; Address then relies on defaultForBlankLocale to
                // pick the access reference.
                var thumbnails = new BrowseThumbnails(
                    context.RequestServices.GetService<IContentStores>(),
                    media,
                    storeId,
                    NullIfBlank(context.Request.Query["language"]));

                // Rows without a file, or pages from a store without media, get three null
                // addresses, which the serializer options drop from the JSON.
                return Results.Json(EntriesResponse(page, row => EntryDto(row, thumbnails.AddressesOf(row))), SerializerOptions);
            }).ConfigureAwait(false);
    }

    /// <summary>The provider's page for a root-scoped request, under the shell's one error contract.</summary>
    /// <remarks>
    /// A continuation token the store cannot trust raises one provider-independent exception; it is
    /// turned into a 400 rather than treating a foreign token as no match.
    /// </remarks>
    internal static async Task<(ContentQueryResult? Page, IResult? Failure)> EntriesPageAsync(
        HttpContext context,
        IEntryQueryExtension entries,
        Guid rootId)
    {
        ArgumentNullException.ThrowIfNull(entries);

        try
        {
            // The request's abort token flows into the provider, so a client disconnect cancels
            // the query.
            return (await entries.EntriesAsync(RequestOf(context, rootId), context.RequestAborted)
                .ConfigureAwait(false), null);
        }
        catch (ContentQueryContinuationException exception)
        {
            // Only ContentQueryContinuationException is turned into a 400 with its message; any
            // other exception propagates to the host.
            return (null, Results.Json(new { message = exception.Message }, SerializerOptions, statusCode: 400));
        }
    }

    /// <summary>Builds the store-neutral query from the browser's query keys (contract in the XML doc
    /// of <see cref="EntriesAsync"/>; a blank or unparsable number means the neutral default).</summary>
    internal static ContentQueryRequest RequestOf(HttpContext context, Guid rootId) =>
        new()
        {
            ScopeId = rootId,
            ContentTypeId = NullIfBlank(context.Request.Query["type"]),
            Text = NullIfBlank(context.Request.Query["q"]),
            SortBy = context.Request.Query["sort"].ToString(),
            SortDescending = ParseBoolean(context.Request.Query["desc"]),
            Skip = ParseInteger(context.Request.Query["skip"]),
            Take = ParseInteger(context.Request.Query["take"]),
            Continuation = NullIfBlank(context.Request.Query["continuation"])
        };

    /// <summary>The rows endpoint's body; the continuation is the provider's own, passed through.</summary>
    internal static BrowseEntriesResponse EntriesResponse(ContentQueryResult page, Func<ContentQueryRow, BrowseEntryDto> row) =>
        new(page.Total, page.Truncated, page.Rows.Select(row).ToList(), page.Continuation);

    /// <summary>
    /// Thumbnail-only form, kept for callers that have no preview or download address; it wraps the
    /// thumbnail with both of those null.
    /// </summary>
    internal static BrowseEntryDto EntryDto(ContentQueryRow row, string? thumbnail) =>
        EntryDto(row, new BrowseMediaAddresses(thumbnail, null, null));

    /// <summary>
    /// The id goes out in braced form through ContentIdFormat, and file metadata is included only
    /// when the row carries a file.
    /// </summary>
    internal static BrowseEntryDto EntryDto(ContentQueryRow row, BrowseMediaAddresses addresses) =>
        new(
            ContentIdFormat.Braced(row.Id),
            row.Name,
            row.Path,
            row.ContentTypeId,
            row.ContentTypeName,
            row.UpdatedUtc,
            row.File is { } file ? new BrowseEntryFileDto(file.FileName, file.MimeType, file.Size, file.Width, file.Height) : null,
            addresses.Thumbnail,
            row.PlaceNote,
            PublicationName(row.Publication),
            addresses.Preview,
            addresses.Download);

    /// <summary>
    /// Unknown maps to null so the field is omitted; every other state is written as its enum
    /// member name in lower case.
    /// </summary>
    internal static string? PublicationName(ContentPublishState state) =>
        state == ContentPublishState.Unknown ? null : state.ToString().ToLowerInvariant();

    /// <summary>The registry-driven roots answer: every integration with its roots, each marked with
    /// whether it can be queried, plus the declared roots of the registered stores.</summary>
    internal static async Task<IResult> RootsAsync(HttpContext context)
    {
        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }

        // The registry and extensions are required services, while the store service is optional
        // and changes how roots are judged.
        var registry = context.RequestServices.GetRequiredService<IContentIntegrationRegistry>();
        var extensions = context.RequestServices.GetRequiredService<IContentExtensions>();
        var stores = context.RequestServices.GetService<IContentStores>();

        // With no store service there are no declarations and no person routing; IsQueryable then
        // uses the raw database name as the store id.
        if (stores is null)
        {
            return await RootsResponseAsync(registry, extensions, null).ConfigureAwait(false);
        }

        // With stores present, the whole answer runs as the person, with stores narrowed by
        // PersonReadRoute.InScope, so declarations and queryability reflect that scope.
        return await PersonReadRefusals.RunAsPersonAsync(
            context,
            stores,
            () => RootsResponseAsync(registry, extensions, PersonReadRoute.InScope(stores))).ConfigureAwait(false);
    }

    private static async Task<IResult> RootsResponseAsync(
        IContentIntegrationRegistry registry,
        IContentExtensions extensions,
        IContentStores? stores)
    {
        // Ordinal keys mean store ids are matched by exact case; the dictionary lives for this one
        // request and is shared by both halves of the answer.
        var declarations = new Dictionary<string, IReadOnlyList<ContentBrowseRoot>>(StringComparer.Ordinal);

        // Must run before BuildResponse, because IsQueryable reads declarations synchronously and
        // treats a missing store entry as "declared nothing".
        await LoadDeclarationsAsync(stores, declarations).ConfigureAwait(false);

        var response = BuildResponse(
            registry.GetIntegrations(),
            root => IsQueryable(extensions, stores, declarations, root));

        return Results.Json(new { integrations = response.Integrations, roots = ContractRoots(stores, declarations) }, SerializerOptions);
    }

    /// <summary>The displayable media one row carries — a thumbnail and a larger preview for an
    /// image, plus the download address for any file — all through the store's own
    /// <see cref="IContentMedia"/> preview seam.</summary>
    internal sealed class BrowseThumbnails
    {
        private readonly IContentStores? stores;
        /// <summary>
        /// A null media capability means no row gets any address at all.
        /// </summary>
        private readonly IContentMedia? media;
        private readonly string storeId;
        private readonly string? language;
        /// <summary>
        /// Thumbnails are requested as a 96 by 96 box and previews as 500 by 500.
        /// </summary>
        private const int Size = 96;
        private const int PreviewSize = 500;

        public BrowseThumbnails(IContentStores? stores, IContentMedia? media, string storeId, string? language)
        {
            this.stores = stores;
            this.media = media;
            this.storeId = storeId;
            this.language = language;
        }

        /// <summary>
        /// Produces a thumbnail only when media exists and the row's file has an image MIME type;
        /// every other case returns null.
        /// </summary>
        internal string? Of(ContentQueryRow row)
        {
            return media is not null
                   && row.File is { } file
                   && IsImage(file.MimeType)
                ? Address(row, new ContentMediaPreviewOptions(Size, Size, null, null, true, null, true, true, RequestOrigin.Current))
                : null;
        }

        /// <summary>
        /// For example, a row whose file is image/png gets a thumbnail, a preview and a download
        /// address, while an application/pdf file gets only the download address.
        /// </summary>
        internal BrowseMediaAddresses AddressesOf(ContentQueryRow row)
        {
            if (media is null || row.File is not { } file)
            {
                return new BrowseMediaAddresses(null, null, null);
            }

            // The origin is read once and shared by the preview and download options; Of reads
            // RequestOrigin.Current on its own.
            var origin = RequestOrigin.Current;
            var isImage = IsImage(file.MimeType);

            return new BrowseMediaAddresses(
                isImage ? Of(row) : null,
                isImage ? Address(row, new ContentMediaPreviewOptions(PreviewSize, PreviewSize, null, null, false, null, true, true, origin)) : null,
                Address(row, new ContentMediaPreviewOptions(null, null, null, null, false, null, true, false, origin)));
        }

        /// <summary>
        /// Returns null when no read reference can be formed, or when the media seam throws
        /// anything other than cancellation, so one bad row cannot fail the whole page.
        /// </summary>
        private string? Address(ContentQueryRow row, ContentMediaPreviewOptions options)
        {
            var reference = AccessRefs.ForRead(stores, storeId, row.Id, language, 0, defaultForBlankLocale: true);

            if (reference is null)
            {
                return null;
            }

            try
            {
                // Media is not null here, because both Of and AddressesOf return early when it is
                // null.
                return media!.PreviewAddressOf(reference, options);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Strips any parameters after ';' and compares case-insensitively: "Image/JPEG; q=1"
        /// counts as an image, but a bare "image/" does not.
        /// </summary>
        private static bool IsImage(string mimeType)
        {
            var essence = mimeType.Split(';')[0].Trim();

            return essence.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                   && essence.Length > "image/".Length;
        }
    }

    /// <summary>The same roots answer, read from the originating request's own view: <c>integrations</c>
    /// is the flat list this endpoint always answered, <c>roots</c> the request view's declared roots.</summary>
    internal static async Task<IResult> RequestRootsAsync(HttpContext context)
    {
        // The answer depends on the caller's own view, so responses must not be cached.
        context.Response.Headers.CacheControl = "no-store";

        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }

        // The read operation is disposed when the handler returns, after both the legacy list and
        // the model document have been built from it.
        await using var operation = await OpenReadOperationAsync(context).ConfigureAwait(false);
        var integrations = ContentIntegrationRegistry.DescribeRequestView(operation.Registrations);
        // Here a root is queryable when the view's registration serves it and it is either
        // hierarchy-shaped or has at least one type below it.
        var legacy = BuildResponse(
            integrations,
            root =>
            {
                if (!TryParseRootId(root.ItemId, out var rootId))
                {
                    return false;
                }

                var entries = ViewEntryQuery(operation, root.Database, rootId);

                return entries is not null
                       && (root.BrowseShape == "hierarchy" || entries.TypesBelow(rootId)?.Types.Count > 0);
            });
        // The roots half comes from ContentModelDocument over the same registrations, so both
        // halves describe one view.
        var document = await ContentModelDocument.BuildAsync(operation.Registrations).ConfigureAwait(false);

        return Results.Json(new { integrations = legacy.Integrations, roots = document["roots"] }, SerializerOptions);
    }

    /// <summary>The same declared type path, answered from the originating request's OWN view: the
    /// registration's query capability, refused exactly where the entries answer refuses.</summary>
    internal static async Task<IResult> RequestTypesAsync(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store";

        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }

        if (!TryParseRootId(context.Request.Query["root"], out var rootId))
        {
            return Results.NotFound();
        }

        // The operation stays open until the types have been read and serialized.
        await using var operation = await OpenReadOperationAsync(context).ConfigureAwait(false);
        // A blank database key falls back to "master"; a store or root the view does not serve
        // ends as 404.
        var types = ViewEntryQuery(operation, ParseDatabaseName(context.Request.Query["database"]), rootId)
            ?.TypesBelow(rootId);

        return types is null
            ? Results.NotFound()
            : Results.Json(
                new BrowseTypesResponse(types.Types.Select(BrowseTypeDto.Of).ToList(), types.Truncated),
                SerializerOptions);
    }

    /// <summary>The same root-scoped entry query, answered from the request's OWN view. A store without
    /// that capability for the chosen root is absent from the request, not guessable by name.</summary>
    internal static async Task<IResult> RequestEntriesAsync(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store";

        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }

        if (!TryParseRootId(context.Request.Query["root"], out var rootId))
        {
            return Results.NotFound();
        }

        await using var operation = await OpenReadOperationAsync(context).ConfigureAwait(false);
        var storeId = ParseDatabaseName(context.Request.Query["database"]);
        // Checked before paging, so an unserved root never reaches the provider.
        var entries = ViewEntryQuery(operation, storeId, rootId);

        if (entries is null)
        {
            return Results.NotFound();
        }

        var (page, failure) = await EntriesPageAsync(context, entries, rootId).ConfigureAwait(false);

        if (failure is not null)
        {
            return failure;
        }

        if (page is null)
        {
            return Results.NotFound();
        }

        // Media comes from the view registration's capability, not from resolving the store
        // through the host.
        var thumbnails = new BrowseThumbnails(
            operation.Stores,
            operation.FindRegistration(storeId)?.GetCapability<IContentMedia>(),
            storeId,
            NullIfBlank(context.Request.Query["language"]));

        return Results.Json(
            EntriesResponse(page, row => EntryDto(row, thumbnails.AddressesOf(row))),
            SerializerOptions);
    }

    /// <summary>
    /// A blank store id or an empty root GUID short-circuits to null without looking up any
    /// registration.
    /// </summary>
    private static IEntryQueryExtension? ViewEntryQuery(RequestContentReadOperation operation, string? storeId, Guid rootId)
    {
        if (string.IsNullOrWhiteSpace(storeId) || rootId == Guid.Empty)
        {
            return null;
        }

        var entries = operation.FindRegistration(storeId)?.GetCapability<IEntryQueryExtension>();

        // The capability counts only if it explicitly serves this root; a false or null answer
        // from Serves both mean not found.
        return entries?.Serves(rootId) == true ? entries : null;
    }

    /// <summary>The entry answer a view read answers under. Ordinary stores read the way this call
    /// does; a store read as the person is read through the person's OWN view, and a person read that
    /// cannot open its view says no in words.</summary>
    internal static Task<IResult> EntryAnswerAsync(
        HttpContext context,
        string? requestedStore,
        Guid rootId,
        Func<IEntryQueryExtension, IResult> answer)
    {
        // Adapts a synchronous answer to the async overload; the media and store id arguments are
        // discarded.
        ArgumentNullException.ThrowIfNull(answer);

        return EntryAnswerAsync(context, requestedStore, rootId, (entries, _, _) => Task.FromResult(answer(entries)));
    }

    internal static async Task<IResult> EntryAnswerAsync(
        HttpContext context,
        string? requestedStore,
        Guid rootId,
        Func<IEntryQueryExtension, IContentMedia?, string, Task<IResult>> answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        var stores = context.RequestServices.GetService<IContentStores>();
        // ParseDatabaseName never returns blank, so a null here means stores exist but none is
        // named that way, which gives 404.
        var storeId = ExactStoreId(stores, ParseDatabaseName(requestedStore));

        if (storeId is null)
        {
            return Results.NotFound();
        }

        // Stores read as the person never fall through to the host's extensions; they are answered
        // from the person's view or refused with 403.
        if (PersonReadRoute.ReadsAsPerson(storeId))
        {
            return await PersonViewEntryAnswerAsync(context, storeId, rootId, answer).ConfigureAwait(false);
        }

        var entries = ServedEntryQuery(
            context.RequestServices.GetRequiredService<IContentExtensions>(),
            storeId,
            rootId);

        // Media is resolved only after an entry query that serves the root has been found.
        return entries is null ? Results.NotFound() : await answer(entries, RegisteredMedia(stores, storeId), storeId).ConfigureAwait(false);
    }

    private static IContentMedia? RegisteredMedia(IContentStores? stores, string storeId)
    {
        try
        {
            // A store that fails to resolve, other than by cancellation, simply contributes no
            // media.
            return stores?.Resolve(storeId)?.Media;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Drops integrations that are NotConfigured or have no roots, and otherwise keeps the
    /// integration and root order as given; isQueryable is called once per kept root.
    /// </summary>
    internal static BrowseRootsResponse BuildResponse(
        IReadOnlyList<ContentIntegrationDescriptor> integrations,
        Func<ContentIntegrationRoot, bool> isQueryable)
    {
        ArgumentNullException.ThrowIfNull(isQueryable);

        return new BrowseRootsResponse(
            integrations
                .Where(integration => integration.Health != ContentIntegrationHealth.NotConfigured && integration.Roots.Count > 0)
                .Select(integration => new BrowseIntegrationDto(
                    integration.Id,
                    integration.Name,
                    integration.Kind,
                    ToHealthString(integration.Health),
                    integration.HealthDetail,
                    integration.Roots
                        .Select(root => new BrowseRootDto(
                            root.ItemId,
                            root.Path,
                            root.Database,
                            root.Kind,
                            root.Name,
                            root.BrowseShape,
                            isQueryable(root)))
                        .ToList()))
                .ToList());
    }

    /// <summary>
    /// Any health value not listed, including ones added later to the enum, is reported as "ready".
    /// </summary>
    private static string ToHealthString(ContentIntegrationHealth health) => health switch
    {
        ContentIntegrationHealth.NotConfigured => "notConfigured",
        ContentIntegrationHealth.Unavailable => "unavailable",
        ContentIntegrationHealth.ResyncRequired => "resyncRequired",
        _ => "ready"
    };

    /// <summary>
    /// Guid.TryParse accepts plain, hyphenated and braced forms, so the braced ids this endpoint
    /// emits parse back.
    /// </summary>
    internal static bool TryParseRootId(string? value, out Guid rootId) => Guid.TryParse(value, out rootId);

    internal static string ParseDatabaseName(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "master" : value.Trim();

    /// <summary>
    /// A blank or unparsable value becomes 0; negative numbers pass through as given, and the
    /// provider must handle them.
    /// </summary>
    internal static int ParseInteger(string? value) =>
        int.TryParse(value, out var number) ? number : 0;

    /// <summary>
    /// Only a value that bool.TryParse reads as true, in any letter case, turns sorting descending;
    /// anything else is false.
    /// </summary>
    internal static bool ParseBoolean(string? value) =>
        bool.TryParse(value, out var flag) && flag;

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Web defaults give camelCase names; WhenWritingNull keeps absent addresses and unknown
    /// publication states out of the JSON.
    /// </summary>
    internal static JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Either an authenticated user context or the runtime login cookie is enough.
    /// </summary>
    private static bool IsAuthenticated(HttpContext context) =>
        context.RequestServices.GetRequiredService<IUserContext>().IsAuthenticated
        || LoginEndpoints.HasRuntimeAuthCookie(context);

    /// <summary>
    /// Without a store service the name is trusted as the id; with one, it is replaced by the
    /// registered store's own Id, or null if no store has that name.
    /// </summary>
    internal static string? ExactStoreId(IContentStores? stores, string? name) =>
        string.IsNullOrWhiteSpace(name) ? null : stores is null ? name : stores.StoreNamed(name)?.Id;

    private static IEntryQueryExtension? ServedEntryQuery(IContentExtensions? extensions, string storeId, Guid rootId)
    {
        var query = extensions?.Of<IEntryQueryExtension>(storeId);

        return query?.Serves(rootId) == true ? query : null;
    }

    /// <summary>A root is "queryable" when the store declared it so, or otherwise when the store for it
    /// is present and exposes the entry-query extension scoped to that root. A store read as the person
    /// while a person is being served is not queryable this way.</summary>
    internal static bool IsQueryable(
        IContentExtensions? extensions,
        IContentStores? stores,
        IDictionary<string, IReadOnlyList<ContentBrowseRoot>> declarations,
        ContentIntegrationRoot root)
    {
        // A root whose item id is not a GUID can never be queried.
        if (!TryParseRootId(root.ItemId, out var rootId))
        {
            return false;
        }

        var storeId = ExactStoreId(stores, root.Database);

        if (storeId is null)
        {
            return false;
        }

        // A store's own declaration decides first, before any person routing or extension lookup.
        var declared = DeclaredCanQuery(stores, declarations, storeId, rootId);

        if (declared is { } result)
        {
            return result;
        }

        // While a person is being served, a person-read store that declared nothing is shown as
        // not queryable, since host extensions do not answer for it.
        if (PersonReadRoute.ReadsAsPerson(storeId) && PersonReadRoute.ServingPerson() is not null)
        {
            return false;
        }

        var entries = ServedEntryQuery(extensions, storeId, rootId);

        // Without a declaration, the root needs an extension that serves it and either a hierarchy
        // shape or at least one type below it.
        return entries is not null && (root.BrowseShape == "hierarchy" || entries.TypesBelow(rootId)?.Types.Count > 0);
    }

    /// <summary>What the store declared about this root — before any of its opener's machinery.</summary>
    /// <remarks>
    /// Null means the store declared nothing for it, and the caller falls through to the materialized
    /// extension.
    /// </remarks>
    internal static bool? DeclaredCanQuery(
        IContentStores? stores,
        IDictionary<string, IReadOnlyList<ContentBrowseRoot>> declarations,
        string storeId,
        Guid rootId)
    {
        ArgumentNullException.ThrowIfNull(declarations);

        if (stores is null)
        {
            return null;
        }

        var roots = DeclaredRoots(stores, declarations, storeId);
        // A declared root matches on both item id and ordinal store id; if duplicates exist, the
        // first one wins.
        var declared = roots?.FirstOrDefault(candidate =>
            candidate.Reference.ItemId == rootId
            && string.Equals(candidate.Reference.StoreId, storeId, StringComparison.Ordinal));

        // Null when the store has no entry in the dictionary or declared no matching root;
        // otherwise it is the store's own CanQuery value.
        return declared?.CanQuery;
    }

    /// <summary>The extension-written half of <c>/ixrovik/model</c>'s roots, via the one
    /// description walk for a registry-less caller.</summary>
    internal static IReadOnlyList<IDictionary<string, object?>> ContractRoots(
        IContentStores? stores,
        IDictionary<string, IReadOnlyList<ContentBrowseRoot>> declarations)
    {
        ArgumentNullException.ThrowIfNull(declarations);

        if (stores is null)
        {
            // Without a store service there are no extension-written roots to report.
            return Array.Empty<IDictionary<string, object?>>();
        }

        // Reads only the preloaded declarations, so LoadDeclarationsAsync must have run with the
        // same dictionary.
        return ContentModelDocument.Roots(stores, storeId => DeclaredRoots(stores, declarations, storeId));
    }

    /// <summary>The declared roots of every registered store not yet answered for, awaited here.
    /// Walking the registered stores, never an id-named list, keeps every integration
    /// boundary-shaped.</summary>
    internal static async Task LoadDeclarationsAsync(
        IContentStores? stores,
        IDictionary<string, IReadOnlyList<ContentBrowseRoot>> declarations)
    {
        ArgumentNullException.ThrowIfNull(declarations);

        if (stores is null)
        {
            return;
        }

        // Walks a snapshot of the registered stores and skips ids already present, so a second
        // call with the same dictionary loads nothing again.
        foreach (var store in stores.Stores.ToArray())
        {
            if (!declarations.ContainsKey(store.Id))
            {
                declarations[store.Id] = await ContentModelDocument.RootsOfAsync(
                    stores.Resolve(store.Id)?.Browse,
                    store.Id).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Only looks up what LoadDeclarationsAsync stored and never triggers a load itself.
    /// </summary>
    private static IReadOnlyList<ContentBrowseRoot>? DeclaredRoots(
        IContentStores stores,
        IDictionary<string, IReadOnlyList<ContentBrowseRoot>> declarations,
        string storeId) =>
        declarations.TryGetValue(storeId, out var roots) ? roots : null;

    private static async Task<IResult> PersonViewEntryAnswerAsync(
        HttpContext context,
        string storeId,
        Guid rootId,
        Func<IEntryQueryExtension, IContentMedia?, string, Task<IResult>> answer)
    {
        // A call that carries no verified person is refused with 403 before any view is opened.
        var person = PersonReadActionScope.PersonOf(context);

        if (person is null)
        {
            return Refused(context, storeId, null, "this call acts for no verified person");
        }

        RequestContentReadOperation operation;

        try
        {
            // Opens the person's own view; any failure except cancellation becomes a 403 whose
            // text includes the exception message.
            operation = await RequestContentReadOperation.OpenAsync(
                context.RequestServices.GetRequiredService<IRequestContentViewFactory>(),
                person,
                context.RequestServices.GetRequiredService<IContentStores>(),
                null,
                context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Refused(context, storeId, person, "your own view could not be opened (" + exception.Message + ")");
        }

        // The operation is disposed whether the answer succeeds, is refused or throws.
        await using (operation)
        {
            var registration = operation.FindRegistration(storeId);

            // The person's view must hold its own registration for the store: one that is missing,
            // or that is the very object the host registry returns, is refused.
            if (registration is null
                || ReferenceEquals(registration, context.RequestServices.GetRequiredService<IContentStoreRegistry>().Find(storeId)))
            {
                return Refused(context, storeId, person, null);
            }

            var entries = registration.GetCapability<IEntryQueryExtension>();

            // A registration that holds the store but does not serve this root gives 404 rather
            // than a refusal.
            return entries?.Serves(rootId) == true
                ? await answer(entries, registration.GetCapability<IContentMedia>(), storeId).ConfigureAwait(false)
                : Results.NotFound();
        }
    }

    /// <summary>
    /// Picks the message in order: the store's stored refusal text, then a generic sentence with or
    /// without the specific reason. That text is then passed through ReviewGuestRefusal, and also
    /// written onto the response as the reason before the 403 body.
    /// </summary>
    private static IResult Refused(HttpContext context, string storeId, ActingSubject? person, string? unavailable)
    {
        string? stored = null;

        // Any failure while reading the attribution extension falls back to the generic message.
        try
        {
            stored = context.RequestServices.GetService<IContentExtensions>()
                ?.Of<Ixrovik.Extensions.Attribution.IReadAttributionExtension>(storeId)
                ?.ReadRefusalFor(person);
        }
        catch (Exception)
        {
            stored = null;
        }

        var message = !string.IsNullOrWhiteSpace(stored)
            ? stored
            : unavailable is null
                ? "The content store '" + storeId + "' is read only in your own view, and your view does not hold it."
                : $"The content store '{storeId}' is read only in your own view, and {unavailable}.";

        message = Ixrovik.Reviews.ReviewGuestRefusal.For(person, message);
        PersonReadRefusals.Name(context.Response, new { reason = message });

        return Results.Json(new { message }, SerializerOptions, statusCode: 403);
    }

    /// <summary>
    /// Opens the view for whoever the acting-subject accessor reports; callers own disposal and use
    /// await using.
    /// </summary>
    private static ValueTask<RequestContentReadOperation> OpenReadOperationAsync(HttpContext context) =>
        RequestContentReadOperation.OpenAsync(
            context.RequestServices.GetRequiredService<IRequestContentViewFactory>(),
            context.RequestServices.GetRequiredService<IActingSubjectAccessor>(),
            context.RequestServices.GetRequiredService<IContentStores>(),
            context.RequestAborted);
}

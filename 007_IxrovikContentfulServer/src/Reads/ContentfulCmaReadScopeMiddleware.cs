using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content;
using Ixrovik.Server.Content;
using Ixrovik.Users;

namespace Ixrovik.Contentful.Server.Reads;

internal static class ContentfulCmaReadScopeMiddleware
{
    /// <summary>
    /// Matched by path segment, so "/ixrovik" and "/ixrovik/..." match but "/ixrovikx" does not.
    /// </summary>
    private static readonly PathString EditorRoutes = "/ixrovik";

    /// <summary>
    /// True only for editor-route requests that are ordinary request/response exchanges; a read
    /// scope wrapped around a long-lived transport would stay open for the life of the connection.
    /// </summary>
    internal static bool IsScoped(HttpContext context)
    {
        if (!context.Request.Path.StartsWithSegments(EditorRoutes, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Upgrades and CONNECT tunnels are opaque long-lived transports, as are event streams; they are
        // not scoped as reads.
        if (context.WebSockets.IsWebSocketRequest
            || HttpMethods.IsConnect(context.Request.Method)
            || context.Request.Headers.Upgrade.Any(upgrade => string.Equals(upgrade, "websocket", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Any Accept value naming text/event-stream opts the request out, even when other media
        // types are listed alongside it.
        return !context.Request.Headers.Accept.Any(accept =>
            accept is not null
            && accept.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Notes the deep-linked item, if an authenticated visit to the editor entrance arrived with one.
    ///
    /// The lens travels as <c>?nativeid=</c>, <c>?store=</c> and <c>?itemid=</c> on the entrance query, and
    /// all must be valid before the query is believed. <c>nativeid</c> is client-supplied
    /// and unbounded, so an over-long, mismatched or unparseable one is ignored outright.
    /// </summary>
    internal static void NoteDeepLink(HttpContext context)
    {
        // Only an authenticated GET can record a deep link, so an anonymous visit never issues an
        // id.
        if (!HttpMethods.IsGet(context.Request.Method) || context.User?.Identity?.IsAuthenticated != true)
        {
            return;
        }

        // Only the bare entrance counts, with or without a trailing slash; deeper editor paths
        // never record a deep link.
        if (!context.Request.Path.Equals(EditorRoutes, StringComparison.OrdinalIgnoreCase)
            && !context.Request.Path.Equals($"{EditorRoutes}/", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var query = context.Request.Query;
        var nativeId = query["nativeid"].ToString();
        var store = query["store"].ToString();
        // Every check must pass: the native id is capped at 64 characters and the store at 256,
        // and the item id must equal the one derived from the native id, so a forged or mismatched
        // pair records nothing.
        if (string.IsNullOrWhiteSpace(nativeId) || nativeId.Length > 64
            || !store.StartsWith("contentful:", StringComparison.Ordinal) || store.Length > 256
            || !Guid.TryParse(query["itemid"].ToString(), out var itemId) || ContentfulIds.Entry(nativeId) != itemId)
        {
            return;
        }

        // Without a registered ContentfulIssuedIds the deep link is dropped rather than failing
        // the request.
        context.RequestServices.GetService<ContentfulIssuedIds>()?.Issue(store, ContentfulIssuedIdKind.Entry, nativeId);
    }
}

/// <summary>
/// Marks a request as a Contentful content read and begins a read scope around it. A request that is not
/// scoped passes straight through.
/// </summary>
internal sealed class ContentfulCmaReadRequestScope : IContentRequestScope
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // Noted before the scope check, so a fresh entrance's deep link is recorded whether or not the
        // request itself is scoped as a read.
        ContentfulCmaReadScopeMiddleware.NoteDeepLink(context);

        if (!ContentfulCmaReadScopeMiddleware.IsScoped(context))
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        // The scope is disposed when the rest of the pipeline completes or throws, so it never
        // outlives the request.
        using var _ = ContentfulCmaReadScope.Begin();
        await next(context).ConfigureAwait(false);
    }
}

using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.Content;

// The GraphQL content panel: two POST routes for signed-in editors. Endpoint reports the
// stores' GraphQL endpoints, Query proxies one query to a backend as the acting person.
internal static class GraphQLEndpoints
{
    public const string EndpointPath = "/ixrovik/content/graphql/endpoint";
    public const string QueryPath = "/ixrovik/content/graphql/query";

    /// <summary>
    /// 64 KiB cap on the query text; it sits under the 256 KiB body cap on the envelope.
    /// </summary>
    public const int MaxQueryLength = 64 * 1024;

    public static void MapGraphQL(this WebApplication app)
    {
        app.MapPost(EndpointPath, (Func<HttpContext, Task<IResult>>)EndpointAsync);
        app.MapPost(QueryPath, (Func<HttpContext, Task<IResult>>)QueryAsync);
    }

    internal static async Task<IResult> EndpointAsync(HttpContext context)
    {
        // Any refusal (401, 415, 413, 400) is returned before any store service is resolved.
        var (request, actor, refusal) = await StorePanelRoutes.ReadAsync(context).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }

        // The store services come from GetService and may be null; handling that is left to
        // StorePanelReads.
        return StorePanelRoutes.Answer(await StorePanelReads.GraphQLEndpointAsync(
            context.RequestServices.GetService<IContentStores>(),
            context.RequestServices.GetService<IContentExtensions>(),
            request, actor, context.RequestAborted, Warn(context)).ConfigureAwait(false));
    }

    internal static async Task<IResult> QueryAsync(HttpContext context)
    {
        var (request, actor, refusal) = await StorePanelRoutes.ReadAsync(context).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }

        return StorePanelRoutes.Answer(await StorePanelReads.GraphQLQueryAsync(
            context.RequestServices.GetService<IContentStores>(),
            context.RequestServices.GetService<IContentExtensions>(),
            request, actor, context.RequestAborted, Warn(context)).ConfigureAwait(false));
    }

    // The panel's message for a store without the GraphQL extension contract.
    internal static string AbsenceReason(string storeId) => StorePanelReads.AbsenceReason(storeId);

    // The route's warning trace; provider-thrown messages are logged, never echoed over HTTP.
    private static Action<Exception, string> Warn(HttpContext context) => (error, words) =>
    {
        // A missing logger factory just drops the warning instead of failing the request.
        var loggers = context.RequestServices.GetService<ILoggerFactory>();
        loggers?.CreateLogger(typeof(GraphQLEndpoints)).LogWarning(error, "{Words}", words);
    };
}

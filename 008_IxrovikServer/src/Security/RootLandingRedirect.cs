using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Ixrovik.Server.Security;

/// <summary>
/// Redirects the bare host root to the console at the server's own mount path.
/// <para>
/// A bare root with no route would answer 404; a GET or HEAD there is sent on to the console,
/// keeping the path base and the query. Every other request runs through untouched.
/// </para>
/// </summary>
internal static class RootLandingRedirect
{
    /// <summary>
    /// Adds the redirect to the pipeline: a request reaching the root turns into a 302.
    /// </summary>
    public static IApplicationBuilder UseRootLandingRedirect(this IApplicationBuilder app)
        => app.Use(async (context, next) =>
        {
            var request = context.Request;

            // Only GET or HEAD on a missing or exactly "/" path redirect; other methods at the
            // root go on down the pipeline.
            if ((HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method))
                && (!request.Path.HasValue || request.Path.Equals("/")))
            {
                // The path base is kept so a server mounted under a prefix redirects inside it,
                // and the query string is carried over unchanged.
                context.Response.Redirect(request.PathBase + "/ixrovik" + request.QueryString);

                // next is not called, so nothing later in the pipeline sees the redirected
                // request.
                return;
            }

            await next().ConfigureAwait(false);
        });
}

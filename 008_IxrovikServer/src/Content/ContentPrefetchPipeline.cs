using Microsoft.AspNetCore.Builder;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.Content;

internal static class ContentPrefetchPipeline
{
    /// <summary>
    /// Reads of each request run inside one prefetch scope named after its path, so what the
    /// request warms is held for its later reads and its misses are reported when it ends.
    /// </summary>
    public static IApplicationBuilder UseContentPrefetchScopes(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            using (ContentPrefetchScope.Join(context.Request.Path.Value))
            {
                await next(context).ConfigureAwait(false);
            }
        });
}

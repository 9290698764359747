using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Hosting;

namespace Ixrovik.Server;

/// <summary>
/// Answers a feature this host refuses by name: a <see cref="KernelNotComposedException"/> raised
/// downstream is logged under its feature and answered 501 with the feature and the refusal text,
/// instead of surfacing as a server error.
/// </summary>
internal static class NamedRefusalPipeline
{
    public static IApplicationBuilder UseNamedRefusal(this IApplicationBuilder app)
    {
        var logger = app.ApplicationServices.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Server.NamedRefusal");
        return app.Use(async (context, next) =>
        {
            try
            {
                await next().ConfigureAwait(false);
            }
            catch (KernelNotComposedException refusal)
            {
                logger.LogWarning("[Ixrovik.Server] {Feature} refused on {Path}: {Refusal}", refusal.FeatureName, context.Request.Path.Value, refusal.Message);
                // Once the response has started, its status can no longer change; the log remains.
                if (context.Response.HasStarted)
                {
                    throw;
                }

                context.Response.Clear();
                context.Response.StatusCode = StatusCodes.Status501NotImplemented;
                context.Response.Headers.CacheControl = "no-store";
                context.Response.ContentType = "application/json; charset=utf-8";
                if (!HttpMethods.IsHead(context.Request.Method))
                {
                    await context.Response.WriteAsync(
                        JsonSerializer.Serialize(new { error = "feature_not_served", feature = refusal.FeatureName, message = refusal.Message }),
                        context.RequestAborted).ConfigureAwait(false);
                }
            }
        });
    }
}

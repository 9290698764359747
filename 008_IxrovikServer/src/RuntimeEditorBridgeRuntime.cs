using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Hosting;

namespace Ixrovik.Server;

/// <summary>
/// Serves the editor bridge runtime script from the static editor the runtime host serves, where
/// that build carries one under <c>editor-bridge/v1</c>. Otherwise, and under the development
/// server, the request goes on to the bridge route the editor maps.
/// </summary>
internal static class RuntimeEditorBridgeRuntime
{
    private const string RuntimePath = "/ixrovik/editor-bridge/v1/ixrovik-bridge.js";

    public static WebApplication UseRuntimeEditorBridgeRuntime(this WebApplication app)
    {
        var frontend = app.Services.GetRequiredService<EditorFrontendServing>();
        if (frontend.Mode != EditorFrontendServingMode.StaticFiles)
        {
            return app;
        }

        var script = Path.Combine(frontend.StaticFilesPath!, "editor-bridge", "v1", "ixrovik-bridge.js");
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.Equals(RuntimePath, StringComparison.OrdinalIgnoreCase)
                || (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
                || !File.Exists(script))
            {
                await next();
                return;
            }

            // The same answer headers as the bridge route: JavaScript, nosniff, ten minutes public.
            var bytes = await File.ReadAllBytesAsync(script, context.RequestAborted);
            context.Response.ContentType = EditorBridgeController.JavaScriptContentType;
            context.Response.ContentLength = bytes.Length;
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers.CacheControl = "public, max-age="
                + ((int)EditorBridgeController.CacheDuration.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            if (!HttpMethods.IsHead(context.Request.Method))
            {
                await context.Response.Body.WriteAsync(bytes, context.RequestAborted);
            }
        });
        return app;
    }
}

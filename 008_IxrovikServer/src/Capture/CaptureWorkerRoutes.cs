/*
 * Adds one middleware that sorts each request three ways. Controller-page paths get a static HTML
 * page. Worker-protocol paths go to the capture worker API. All other requests pass on to the next
 * middleware. For API calls, the method, path, Authorization header, query, host and a
 * size-limited body reader go to CaptureWorkerApi, and its status and JSON text are written back.
 * When no such API is registered, the answer is a 404 JSON error.
 */
using System.Net.Mime;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.CaptureSidecar;

namespace Ixrovik.Server.Capture;

/// <summary>
/// Đường của worker capture: trang controller tĩnh và API giao thức worker. Không là
/// controller MVC; API trả JSON, thân request được đọc có giới hạn trước khi chuyển đi.
/// </summary>
internal static class CaptureWorkerRoutes
{
    public static WebApplication UseIxrovikCaptureWorkerRoutes(this WebApplication app)
    {
        // The controller path is tested first, so a path that matches both tests is served as the
        // page.
        app.Use(async (context, next) =>
        {
            if (CaptureControllerPage.IsControllerPath(context.Request.Path.Value))
            {
                await ServeControllerAsync(context).ConfigureAwait(false);
            }
            else if (!CapturePaths.IsWorkerProtocolPath(context.Request.Path.Value))
            {
                await next().ConfigureAwait(false);
            }
            else
            {
                await HandleAsync(context).ConfigureAwait(false);
            }
        });
        return app;
    }

    /// <summary>
    /// Trả trang HTML tĩnh của controller; chỉ nhận GET và HEAD.
    /// </summary>
    internal static async Task ServeControllerAsync(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        // The cache and nosniff headers are set before the method check, so a 405 answer carries
        // them too.
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            context.Response.Headers.Allow = "GET, HEAD";
            return;
        }
        var bytes = CaptureControllerPage.Html();
        // When CaptureControllerPage.Html gives null, the answer is 404 with an empty body.
        if (bytes is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = MediaTypeNames.Text.Html + "; charset=utf-8";
        context.Response.Headers["Content-Security-Policy"] =
            "default-src 'none'; script-src 'unsafe-inline'; img-src data: blob:; frame-ancestors 'none'";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        // Content-Length is set for HEAD as well, so a HEAD reply reports the page size without
        // sending the bytes.
        context.Response.ContentLength = bytes.Length;
        if (!HttpMethods.IsHead(context.Request.Method))
        {
            await context.Response.Body.WriteAsync(bytes, context.RequestAborted).ConfigureAwait(false);
        }
    }

    internal static async Task HandleAsync(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        var api = context.RequestServices.GetService<CaptureWorkerApi>();
        CaptureApiAnswer answer;
        if (api is null)
        {
            answer = new CaptureApiAnswer(StatusCodes.Status404NotFound,
                new { error = "capture-service-unavailable", message = "This host composes no capture service." });
        }
        else
        {
            // Only a cancellation raised while the client's own request is aborted is swallowed;
            // any other exception propagates out of the middleware.
            try
            {
                // The body is read only if the API calls the callback. The API chooses the byte
                // limit, and a null string tells it that the body was over that limit.
                answer = await api.HandleAsync(
                    context.Request.Method,
                    context.Request.Path.Value ?? string.Empty,
                    context.Request.Headers.Authorization.ToString(),
                    context.Request.QueryString.Value,
                    (max, cancellation) => ReadBodyAsync(context.Request, max, cancellation),
                    context.Request.Host.Value,
                    context.RequestAborted).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
                // Client đã ngắt kết nối: không còn ai để trả lời.
                return;
            }
        }

        context.Response.StatusCode = answer.Status;
        // For a 405, the Allow header depends on the path. A path ending in "egress-probe" (any
        // case) allows GET and POST, and every other path allows only POST.
        if (answer.Status == StatusCodes.Status405MethodNotAllowed)
        {
            context.Response.Headers.Allow = context.Request.Path.Value?.EndsWith(
                "egress-probe", StringComparison.OrdinalIgnoreCase) == true ? "GET, POST" : "POST";
        }
        context.Response.ContentType = MediaTypeNames.Application.Json + "; charset=utf-8";
        // A HEAD request gets the status and content type but no body.
        if (!HttpMethods.IsHead(context.Request.Method))
        {
            await context.Response.WriteAsync(answer.BodyJson, context.RequestAborted).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Đọc thân request thành chuỗi UTF-8, trả <c>null</c> ngay khi vượt trần
    /// <paramref name="maxBytes" /> (theo <c>Content-Length</c> hoặc theo số byte đã đọc).
    /// </summary>
    private static async Task<string> ReadBodyAsync(HttpRequest request, int maxBytes, CancellationToken cancellationToken)
    {
        // A declared length over the limit is refused before any read. For example, maxBytes 1000
        // with Content-Length 1200 returns null at once.
        if (request.ContentLength is { } declared && declared > maxBytes)
        {
            return null;
        }
        var buffer = new MemoryStream();
        try
        {
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await request.Body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The check runs before each 16 KiB chunk is stored, so a body with no or a wrong
                // Content-Length stops as soon as the running total would pass maxBytes. A body of
                // exactly maxBytes is accepted.
                if (buffer.Length + read > maxBytes)
                {
                    return null;
                }
                buffer.Write(chunk, 0, read);
            }
            // GetBuffer may hold spare capacity, so only the first Length bytes are decoded. An
            // empty body yields an empty string.
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
        finally
        {
            buffer?.Dispose();
        }
    }
}

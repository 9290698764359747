using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Preview;

/// <summary>
/// Shared framing for the two preview boundaries.<br/>
/// Every preview answer is read by a frame that must never cache it and by JavaScript that reads a structured
/// body — so the headers and the one JSON shape live here, not copied into each route.
/// </summary>
internal static class PreviewResponses
{
    /// <summary>Stamps the headers that make a preview answer safe to read: never stored, never sniffed.</summary>
    public static void NoStore(HttpResponse response)
    {
        response.Headers.CacheControl = "private, no-store";
        response.Headers.Pragma = "no-cache";
        // The answer varies by ticket and credentials, so any shared cache that ignores no-store
        // still keys on them.
        response.Headers.Vary = "Authorization, X-Ixrovik-Preview-Ticket";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["Referrer-Policy"] = "no-referrer";
        // A preview answer is data, not a page: it loads nothing, cannot be framed, and runs
        // sandboxed if opened directly.
        response.Headers.ContentSecurityPolicy = "default-src 'none'; frame-ancestors 'none'; sandbox";
    }

    /// <summary>Writes one JSON answer.<br/>A HEAD answer carries the headers and no body.</summary>
    public static async Task JsonAsync(HttpContext context, int status, object value)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        // A HEAD request gets the status and headers but no body.
        if (!HttpMethods.IsHead(context.Request.Method))
        {
            await context.Response.WriteAsync(
                JsonSerializer.Serialize(value, PreviewEndpoints.Json), context.RequestAborted).ConfigureAwait(false);
        }
    }

    /// <summary>Writes a structured refusal both code-switched (the header) and read (the body).</summary>
    public static Task ErrorAsync(HttpContext context, int status, string code, string message)
    {
        // Refusals restamp the no-store headers, so a route that errors before stamping them still
        // answers uncached.
        NoStore(context.Response);
        // The refusal code is also sent as a header, so a reader can branch on it without parsing
        // the body.
        context.Response.Headers["Ixrovik-Preview-Refusal"] = code;
        // A Retry-After set by the caller is kept. Only a 429 without one gets the 60-second
        // default.
        if (status == StatusCodes.Status429TooManyRequests && !context.Response.Headers.ContainsKey("Retry-After"))
        {
            context.Response.Headers.RetryAfter = "60";
        }

        // The body is the protocol's error shape: `{ "error": { "code", "message" } }`.
        return JsonAsync(
            context,
            status,
            new Ixrovik.Preview.Protocol.Redemption.PreviewErrorAnswer
            {
                Error = new Ixrovik.Preview.Protocol.Redemption.PreviewErrorDetail { Code = code, Message = message },
            });
    }

    /// <summary>Reads up to <paramref name="maxBytes"/>, or <c>null</c> when the declared or actual length is over it.</summary>
    public static async Task<byte[]?> ReadBodyAsync(HttpRequest request, int maxBytes, CancellationToken cancellationToken)
    {
        // A missing Content-Length is null, and the comparison is false, so the body is still read
        // and limited while streaming.
        if (request.ContentLength > maxBytes)
        {
            return null;
        }

        await using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await request.Body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing: with maxBytes 4096, reads of 4000 then 200 bytes return null
            // rather than keeping 4096.
            if (buffer.Length + read > maxBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        // An empty body returns a zero-length array, not null; null always means over the limit.
        return buffer.ToArray();
    }
}

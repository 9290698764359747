using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Users;

namespace Ixrovik.Server.Content;

// The panel routes' shared envelope: a signed-in editor only (the runtime auth cookie counts
// too), a JSON StorePanelRequest body of bounded size, and the one acting subject for the
// whole request. The JSON answer carries the status StorePanelReads decided.
internal static class StorePanelRoutes
{
    private const int MaxRequestBodyBytes = 256 * 1024;

    internal static async Task<(StorePanelRequest Request, ActingSubject Actor, IResult Refusal)> ReadAsync(HttpContext context)
    {
        if (!IsAuthenticated(context))
        {
            return (null, null, Results.Unauthorized());
        }

        if (!context.Request.HasJsonContentType())
        {
            return (null, null, Results.StatusCode(StatusCodes.Status415UnsupportedMediaType));
        }

        // Content-Length gates and the stream read is bound too (chunked or lying callers);
        // one byte past the cap is enough to refuse.
        if (context.Request.ContentLength > MaxRequestBodyBytes)
        {
            return (null, null, Results.StatusCode(StatusCodes.Status413RequestEntityTooLarge));
        }

        string raw;
        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
        {
            // One slot past the cap: filling it proves the body is too big without reading the
            // rest. The cap counts characters after UTF-8 decoding, not raw bytes.
            var buffer = new char[MaxRequestBodyBytes + 1];
            var read = 0;
            while (read < buffer.Length)
            {
                // Honours request abort so a stalled client doesn't hold the read.
                var n = await reader.ReadAsync(buffer.AsMemory(read), context.RequestAborted).ConfigureAwait(false);
                if (n == 0)
                {
                    break;
                }

                read += n;
            }

            if (read > MaxRequestBodyBytes)
            {
                return (null, null, Results.StatusCode(StatusCodes.Status413RequestEntityTooLarge));
            }

            raw = new string(buffer, 0, read);
        }

        var request = StorePanelRequest.Parse(raw);
        if (request is null)
        {
            return (null, null, Results.BadRequest());
        }

        // Passing the auth check is not enough: without a resolvable person the request is still
        // answered with 401.
        var actor = PersonReadActionScope.PersonOf(context);
        if (actor is null)
        {
            return (null, null, Results.Unauthorized());
        }

        return (request, actor, null);
    }

    internal static IResult Answer(StorePanelAnswer answer) =>
        Results.Content(answer.Json, "application/json; charset=utf-8", Encoding.UTF8, answer.Status);

    // The user context first, the runtime-cookie fallback second.
    private static bool IsAuthenticated(HttpContext context) =>
        context.RequestServices.GetRequiredService<IUserContext>().IsAuthenticated
        || LoginEndpoints.HasRuntimeAuthCookie(context);
}

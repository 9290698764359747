using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Preview;
using Ixrovik.PersonPreview;

namespace Ixrovik.Server.Preview;

/// <summary>
/// The reviewer render host's transport adapter onto the preview ticket service.
/// A request under the preview page path is handed to the ticket gateway, and its
/// answer or refusal is written back into this host's response. This surface adapts
/// transport only: authority, verification and ticket identity belong to the ticket
/// service.
/// </summary>
internal static class PreviewGateway
{
    /// <summary>
    /// Serve one request under the preview page path: resolve it to a gateway
    /// call, settle the answer into this host's response.
    /// </summary>
    internal static async Task ServeAsync(HttpContext context)
    {
        // The ticket service is required; a missing registration throws here rather than serving
        // the page unchecked.
        HttpRequest request = context.Request;
        PreviewTicketService tickets = context.RequestServices.GetRequiredService<PreviewTicketService>();
        // The two trailing arguments are passed as null; the gateway request takes them
        // positionally after the named ones.
        PreviewGatewayRequest gatewayRequest = new(
            target: TargetOf(context),
            method: request.Method,
            header: name => request.Headers[name].ToString(),
            contentType: request.ContentType,
            sourceAddress: context.Connection.RemoteIpAddress?.ToString(),
            readBody: (maxBytes, cancellationToken)
                => PreviewResponses.ReadBodyAsync(request, maxBytes, cancellationToken),
            stores: context.RequestServices.GetService<IContentStores>(),
            readFailed: (error, storeId, ticketId) => context.RequestServices
                .GetRequiredService<ILoggerFactory>().CreateLogger(typeof(PreviewGateway).FullName!)
                .LogWarning(error, "[Preview] Store {StoreId} failed a read of ticket {TicketId}.",
                    storeId, ticketId),
            null,
            null);
        using PreviewGatewayOutcome outcome = await tickets.ServeGatewayAsync(
            gatewayRequest, context.RequestAborted).ConfigureAwait(false);

        // the outcome's headers accompany either an answer or a refusal.
        foreach (KeyValuePair<string, string> pair in outcome.Headers)
        {
            // Headers are set before the answer or refusal is written, since they cannot be added
            // once the body has started.
            context.Response.Headers[pair.Key] = pair.Value;
        }

        PersonPreviewAnswer? answer = outcome.Answer;
        if (answer is not null)
        {
            await WriteAsync(context, answer).ConfigureAwait(false);
            return;
        }

        PreviewRefusal? refusal = outcome.Error;
        // Neither an answer nor a refusal leaves the response as the headers above made it, with
        // the status untouched.
        if (refusal is null)
        {
            return;
        }

        await PreviewResponses.ErrorAsync(
                context, refusal.Status, refusal.Code, refusal.Message)
            .ConfigureAwait(false);
    }

    private static async Task WriteAsync(HttpContext context, PersonPreviewAnswer answer)
    {
        HttpResponse response = context.Response;
        // No-store is applied before the status and headers so every answer, refusals included,
        // stays out of caches.
        PreviewResponses.NoStore(response);

        response.StatusCode = answer.Status;
        response.ContentType = answer.ContentType;

        // only the known answer headers are relayed, and only when they carry a value.
        foreach (string name in AnswerHeaders)
        {
            if (answer.Headers.TryGetValue(name, out string? value) && !string.IsNullOrWhiteSpace(value))
            {
                response.Headers[name] = value;
            }
        }
        // The refusal code is relayed as its own header.
        if (answer.Refusal is not null)
        {
            response.Headers["Ixrovik-Preview-Refusal"] = answer.Refusal.Code;
        }
        if (answer.RetryAfter is { } wait)
        {
            // Retry-After is whole seconds rounded up with a floor of one: 0.2 s gives 1, 2.1 s
            // gives 3, so a client never retries at zero.
            response.Headers.RetryAfter = ((int)Math.Ceiling(Math.Max(1, wait.TotalSeconds)))
                .ToString(CultureInfo.InvariantCulture);
        }

        // HEAD requests and empty answers carry no body.
        if (!HttpMethods.IsHead(context.Request.Method) && answer.Body.Length > 0)
        {
            await response.Body.WriteAsync(answer.Body, context.RequestAborted).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The request target as the client sent it — raw, so percent-encoding survives,
    /// with the path base removed. Falls back to the normalized path and query when
    /// the server kept no usable raw target.
    /// </summary>
    internal static string TargetOf(HttpContext context)
    {
        string? raw = context.Features.Get<IHttpRequestFeature>()?.RawTarget;
        // A raw target not starting with '/' (absolute-form or asterisk-form) cannot be trimmed by
        // path base, so the normalized path is used instead.
        if (string.IsNullOrEmpty(raw) || raw[0] != '/')
        {
            return (context.Request.Path.Value ?? string.Empty) + context.Request.QueryString.Value;
        }
        string? pathBase = context.Request.PathBase.Value;
        // The path base is matched case-insensitively; when it is absent from the raw target, the
        // raw target is returned whole.
        return string.IsNullOrEmpty(pathBase) || !raw.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase)
            ? raw
            : raw[pathBase.Length..];
    }

    /// <summary>
    /// The answer header names relayed to the browser by <see cref="WriteAsync"/>.
    /// </summary>
    internal static readonly IReadOnlyList<string> AnswerHeaders = new[]
    {
        "Ixrovik-Review-Scope",
    };
}

using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Server.Web.Mvc.Hosting;

namespace Ixrovik.Server.Content;

/// <summary>
/// Promises the items a dispatched editor action's JSON body names on the request's prefetch
/// scope, at the coverage the action declares: the whole subtree, or the item alone for an action
/// marked <see cref="PrefetchForItselfAttribute"/>. The names are resolved by the first prefetch
/// the action runs as its person; what the action then read without a hold is reported.
/// </summary>
internal sealed class ContentPrefetchCoverageActionScope(ContentPrefetchReport report) : IMvcActionScope
{
    /// <summary>Only the first 64 KiB of a body are scanned for names.</summary>
    private const int MaxBodyBytes = 64 * 1024;

    private readonly ContentPrefetchReport _report = report;

    public async Task InvokeAsync(HttpContext context, Func<Task> action)
    {
        using (ContentPrefetchScope.Join(context.Request.Path.Value))
        {
            var scope = ContentPrefetchScope.Current;
            var (body, count) = await ReadBodyAsync(context.Request).ConfigureAwait(false);
            scope.Name(PersonReadPrefetch.NamesOfRequestBody(context.Request.Path.Value, body, count));
            if (MvcDispatchedAction.Declares<PrefetchForItselfAttribute>(context))
            {
                scope.NamedForItselfOnly();
            }

            var missesBefore = scope.Misses.Count;
            await action().ConfigureAwait(false);
            _report.Report(context, scope, missesBefore);
        }
    }

    /// <summary>
    /// The leading bytes of a JSON body, read from a buffered stream that is rewound for the
    /// action's own binding; no body for other content types.
    /// </summary>
    private static async Task<(byte[]? Body, int Count)> ReadBodyAsync(HttpRequest request)
    {
        if (!(request.ContentType ?? string.Empty).Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            return (null, 0);
        }

        request.EnableBuffering();
        request.Body.Position = 0;
        var buffer = new byte[MaxBodyBytes];
        var count = 0;
        int read;
        while (count < buffer.Length
            && (read = await request.Body.ReadAsync(buffer.AsMemory(count), request.HttpContext.RequestAborted).ConfigureAwait(false)) > 0)
        {
            count += read;
        }

        request.Body.Position = 0;
        return (buffer, count);
    }
}

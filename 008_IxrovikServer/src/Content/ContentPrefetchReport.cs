using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Ixrovik.Content.Contracts;
using Ixrovik.Server.Web.Mvc.Hosting;

namespace Ixrovik.Server.Content;

/// <summary>
/// Reports, per dispatched editor action, the reads its prefetch scope did not hold while the
/// action ran, under the action's name, so an action that warms too little is found by name.
/// </summary>
internal sealed class ContentPrefetchReport(ILogger<ContentPrefetchReport> logger)
{
    private readonly ILogger _logger = logger;

    /// <summary>
    /// Reports the misses recorded on <paramref name="scope"/> after the first
    /// <paramref name="missesBefore"/>; an action without misses is noted at debug level only.
    /// </summary>
    public void Report(HttpContext context, ContentPrefetchScope scope, int missesBefore)
    {
        var dispatched = MvcDispatchedAction.Of(context);
        var action = dispatched is null
            ? context.Request.Path.Value
            : dispatched.Controller.Name + "." + dispatched.Action.Name;
        var misses = scope.Misses.Skip(missesBefore).ToList();
        if (misses.Count == 0)
        {
            _logger.LogDebug(
                "[Prefetch] {Action}: no misses in '{Boundary}' ({Named} named, {Prefetches} prefetches, {Held} held).",
                action, scope.Boundary, scope.Named.Count, scope.Prefetches, scope.HeldCount);
            return;
        }

        _logger.LogWarning(
            "[Prefetch] {Action}: {Misses} read(s) in '{Boundary}' were not held ({Named} named, {Prefetches} prefetches, {Held} held); first: {First}.",
            action, misses.Count, scope.Boundary, scope.Named.Count, scope.Prefetches, scope.HeldCount, misses[0]);
    }
}

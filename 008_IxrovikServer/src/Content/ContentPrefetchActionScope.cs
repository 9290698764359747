using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Ixrovik.Content.Contracts;
using Ixrovik.Server.Web.Mvc.Hosting;

namespace Ixrovik.Server.Content;

/// <summary>
/// Runs each dispatched editor action inside a prefetch scope: the request's own where one is
/// open, otherwise one of the action's own named after its path.
/// </summary>
internal sealed class ContentPrefetchActionScope : IMvcActionScope
{
    public async Task InvokeAsync(HttpContext context, Func<Task> action)
    {
        using (ContentPrefetchScope.Join(context.Request.Path.Value))
        {
            await action().ConfigureAwait(false);
        }
    }
}

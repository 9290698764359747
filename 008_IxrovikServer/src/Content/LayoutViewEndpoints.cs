using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.Content;

// The read-only layout view ("Composition"): one POST route for signed-in editors. The walk
// itself runs through the store contracts as the signed-in person (StorePanelReads).
internal static class LayoutViewEndpoints
{
    public const string Path = "/ixrovik/content/layout";

    // The panel's single catalog entry.
    public const string CompositionName = "Composition (slots, components and placements)";

    public static void MapLayoutView(this WebApplication app)
    {
        app.MapPost(Path, (Func<HttpContext, Task<IResult>>)ReadAsync);
    }

    /// <summary>
    /// Shares the panel envelope, so the same auth, content-type and size refusals apply here.
    /// </summary>
    internal static async Task<IResult> ReadAsync(HttpContext context)
    {
        var (request, actor, refusal) = await StorePanelRoutes.ReadAsync(context).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }

        var stores = context.RequestServices.GetService<IContentStores>();
        var extensions = context.RequestServices.GetService<IContentExtensions>();

        return StorePanelRoutes.Answer(await StorePanelReads.LayoutAsync(
            stores,
            extensions,
            request,
            actor,
            context.RequestAborted,
            read => PersonReadRefusals.RunAsPersonAsync(context, stores, read)).ConfigureAwait(false));
    }
}

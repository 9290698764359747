/*
 * Handles authenticated POSTs that ask for render sources for up to 50 items of a store. The
 * checks run in a fixed order: 401 when not signed in, 415 for a non-JSON body, 400 for unparsable
 * or null JSON, and 413 above the item limit. Only then are the content services read from the
 * container. The request is passed to RenderSourceResolution either directly or through
 * PersonReadRefusals.RunAsPersonAsync, and the result is written as JSON.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Server.Content;
using Ixrovik.Users;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Server.Canvas;

internal static class RenderSourceEndpoints
{
    public const string Path = "/ixrovik/canvas/render-source";
    public static void MapRenderSource(this WebApplication app) => app.MapPost(Path, Task<IResult> (HttpContext context) => ReadAsync(context));
    internal static async Task<IResult> ReadAsync(HttpContext context)
    {
        if (!IsAuthenticated(context)) return Results.Unauthorized();
        if (!context.Request.HasJsonContentType()) return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        RenderSourceRequest? request;
        // Only a JsonException maps to 400, so any other failure while reading the body
        // propagates.
        try { request = await context.Request.ReadFromJsonAsync<RenderSourceRequest>(SerializerOptions, context.RequestAborted).ConfigureAwait(false); }
        catch (JsonException) { return Results.BadRequest(); }
        if (request is null) return Results.BadRequest();
        // A missing Items list counts as zero; 51 items gets a 413 whose body reports the limit of
        // 50.
        if ((request.Items?.Count ?? 0) > 50)
            return Results.Json(new { Ok = false, Error = "render-source-request-invalid", Limit = 50 },
                SerializerOptions, statusCode: StatusCodes.Status413PayloadTooLarge);
        var extensions = context.RequestServices.GetService<IContentExtensions>();
        var stores = context.RequestServices.GetService<IContentStores>();
        var loggers = context.RequestServices.GetService<ILoggerFactory>();
        var logger = loggers?.CreateLogger(typeof(RenderSourceEndpoints));
        var person = PersonReadActionScope.PersonOf(context);
        // With no content stores registered, resolution runs with a null route and outside the
        // person scope that RunAsPersonAsync provides.
        if (stores is null)
            return Answer(await RenderSourceResolution.ResolveAsync(null, extensions, request, person, logger, context.RequestAborted).ConfigureAwait(false));
        return await PersonReadRefusals.RunAsPersonAsync(context, stores, async () =>
            Answer(await RenderSourceResolution.ResolveAsync(
                PersonReadRoute.InScope(stores), extensions, request, person, logger, context.RequestAborted).ConfigureAwait(false)))
            .ConfigureAwait(false);
    }
    private static IResult Answer(RenderSourceAnswer answer) => Results.Json(answer, SerializerOptions);
    private static bool IsAuthenticated(HttpContext context) =>
        context.RequestServices.GetRequiredService<IUserContext>().IsAuthenticated || LoginEndpoints.HasRuntimeAuthCookie(context);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null members are left out of
    /// every response written here.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
internal sealed record RenderSourceItem(string ItemId, string Locale, bool Deleted, bool Outside = false);
internal sealed record RenderSourceRequest(string Store, IReadOnlyList<RenderSourceItem> Items);

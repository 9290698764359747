/*
 * Maps the rendered-marker POST endpoint and turns a JSON body of marker occurrences into a JSON
 * object holding an answers list. The handler checks authentication, JSON content type, body
 * parsing and marker count in that order, answering 401, 415, 400 or 413 before any resolution. It
 * then names the markers to any active prefetch scope. With no content store registry it resolves
 * with no source. Otherwise it resolves inside a person-scoped run against the in-scope person
 * read route.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Canvas;
using Ixrovik.Server.Content;
using Ixrovik.Users;

namespace Ixrovik.Server.Canvas;

/// <summary>
/// Phase 8.5.13: <c>POST /ixrovik/canvas/markers</c> resolves live rendered-marker occurrences
/// into small content attachments. In the rendering frame, HTMX carries the tenant cookie, so the
/// endpoint uses the person readability probe rather than editor rights.
/// </summary>
internal static class RenderedMarkerEndpoints
{
    public const string Path = "/ixrovik/canvas/markers";
    public const string TooManyMarkers = "rendered-marker-request-too-large";
    /// <summary>
    /// Web defaults read and write camelCase names; null members are left out of responses, so
    /// optional answer values that are null drop their property.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static void MapRenderedMarkers(this WebApplication app)
    {
        app.MapPost(Path, Task<IResult> (HttpContext context) => ResolveAsync(context));
    }

    internal static async Task<IResult> ResolveAsync(HttpContext context)
    {
        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }
        if (!context.Request.HasJsonContentType())
        {
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        }

        RenderedMarkerRequest? request;
        try
        {
            request = await context.Request.ReadFromJsonAsync<RenderedMarkerRequest>(
                SerializerOptions,
                context.RequestAborted).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Results.BadRequest();
        }
        if (request is null)
        {
            return Results.BadRequest();
        }
        // A null marker list counts as zero and passes; only an oversized list gets the 413 body
        // stating the limit.
        if ((request.Markers?.Count ?? 0) > RenderedMarkerResolution.MaxMarkers)
        {
            return Results.Json(
                new { error = TooManyMarkers, max = RenderedMarkerResolution.MaxMarkers },
                SerializerOptions,
                statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        var extensions = context.RequestServices.GetService<IContentExtensions>();
        var stores = context.RequestServices.GetService<IContentStores>();
        // Naming happens before the store check, so the prefetch scope sees the markers on both
        // resolution paths.
        ContentPrefetchScope.Current?.Name(RenderedMarkerResolution.NamesOf(extensions, request));

        if (stores is null)
        {
            return Answer(RenderedMarkerResolution.Resolve(null, extensions, request));
        }

        return await PersonReadRefusals.RunAsPersonAsync(context, stores, async () =>
        {
            var source = PersonReadRoute.InScope(stores);
            // A missing logger factory passes a null logger to resolution.
            var logger = context.RequestServices.GetService<ILoggerFactory>()
                ?.CreateLogger("Ixrovik.Server.Canvas.RenderedMarkers");
            var answers = await RenderedMarkerResolution.ResolveAsync(
                source,
                extensions,
                request,
                context.RequestAborted,
                logger).ConfigureAwait(false);
            return Answer(answers);
        }).ConfigureAwait(false);
    }

    private static IResult Answer(IReadOnlyList<RenderedMarkerAnswer> answers) =>
        Results.Json(new { answers }, SerializerOptions);

    private static bool IsAuthenticated(HttpContext context)
    {
        // Either an authenticated user context or a runtime auth cookie is enough; the cookie
        // covers the rendering frame.
        return context.RequestServices.GetRequiredService<IUserContext>().IsAuthenticated
            || LoginEndpoints.HasRuntimeAuthCookie(context);
    }
}

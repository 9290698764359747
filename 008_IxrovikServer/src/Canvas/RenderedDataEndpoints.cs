using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Server.Content;
using Ixrovik.Users;

namespace Ixrovik.Server.Canvas;

/// <summary>
/// Đọc dữ liệu đã render cho các liên kết live-data của canvas
/// (<c>POST /ixrovik/canvas/live-data</c>).
/// <para>
/// Chỉ cho người đã đăng nhập (hoặc có cookie xác thực thời gian chạy); request quá lớn
/// bị từ chối với 413. Khi host có kho nội dung, việc đọc chạy dưới danh nghĩa người gọi.
/// </para>
/// </summary>
internal static class RenderedDataEndpoints
{
    public const string Path = "/ixrovik/canvas/live-data";

    /// <summary>
    /// Mã lỗi khi request vượt giới hạn số cấp hoặc số mục.
    /// </summary>
    public const string TooLarge = "rendered-data-request-too-large";

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static void MapRenderedData(this WebApplication app)
        => app.MapPost(Path, (Func<HttpContext, Task<IResult>>)ReadAsync);

    internal static async Task<IResult> ReadAsync(HttpContext context)
    {
        // Authentication is checked before content type, so an anonymous caller always gets 401
        // whatever it sends.
        if (!IsAuthenticated(context))
        {
            return Results.Unauthorized();
        }

        if (!context.Request.HasJsonContentType())
        {
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        }

        RenderedDataRequest request;
        try
        {
            // A body of JSON null deserializes to null, not to an exception, hence the separate
            // check below.
            request = await context.Request.ReadFromJsonAsync<RenderedDataRequest>(
                    SerializerOptions, context.RequestAborted)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Results.BadRequest();
        }

        if (request is null)
        {
            return Results.BadRequest();
        }

        // The limits sent back here are written by hand and must be kept in step with the checks
        // inside IsTooLarge.
        if (RenderedDataResolution.IsTooLarge(request))
        {
            return Results.Json(
                new
                {
                    error = TooLarge,
                    maxLevels = 50,
                    maxItems = 100,
                    maxTotalItems = 500,
                },
                SerializerOptions,
                statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        var extensions = context.RequestServices.GetService<IContentExtensions>();
        var stores = context.RequestServices.GetService<IContentStores>();
        var person = PersonReadActionScope.PersonOf(context);
        // Without content stores the resolution runs with no store and no per-person scope.
        if (stores is null)
        {
            return Answer(await RenderedDataResolution.ResolveAsync(
                null, extensions, request, person, context.RequestAborted).ConfigureAwait(false));
        }
        // With stores, the read runs as the calling person, so results are limited to what that
        // person can read.
        return await PersonReadRefusals.RunAsPersonAsync(context, stores,
            async () => Answer(await RenderedDataResolution.ResolveAsync(
                PersonReadRoute.InScope(stores), extensions, request, person, context.RequestAborted)
                .ConfigureAwait(false))).ConfigureAwait(false);
    }

    private static IResult Answer(IReadOnlyList<RenderedDataItemAnswer> answers)
        => Results.Json(new { items = answers }, SerializerOptions);

    /// <summary>
    /// Đã đăng nhập theo ngữ cảnh người dùng, hoặc mang cookie xác thực thời gian chạy.
    /// </summary>
    private static bool IsAuthenticated(HttpContext context)
        => context.RequestServices.GetRequiredService<IUserContext>().IsAuthenticated
           || LoginEndpoints.HasRuntimeAuthCookie(context);
}

using System.IO;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Ixrovik.PersonPreview;
using Ixrovik.Server.Security;
using Ixrovik.Users;

namespace Ixrovik.Server.Preview;

/// <summary>
/// The two surfaces of per-person preview.<br/>
/// The HEAD boundary reads the frame's own address bar and serves the generated frame document — it is the same
/// address, so it never hands a cookie to a second host, and its redemption answer is read by that frame
/// document's loader rather than by a page fetch. The ticket-free frame paths run at the <b>front</b>, so a
/// version that is not configured falls through to nothing and answers nothing.<br/>
/// The editor boundary mints the redeemable code for the signed-in person and reads its outcome. It is reachable
/// only with a verified person; every answer here is for that person’s own preview session, and the request is
/// proven with the header half of the host's anti-forgery token — a request naming someone else's session gets
/// no more from carrying it.
/// </summary>
internal static class PreviewEndpoints
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The editor body holds a URL and a session id, so 16 KiB leaves room for long URLs. The
    /// redemption body holds one code, so 4 KiB.
    /// </summary>
    private const int MaxEditorBodyBytes = 16 * 1024;
    private const int MaxRedemptionBodyBytes = 4 * 1024;

    /// <summary>The preview HEAD boundary, mounted at the HEAD edge.</summary>
    public static WebApplication UseIxrovikPreviewHeadRoutes(this WebApplication app)
    {
        // With no ticket service registered, nothing is mounted and these paths fall through to
        // whatever follows.
        if (app.Services.GetService<PreviewTicketService>() is null)
        {
            return app;
        }

        app.Use(async (context, next) =>
        {
            // Only the self-authenticating frame paths are taken here. Every other request
            // continues down the pipeline untouched.
            if (!PreviewPaths.IsSelfAuthenticatingPath(context.Request.Path))
            {
                await next().ConfigureAwait(false);
                return;
            }

            // A matched path is answered here and never reaches next(), so later middleware
            // (including sign-in) does not see it.
            await HandleHeadRouteAsync(context).ConfigureAwait(false);
        });
        return app;
    }

    /// <summary>The preview editor boundary, mounted with the editor routes.</summary>
    public static WebApplication UseIxrovikPreviewEditorRoutes(this WebApplication app)
    {
        // Same rule as the HEAD boundary: no service, no editor routes.
        if (app.Services.GetService<PreviewTicketService>() is null)
        {
            return app;
        }

        // The session-end hook is attached only once the host has started, when the service can be
        // resolved from the root provider.
        app.Lifetime.ApplicationStarted.Register(
            () => app.Services.GetService<PreviewTicketService>()?.AttachSessionEnd());

        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/ixrovik/preview", StringComparison.OrdinalIgnoreCase))
            {
                await next().ConfigureAwait(false);
                return;
            }

            // Everything under the prefix is answered here, including unknown paths (404), so
            // nothing else can serve a route beneath it.
            await HandleEditorRouteAsync(context).ConfigureAwait(false);
        });
        return app;
    }

    internal static async Task HandleHeadRouteAsync(HttpContext context)
    {
        // No ticket creates no identity.
        context.User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity());
        // The frame paths carry no sign-in of their own, so any cookie principal is discarded and
        // the ambient user is anonymous for everything the gateway or redemption does below.
        using var _ = AmbientUserContext.Enter(AmbientUser.Anonymous(RuntimeAuthenticationPipeline.AnonymousUserName));

        PreviewResponses.NoStore(context.Response);
        // rest is the path after the prefix. Only its first segment is compared, so
        // "/ixrovik/preview/ticket/x" also goes to redemption.
        context.Request.Path.StartsWithSegments("/ixrovik/preview", StringComparison.OrdinalIgnoreCase, out var rest);
        if (string.Equals(FirstSegment(rest), "ticket", StringComparison.OrdinalIgnoreCase))
        {
            await RedeemAsync(context).ConfigureAwait(false); return;
        }

        await PreviewGateway.ServeAsync(context).ConfigureAwait(false);
    }

    private static async Task RedeemAsync(HttpContext context)
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.Headers.Allow = "POST";
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status405MethodNotAllowed, "preview-method-not-read",
                "The redemption takes a POST.").ConfigureAwait(false);
            return;
        }

        var service = context.RequestServices.GetRequiredService<PreviewTicketService>();
        // A malformed, oversized or non-string body gives a null code. The service is still called
        // and decides the refusal.
        var code = await ReadStringPropertyAsync(context, "code", MaxRedemptionBodyBytes).ConfigureAwait(false);
        var headers = context.Request.Headers;
        var result = await service.RedeemAsync(
            code,
            name => headers.TryGetValue(name, out var value) ? value.ToString() : null,
            context.Connection.RemoteIpAddress?.ToString(),
            context.RequestAborted).ConfigureAwait(false);

        if (result.Refusal is { } refusal)
        {
            await PreviewResponses.ErrorAsync(context, refusal.Status, refusal.Code, refusal.Message)
                .ConfigureAwait(false);
            return;
        }

        await PreviewResponses.JsonAsync(context, StatusCodes.Status200OK, new Ixrovik.Preview.Protocol.Redemption.PreviewTicketAnswer
        {
            Ticket = result.Ticket,
            TicketId = result.TicketId?.ToString("D"),
            ExpiresIn = result.ExpiresIn,
        }).ConfigureAwait(false);
    }

    internal static async Task HandleEditorRouteAsync(HttpContext context)
    {
        PreviewResponses.NoStore(context.Response);
        context.Request.Path.StartsWithSegments("/ixrovik/preview", StringComparison.OrdinalIgnoreCase, out var rest);
        // Empty entries are dropped, so "/code/" and "//code" both count as the single segment
        // "code".
        var segments = (rest.Value ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 1 && string.Equals(segments[0], "code", StringComparison.OrdinalIgnoreCase))
        {
            await MintAsync(context).ConfigureAwait(false);
            return;
        }

        if (segments.Length == 2 && string.Equals(segments[0], "outcome", StringComparison.OrdinalIgnoreCase))
        {
            await OutcomeAsync(context, segments[1]).ConfigureAwait(false);
            return;
        }

        await PreviewResponses.ErrorAsync(
            context, StatusCodes.Status404NotFound, "preview-route-not-found",
            "No per-person preview route has this path.").ConfigureAwait(false);
    }

    private static async Task MintAsync(HttpContext context)
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.Headers.Allow = "POST";
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status405MethodNotAllowed, "preview-method-not-allowed",
                "A preview code is minted by a POST.").ConfigureAwait(false);
            return;
        }

        // The person is checked before the proof, so an unsigned request gets 401 rather than 403.
        if (!TryPerson(context.User, out var person))
        {
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status401Unauthorized, "preview-person-required",
                "A preview code is minted only for a signed-in person.").ConfigureAwait(false);
            return;
        }

        // The proof covers both the fetch markers and the anti-forgery header token; either
        // failing gives the same 403.
        if (!HasSameOriginProof(context))
        {
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status403Forbidden, "preview-request-proof",
                "Missing or invalid same-origin request proof.").ConfigureAwait(false);
            return;
        }

        MintBody? body;
        try
        {
            body = await ReadJsonAsync<MintBody>(context, MaxEditorBodyBytes).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            // Malformed JSON and an oversized body get the same 400 as a body with no frame URL.
            body = null;
        }

        if (body is null || string.IsNullOrWhiteSpace(body.FrameUrl))
        {
            await PreviewResponses.ErrorAsync(context, StatusCodes.Status400BadRequest, "preview-frame-url-required",
                "The request names no frame URL.").ConfigureAwait(false);
            return;
        }

        // An unparsable id or Guid.Empty both mean no session; "00000000-…" is never passed on as
        // a session.
        var ixrovikSession = Guid.TryParse(body.IxrovikSession, out var parsed) && parsed != Guid.Empty
            ? (Guid?)parsed
            : null;

        var service = context.RequestServices.GetRequiredService<PreviewTicketService>();
        var result = await service.MintAsync(new PreviewMintRequest(
            person,
            body.FrameUrl,
            context.Request.Host.Value ?? string.Empty,
            ixrovikSession,
            await LoginRemainingAsync(context).ConfigureAwait(false),
            name => context.Request.Cookies[name]), context.RequestAborted).ConfigureAwait(false);

        if (result.Refusal is { } refusal)
        {
            await PreviewResponses.ErrorAsync(context, refusal.Status, refusal.Code, refusal.Message)
                .ConfigureAwait(false);
            return;
        }

        // No refusal and no code means the preview was not offered. This is still a 200, carrying
        // the reason in outcome instead of a code.
        if (result.Code is null)
        {
            await PreviewResponses.JsonAsync(context, StatusCodes.Status200OK, new
            {
                code = (string?)null,
                outcome = result.NotOffered,
                hostName = result.HostName,
            }).ConfigureAwait(false);
            return;
        }

        await PreviewResponses.JsonAsync(context, StatusCodes.Status200OK, new
        {
            code = result.Code,
            codeId = result.CodeId,
            expiresIn = result.ExpiresIn,
            hostName = result.HostName,
            mode = "ixrovik_preview",
        }).ConfigureAwait(false);
    }

    private static async Task OutcomeAsync(HttpContext context, string codeIdSegment)
    {
        if (!HttpMethods.IsGet(context.Request.Method))
        {
            context.Response.Headers.Allow = "GET";
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status405MethodNotAllowed, "preview-method-not-allowed",
                "The outcome is read with a GET.").ConfigureAwait(false);
            return;
        }

        if (!TryPerson(context.User, out var person))
        {
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status401Unauthorized, "preview-person-required",
                "The outcome of a preview code is read only by its person.").ConfigureAwait(false);
            return;
        }

        // An outcome carries nothing to ask of anyone, but it narrows a page's own history, so a bare navigation —
        // which carries no request header of its own — does not answer for it.
        if (!IsSameOriginFetch(context.Request))
        {
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status403Forbidden, "preview-request-proof",
                "Missing or invalid same-origin request proof.").ConfigureAwait(false);
            return;
        }

        var service = context.RequestServices.GetRequiredService<PreviewTicketService>();
        // A segment that is not a Guid gets the same 404 as an unknown id, so the answer shape
        // reveals nothing about the id format.
        var view = Guid.TryParse(codeIdSegment, out var codeId)
            ? await service.OutcomeAsync(codeId, person.SubjectId, context.RequestAborted).ConfigureAwait(false)
            : null;

        // One answer for every miss — unknown, someone else's, a workspace's other person's — so the outcome is
        // not somewhere to ask whose code something was.
        if (view is null)
        {
            await PreviewResponses.ErrorAsync(
                context, StatusCodes.Status404NotFound, "preview-outcome-not-found",
                "No preview code of yours has this id.").ConfigureAwait(false);
            return;
        }

        await PreviewResponses.JsonAsync(context, StatusCodes.Status200OK, view).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a verified person off the ambient principal.<br/>
    /// An unauthenticated principal, or one without a subject id, security stamp and name, is refused.
    /// </summary>
    internal static bool TryPerson(System.Security.Claims.ClaimsPrincipal? principal, out PreviewPerson person)
    {
        person = null!;
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return false;
        }

        // Both ids must parse as Guids. A missing claim yields null, which fails TryParse.
        if (!Guid.TryParse(principal.FindFirstValue("ixrovik:subject_id"), out var subjectId) ||
            !Guid.TryParse(principal.FindFirstValue("ixrovik:security_stamp"), out var securityStamp))
        {
            return false;
        }

        // A principal whose name is empty or whitespace is refused even when both ids parse.
        var displayName = principal.Identity.Name;
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return false;
        }

        person = new PreviewPerson(subjectId, displayName, securityStamp);
        return true;
    }

    /// <summary>
    /// Proves a declared editor request.<br/>
    /// The custom header (the cross-origin simple-request trigger, which also forces preflight from any hostile page)
    /// <b>and</b> a genuine same-origin <c>fetch</c> marker from this host, plus the header half of the
    /// ambient anti-forgery token. The token half never proves same-origin authority on its own.
    /// </summary>
    internal static bool HasSameOriginProof(HttpContext context)
    {
        if (!IsSameOriginFetch(context.Request))
        {
            return false;
        }

        try
        {
            RuntimeCsrf.ValidateHeaderToken(context);
            return true;
        }
        catch (System.Web.Helpers.HttpAntiForgeryException)
        {
            return false;
        }
    }

    /// <summary>
    /// The browser-asserted same-origin protection model for fetch/XHR preview requests: X-Ixrovik-Request: fetch,
    /// a Sec-Fetch-Site that is absent or same-origin, and an Origin that is absent or this host's scheme and host.
    /// </summary>
    private static bool IsSameOriginFetch(HttpRequest request)
    {
        if (!string.Equals(request.Headers["X-Ixrovik-Request"], "fetch",
                StringComparison.Ordinal))
        {
            return false;
        }

        // An absent Sec-Fetch-Site is accepted. Only a present value other than same-origin
        // refuses.
        var site = request.Headers["Sec-Fetch-Site"].ToString();
        if (site.Length > 0 && !string.Equals(site, "same-origin", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var origin = request.Headers.Origin.ToString();
        return origin.Length == 0 ||
            string.Equals(origin, request.Scheme + "://" + request.Host.Value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Time left on the editor's own sign-in, so a ticket does not outlive the principal it was stamped with.
    /// </summary>
    private static async Task<TimeSpan?> LoginRemainingAsync(HttpContext context)
    {
        try
        {
            // The result already computed by authentication middleware is reused. Only when none
            // is stored is the scheme run again.
            var result = context.Features.Get<IAuthenticateResultFeature>()?.AuthenticateResult
                ?? await context.AuthenticateAsync().ConfigureAwait(false);
            // When the sign-in has already expired, this is negative (for example, expired 30 s
            // ago gives −30 s). It is passed on as is.
            return result?.Properties?.ExpiresUtc is { } expires
                ? expires - DateTimeOffset.UtcNow
                : null;
        }
        catch (InvalidOperationException)
        {
            // No default authentication scheme raises this. A missing expiry is then reported as
            // null, meaning unknown.
            return null;
        }
    }

    private static string FirstSegment(PathString rest)
    {
        var trimmed = (rest.Value ?? string.Empty).TrimStart('/');
        var slash = trimmed.IndexOf('/');
        return slash < 0 ? trimmed : trimmed[..slash];
    }

    /// <summary>Reads one string property off a small JSON object, without binding anything else the body holds.</summary>
    private static async Task<string?> ReadStringPropertyAsync(HttpContext context, string name, int maxBytes)
    {
        try
        {
            // The document is disposed after one string is copied out, because JsonDocument rents
            // pooled buffers.
            using var document = await ReadJsonAsync<JsonDocument>(context, maxBytes).ConfigureAwait(false);
            if (document is not null && document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }

            return null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            return null;
        }
    }

    private static async Task<T?> ReadJsonAsync<T>(HttpContext context, int maxBytes)
    {
        // An over-limit body becomes an InvalidDataException, which callers catch alongside
        // JsonException.
        var bytes = await PreviewResponses.ReadBodyAsync(context.Request, maxBytes, context.RequestAborted)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("The request body is too large.");
        // An empty body yields default, so MintBody is null and the caller answers 400.
        return bytes.Length == 0 ? default : JsonSerializer.Deserialize<T>(bytes, Json);
    }

    private sealed class MintBody
    {
        public string? FrameUrl { get; set; }

        public string? IxrovikSession { get; set; }
    }
}

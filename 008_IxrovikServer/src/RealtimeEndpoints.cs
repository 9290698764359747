/*
 * Maps the realtime endpoints: a WebSocket socket route, a server-sent-events stream, a status
 * poll and an HTTP send route. It also provides a middleware that logs handshakes on the socket
 * and stream routes. Both handshake handlers run their checks in order: transport and
 * request-shape checks, then CSRF evaluation, then the connection gate keyed by the sessionId
 * query value, and only then write the browser identity cookie and serve the connection. When a
 * handler turns a request away, it stores the reason in HttpContext.Items so the logging
 * middleware wrapped around it can report which check refused.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Ixrovik.Licensing;
using Ixrovik.Operations;
using Ixrovik.Realtime;
using Ixrovik.Security;
using Ixrovik.Server;
using Ixrovik.Server.Security;
using Ixrovik.Users;

namespace Ixrovik.Server;

internal static class RealtimeEndpoints
{
    /// <summary>
    /// Both verbs route to the same handler because a WebSocket opens with GET over HTTP/1.1 but
    /// with an extended CONNECT request over HTTP/2; the handshake log also counts CONNECT as an
    /// upgrade.
    /// </summary>
    internal static readonly string[] SocketHandshakeMethods =
    [
        HttpMethods.Get,
        HttpMethods.Connect,
    ];

    // The handshake diagnostic rides to the log line through items, so the log names which
    // check turned the request away.
    private const string RefusalItem = "Ixrovik.Realtime.Refusal";

    // GET and CONNECT alike run the same CSRF/session handshake.
    public static IEndpointRouteBuilder MapIxrovikRealtime(this IEndpointRouteBuilder endpoints)
    {
        // The socket and stream paths are repeated literally in UseRealtimeHandshakeLog, so
        // renaming either route here without changing it there silently stops its handshake
        // logging.
        endpoints.MapMethods("/ixrovik/socket", SocketHandshakeMethods, HandleSocketAsync);
        endpoints.MapGet("/ixrovik/realtime/stream", HandleStreamAsync);
        endpoints.MapGet("/ixrovik/realtime/status", HandleStatus);
        endpoints.MapPost("/ixrovik/realtime/send", HandleSendAsync);
        return endpoints;
    }

    private static async Task HandleSocketAsync(
        HttpContext context,
        RealtimeConnectionGate connectionGate,
        IxrovikSettings settings,
        EditSessions sessions)
    {
        // A plain request to the socket path gets a bare 400 with no body, before the transport
        // switch or CSRF are consulted.
        if (!context.WebSockets.IsWebSocketRequest)
        {
            NoteRefusal(context, "not a WebSocket handshake");
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        // A disabled WebSocket transport answers 400, while a disabled SSE transport answers 404.
        if (!settings.EnableWebSocketTransport())
        {
            NoteRefusal(context, "WebSocket transport disabled");
            await WriteTextErrorAsync(context, StatusCodes.Status400BadRequest, "WebSocket transport disabled");
            return;
        }

        // ApplyCsrf runs before Allowed is checked, so any cookies the CSRF policy issues are
        // written on refusals as well.
        var csrf = RealtimeCsrfPolicy.Evaluate(context.FactsOf());
        ApplyCsrf(context, csrf);
        if (!csrf.Allowed)
        {
            NoteRefusal(context, "csrf: " + csrf.Error);
            await WriteTextErrorAsync(context, csrf.StatusCode, csrf.Error);
            return;
        }

        var connectionRequest = CreateConnectionRequest(context);
        // A missing or malformed sessionId reaches the gate as Guid.Empty; deciding what that
        // means is left to the gate.
        var gate = await connectionGate.OpenAsync(ParseSessionId(context), connectionRequest);
        if (gate.Error != null)
        {
            // The logged reason falls back to the numeric status when the gate gives no
            // description, for example "gate: 403".
            NoteRefusal(context, "gate: " + (gate.Error.Description ?? gate.Error.StatusCode.ToString(CultureInfo.InvariantCulture)));
            await WriteGateErrorAsync(context, gate.Error);
            return;
        }

        // The cookie has to be appended before AcceptWebSocketAsync, because accepting sends the
        // upgrade response and later header changes cannot reach the client.
        ApplyCookie(context, gate.BrowserIdentityCookie);

        if (gate.Revoked)
        {
            // Revoked session: accept the WebSocket upgrade, then close it reporting the revocation.
            context.Response.Headers["X-Ixrovik-Session-Revoked"] = "true";
            // The revocation header is set before accepting so that it travels on the upgrade
            // response itself.
            using var revokedSocket = await context.WebSockets.AcceptWebSocketAsync();
            await Websockets.CloseSessionRevokedAsync(revokedSocket, "session-revoked-ownership");
            return;
        }

        // The using disposes the socket once HandleWebSocket returns, whether the socket closed
        // normally or threw.
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await Websockets.HandleWebSocket(socket, gate.Session, sessions, settings.IsolateSessions());
    }

    private static async Task HandleStreamAsync(
        HttpContext context,
        RealtimeConnectionGate connectionGate,
        RealtimeSseStream stream,
        IxrovikSettings settings)
    {
        if (!settings.EnableSseFallbackTransport())
        {
            NoteRefusal(context, "SSE transport disabled");
            await WriteTextErrorAsync(context, StatusCodes.Status404NotFound, "SSE transport disabled");
            return;
        }

        var csrf = RealtimeCsrfPolicy.Evaluate(context.FactsOf());
        ApplyCsrf(context, csrf);
        if (!csrf.Allowed)
        {
            NoteRefusal(context, "csrf: " + csrf.Error);
            await WriteTextErrorAsync(context, csrf.StatusCode, csrf.Error);
            return;
        }

        // The session id is parsed once and handed to both the gate and the stream, so both see
        // the same value.
        var sessionId = ParseSessionId(context);
        var connectionRequest = CreateConnectionRequest(context);
        var gateResult = await connectionGate.OpenAsync(sessionId, connectionRequest);
        if (gateResult.Error != null)
        {
            NoteRefusal(context, "gate: " + (gateResult.Error.Description ?? gateResult.Error.StatusCode.ToString(CultureInfo.InvariantCulture)));
            await WriteGateErrorAsync(context, gateResult.Error);
            return;
        }

        ApplyCookie(context, gateResult.BrowserIdentityCookie);
        // Status, content type and headers must all be set before the first event is written,
        // because that write starts the response. X-Accel-Buffering: no asks an nginx reverse
        // proxy not to buffer the stream.
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache, no-store";
        context.Response.Headers["X-Accel-Buffering"] = "no";
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        // Each chunk is written and then flushed immediately, so events reach the client without
        // waiting for a buffer to fill. The writes use RequestAborted, so a client disconnect
        // cancels them.
        await stream.RunAsync(
            sessionId,
            gateResult,
            async (bytes, cancellationToken) =>
            {
                await context.Response.Body.WriteAsync(bytes, cancellationToken);
                await context.Response.Body.FlushAsync(cancellationToken);
            },
            context.RequestAborted,
            isolateSessions: settings.IsolateSessions());
    }

    private static void NoteRefusal(HttpContext context, string reason)
    {
        // A later call overwrites an earlier reason, so only the last refusal noted for a request
        // is logged.
        context.Items[RefusalItem] = reason;
    }

    // One line per handshake request on the socket and stream routes: the route path, the method,
    // the HTTP protocol, whether an upgrade was requested, whether a session id arrived, the origin,
    // the status the pipeline finished with and, if noted, why the request was refused.
    public static IApplicationBuilder UseRealtimeHandshakeLog(this IApplicationBuilder app)
    {
        // The logger is created once, when the pipeline is built, not on each request.
        var logger = app.ApplicationServices
            .GetRequiredService<ILoggerFactory>()
            .CreateLogger("Ixrovik.Realtime.Handshake");

        return app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            // Path matching ignores case, and every other path passes straight through without
            // logging.
            var routeKnown =
                path.Equals("/ixrovik/socket", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/ixrovik/realtime/stream", StringComparison.OrdinalIgnoreCase);
            if (!routeKnown)
            {
                await next(context);
                return;
            }

            // The flag and Interlocked.Exchange ensure Log runs at most once per request, even
            // though both OnStarting and finally call it.
            var logged = 0;
            void Log()
            {
                if (Interlocked.Exchange(ref logged, 1) != 0)
                {
                    return;
                }

                var request = context.Request;
                // The request counts as an upgrade when it is a CONNECT request or carries an
                // Upgrade header of "websocket", compared case-insensitively.
                var upgrade = HttpMethods.IsConnect(request.Method)
                    || request.Headers.Upgrade.Any(value =>
                        string.Equals(value, "websocket", StringComparison.OrdinalIgnoreCase));
                // When a reason was noted, it is appended as " refused: <reason>"; otherwise
                // nothing is appended.
                var refused = context.Items.TryGetValue(RefusalItem, out var refusal);
                logger.LogInformation(
                    "realtime-handshake {Path} method={Method} protocol={Protocol} websocket={Handshake} session={HasSession} origin={Origin} -> {Status}{Refusal}",
                    path.Value,
                    request.Method,
                    request.Protocol,
                    upgrade,
                    ParseSessionId(context) != Guid.Empty,
                    request.Headers.Origin.FirstOrDefault() ?? "(none)",
                    context.Response.StatusCode,
                    refused ? " refused: " + refusal : string.Empty);
            }

            // OnStarting logs as headers go out, which for a socket or a stream is long before
            // next returns; the finally block covers requests whose response had not started when
            // next returned or threw.
            context.Response.OnStarting(() =>
            {
                Log();
                return Task.CompletedTask;
            });
            try
            {
                await next(context);
            }
            finally
            {
                Log();
            }
        });
    }

    /// <summary>
    /// Checks run in order: CSRF, then authentication (401), then a required sessionId (400), then
    /// the license seat check.
    /// </summary>
    private static IResult HandleStatus(HttpContext context, EditSessions sessions, LicenseService licenseService)
    {
        var csrf = RealtimeCsrfPolicy.Evaluate(context.FactsOf());
        ApplyCsrf(context, csrf);
        if (!csrf.Allowed)
        {
            return Results.Text(csrf.Error, "text/plain; charset=utf-8", statusCode: csrf.StatusCode);
        }

        if (!IsAuthorized(context))
        {
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        }

        var sessionId = ParseSessionId(context);
        if (sessionId == Guid.Empty)
        {
            return Results.Text("sessionId is required", "text/plain; charset=utf-8", statusCode: StatusCodes.Status400BadRequest);
        }

        var session = sessions.GetSessionIfExists(sessionId);
        // A session that does not exist counts as not revoked, so sessionAllowed stays true for
        // unknown ids.
        var revoked = session is { IsRevoked: true };
        // Stays true when there is no license or the license sets no MaxConcurrentUsers limit.
        var licensePermitted = true;
        var license = licenseService.GetLicense();
        if (license?.MaxConcurrentUsers is not null)
        {
            User? admittingUser;
            try
            {
                admittingUser = sessions.GetUser();
            }
            catch (PreviewReviewEndedException)
            {
                // The review this client is polling for is gone, so its poll answers 410.
                context.Response.Headers["X-Ixrovik-Review-Ended"] = "true";
                return Results.Text(
                    "This review no longer exists: it was removed, or your invitation to it was withdrawn. Ask the person who invited you for a new link.",
                    "text/plain; charset=utf-8",
                    statusCode: StatusCodes.Status410Gone);
            }

            // A user who already holds an active connection does not take a new seat. For anyone
            // else, with a limit of 5 and 5 seats in use, 5 < 5 is false, so licensePermitted
            // becomes false.
            if (admittingUser is null || !sessions.UserHasActiveConnection(admittingUser.Name))
            {
                licensePermitted = sessions.GetActiveLicenseUserCount() < license.MaxConcurrentUsers.Value;
            }
        }

        // openInBrowser is always true in this response.
        return Results.Json(new
        {
            licensePermitted,
            sessionAllowed = !revoked,
            openInBrowser = true,
        });
    }

    /// <summary>
    /// Unlike the handshake routes, sending checks no transport setting and validates through the
    /// gate's synchronous ValidateSend instead of OpenAsync.
    /// </summary>
    private static async Task<IResult> HandleSendAsync(
        HttpContext context,
        RealtimeConnectionGate connectionGate,
        EditSessions sessions,
        IxrovikSettings settings)
    {
        var csrf = RealtimeCsrfPolicy.Evaluate(context.FactsOf());
        ApplyCsrf(context, csrf);
        if (!csrf.Allowed)
        {
            return Results.Text(csrf.Error, "text/plain; charset=utf-8", statusCode: csrf.StatusCode);
        }

        var gate = connectionGate.ValidateSend(ParseSessionId(context), CreateConnectionRequest(context));
        if (gate.Error != null)
        {
            return GateErrorResult(context, gate.Error);
        }

        ApplyCookie(context, gate.BrowserIdentityCookie);

        string body;
        // The body is read as UTF-8 with byte-order-mark detection off; leaveOpen keeps the
        // request stream usable after the reader is disposed.
        using (var reader = new StreamReader(context.Request.Body, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true))
        {
            body = await reader.ReadToEndAsync(context.RequestAborted);
        }

        // Bodies that are blank or whose first non-whitespace character is not "{" are rejected
        // before deserialisation, so "  [1]" or "42" gets a 400 without reaching Json.NET.
        if (string.IsNullOrWhiteSpace(body) ||
            !body.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            return Results.Text("Invalid message body", "text/plain; charset=utf-8", statusCode: StatusCodes.Status400BadRequest);
        }

        var contractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy(),
        };

        ClientMessage? message;
        try
        {
            // DateTimeZoneHandling.Utc makes Json.NET convert any dates it parses to UTC.
            message = JsonConvert.DeserializeObject<ClientMessage>(body, new JsonSerializerSettings
            {
                ContractResolver = contractResolver,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            });
        }
        catch (JsonException)
        {
            // Malformed JSON returns the same 400 text as the prefilter, so a client cannot tell
            // which check failed.
            return Results.Text("Invalid message body", "text/plain; charset=utf-8", statusCode: StatusCodes.Status400BadRequest);
        }

        if (message == null || string.IsNullOrEmpty(message.Type))
        {
            return Results.Text("Message type is required", "text/plain; charset=utf-8", statusCode: StatusCodes.Status400BadRequest);
        }

        // The session is touched before the message is dispatched, whatever the dispatch later
        // does.
        sessions.TouchConnectedSession(gate.Session);
        await Websockets.HandleInboundClientMessageAsync(gate.Session, message, sessions, settings.IsolateSessions());
        return Results.StatusCode(StatusCodes.Status200OK);
    }

    /// <summary>
    /// IsAuthorized is passed as a delegate, so the user context is queried only if and when the
    /// gate calls it.
    /// </summary>
    private static RealtimeConnectionRequest CreateConnectionRequest(HttpContext context)
        => new()
        {
            IsAuthorized = () => IsAuthorized(context),
            Csrf = context.FactsOf(),
            BrowserIdentity = BrowserIdentityCookie.ResolveFacts(
                context.Request.Cookies["_phx"],
                context.Request.Cookies["_phx_bypass"],
                context.Request.IsHttps),
        };

    /// <summary>
    /// Applied to allowed and refused results alike, which is why every caller runs it before
    /// checking Allowed.
    /// </summary>
    private static void ApplyCsrf(HttpContext context, CsrfPolicyResult csrf)
    {
        context.StateCookieName(csrf.CookieNames);
        ApplyCookies(context, csrf.Cookies);
    }

    private static Guid ParseSessionId(HttpContext context)
        => ParseSessionId(context.Request.Query["sessionId"].FirstOrDefault());

    /// <summary>
    /// Null, empty or unparseable text such as "abc" yields Guid.Empty instead of throwing.
    /// </summary>
    internal static Guid ParseSessionId(string? value)
        => Guid.TryParse(value, out var sessionId) ? sessionId : Guid.Empty;

    /// <summary>
    /// GetRequiredService throws if no IUserContext is registered in the request's service scope.
    /// </summary>
    internal static bool IsAuthorized(HttpContext context)
        => context.RequestServices.GetRequiredService<IUserContext>().IsAuthenticated;

    /// <summary>
    /// An error without a description becomes a bare status code; otherwise its description is sent
    /// as plain text with that status.
    /// </summary>
    private static IResult GateErrorResult(HttpContext context, RealtimeGateError error)
    {
        if (error.SessionRevoked)
        {
            context.Response.Headers["X-Ixrovik-Session-Revoked"] = "true";
        }

        return string.IsNullOrEmpty(error.Description)
            ? Results.StatusCode(error.StatusCode)
            : Results.Text(error.Description, "text/plain; charset=utf-8", statusCode: error.StatusCode);
    }

    private static async Task WriteGateErrorAsync(HttpContext context, RealtimeGateError error)
        => await GateErrorResult(context, error).ExecuteAsync(context);

    private static async Task WriteTextErrorAsync(HttpContext context, int status, string text)
        => await Results.Text(text, "text/plain; charset=utf-8", statusCode: status).ExecuteAsync(context);

    private static void ApplyCookies(HttpContext context, IEnumerable<IxrovikCookieInstruction>? cookies)
    {
        // A null cookie list is treated as empty.
        foreach (var cookie in cookies ?? [])
        {
            ApplyCookie(context, cookie);
        }
    }

    /// <summary>
    /// A null instruction writes nothing. Only Lax and Strict are mapped; any other SameSite value
    /// becomes Unspecified, and ASP.NET Core then sends the cookie with no SameSite attribute.
    /// </summary>
    private static void ApplyCookie(HttpContext context, IxrovikCookieInstruction? instruction)
    {
        if (instruction is null)
        {
            return;
        }

        context.Response.Cookies.Append(
            instruction.Name,
            instruction.Value,
            new CookieOptions
            {
                HttpOnly = instruction.HttpOnly,
                Secure = instruction.Secure,
                SameSite = instruction.SameSite switch
                {
                    IxrovikSameSite.Lax => SameSiteMode.Lax,
                    IxrovikSameSite.Strict => SameSiteMode.Strict,
                    _ => SameSiteMode.Unspecified,
                },
                Path = instruction.Path,
            });
    }
}

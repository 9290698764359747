/*
 * Builds three middleware pieces for the request pipeline and the path rules they share.
 * UseRuntimeUserIdentity turns the authenticated ClaimsPrincipal, or its absence, into an
 * AmbientUser that stays in scope for the rest of the request. UseRuntimeAuthenticationGate lets
 * public or authenticated requests through. For any other request it redirects browser page loads
 * to the login page or answers 401. UseRuntimeMustChangePasswordGate does the same for users
 * flagged to change their password, sending them to the change-password page or answering 403.
 * Both gates read context.User, so they only see identities set by authentication middleware that
 * ran before them, and both use IsDocumentNavigation to choose between a redirect and a status
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixrovik.Mcp.Server;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security.SignIn;
using Ixrovik.Server.Security.SignIn.Connectors;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

internal static class RuntimeAuthenticationPipeline
{
    /// <summary>
    /// The ambient scope is entered before next() and disposed only after the rest of the pipeline
    /// completes, so downstream code sees this user for the whole request.
    /// </summary>
    public static IApplicationBuilder UseRuntimeUserIdentity(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            AmbientUser actingUser;
            if (context.User.Identity?.IsAuthenticated == true)
            {
                // An authenticated identity without a name still gets the anonymous account name
                // rather than null.
                var userName = context.User.Identity.Name ?? AnonymousUserName;
                var subjectId = context.User.FindFirstValue("ixrovik:subject_id");
                var displayName = context.User.FindFirstValue(ClaimTypes.GivenName);
                var email = context.User.FindFirstValue(ClaimTypes.Email) ?? string.Empty;
                // Flag claims count only when their value is "true" in any casing; a missing claim
                // or any other value means false.
                var isAdministrator = string.Equals(
                    context.User.FindFirstValue("ixrovik:is_administrator"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                var isLimitedPreview = string.Equals(
                    context.User.FindFirstValue("ixrovik:is_limited_preview"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                // Blank role claims are dropped, and repeats that differ only in case are
                // collapsed, so "Editor" and "editor" give one role.
                var roles = context.User.FindAll(ClaimTypes.Role)
                    .Select(claim => claim.Value)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                actingUser = new AmbientUser(
                    subjectId,
                    userName,
                    RuntimePrincipalFactory.DisplayNameOf(displayName, userName),
                    email,
                    true,
                    isAdministrator,
                    isLimitedPreview,
                    roles);
            }
            else
            {
                // Unauthenticated requests still get an ambient user, so code under this
                // middleware has an acting user even without a sign-in.
                actingUser = AmbientUser.Anonymous(AnonymousUserName);
            }

            using (AmbientUserContext.Enter(actingUser))
                await next().ConfigureAwait(false);
        });

    internal static string AnonymousUserName => Ixrovik.Users.AccountNames.Anonymous;

    public static IApplicationBuilder UseRuntimeMustChangePasswordGate(this IApplicationBuilder app)
    {
        // The integration path set is computed once, when the middleware is added, and not per
        // request.
        var integrationPaths = IntegrationPublicPaths(app.ApplicationServices);
        return app.Use(async (context, next) =>
        {
            // Requests pass untouched unless the user is authenticated with a must_change_password
            // claim of "true" and the path is not exempt.
            if (!IsPasswordChangeEnforced(context.User) ||
                IsPasswordChangeExemptRequest(context.Request, integrationPaths)) { await next().ConfigureAwait(false); return; }

            // no-store keeps the redirect or refusal from being cached and replayed after the
            // password has changed.
            context.Response.Headers.CacheControl = "no-store";
            if (IsDocumentNavigation(context.Request))
            {
                // Example: a GET page load of /reports?id=7 is sent to
                // /ixrovik/auth/change-password?returnUrl=%2Freports%3Fid%3D7, with the original
                // path and query URL-encoded into one parameter.
                var returnUrl = context.Request.Path + context.Request.QueryString;
                var target = "/ixrovik/auth/change-password" + QueryString.Create("returnUrl", returnUrl);
                context.Response.Redirect(target);
                return;
            }

            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json; charset=utf-8";
            // HEAD responses keep the status and content type but get no body.
            if (!HttpMethods.IsHead(context.Request.Method))
                await context.Response.WriteAsync("{\"error\":\"password_change_required\"}", context.RequestAborted).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// True only for an authenticated principal whose must_change_password claim is "true" in any
    /// casing; a null principal gives false.
    /// </summary>
    internal static bool IsPasswordChangeEnforced(ClaimsPrincipal principal) =>
        principal?.Identity?.IsAuthenticated == true &&
        string.Equals(
            principal.FindFirstValue("ixrovik:must_change_password"),
            "true",
            StringComparison.OrdinalIgnoreCase);

    internal static bool IsPasswordChangeExemptRequest(
        HttpRequest request,
        IReadOnlySet<string>? integrationPaths = null)
    {
        // Exempt are the two change-password endpoints, logout, and anything the two-argument
        // IsPublicRequest accepts from its fixed list and the integration paths; configured public
        // prefixes are not consulted here.
        PathString path = request.Path;
        return path.Equals("/ixrovik/auth/change-password", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/ixrovik/security/change-password", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/ixrovik/auth/logout", StringComparison.OrdinalIgnoreCase)
            || IsPublicRequest(request, integrationPaths);
    }

    /// <summary>
    /// Public prefixes from the options and from the Ixrovik:Security section are merged; blanks
    /// are dropped and case-insensitive duplicates removed.
    /// </summary>
    public static IApplicationBuilder UseRuntimeAuthenticationGate(this IApplicationBuilder app)
    {
        // Both prefix sources are read once, when the middleware is added, so later changes to
        // either are not picked up.
        var options = app.ApplicationServices.GetRequiredService<IOptions<RuntimeSecurityOptions>>().Value;
        var configuredPrefixes = (options.PublicPathPrefixes ?? [])
            .Concat(app.ApplicationServices.GetRequiredService<IConfiguration>().GetSection("Ixrovik:Security").GetSection("PublicPathPrefixes").Get<string[]>() ?? [])
            .Where(prefix => !string.IsNullOrWhiteSpace(prefix))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var integrationPaths = IntegrationPublicPaths(app.ApplicationServices);

        return app.Use(async (context, next) =>
        {
            // A request passes if its path is public or the user is authenticated; any other
            // request ends here.
            if (IsPublicRequest(context.Request, configuredPrefixes, integrationPaths) || context.User.Identity?.IsAuthenticated == true)
            {
                await next().ConfigureAwait(false);
                return;
            }

            // The refusal is marked uncacheable and nosniff so browsers neither store it nor treat
            // the plain text body as another content type.
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            if (IsDocumentNavigation(context.Request))
            {
                var returnUrl = context.Request.Path + context.Request.QueryString;
                var target = "/ixrovik/auth/login" + QueryString.Create("returnUrl", returnUrl);
                context.Response.Redirect(target);
                return;
            }

            // Non-navigation callers such as fetch or API clients get a plain 401 with a short
            // text body, which is left out for HEAD.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            if (!HttpMethods.IsHead(context.Request.Method))
                await context.Response.WriteAsync("Authentication required.", context.RequestAborted).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Only GET requests can be page loads. An X-Ixrovik-Request header of exactly "fetch" rules
    /// one out. Otherwise Sec-Fetch-Dest decides when present, falling back to an Accept header
    /// that contains text/html.
    /// </summary>
    internal static bool IsDocumentNavigation(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method)) return false;
        // The value "fetch" is compared case-sensitively.
        if (string.Equals((string?)request.Headers["X-Ixrovik-Request"], "fetch", StringComparison.Ordinal)) return false;
        var fetchDestination = request.Headers["Sec-Fetch-Dest"].ToString();
        if (!string.IsNullOrEmpty(fetchDestination))
            return string.Equals(fetchDestination, "document", StringComparison.OrdinalIgnoreCase);
        return request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsPublicRequest(HttpRequest request, string[] configuredPrefixes, IReadOnlySet<string>? integrationPaths = null)
    {
        // The fixed list and integration paths are checked before the configured prefixes.
        if (IsPublicRequest(request, integrationPaths)) return true;
        // Configured prefixes match whole path segments after trailing slashes are trimmed:
        // "/public/" becomes "/public", which matches /public and /public/a but not /publicity.
        foreach (var prefix in configuredPrefixes)
            if (!string.IsNullOrWhiteSpace(prefix) && request.Path.StartsWithSegments(prefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Every provider's own public surface, derived from the registry rather than
    // restated here.
    internal static IReadOnlySet<string> IntegrationPublicPaths(IServiceProvider services) =>
        CmsSignInEndpoints.Schemes(services).SelectMany(scheme => CmsSignInPaths.PublicPaths(scheme.Provider))
            .Concat(CmsSignInEndpoints.LeadProviders(services).Select(CmsSignInPaths.Login))
            .Concat(PersonLinkEndpoints.InterstitialProviders(services).Select(CmsSignInPaths.IntegrationCompletion))
            .Concat(ConnectorPersonSignInRegistration.PublicPaths(services))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    internal static bool IsPublicRequest(
        HttpRequest request,
        IReadOnlySet<string>? integrationPaths = null)
    {
        PathString path = request.Path;
        // Integration paths are exact, case-insensitive whole-path matches, not prefixes; an empty
        // path skips this check.
        if (integrationPaths is not null && path.HasValue && integrationPaths.Contains(path.Value!))
            return true;

        // /ixrovik/config is public only for GET; the other entries here match the whole path,
        // except the agents area, which matches by segment prefix.
        if ((HttpMethods.IsGet(request.Method) && path.Equals("/ixrovik/config")) ||
            path.Equals("/ixrovik/auth/login", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/ixrovik/auth/setup", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/ixrovik/auth/login/oidc", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/signin-oidc", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/ixrovik/review-preview-login", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/runtime/health", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/ixrovik/health", StringComparison.OrdinalIgnoreCase) ||
            McpRoutes.IsSelfAuthenticatingPath(path.Value) ||
            path.Equals("/ixrovik/internal/realtime/deliver", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/ixrovik/internal/agents", StringComparison.OrdinalIgnoreCase))
            return true;

        // Media, icon and editor-bridge areas are public by segment prefix, so /-/media/x.png
        // passes but /-/mediafile does not.
        return path.StartsWithSegments("/ixrovik/editor-bridge", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWithSegments("/-/media", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWithSegments("/~/media", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWithSegments("/temp/iconcache", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWithSegments("/~/icon", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWithSegments("/-/icon", StringComparison.OrdinalIgnoreCase);
    }
}

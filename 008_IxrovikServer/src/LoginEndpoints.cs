/*
 * Serves the editor's sign-in and sign-out over HTTP. A GET renders the sign-in page, and an OIDC
 * route starts an external challenge. A POST checks antiforgery, then the credentials and the
 * local-login policy, then signs in with the "Ixrovik.RuntimeCookie" scheme. A logout POST revokes
 * preview access, runs the sign-out participants and clears that cookie. Every page render goes
 * through BuildLoginPageModel, which turns options, the return target, an error code and the
 * break-glass flag into plain data, and then through WriteLoginPageAsync, which HTML-encodes that
 * data and issues fresh antiforgery tokens.
 */
using System.Data;
using System.Data.Common;
using System.Web.Helpers;
using Ixrovik.Security;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;
using Ixrovik.Server.Web.Mvc;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Ixrovik.Server.Preview;

namespace Ixrovik.Server;

/// <summary>The page state behind the sign-in form. It is plain data so every combination can be
/// verified without a browser: identity-only, with providers, breaking glass, recovery only.</summary>
internal sealed record LoginPageModel(
    bool ShowLocalForm,
    IReadOnlyList<LoginProviderModel> Providers,
    string? Error,
    bool ShowLocalFooterLink,
    string FormAction,
    string LocalFooterHref,
    string ReturnUrl);

/// <summary>
/// Holds only static members. MapRuntimeLogin must be called on the built WebApplication so that
/// its four routes and the CMS sign-in routes are registered.
/// </summary>
internal static class LoginEndpoints
{
    /// <summary>
    /// Checks the request's principal, not the cookie itself, so an identity authenticated by any
    /// scheme counts. A null identity yields false.
    /// </summary>
    public static bool HasRuntimeAuthCookie(HttpContext context)
    {
        return context.User.Identity?.IsAuthenticated == true;
    }

    public static void MapRuntimeLogin(this WebApplication app)
    {
        // The query values "returnUrl", "error" and "local" shape the page. The return URL is only
        // filtered later, inside BuildLoginPageModel.
        app.MapGet("/ixrovik/auth/login", async context =>
        {
            // In Development the page is served only to loopback requests. A remote request gets a
            // 400 with a plain-text message and no form.
            if (app.Environment.IsDevelopment() && !RuntimeCookieProfile.IsLoopbackRequest(context.Request))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("Development login is available only on loopback.", context.RequestAborted);
                return;
            }

            var securityOptions = context.RequestServices
                .GetRequiredService<IOptions<RuntimeSecurityOptions>>().Value;
            // The explicit cast of StringValues yields null when the parameter is absent, which
            // the model treats as no target and no error. Repeated values are joined with commas,
            // so "?error=a&error=b" becomes "a,b".
            var returnUrl = (string?)context.Request.Query["returnUrl"];
            var errorCode = (string?)context.Request.Query["error"];
            var breakGlassRequested = BreakGlassRequested(context.Request);
            var state = BuildLoginPageModel(securityOptions, returnUrl, errorCode, breakGlassRequested,
                await LoginChoicesAsync(context));
            await WriteLoginPageAsync(context, state);
        });

        // The route exists whether or not OIDC is enabled, but when it is disabled it answers 404
        // with an empty body.
        app.MapGet("/ixrovik/auth/login/oidc", async context =>
        {
            var securityOptions = context.RequestServices
                .GetRequiredService<IOptions<RuntimeSecurityOptions>>().Value;
            if (!securityOptions.Oidc.Enabled)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            var returnUrl = context.Request.Query["returnUrl"].ToString();
            // Any target that IsLocalReturnUrl rejects becomes "/ixrovik". The authentication
            // handler sends the browser to this RedirectUri after a successful round trip.
            var redirectUri = IsLocalReturnUrl(returnUrl) ? returnUrl : "/ixrovik";
            await context.ChallengeAsync("Ixrovik.Oidc", new AuthenticationProperties { RedirectUri = redirectUri });
        });

        CmsSignInEndpoints.MapCmsSignIn(app);

        // Steps run in this order: loopback check, antiforgery, form read, name resolution,
        // authentication, local-login policy, sign-in, recording, redirect. Each failure
        // re-renders the page with its own status code.
        app.MapPost("/ixrovik/auth/login", async context =>
        {
            // Unlike the GET route, a remote request in Development gets a bare 400 with no page.
            if (app.Environment.IsDevelopment() && !RuntimeCookieProfile.IsLoopbackRequest(context.Request))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var options = context.RequestServices.GetRequiredService<IOptions<RuntimeSecurityOptions>>().Value;
            var queryReturnUrl = context.Request.Query["returnUrl"].ToString();
            // Read from the query, where the form action built by BuildLoginPageModel carries
            // "local=1". A failed break-glass post therefore shows the form again.
            var breakGlassRequested = BreakGlassRequested(context.Request);

            // Antiforgery is validated before the credentials are read, so a cross-origin login
            // attempt never reaches authentication.
            var antiforgery = context.RequestServices.GetRequiredService<IAntiforgery>();
            try
            {
                await antiforgery.ValidateRequestAsync(context);
            }
            catch (AntiforgeryValidationException)
            {
                // Re-renders with the "antiforgery" error. WriteLoginPageAsync issues new tokens,
                // so the refreshed form can then be posted successfully.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await WriteLoginPageAsync(context, BuildLoginPageModel(options, queryReturnUrl, "antiforgery", breakGlassRequested,
                    await LoginChoicesAsync(context)));
                return;
            }

            var form = await context.Request.ReadFormAsync(context.RequestAborted);
            var users = context.RequestServices.GetRequiredService<RuntimeUserStore>();
            // The typed name passes through ResolveSignInNameAsync before authentication; the
            // password is used exactly as posted.
            var name = await users.ResolveSignInNameAsync(form["UserName"].ToString(), context.RequestAborted);
            var password = form["Password"].ToString();
            var returnUrl = form["returnUrl"].ToString();
            // The query-string return URL wins; the posted form field is only the fallback.
            returnUrl = IsLocalReturnUrl(queryReturnUrl) ? queryReturnUrl : returnUrl;
            // A checked checkbox with no value attribute posts "on", and "true" is also accepted,
            // both compared case-insensitively. An unchecked box posts nothing, which gives false.
            var rememberMe = string.Equals(form["RememberMe"].ToString(), "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(form["RememberMe"].ToString(), "true", StringComparison.OrdinalIgnoreCase);

            var user = await users.AuthenticateAsync(name, password, context.RequestAborted);
            if (user is null)
            {
                // A null user gets a 401 and the generic "credentials" message. This is the same
                // message as a policy refusal, so the page does not show which check failed.
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await WriteLoginPageAsync(context, BuildLoginPageModel(options, returnUrl, "credentials", breakGlassRequested,
                    await LoginChoicesAsync(context)));
                return;
            }

            // The local-login policy gates only the credential form.
            if (RejectLocalLogin(user, options.LocalLogin.Mode))
            {
                // Only the user name is logged, at warning level; the password never reaches the
                // log.
                context.RequestServices.GetRequiredService<ILoggerFactory>()
                    .CreateLogger(typeof(LoginEndpoints).FullName!)
                    .LogWarning("Local login was refused because {UserName} is not an administrator.", user.UserName);

                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await WriteLoginPageAsync(context, BuildLoginPageModel(options, returnUrl, "credentials", breakGlassRequested,
                    await LoginChoicesAsync(context)));
                return;
            }

            // The principal, the sign-in and the sign-out all use the scheme name
            // "Ixrovik.RuntimeCookie", which must match in all three places.
            var principal = RuntimePrincipalFactory.Create(user, "Ixrovik.RuntimeCookie");
            // "Remember me" makes the cookie persistent for fourteen days.
            var properties = new AuthenticationProperties
            {
                IsPersistent = rememberMe,
                AllowRefresh = true,
            };
            // Without "remember me" no ExpiresUtc is set and IsPersistent is false, so the browser
            // keeps the cookie only for its session.
            if (rememberMe)
            {
                properties.ExpiresUtc = DateTimeOffset.UtcNow.AddDays(14);
            }

            await context.SignInAsync(
                "Ixrovik.RuntimeCookie",
                principal,
                properties);

            // The recorder is resolved with GetService, so it is optional. It is passed on as
            // found, together with the subject id and a logger, after the cookie has been issued.
            await SignInRecording.RecordAsync(
                context.RequestServices.GetService<Ixrovik.Server.Security.ISignInRecorder>(),
                user.SubjectId,
                context.RequestServices.GetRequiredService<ILoggerFactory>()
                    .CreateLogger(typeof(LoginEndpoints).FullName!));

            // The target is checked again here because, when the query value was rejected, it came
            // from the posted form field, which nothing has filtered yet.
            context.Response.Redirect(IsLocalReturnUrl(returnUrl) ? returnUrl : "/ixrovik");
        });

        app.MapPost("/ixrovik/auth/logout", async context =>
        {
            // An unauthenticated caller gets 401 before any CSRF check runs.
            if (context.User.Identity?.IsAuthenticated != true)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            try
            {
                // Logout requires the "X-Ixrovik-Request: fetch" header as well as the header
                // token; a missing header is sent through the same 403 path as a bad token.
                if (!string.Equals((string?)context.Request.Headers["X-Ixrovik-Request"], "fetch", StringComparison.Ordinal))
                {
                    throw new HttpAntiForgeryException("Missing Ixrovik request header.");
                }

                // Any HttpAntiForgeryException from the token check lands in the same catch as the
                // missing header, giving 403 with no body.
                RuntimeCsrf.ValidateHeaderToken(context);
            }
            catch (HttpAntiForgeryException)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // Preview revocation and the sign-out participants run before the cookie sign-out, and
            // the redirect comes last.
            await PreviewLogoutHook.RevokeAsync(context);
            await SignOutParticipants.RunAsync(context);
            await context.SignOutAsync("Ixrovik.RuntimeCookie");
            context.Response.Redirect("/ixrovik/auth/login");
        });
    }

    /// <summary>Resolves the CMS sign-in choices the sign-in page offers. A failing lead offer is
    /// logged, and the page then works from the configured schemes alone.</summary>
    private static async Task<LoginCmsChoices> LoginChoicesAsync(HttpContext context)
    {
        // The lead offer is requested only when LeadSignIn is registered. Cancellation propagates;
        // any other exception is passed to LeadSignIn.Log and leaves the lead null. The configured
        // schemes and every registered ILeadSignIn are always collected.
        var services = context.RequestServices;
        LeadSignInOffer? lead = null;
        var leadSignIn = services.GetService<LeadSignIn>();
        if (leadSignIn is not null)
        {
            try
            {
                lead = await leadSignIn.OfferAsync(context.RequestAborted);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                leadSignIn.Log(exception);
            }
        }

        return new(
            lead,
            CmsSignInEndpoints.Schemes(services),
            [.. services.GetServices<ILeadSignIn>()]);
    }

    /// <summary>Rebuilds the sign-in page state from the request that produced it, so any failure
    /// (for example a rejected credential) re-presents the same form with an explicit error.</summary>
    internal static LoginPageModel BuildLoginPageModel(
        RuntimeSecurityOptions options,
        string? returnUrl,
        string? errorCode,
        bool breakGlassRequested,
        LoginCmsChoices? cmsSignIns = null)
    {
        var choices = cmsSignIns ?? LoginCmsChoices.None;
        // A target that IsLocalReturnUrl rejects becomes the empty string, so every later decision
        // depends only on its Length.
        var safeReturnUrl = IsLocalReturnUrl(returnUrl) ? returnUrl! : string.Empty;
        // Provider links always carry a return target, falling back to the editor root, e.g.
        // "/ixrovik/auth/login/oidc?returnUrl=%2Fixrovik".
        var returnQuery = safeReturnUrl.Length > 0 ? safeReturnUrl : "/ixrovik";

        var providers = new List<LoginProviderModel>();
        if (options.Oidc.Enabled)
        {
            providers.Add(new(options.Oidc.DisplayName, "/ixrovik/auth/login/oidc" + QueryString.Create("returnUrl", returnQuery).ToUriComponent()));
        }

        if (choices.Lead is { } offer)
        {
            providers.Add(new(offer.Label, CmsSignInPaths.Login(offer.Provider) + QueryString.Create("returnUrl", returnQuery).ToUriComponent()));
        }

        // Unknown or null modes normalize to "Visible". For example, mode "hidden" with OIDC
        // enabled and no "local=1" hides the form and shows the footer link. The same mode with no
        // providers shows the form and no link.
        var localMode = NormalizeLocalLoginMode(options.LocalLogin.Mode);

        // The credentials form is shown when the mode is Visible, when the breaking-glass query
        // parameter explicitly asked for it (an administrator must always be able to recover
        // even a `Hidden` deployment), or when no provider exists to behave as an alternative.
        var showLocalForm = localMode == "Visible"
            || breakGlassRequested
            || providers.Count == 0;

        // Any other mode offers the hidden form behind a footer link.
        var showLocalFooterLink = localMode != "Visible"
            && !showLocalForm;

        var formInputs = new Dictionary<string, string>();
        if (breakGlassRequested)
        {
            // Keeping "local=1" in the action lets a failed break-glass post render the form again
            // instead of hiding it.
            formInputs["local"] = "1";
        }

        if (safeReturnUrl.Length > 0)
        {
            formInputs["returnUrl"] = safeReturnUrl;
        }

        // With no extra inputs the action stays the bare path, e.g. "/ixrovik/auth/login"; with
        // them it becomes "/ixrovik/auth/login?local=1&returnUrl=...".
        var formAction = formInputs.Count == 0
            ? "/ixrovik/auth/login"
            : QueryHelpers.AddQueryString("/ixrovik/auth/login", formInputs);

        // The footer link always requests break-glass. For example, a return target
        // "/ixrovik/content" gives "/ixrovik/auth/login?local=1&returnUrl=%2Fixrovik%2Fcontent".
        var footerInputs = new Dictionary<string, string> { ["local"] = "1" };
        if (safeReturnUrl.Length > 0)
        {
            footerInputs["returnUrl"] = safeReturnUrl;
        }

        var localFooterHref = QueryHelpers.AddQueryString("/ixrovik/auth/login", footerInputs);

        // The three built-in codes map to fixed messages, and a null code gives no error. An
        // unknown code such as "x" that matches no scheme failure, no neutral lead message and no
        // lead provider name resolves to null, so no alert is rendered.
        var error = errorCode switch
        {
            "oidc" => "Single sign-on could not be completed.",
            "antiforgery" => "The login form expired. Refresh the page and try again.",
            "credentials" => "The user name or password is incorrect.",
            // Any other code is matched against the configured schemes first, then the lead sign-ins.
            not null => choices.Schemes.Select(
                    scheme => CmsSignInFailures.FailureMessage(scheme, errorCode)).FirstOrDefault(message => message is not null)
                ?? (choices.Leads.Select(
                    lead => CmsSignInFailures.NeutralMessage(lead.Provider, lead.CmsName, errorCode)).FirstOrDefault(message => message is not null)
                    ?? choices.Leads.Where(lead => string.Equals(lead.Provider, errorCode, StringComparison.Ordinal))
                        .Select(lead => "The " + lead.CmsName + " sign-in could not be completed. Try again.")
                        .FirstOrDefault()),
            _ => null,
        };

        return new(showLocalForm, providers, error, showLocalFooterLink, formAction, localFooterHref, safeReturnUrl);
    }

    /// <summary>Whether the AdministratorsOnly local-login mode refuses a successfully authenticated
    /// user who is neither an administrator nor in the administrators role.</summary>
    internal static bool RejectLocalLogin(RuntimeUserRecord user, string mode)
    {
        // Only the "AdministratorsOnly" mode, in any casing, refuses anyone. A user passes if
        // either the administrator flag is set or they hold the role "ixrovik\Administrators",
        // with the role compared case-insensitively. A non-administrator with role
        // "IXROVIK\administrators" is therefore accepted.
        return NormalizeLocalLoginMode(mode) == "AdministratorsOnly"
            && !user.IsAdministrator
            && !user.RoleNames.Contains("ixrovik\\Administrators", StringComparer.OrdinalIgnoreCase);
    }

    private static async Task WriteLoginPageAsync(HttpContext context, LoginPageModel model)
    {
        var antiforgery = context.RequestServices.GetRequiredService<IAntiforgery>();
        // Stores the antiforgery cookie token on the response and returns the matching request
        // token that is embedded in the form. Each render therefore pairs a new token with the
        // form it sends.
        var tokens = antiforgery.GetAndStoreTokens(context);

        context.Response.ContentType = "text/html; charset=utf-8";
        // The page carries a per-request token, so these headers tell browsers and proxies not to
        // store it. The nosniff header keeps the HTML content type from being reinterpreted.
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";

        // The error text is HTML-encoded, as are every provider link, the form action and the
        // footer href below, because these values derive from configuration and the query string.
        var encodedError = string.IsNullOrWhiteSpace(model.Error)
            ? string.Empty
            : "<p role=\"alert\" class=\"alert\">" + System.Net.WebUtility.HtmlEncode(model.Error) + "</p>";

        var providerLinks = model.Providers.Count == 0
            ? string.Empty
            : "<div class=\"providers\">" + string.Join(Environment.NewLine,
                model.Providers.Select(provider =>
                    $"<p><a class=\"button secondary\" href=\"{System.Net.WebUtility.HtmlEncode(provider.Href)}\">{System.Net.WebUtility.HtmlEncode(provider.DisplayName)}</a></p>")) + "</div>";

        // The "or" divider appears only when both provider links and the credentials form are
        // shown.
        var divider = model.Providers.Count > 0 && model.ShowLocalForm
            ? "<div class=\"divider\">or</div>"
            : string.Empty;

        var localForm = model.ShowLocalForm
            ? $$"""
              <form method="post" action="{{System.Net.WebUtility.HtmlEncode(model.FormAction)}}">
                <input type="hidden" name="{{System.Net.WebUtility.HtmlEncode(tokens.FormFieldName)}}" value="{{System.Net.WebUtility.HtmlEncode(tokens.RequestToken)}}" />
                <input type="hidden" name="returnUrl" value="{{System.Net.WebUtility.HtmlEncode(model.ReturnUrl)}}" />
                <div class="field"><label for="UserName">User name</label><input type="text" id="UserName" name="UserName" autocomplete="username" autofocus /></div>
                <div class="field"><label for="Password">Password</label><input type="password" id="Password" name="Password" autocomplete="current-password" /></div>
                <label class="check"><input type="checkbox" id="RememberMe" name="RememberMe" /> Remember me</label>
                <input type="submit" class="button primary" value="Log in" />
              </form>
              """
            : string.Empty;

        var localFooter = model.ShowLocalFooterLink
            ? "<footer><a href=\"" + System.Net.WebUtility.HtmlEncode(model.LocalFooterHref) + "\">Sign in with password</a></footer>"
            : string.Empty;

        // The setup link appears only while AdministratorSetupPendingAsync reports true, and then
        // above any error message.
        var setupPendingNotice = await AdministratorSetupPendingAsync(context)
            ? "<p class=\"lead\">No administrator exists yet. <a href=\"/ixrovik/auth/setup\">Create the first administrator</a> with the setup code from the host log.</p>"
            : string.Empty;

        await context.Response.WriteAsync(AuthPageLayout.Render(
            "Sign in · Ixrovik",
            $"""
              <h1>Sign in</h1>
              <p class="lead">Sign in to continue to the editor.</p>
              {setupPendingNotice}
              {encodedError}
              {providerLinks}
              {divider}
              {localForm}
              {localFooter}
              """), context.RequestAborted);
    }

    /// <summary>Whether no administrator exists yet. A read failure shows no notice rather than
    /// failing the login page itself.</summary>
    private static async Task<bool> AdministratorSetupPendingAsync(HttpContext context)
    {
        // With no AdministratorSetup registered, or when the check throws anything other than
        // cancellation, the answer is false and no notice is shown. Cancellation propagates.
        var setup = context.RequestServices.GetService<AdministratorSetup>();
        if (setup is null)
        {
            return false;
        }

        try
        {
            return await setup.IsPendingAsync(context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return false;
        }
    }

    // A return target must be a local path this host serves.
    internal static bool IsLocalReturnUrl(string? value) => LocalPaths.IsLocalPath(value);

    private static bool BreakGlassRequested(HttpRequest request)
    {
        // Only the exact value "1" counts; values such as "true" or "01" do not request the
        // break-glass form.
        return string.Equals((string?)request.Query["local"], "1", StringComparison.Ordinal);
    }

    private static string NormalizeLocalLoginMode(string? mode)
    {
        // Matching is case-insensitive but the result is canonical, so callers compare with
        // ordinal equality. For example "hidden" gives "Hidden", while null or "Off" gives
        // "Visible".
        return string.Equals(mode, "Hidden", StringComparison.OrdinalIgnoreCase)
            ? "Hidden"
            : string.Equals(mode, "AdministratorsOnly", StringComparison.OrdinalIgnoreCase)
                ? "AdministratorsOnly"
                : "Visible";
    }
}

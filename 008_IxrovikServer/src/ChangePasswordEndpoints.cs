/*
 * Serves the change-password page and two POST handlers that share ChangeOwnPasswordAsync, which
 * returns null on success or a user-facing message. The form handler validates the antiforgery
 * token and the confirmation field, then re-renders the page with the message and a 400 status on
 * any failure. The fetch handler requires the request marker header and header token, and answers
 * with problem details. Every page render issues fresh antiforgery tokens, so a re-rendered form
 * can be posted again.
 */
using System.Net;
using System.Security.Claims;
using Ixrovik.Server.Security;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;

namespace Ixrovik.Server;

/// <summary>
/// Self-service password change. Two routes, both gated on the current secret:
/// <list type="bullet">
///   <item>POST <c>/ixrovik/auth/change-password</c> — cookie session plus an
///         antiforgery token; redirects on success (native form flow).</item>
///   <item>POST <c>/ixrovik/security/change-password</c> — cookie session plus the
///         fetch-only header-token policy; 204 on success (control-JS route).</item>
/// </list>
/// </summary>
internal static class ChangePasswordEndpoints
{
    public static void MapRuntimeChangePassword(this WebApplication app)
    {
        app.MapGet("/ixrovik/auth/change-password", async context =>
        {
            // Anonymous visitors are sent to the login page with no return URL attached.
            if (context.User.Identity?.IsAuthenticated != true)
            {
                context.Response.Redirect("/ixrovik/auth/login");
                return;
            }

            // The query returnUrl is passed through unchecked here; WriteChangePasswordPageAsync
            // drops it unless it is local.
            await WriteChangePasswordPageAsync(context, context.Request.Query["returnUrl"].ToString(), null);
        });

        app.MapPost("/ixrovik/auth/change-password", async context =>
        {
            if (context.User.Identity?.IsAuthenticated != true)
            {
                // Unlike the GET route, an anonymous POST gets a bare 401 rather than a redirect.
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var antiforgery = context.RequestServices.GetRequiredService<IAntiforgery>();
            try
            {
                // The token is validated before the form is read, so an expired or forged post
                // never reaches the password check.
                await antiforgery.ValidateRequestAsync(context);
            }
            catch (AntiforgeryValidationException)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                // The return URL is not recovered on this path, so the re-rendered form falls back
                // to /ixrovik after a later success.
                await WriteChangePasswordPageAsync(context, null, "The form expired. Refresh the page and try again.");
                return;
            }

            var form = await context.Request.ReadFormAsync(context.RequestAborted);
            var returnUrl = form["returnUrl"].ToString();
            // The confirmation is compared ordinally, so it must match exactly, including case. It
            // is checked before the current password, so a typo costs no store call.
            if (!string.Equals(form["NewPassword"].ToString(), form["ConfirmPassword"].ToString(), StringComparison.Ordinal))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await WriteChangePasswordPageAsync(context, returnUrl, "The new passwords do not match.");
                return;
            }

            var failure = await ChangeOwnPasswordAsync(context, form["CurrentPassword"].ToString(), form["NewPassword"].ToString());
            if (failure is not null)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await WriteChangePasswordPageAsync(context, returnUrl, failure);
                return;
            }

            // Only a return URL accepted by IsLocalReturnUrl is followed; any other value lands on
            // /ixrovik.
            context.Response.Redirect(LoginEndpoints.IsLocalReturnUrl(returnUrl) ? returnUrl : "/ixrovik");
        });

        // The request record is bound from the JSON body, and no confirmation field exists on this
        // route.
        app.MapPost("/ixrovik/security/change-password", async (HttpContext context, ChangeOwnPasswordRequest request) =>
        {
            if (context.User.Identity?.IsAuthenticated != true)
            {
                return Results.Unauthorized();
            }

            try
            {
                // The header must equal "fetch" exactly. When it is missing, the throw goes to the
                // catch below, so it gets the same 403 as a header-token failure raised with that
                // exception type.
                if (!string.Equals(context.Request.Headers["X-Ixrovik-Request"], "fetch", StringComparison.Ordinal))
                {
                    throw new System.Web.Helpers.HttpAntiForgeryException("Missing Ixrovik request header.");
                }
                RuntimeCsrf.ValidateHeaderToken(context);
            }
            catch (System.Web.Helpers.HttpAntiForgeryException)
            {
                return Results.Problem("Missing same-origin request marker.", statusCode: StatusCodes.Status403Forbidden);
            }

            var failure = await ChangeOwnPasswordAsync(context, request.CurrentPassword, request.NewPassword);
            // Success gives 204 with no body; every failure message from the shared routine
            // becomes a 400 problem detail.
            return failure is null ? Results.NoContent() : Results.Problem(failure, statusCode: StatusCodes.Status400BadRequest);
        });
    }

    /// <summary>
    /// Replaces the signed-in user's secret. The current password must verify
    /// first; the session is then re-issued from the refreshed record.
    /// </summary>
    private static async Task<string?> ChangeOwnPasswordAsync(HttpContext context, string? currentPassword, string? newPassword)
    {
        // The subject id comes from the session claim, not from the request, so a caller can only
        // change its own password.
        if (!Guid.TryParse(context.User.FindFirstValue("ixrovik:subject_id"), out var subjectId))
        {
            return "The session does not carry a subject id.";
        }

        // A blank or whitespace-only password is refused before any store lookup.
        if (string.IsNullOrWhiteSpace(newPassword))
        {
            return "A non-empty new password is required.";
        }

        var users = context.RequestServices.GetRequiredService<RuntimeUserStore>();
        // The lookup includes disabled users, so a disabled account still reaches the password
        // check instead of the "no longer exists" message.
        var user = await users.FindBySubjectIdAsync(subjectId, context.RequestAborted, includeDisabled: true).ConfigureAwait(false);
        if (user is null)
        {
            return "The signed-in user no longer exists.";
        }

        // The current password is re-verified through the normal authentication path, using the
        // stored user name; a null result means it did not verify.
        if (await users.AuthenticateAsync(user.UserName, currentPassword, context.RequestAborted).ConfigureAwait(false) is null)
        {
            return "The current password is incorrect.";
        }

        try
        {
            await users.SetPasswordAsync(subjectId, newPassword, context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The store's ArgumentException and InvalidOperationException messages are returned as
            // the user-facing error. Any other exception propagates.
            return exception.Message;
        }

        // Re-issue the session from the refreshed record so the change takes
        // effect on the very next request.
        var refreshed = await users.FindBySubjectIdAsync(subjectId, context.RequestAborted, includeDisabled: true).ConfigureAwait(false);
        // If the record disappears after the update, the password change still reports success but
        // the cookie is not re-issued.
        if (refreshed is not null)
        {
            // The principal is rebuilt from the refreshed record and signed in under the same
            // cookie scheme, replacing the current cookie.
            await context.SignInAsync(
                "Ixrovik.RuntimeCookie",
                RuntimePrincipalFactory.Create(refreshed, "Ixrovik.RuntimeCookie"),
                new AuthenticationProperties { AllowRefresh = true }).ConfigureAwait(false);
        }

        return null;
    }

    private static async Task WriteChangePasswordPageAsync(HttpContext context, string? returnUrl, string? error)
    {
        var antiforgery = context.RequestServices.GetRequiredService<IAntiforgery>();
        // Fresh tokens are generated and stored on every render, and the token cookie is set on
        // this response.
        var tokens = antiforgery.GetAndStoreTokens(context);
        context.Response.ContentType = "text/html; charset=utf-8";
        // no-store and no-cache keep the password form out of caches, and nosniff stops browsers
        // from guessing another content type.
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";

        // The error is HTML-encoded, and the alert paragraph is omitted when the message is blank.
        var alert = string.IsNullOrWhiteSpace(error)
            ? string.Empty
            : $"<p role=\"alert\" class=\"alert\">{WebUtility.HtmlEncode(error)}</p>";
        // A non-local return URL is replaced by an empty string, so the POST handler's local check
        // fails and it redirects to /ixrovik.
        var safeReturnUrl = WebUtility.HtmlEncode(LoginEndpoints.IsLocalReturnUrl(returnUrl) ? returnUrl : string.Empty);
        var formFieldName = WebUtility.HtmlEncode(tokens.FormFieldName);
        var requestToken = WebUtility.HtmlEncode(tokens.RequestToken);

        // The field names must stay in step with the keys the POST handler reads: CurrentPassword,
        // NewPassword, ConfirmPassword and returnUrl.
        await context.Response.WriteAsync(AuthPageLayout.Render("Change password · Ixrovik", $"""
            <h1>Change your password</h1>
            <p class="lead">Your password must be changed before you can continue.</p>
            {alert}
            <form method="post" action="/ixrovik/auth/change-password">
              <input type="hidden" name="{formFieldName}" value="{requestToken}" />
              <input type="hidden" name="returnUrl" value="{safeReturnUrl}" />
              <div class="field"><label for="CurrentPassword">Current password</label><input type="password" id="CurrentPassword" name="CurrentPassword" autocomplete="current-password" autofocus /></div>
              <div class="field"><label for="NewPassword">New password</label><input type="password" id="NewPassword" name="NewPassword" autocomplete="new-password" /></div>
              <div class="field"><label for="ConfirmPassword">Confirm new password</label><input type="password" id="ConfirmPassword" name="ConfirmPassword" autocomplete="new-password" /></div>
              <input type="submit" class="button primary" value="Change password" />
            </form>
            """), context.RequestAborted);
    }
}

/// <summary>
/// Fetch-route body for the self-service password change: the current
/// password is checked server-side before the new one is stored.
/// </summary>
internal sealed record ChangeOwnPasswordRequest(
    string CurrentPassword,
    string NewPassword);

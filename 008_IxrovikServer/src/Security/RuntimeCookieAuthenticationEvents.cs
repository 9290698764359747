/*
 * Cookie authentication hooks that recheck each cookie ticket against the user store and answer
 * challenges with status codes instead of redirects. ValidatePrincipal needs both the subject id
 * and security stamp claims to be GUIDs, then asks RuntimeUserStore.ValidateTicketAsync whether
 * the pair still holds. Every negative outcome goes through RejectAsync, which drops the principal
 * and signs out of the Ixrovik.RuntimeCookie scheme.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Security;

/// <summary>Validates dynamic cookie tickets against the durable principal aggregate.</summary>
internal sealed class RuntimeCookieAuthenticationEvents : CookieAuthenticationEvents
{
    private readonly RuntimeUserStore _users;
    private readonly ILogger<RuntimeCookieAuthenticationEvents> _logger;

    public RuntimeCookieAuthenticationEvents(RuntimeUserStore users, ILogger<RuntimeCookieAuthenticationEvents> logger)
    {
        _users = users;
        _logger = logger;
    }

    public override async System.Threading.Tasks.Task ValidatePrincipal(CookieValidatePrincipalContext context)
    {
        var subjectValue = context.Principal?.FindFirstValue("ixrovik:subject_id");
        var stampValue = context.Principal?.FindFirstValue("ixrovik:security_stamp");
        // A missing or malformed claim rejects the ticket without touching the store.
        if (!Guid.TryParse(subjectValue, out var subjectId) || !Guid.TryParse(stampValue, out var stamp))
        {
            await RejectAsync(context).ConfigureAwait(false);
            return;
        }

        try
        {
            // Uses the request-aborted token so a disconnected client stops the store call.
            if (!await _users.ValidateTicketAsync(subjectId, stamp, context.HttpContext.RequestAborted).ConfigureAwait(false))
            {
                await RejectAsync(context).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (context.HttpContext.RequestAborted.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // An abort of the request itself is ignored above and leaves the principal as it was;
            // any other exception is logged and the ticket is rejected.
            _logger.LogError(exception, "Could not validate the runtime authentication ticket for subject {SubjectId}.", subjectId);
            await RejectAsync(context).ConfigureAwait(false);
        }
    }

    public override System.Threading.Tasks.Task RedirectToLogin(RedirectContext<CookieAuthenticationOptions> context)
    {
        // Unauthenticated requests get a plain 401 rather than the default redirect to a login
        // page.
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public override System.Threading.Tasks.Task RedirectToAccessDenied(RedirectContext<CookieAuthenticationOptions> context)
    {
        // Authenticated but forbidden requests get a plain 403 rather than a redirect.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private static async System.Threading.Tasks.Task RejectAsync(CookieValidatePrincipalContext context)
    {
        // Rejecting only affects this request; signing out of the scheme also removes the cookie
        // from the response.
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync("Ixrovik.RuntimeCookie").ConfigureAwait(false);
    }
}

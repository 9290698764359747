using System.Net;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;

namespace Ixrovik.Server.Security;

/// <summary>
/// The first-administrator page at <see cref="IxrovikAuthPaths.Setup"/>: while no administrator
/// exists, whoever holds the one-time setup code the host wrote at start creates the first
/// administrator here and is signed in as that account. Once an administrator exists the page
/// only sends visitors to the login page.
/// </summary>
internal static class AdministratorSetupEndpoints
{
    public static void MapAdministratorSetup(this WebApplication app)
    {
        app.MapGet(IxrovikAuthPaths.Setup, async context =>
        {
            var setup = context.RequestServices.GetRequiredService<AdministratorSetup>();
            if (!await setup.IsPendingAsync(context.RequestAborted))
            {
                context.Response.Redirect(IxrovikAuthPaths.Login);
                return;
            }

            await WriteSetupPageAsync(context, null, null);
        });

        app.MapPost(IxrovikAuthPaths.Setup, async context =>
        {
            var setup = context.RequestServices.GetRequiredService<AdministratorSetup>();
            if (!await setup.IsPendingAsync(context.RequestAborted))
            {
                context.Response.Redirect(IxrovikAuthPaths.Login);
                return;
            }

            try
            {
                await context.RequestServices.GetRequiredService<IAntiforgery>().ValidateRequestAsync(context);
            }
            catch (AntiforgeryValidationException)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await WriteSetupPageAsync(context, null, "The form expired. Refresh the page and try again.");
                return;
            }

            var form = await context.Request.ReadFormAsync(context.RequestAborted);
            var userName = form["UserName"].ToString().Trim();
            var displayName = form["DisplayName"].ToString().Trim();
            var email = form["Email"].ToString().Trim();
            var password = form["Password"].ToString();

            string? failure = null;
            if (userName.Length == 0)
            {
                failure = "A user name is required.";
            }
            else if (password.Length < AdministratorSetup.MinimumPasswordLength)
            {
                failure = $"The password must be at least {AdministratorSetup.MinimumPasswordLength} characters long.";
            }
            else if (!string.Equals(password, form["ConfirmPassword"].ToString(), StringComparison.Ordinal))
            {
                failure = "The passwords do not match.";
            }

            if (failure is not null)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await WriteSetupPageAsync(context, userName, failure);
                return;
            }

            var (outcome, user) = await setup.CreateAdministratorAsync(
                form["Code"].ToString(),
                userName,
                displayName.Length == 0 ? userName : displayName,
                email.Length == 0 ? null : email,
                password,
                context.RequestAborted);

            if (outcome == AdministratorSetupOutcome.AdministratorExists)
            {
                context.Response.Redirect(IxrovikAuthPaths.Login);
                return;
            }

            if (outcome != AdministratorSetupOutcome.Created || user is null)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await WriteSetupPageAsync(context, userName, outcome switch
                {
                    AdministratorSetupOutcome.NoActiveCode => "No setup code is active. Restart the host to issue a new one.",
                    AdministratorSetupOutcome.CodeVoid => "The setup code has expired or was tried too often. Restart the host to issue a new one.",
                    AdministratorSetupOutcome.UserNameTaken => "That user name is already taken.",
                    _ => "The setup code is not valid.",
                });
                return;
            }

            await context.SignInAsync(
                "Ixrovik.RuntimeCookie",
                RuntimePrincipalFactory.Create(user, "Ixrovik.RuntimeCookie"),
                new AuthenticationProperties { AllowRefresh = true });
            context.Response.Redirect(IxrovikAuthPaths.Landing);
        });
    }

    private static async Task WriteSetupPageAsync(HttpContext context, string? userName, string? error)
    {
        var tokens = context.RequestServices.GetRequiredService<IAntiforgery>().GetAndStoreTokens(context);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";

        var alert = string.IsNullOrWhiteSpace(error)
            ? string.Empty
            : $"<p role=\"alert\" class=\"alert\">{WebUtility.HtmlEncode(error)}</p>";
        var formFieldName = WebUtility.HtmlEncode(tokens.FormFieldName);
        var requestToken = WebUtility.HtmlEncode(tokens.RequestToken);
        var safeUserName = WebUtility.HtmlEncode(userName ?? string.Empty);

        await context.Response.WriteAsync(AuthPageLayout.Render("Set up · Ixrovik", $"""
            <h1>Create the first administrator</h1>
            <p class="lead">Enter the one-time setup code from the host's log or its App_Data/ixrovik folder.</p>
            {alert}
            <form method="post" action="{IxrovikAuthPaths.Setup}">
              <input type="hidden" name="{formFieldName}" value="{requestToken}" />
              <div class="field"><label for="Code">Setup code</label><input type="text" id="Code" name="Code" autocomplete="off" autofocus /></div>
              <div class="field"><label for="UserName">User name</label><input type="text" id="UserName" name="UserName" value="{safeUserName}" autocomplete="username" /></div>
              <div class="field"><label for="DisplayName">Display name</label><input type="text" id="DisplayName" name="DisplayName" /></div>
              <div class="field"><label for="Email">Email</label><input type="email" id="Email" name="Email" autocomplete="email" /></div>
              <div class="field"><label for="Password">Password</label><input type="password" id="Password" name="Password" autocomplete="new-password" /></div>
              <div class="field"><label for="ConfirmPassword">Confirm password</label><input type="password" id="ConfirmPassword" name="ConfirmPassword" autocomplete="new-password" /></div>
              <input type="submit" class="button primary" value="Create administrator" />
            </form>
            """), context.RequestAborted);
    }
}

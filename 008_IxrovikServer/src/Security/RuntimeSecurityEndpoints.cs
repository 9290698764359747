/*
 * Maps the administrator HTTP endpoints for runtime accounts: listing, creating and updating
 * users, adding and deleting roles, clearing an administrator override, and viewing or repairing
 * identity migration records. Read handlers check IsAdministrator directly, while write handlers
 * start with RefuseMutation and report refusals through Refuse as JSON with a code, summary and
 * details. Account responses are not built from the request; each write reloads the account
 * through FindAccountAsync and projects it with ToDto. ToDto uses the enabled CMS sign-in schemes
 * from CmsSignIns to label sign-in methods. When administrators edit their own account,
 * ReissueOwnCookieAsync replaces their cookie and the request principal.
 */
using System.Data.Common;
using System.Security.Claims;
using System.Text.Json;
using Ixrovik.Server.Security.SignIn;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

/// <summary>
/// Admin endpoints under /ixrovik/security. Reads need an administrator; every write also needs
/// the "X-Ixrovik-Request: fetch" header through RefuseMutation, so a plain cross-site form post
/// is refused before any store call.
/// </summary>
internal static class RuntimeSecurityEndpoints
{
    /// <summary>
    /// Registers every route on one group and returns the same builder, so a caller can chain
    /// further mappings after it.
    /// </summary>
    public static IEndpointRouteBuilder MapRuntimeSecurityAdmin(
        this IEndpointRouteBuilder endpoints)
    {
        // The group only adds the path prefix here; each handler does its own authorization check,
        // so a new route added to the group must do the same.
        var group = endpoints.MapGroup("/ixrovik/security");
        group.MapGet("/users", async (
            HttpContext context,
            RuntimeUserStore users,
            IOptions<RuntimeSecurityOptions> options) =>
        {
            if (!IsAdministrator(context.User))
            {
                return Results.Forbid();
            }

            // The scheme map is built once and used twice: its provider keys tell
            // ListAccountsAsync which CMS providers to consider, and ToDto uses the same map to
            // label sign-ins and administrator grants.
            var cmsSignIns = CmsSignIns(context);
            var accounts = await users.ListAccountsAsync(
                    cmsSignIns.Keys.ToList(),
                    context.RequestAborted)
                .ConfigureAwait(false);
            // One timestamp for the whole list, so every account's lockout is judged against the
            // same instant.
            var now = DateTime.UtcNow;
            // currentSubjectId is null when the caller's principal has no subject id claim; total
            // counts the accounts returned, not a page.
            return Results.Json(new
            {
                users = accounts.Select(account => ToDto(
                    account,
                    options.Value,
                    now,
                    cmsSignIns)),
                total = accounts.Count,
                host = AccountNames.Domain,
                currentSubjectId = context.User.FindFirstValue(
                    "ixrovik:subject_id")
            });
        });

        group.MapGet("/roles", async (HttpContext context, RuntimeUserStore users) =>
        {
            if (!IsAdministrator(context.User))
            {
                return Results.Forbid();
            }

            // Returns the same roles-plus-host shape that the role POST and DELETE handlers return
            // after a change.
            return Results.Json(await RolesAsync(users, context.RequestAborted)
                .ConfigureAwait(false));
        });

        group.MapPost("/users", async (
            HttpContext context,
            RuntimeUserStore users,
            IOptions<RuntimeSecurityOptions> options,
            CreateRuntimeUserRequest request) =>
        {
            // A non-null result is either a plain Forbid for a non-administrator or a 403 JSON
            // refusal for a missing request marker; null means the handler may go on.
            var refused = RefuseMutation(context);
            if (refused is not null)
            {
                return refused;
            }

            // Both required fields are checked before any store call, so a bad request never
            // touches the database.
            if (string.IsNullOrWhiteSpace(request.UserName))
            {
                return Refuse(400, "user-name-required", "A user name is required.");
            }

            if (string.IsNullOrWhiteSpace(request.Password))
            {
                return Refuse(
                    400,
                    "password-required",
                    "A password is required.",
                    "A user added here signs in with a user name and password.");
            }

            // The duplicate check uses the normalized form, and the conflict message shows that
            // same form. CreateLocalUserAsync still receives the name exactly as sent.
            var qualified = RuntimeUserStore.NormalizeDisplayUserName(request.UserName);
            if (await users.FindByUserNameAsync(qualified, context.RequestAborted)
                .ConfigureAwait(false) is not null)
            {
                return Refuse(
                    409,
                    "user-name-taken",
                    "This user name is taken.",
                    $"An account named {qualified} exists already.");
            }

            try
            {
                // Accounts created here never start with a forced password change, whatever the
                // request holds.
                var user = await users.CreateLocalUserAsync(
                        request.UserName,
                        request.Password,
                        request.DisplayName,
                        request.Email,
                        administrator: request.IsAdministrator,
                        mustChangePassword: false,
                        context.RequestAborted)
                    .ConfigureAwait(false);
                // Administrator access is set only through IsAdministrator, so the Administrators
                // role is stripped from the chosen roles. Null RoleNames gives an empty list, and
                // SetUserRolesAsync is then skipped.
                var roles = WithoutAdministrators(request.RoleNames);
                if (roles.Count > 0)
                {
                    await users.SetUserRolesAsync(
                            user.UserName,
                            roles,
                            directory: false,
                            context.RequestAborted,
                            CallerSubjectId(context.User))
                        .ConfigureAwait(false);
                }

                // The new account is reloaded as a summary so the 201 body has the same shape as
                // the list. The null-forgiving operator assumes the account just created is found.
                var account = await FindAccountAsync(
                        context,
                        users,
                        user.SubjectId,
                        context.RequestAborted)
                    .ConfigureAwait(false);
                return Results.Json(
                    ToDto(account!, options.Value, DateTime.UtcNow, CmsSignIns(context)),
                    statusCode: 201);
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidOperationException or DbException)
            {
                // The exception's message is passed to the client as the refusal's details.
                return Refuse(400, "user-not-created", "The user could not be added.", exception.Message);
            }
        });

        group.MapPut("/users/{subjectId}", async (
            HttpContext context,
            RuntimeUserStore users,
            IOptions<RuntimeSecurityOptions> options,
            string subjectId,
            UpdateRuntimeUserRequest request) =>
        {
            var refused = RefuseMutation(context);
            if (refused is not null)
            {
                return refused;
            }

            // A subject id that is not a GUID is refused before any lookup.
            if (!Guid.TryParse(subjectId, out var parsed))
            {
                return Refuse(400, "invalid-subject", "This is not an account id.");
            }

            if (string.IsNullOrWhiteSpace(request.UserName))
            {
                return Refuse(400, "user-name-required", "A user name is required.");
            }

            // The stored record is loaded first because the guards below need its preview flag,
            // user name, administrator flag and password hash.
            var current = await users.FindBySubjectIdAsync(parsed, context.RequestAborted)
                .ConfigureAwait(false);
            if (current is null)
            {
                return Refuse(404, "user-not-found", "This account no longer exists.");
            }

            if (current.IsLimitedPreviewUser)
            {
                return Refuse(
                    409,
                    "preview-guest",
                    "Review guests are not managed here.",
                    "A review guest's access follows the review that invited them.");
            }

            // The comparison ignores case, so a request whose normalized name differs only in
            // letter case passes and is saved as an ordinary update.
            if (!string.Equals(
                    current.UserName,
                    RuntimeUserStore.NormalizeDisplayUserName(request.UserName),
                    StringComparison.OrdinalIgnoreCase))
            {
                return Refuse(
                    409,
                    "user-name-locked",
                    "User names cannot be changed yet.",
                    "Work and settings are still stored under the user name, so a new name "
                    + "would leave them behind. The display name and email can be changed.");
            }

            // The guard blocks only removal: callers may keep or grant their own administrator
            // flag, and another administrator may remove it.
            var self = IsCaller(context.User, parsed);
            if (self && !request.IsAdministrator && current.IsAdministrator)
            {
                return Refuse(
                    409,
                    "own-administrator",
                    "You cannot remove your own administrator access.",
                    "Ask another administrator to do it, so this host always keeps one.");
            }

            if (self && request.IsDisabled)
            {
                return Refuse(
                    409,
                    "own-account-disabled",
                    "You cannot disable your own account.",
                    "Ask another administrator to do it.");
            }

            // A blank or whitespace NewPassword means the password is left unchanged.
            var newPassword = string.IsNullOrWhiteSpace(request.NewPassword)
                ? null
                : request.NewPassword;
            // An account without a stored hash signs in only elsewhere, so a new password is
            // refused before anything is saved. The AccountHasNoPasswordException catch below
            // returns the same response.
            if (newPassword is not null && current.PasswordHash is null)
            {
                return NoPassword(current);
            }

            try
            {
                // Roles go through the same Administrators filter as on create, so the role list
                // cannot grant administrator access.
                var update = new RuntimeAccountUpdate(
                    request.DisplayName,
                    request.Email,
                    request.IsAdministrator,
                    request.IsDisabled,
                    WithoutAdministrators(request.RoleNames));
                var outcome = await users.UpdateAccountAsync(
                        parsed,
                        update,
                        context.RequestAborted,
                        CallerSubjectId(context.User))
                    .ConfigureAwait(false);
                // Only these three statuses refuse; any other status falls through and the handler
                // continues.
                switch (outcome.Status)
                {
                    case RuntimeAccountUpdateStatus.NotFound:
                        return Refuse(404, "user-not-found", "This account no longer exists.");
                    case RuntimeAccountUpdateStatus.PreviewGuest:
                        return Refuse(409, "preview-guest", "Review guests are not managed here.");
                    case RuntimeAccountUpdateStatus.UnknownRole:
                        return Refuse(
                            400,
                            "unknown-role",
                            "A chosen role does not exist.",
                            $"There is no role {outcome.UnknownRole}; reload the page.");
                }

                // The password is set only after UpdateAccountAsync returned a status that did not
                // refuse.
                if (newPassword is not null)
                {
                    await users.SetPasswordAsync(parsed, newPassword, context.RequestAborted)
                        .ConfigureAwait(false);
                }

                // The cookie is reissued after both saves, so the new principal reflects the saved
                // flags and roles.
                if (self)
                {
                    await ReissueOwnCookieAsync(context, users, parsed).ConfigureAwait(false);
                }

                // The reload can still find nothing if the account disappeared after the update,
                // which gives a 404.
                var account = await FindAccountAsync(context, users, parsed, context.RequestAborted)
                    .ConfigureAwait(false);
                if (account is null)
                {
                    return Refuse(404, "user-not-found", "This account no longer exists.");
                }

                return Results.Json(
                    ToDto(account, options.Value, DateTime.UtcNow, CmsSignIns(context)));
            }
            catch (AccountHasNoPasswordException)
            {
                return NoPassword(current);
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidOperationException or DbException)
            {
                return Refuse(400, "user-not-saved", "The account could not be saved.", exception.Message);
            }
        });

        group.MapPost("/roles", async (
            HttpContext context,
            RuntimeUserStore users,
            CreateRuntimeRoleRequest request) =>
        {
            var refused = RefuseMutation(context);
            if (refused is not null)
            {
                return refused;
            }

            // A name whose trimmed form ends in a backslash, such as "Editors\", is refused with
            // the same code as a blank name.
            if (string.IsNullOrWhiteSpace(request.Name)
                || request.Name.Trim().EndsWith('\\'))
            {
                return Refuse(400, "role-name-required", "A role name is required.");
            }

            // AddRoleAsync returns the role name as the store sees it, and the conflict message
            // uses that name rather than the raw input.
            var (change, name) = await users.AddRoleAsync(
                    request.Name,
                    context.RequestAborted)
                .ConfigureAwait(false);
            if (change == RuntimeRoleChange.Exists)
            {
                return Refuse(409, "role-exists", "This role exists already.",
                    $"There is a role {name}.");
            }

            // The 201 body is the full refreshed role list, not just the new role.
            return Results.Json(
                await RolesAsync(users, context.RequestAborted).ConfigureAwait(false),
                statusCode: 201);
        });

        // The role to delete comes from the query string, not from the route.
        group.MapDelete("/roles", async (
            HttpContext context,
            RuntimeUserStore users,
            string? name) =>
        {
            var refused = RefuseMutation(context);
            if (refused is not null)
            {
                return refused;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return Refuse(400, "role-name-required", "A role name is required.");
            }

            // Any result other than the three cases below is treated as deleted, and the refreshed
            // list is returned.
            var change = await users.DeleteRoleAsync(name, context.RequestAborted)
                .ConfigureAwait(false);
            switch (change)
            {
                case RuntimeRoleChange.NotFound:
                    return Refuse(404, "role-not-found", "This role no longer exists.");
                case RuntimeRoleChange.BuiltIn:
                    return Refuse(
                        409,
                        "role-built-in",
                        "The Administrators role cannot be deleted.",
                        "Administrator access is given with the Administrator switch of an account.");
                case RuntimeRoleChange.HasMembers:
                    return Refuse(
                        409,
                        "role-has-members",
                        "This role still has members.",
                        "Take the role away from every account first.");
            }

            return Results.Json(
                await RolesAsync(users, context.RequestAborted).ConfigureAwait(false));
        });

        group.MapDelete("/users/{subjectId}/administrator-override", async (
            HttpContext context,
            RuntimeUserStore users,
            IOptions<RuntimeSecurityOptions> options,
            string subjectId) =>
        {
            var refused = RefuseMutation(context);
            if (refused is not null)
            {
                return refused;
            }

            if (!Guid.TryParse(subjectId, out var parsed))
            {
                return Refuse(400, "invalid-subject", "This is not an account id.");
            }

            // The store call's outcome is not inspected; a 404 can only come from the reload that
            // follows.
            await users.ClearAdministratorOverrideAsync(
                    parsed,
                    CallerSubjectId(context.User),
                    context.RequestAborted)
                .ConfigureAwait(false);
            var account = await FindAccountAsync(context, users, parsed, context.RequestAborted)
                .ConfigureAwait(false);
            return account is null
                ? Refuse(404, "user-not-found", "This account no longer exists.")
                : Results.Json(
                    ToDto(account, options.Value, DateTime.UtcNow, CmsSignIns(context)));
        });

        group.MapGet("/identity-migrations", async (
            HttpContext context,
            RuntimeUserStore users) =>
        {
            if (!IsAdministrator(context.User))
            {
                return Results.Forbid();
            }

            // includeHidden is always true for this administrator view.
            return Results.Json(await users.GetIdentityMigrationRecordsAsync(
                    includeHidden: true,
                    context.RequestAborted)
                .ConfigureAwait(false));
        });

        group.MapPost("/identity-migrations/repair", async (
            HttpContext context,
            RuntimeUserStore users,
            RepairIdentityMigrationRequest request) =>
        {
            var refused = RefuseMutation(context);
            if (refused is not null)
            {
                return refused;
            }

            // The subject id arrives as a string in the body and is parsed here; LegacyName is
            // passed to the store unchecked.
            if (!Guid.TryParse(request.SubjectId, out var subjectId))
            {
                return Refuse(400, "invalid-subject", "This is not an account id.");
            }

            try
            {
                await users.RepairIdentityMigrationAsync(
                        request.LegacyName,
                        subjectId,
                        context.RequestAborted)
                    .ConfigureAwait(false);
                // A successful repair answers 204 with no body, so the client must fetch the
                // records again to see the result.
                return Results.NoContent();
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidOperationException or DbException)
            {
                return Refuse(400, "repair-failed", "The old account name could not be assigned.", exception.Message);
            }
        });

        return endpoints;
    }

    /// <summary>
    /// Reissues this administrator's own cookie after a change to their account, so the
    /// change does not have to wait out the cookie lifetime.
    /// </summary>
    /// <remarks>
    /// The cookie carries the principal the handler built when it signed them in; turning
    /// administrator off or disabling the account would otherwise survive in it until the
    /// cookie expired.
    /// </remarks>
    private static async Task ReissueOwnCookieAsync(
        HttpContext context,
        RuntimeUserStore users,
        Guid subjectId)
    {
        var fresh = await users.FindBySubjectIdAsync(subjectId, context.RequestAborted)
            .ConfigureAwait(false);
        // A missing or now-disabled account gets no new cookie; the existing cookie is left as it
        // is.
        if (fresh is null || fresh.IsDisabled)
        {
            return;
        }

        // Keep the session the person chose: a persistent cookie we re-issued as a
        // browser session would log them out when they closed it, and vice versa.
        var properties = context.Features
            .Get<IAuthenticateResultFeature>()?
            .AuthenticateResult?.Properties?.Clone() ?? new AuthenticationProperties();
        // Clearing IssuedUtc lets the cookie handler stamp the current time on the reissued ticket
        // instead of copying the old sign-in time.
        properties.AllowRefresh = true;
        properties.IssuedUtc = null;

        // The authentication type of the current identity is kept, and the cookie scheme name is
        // the fallback when the identity has none.
        var provider = context.User.Identity?.AuthenticationType ?? "Ixrovik.RuntimeCookie";
        var principal = RuntimePrincipalFactory.Create(fresh, provider);
        await context.SignInAsync(
                "Ixrovik.RuntimeCookie",
                principal,
                properties)
            .ConfigureAwait(false);

        // The request has already built its own copy of the principal, so the reissued
        // cookie alone would take effect on the next request. Replacing it here means the
        // response that goes out with the cookie matches it.
        context.User = principal;
    }

    /// <summary>
    /// Shared by the role GET, POST and DELETE handlers, so all three return the same shape: each
    /// role's name, member count and Administrators flag, plus the host domain.
    /// </summary>
    private static async Task<object> RolesAsync(
        RuntimeUserStore users,
        CancellationToken cancellationToken)
    {
        var roles = await users.ListRolesAsync(cancellationToken).ConfigureAwait(false);
        return new
        {
            roles = roles.Select(role => new RuntimeRoleDto(
                role.Name,
                role.MemberCount,
                role.IsAdministrators)),
            host = AccountNames.Domain
        };
    }

    /// <summary>
    /// Lists every account with the enabled CMS providers and picks one by subject id. The result
    /// matches an entry of the full list exactly, and null means no account has that id.
    /// </summary>
    private static async Task<RuntimeAccountSummary?> FindAccountAsync(
        HttpContext context,
        RuntimeUserStore users,
        Guid subjectId,
        CancellationToken cancellationToken)
    {
        var accounts = await users.ListAccountsAsync(
                CmsSignIns(context).Keys.ToList(),
                cancellationToken)
            .ConfigureAwait(false);
        return accounts.FirstOrDefault(account => account.SubjectId == subjectId);
    }

    /// <summary>
    /// Null becomes an empty list. Blank entries are dropped, and "ixrovik\Administrators" is
    /// matched after trimming, ignoring case. For example, [" ixrovik\administrators ", "",
    /// "Editors"] becomes ["Editors"]. Other entries keep their original spacing.
    /// </summary>
    private static IReadOnlyList<string> WithoutAdministrators(IReadOnlyList<string>? roleNames)
    {
        return (roleNames ?? Array.Empty<string>())
            .Where(role => !string.IsNullOrWhiteSpace(role)
                && !string.Equals(
                    role.Trim(),
                    "ixrovik\\Administrators",
                    StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Used both by the pre-check in the update handler and by its AccountHasNoPasswordException
    /// catch, so both paths give the same 409.
    /// </summary>
    private static IResult NoPassword(RuntimeUserRecord user) => Refuse(
        409,
        "no-password",
        "This account has no password.",
        $"{RuntimePrincipalFactory.DisplayNameOf(user.DisplayName, user.UserName)} signs in with "
        + "another service, so Ixrovik keeps no password for it.");

    /// <summary>
    /// details falls back to summary, so every refusal body has a non-null details string; for
    /// example Refuse(404, "role-not-found", "This role no longer exists.") repeats the summary as
    /// details.
    /// </summary>
    private static IResult Refuse(int status, string code, string summary, string? details = null)
        => Results.Json(new { code, summary, details = details ?? summary }, statusCode: status);

    /// <summary>
    /// The administrator check comes first, so a non-administrator gets Forbid even without the
    /// header. The header match ignores case; if the header is sent more than once, the cast joins
    /// the values with commas and the match fails.
    /// </summary>
    private static IResult? RefuseMutation(HttpContext context)
    {
        if (!IsAdministrator(context.User))
        {
            return Results.Forbid();
        }

        return string.Equals(
            (string?)context.Request.Headers["X-Ixrovik-Request"],
            "fetch",
            StringComparison.OrdinalIgnoreCase)
            ? null
            : Refuse(403, "request-marker-missing", "Missing same-origin request marker.");
    }

    /// <summary>
    /// Null when the claim is absent or not a GUID; the store calls receive it as the acting
    /// account.
    /// </summary>
    private static Guid? CallerSubjectId(ClaimsPrincipal principal)
        => Guid.TryParse(principal.FindFirstValue("ixrovik:subject_id"), out var subjectId)
            ? subjectId
            : null;

    /// <summary>
    /// False when the caller has no parseable subject id claim, so the self-protection guards in
    /// the update handler do not apply to such a caller.
    /// </summary>
    private static bool IsCaller(ClaimsPrincipal principal, Guid subjectId)
        => Guid.TryParse(principal.FindFirstValue("ixrovik:subject_id"), out var caller)
           && caller == subjectId;

    /// <summary>
    /// An unauthenticated principal is never an administrator. An authenticated one qualifies
    /// through either the is_administrator claim equal to "true" in any case, or membership in the
    /// Administrators role.
    /// </summary>
    private static bool IsAdministrator(ClaimsPrincipal principal)
    {
        return (principal.Identity?.IsAuthenticated ?? false)
               && (string.Equals(
                       principal.FindFirstValue("ixrovik:is_administrator"),
                       "true",
                       StringComparison.OrdinalIgnoreCase)
                   || principal.IsInRole("ixrovik\\Administrators"));
    }

    /// <summary>
    /// The CMS sign-in schemes this server has enabled, keyed by provider.
    /// </summary>
    private static IReadOnlyDictionary<string, ICmsSignInScheme> CmsSignIns(HttpContext context)
    {
        // Several schemes can map to one provider; the first one a request would
        // reach names it.
        return CmsSignInEndpoints.Schemes(context.RequestServices)
            .GroupBy(scheme => scheme.Provider, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Internal so other code can build the same account shape. The subject id is written in the
    /// hyphenated "D" form. A lockout end is reported only while it is still in the future: one
    /// that ended at 10:00 and is checked at 10:05 gives null. Without a scheme map, administrator
    /// grants show the raw provider key.
    /// </summary>
    internal static RuntimeUserAdminDto ToDto(
        RuntimeAccountSummary account,
        RuntimeSecurityOptions options,
        DateTime utcNow,
        IReadOnlyDictionary<string, ICmsSignInScheme>? cmsSignIns = null)
        => new(
            account.SubjectId.ToString("D"),
            account.UserName,
            account.DisplayName,
            account.Email,
            account.IsAdministrator,
            account.IsDisabled,
            false,
            account.MustChangePassword,
            account.RoleNames,
            account.HasPassword,
            account.SignIns
                .Select(signIn => new RuntimeSignInMethodDto(
                    signIn.Kind,
                    Label(signIn, options, cmsSignIns),
                    signIn.Account))
                .ToList(),
            account.LastSignInUtc,
            account.LockoutEndUtc is { } lockedUntil && lockedUntil > utcNow ? lockedUntil : null,
            // The CMS's *role* name, not its provider label: what a security team's
            // access review compares against the group the role now comes from.
            account.AdministratorGrantedBy
                .Select(provider => cmsSignIns != null
                    && cmsSignIns.TryGetValue(provider, out var cms)
                    ? cms.AdministratorRoleName
                    : provider)
                .ToList(),
            account.AdministratorRemovedByHand);

    /// <summary>
    /// The cases are tried in order: the exact kind "password" gives "Password". A kind that is an
    /// enabled CMS provider gives that CMS's name. Any other kind takes the configured OIDC display
    /// name when OIDC is enabled and the name is not blank. Otherwise it takes the host of an
    /// absolute issuer URI, then the issuer text, and "Single sign-on" when there is no issuer.
    /// </summary>
    private static string Label(
        RuntimeAccountSignIn signIn,
        RuntimeSecurityOptions options,
        IReadOnlyDictionary<string, ICmsSignInScheme>? cmsSignIns)
    {
        return signIn.Kind switch
        {
            "password" => "Password",
            { } kind when cmsSignIns is not null
                    && cmsSignIns.TryGetValue(kind, out var scheme) => scheme.CmsName,
            _ => options.Oidc is { Enabled: true, DisplayName: { } name }
                 && !string.IsNullOrWhiteSpace(name)
                ? name
                : Uri.TryCreate(signIn.Issuer, UriKind.Absolute, out var uri)
                    ? uri.Host
                    : signIn.Issuer ?? "Single sign-on"
        };
    }
}

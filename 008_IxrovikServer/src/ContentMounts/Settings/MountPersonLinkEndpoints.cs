using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// The administrator's person links of a connector CMS: a person is linked to a user the CMS names, on the live
/// mount behind a mount key, once the CMS has confirmed the user. The CMS's own rules come in
/// <see cref="MountPersonLinkRules"/>; the live mount comes from the integration.
/// </summary>
public static class MountPersonLinkEndpoints
{
    /// <summary>Maps <c>POST /mounts/{mountKey}/people/{subjectId}/link</c> on the integration's group.</summary>
    public static RouteGroupBuilder MapMountPersonLinks(
        this RouteGroupBuilder group,
        MountPersonLinkRules rules,
        Func<IServiceProvider, string, Task<IMountPersonLinkTarget?>> serving)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(serving);

        group.MapPost("/mounts/{mountKey}/people/{subjectId}/link",
            (HttpContext context, string mountKey, string subjectId, MountPersonLinkRequest request) =>
                LinkAsync(context, rules, serving, mountKey, subjectId, request));
        return group;
    }

    private static async Task<IResult> LinkAsync(
        HttpContext context,
        MountPersonLinkRules rules,
        Func<IServiceProvider, string, Task<IMountPersonLinkTarget?>> serving,
        string mountToken,
        string subjectId,
        MountPersonLinkRequest request)
    {
        // Only an administrator links other people, and only with the request proof.
        if (AdministratorRequests.RefuseMutation(context) is { } refusal)
        {
            return refusal;
        }

        if (!IxrovikSession.TryGetSubjectId(context.User, out var administratorId))
        {
            return Results.Forbid();
        }

        if (MountAccountLinkEndpoints.Vault(context) is not { } vault)
        {
            return MountSettingsAnswers.RequiresSql(rules.Cms);
        }

        try
        {
            return await LinkAsync(
                rules,
                mountKey => serving(context.RequestServices, mountKey),
                vault, administratorId, mountToken, subjectId, request?.Username ?? "", request?.Replace ?? false,
                context.RequestAborted).ConfigureAwait(false);
        }
        catch (SqlException exception)
        {
            return MountSettingsAnswers.StorageFailure(context, exception, $"The {rules.Cms} person link could not be stored.");
        }
    }

    /// <summary>
    /// Links the person <paramref name="subjectId"/> to the CMS user <paramref name="username"/> on the mount of
    /// <paramref name="mountToken"/>, once the serving mount has confirmed the user. A user other people hold is
    /// taken from them only with <paramref name="replace"/>; otherwise they are named in the refusal.
    /// </summary>
    public static async Task<IResult> LinkAsync(
        MountPersonLinkRules rules,
        Func<string, Task<IMountPersonLinkTarget?>> serving,
        ILinkedCmsTokenVault vault,
        Guid administratorId,
        string mountToken,
        string subjectId,
        string username,
        bool replace,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(serving);
        ArgumentNullException.ThrowIfNull(vault);

        string mountKey;
        try
        {
            mountKey = MountRouteKey.Decode(mountToken);
        }
        catch (ArgumentException exception)
        {
            return MountSettingsAnswers.LinkRefused(rules.Cms, StatusCodes.Status400BadRequest, "invalid-request", exception.Message);
        }

        if (!Guid.TryParse(subjectId, out var subject) || subject == Guid.Empty)
        {
            return MountSettingsAnswers.LinkRefused(rules.Cms, StatusCodes.Status400BadRequest, "invalid-request",
                "The person to link is named by their subject id.");
        }

        // The name is judged before the CMS is asked, so a malformed name never reaches it.
        var user = (username ?? "").Trim();
        if (!rules.IsUser(user))
        {
            return MountSettingsAnswers.LinkRefused(rules.Cms, StatusCodes.Status400BadRequest, "invalid-user", rules.UserRule);
        }

        var target = await serving(mountKey).ConfigureAwait(false);
        if (target is null)
        {
            return MountSettingsAnswers.LinkRefused(rules.Cms, StatusCodes.Status409Conflict, "mount-not-serving",
                $"{rules.Cms} mount '{mountKey}' is not serving now, so no user of it can be linked.");
        }

        MountPersonCheck check;
        try
        {
            check = await target.CheckAsync(user, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return MountSettingsAnswers.LinkRefused(rules.Cms, StatusCodes.Status502BadGateway, "unreachable",
                $"{rules.Cms} could not confirm the user '{user}' now ({exception.Message}). Try again.");
        }

        if (check is MountPersonCheck.Refused refused)
        {
            return MountSettingsAnswers.LinkRefused(rules.Cms, StatusCodes.Status422UnprocessableEntity, refused.Code, refused.Message);
        }

        var answered = (MountPersonCheck.Answered)check;
        // The CMS's own spelling of the user is the one vaulted; the link's token is the user itself.
        var cmsUser = string.IsNullOrWhiteSpace(answered.User) ? user : answered.User;

        var result = await vault.LinkByAdministratorAsync(administratorId, subject, rules.Provider, target.LinkScope,
            cmsUser, cmsUser, answered.Email, replace, cancellationToken).ConfigureAwait(false);

        if (result.Link is null)
        {
            return MountSettingsAnswers.LinkRefused(rules.Cms, StatusCodes.Status409Conflict, "held-by-others",
                $"The {rules.Cms} user '{cmsUser}' is linked to another Ixrovik person. Link again with replace to move it.",
                ("heldBy", result.HeldBy));
        }

        // The mount drops what it held for everyone whose link changed, so its next read sees the new links.
        target.ForgetPerson(subject.ToString("D"));
        foreach (var other in result.Replaced)
        {
            target.ForgetPerson(other.ToString("D"));
        }

        return Results.Ok(new
        {
            mountKey,
            subjectId = subject,
            user = cmsUser,
            email = answered.Email,
            replaced = result.Replaced,
        });
    }
}

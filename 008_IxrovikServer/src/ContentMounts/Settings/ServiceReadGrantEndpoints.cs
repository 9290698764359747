using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// The service-read grant routes of one integration's mounts: who may read a mount's content
/// through the service, granted and withdrawn by an administrator.
/// </summary>
internal static class ServiceReadGrantEndpoints
{
    /// <summary>
    /// Maps list, grant and revoke under <c>/mounts/{mountKey}/service-read-grants</c>. A null target
    /// resolver means no settings store is registered, which answers as requiring SQL.
    /// </summary>
    internal static RouteGroupBuilder MapServiceReadGrantRoutes(
        this RouteGroupBuilder group,
        Func<IServiceProvider, IServiceReadGrantTargets?> targetsOf,
        Func<IServiceProvider, string> cmsNameOf)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(targetsOf);
        ArgumentNullException.ThrowIfNull(cmsNameOf);

        group.MapGet("/mounts/{mountKey}/service-read-grants",
            (HttpContext context, string mountKey) => ListAsync(context, mountKey, targetsOf, cmsNameOf));

        group.MapPut("/mounts/{mountKey}/service-read-grants/{subjectId:guid}",
            (HttpContext context, string mountKey, Guid subjectId, ServiceReadGrantRequest request) =>
                GrantAsync(context, mountKey, subjectId, request, targetsOf, cmsNameOf));

        group.MapDelete("/mounts/{mountKey}/service-read-grants/{subjectId:guid}",
            (HttpContext context, string mountKey, Guid subjectId) =>
                RevokeAsync(context, mountKey, subjectId, targetsOf, cmsNameOf));

        return group;
    }

    private static async Task<IResult> ListAsync(
        HttpContext context, string mountKey,
        Func<IServiceProvider, IServiceReadGrantTargets?> targetsOf, Func<IServiceProvider, string> cmsNameOf)
    {
        var cmsName = cmsNameOf(context.RequestServices);
        if (!AdministratorRequests.IsAdministrator(context.User))
            return Results.Forbid();
        if (!TryDecode(cmsName, ref mountKey, out var keyRefusal))
            return keyRefusal!;
        if (targetsOf(context.RequestServices) is not { } targets
            || context.RequestServices.GetService<ContentServiceReadGrantStore>() is not { } store)
            return MountSettingsAnswers.RequiresSql(cmsName);

        try
        {
            var target = await targets.ResolveAsync(mountKey, context.RequestAborted).ConfigureAwait(false);
            var grants = await store.ListAsync(MountIdentity.Of(targets.Provider, mountKey), context.RequestAborted)
                .ConfigureAwait(false);
            return Results.Ok(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["mount"] = target.Summary,
                ["storeId"] = target.StoreId,
                ["grants"] = grants,
            });
        }
        catch (Exception exception) when (Refusal(context, cmsName, mountKey, exception) is { } refusal)
        {
            return refusal;
        }
    }

    private static async Task<IResult> GrantAsync(
        HttpContext context, string mountKey, Guid subjectId, ServiceReadGrantRequest request,
        Func<IServiceProvider, IServiceReadGrantTargets?> targetsOf, Func<IServiceProvider, string> cmsNameOf)
    {
        if (AdministratorRequests.RefuseMutation(context) is { } refused)
            return refused;
        var cmsName = cmsNameOf(context.RequestServices);
        if (!TryDecode(cmsName, ref mountKey, out var keyRefusal))
            return keyRefusal!;
        // The grant records who gave it, so a principal without a subject cannot grant.
        if (!IxrovikSession.TryGetSubjectId(context.User, out var grantedBy) || grantedBy == Guid.Empty)
            return Results.Unauthorized();
        if (request is null || string.IsNullOrWhiteSpace(request.ExpectedStoreId))
            return MountSettingsAnswers.GrantRefused(cmsName, StatusCodes.Status400BadRequest, "invalid-request",
                "The expected mount revision and store id are required.");
        if (targetsOf(context.RequestServices) is not { } targets
            || context.RequestServices.GetService<ContentServiceReadGrantStore>() is not { } store)
            return MountSettingsAnswers.RequiresSql(cmsName);

        try
        {
            var target = await targets.RequireExactAsync(
                mountKey, request.ExpectedMountRevision, request.ExpectedStoreId, context.RequestAborted).ConfigureAwait(false);
            var grant = await store.GrantAsync(
                MountIdentity.Of(targets.Provider, mountKey), target.StoreId, subjectId, grantedBy, context.RequestAborted)
                .ConfigureAwait(false);
            return Results.Ok(grant);
        }
        catch (Exception exception) when (Refusal(context, cmsName, mountKey, exception) is { } refusal)
        {
            return refusal;
        }
    }

    private static async Task<IResult> RevokeAsync(
        HttpContext context, string mountKey, Guid subjectId,
        Func<IServiceProvider, IServiceReadGrantTargets?> targetsOf, Func<IServiceProvider, string> cmsNameOf)
    {
        if (AdministratorRequests.RefuseMutation(context) is { } refused)
            return refused;
        var cmsName = cmsNameOf(context.RequestServices);
        if (!TryDecode(cmsName, ref mountKey, out var keyRefusal))
            return keyRefusal!;
        if (targetsOf(context.RequestServices) is not { } targets
            || context.RequestServices.GetService<ContentServiceReadGrantStore>() is not { } store)
            return MountSettingsAnswers.RequiresSql(cmsName);

        try
        {
            // A withdrawal needs no live target: a grant on a mount that stopped taking grants can
            // still be taken away.
            await store.RevokeAsync(MountIdentity.Of(targets.Provider, mountKey), subjectId, context.RequestAborted)
                .ConfigureAwait(false);
            return Results.NoContent();
        }
        catch (Exception exception) when (Refusal(context, cmsName, mountKey, exception) is { } refusal)
        {
            return refusal;
        }
    }

    /// <summary>
    /// A changed mount answers as mount-changed, a mount that takes no grants as a conflict and a bad
    /// argument as a bad request; any other failure is the settings answers' to give, or rethrown.
    /// </summary>
    private static IResult? Refusal(HttpContext context, string cmsName, string mountKey, Exception exception) =>
        exception switch
        {
            MountRevisionConflictException conflict => MountSettingsAnswers.GrantRefused(
                cmsName, StatusCodes.Status409Conflict, MountSettingsAnswers.MountChangedCode, conflict.Message,
                ("currentMountRevision", conflict.CurrentMountRevision)),
            InvalidOperationException refusal => MountSettingsAnswers.GrantRefused(
                cmsName, StatusCodes.Status409Conflict, "mount-not-grantable", refusal.Message),
            ArgumentException invalid => MountSettingsAnswers.GrantRefused(
                cmsName, StatusCodes.Status400BadRequest, "invalid-request", invalid.Message),
            _ => MountSettingsAnswers.Failure(context, cmsName, mountKey, exception, $"The {cmsName} service-read grants could not be read or changed"),
        };

    private static bool TryDecode(string cmsName, ref string mountKey, out IResult? refusal)
    {
        try
        {
            mountKey = MountRouteKey.Decode(mountKey);
            refusal = null;
            return true;
        }
        catch (ArgumentException exception)
        {
            refusal = MountSettingsAnswers.GrantRefused(cmsName, StatusCodes.Status400BadRequest, "invalid-request", exception.Message);
            return false;
        }
    }
}

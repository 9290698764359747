#nullable enable

using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Magnolia.Server.People;

/// <summary>
/// What narrows a Magnolia mount's person-link endpoints for the core's
/// account views: the rule of an account to link to, and the live mount
/// found behind an administered target.
/// </summary>
internal static class MagnoliaPersonLinkEndpoints
{
    /// <summary>An upper bound on a Magnolia username.</summary>
    internal const int MaxUsernameLength = 128;

    /// <summary>
    /// One rule set shared by the mapped endpoints and the administrator's own link, so both judge
    /// usernames alike.
    /// </summary>
    internal static readonly MountPersonLinkRules Rules = new()
    {
        Cms = "Magnolia",
        Provider = "magnolia",
        IsUser = IsUsername,
        UserRule = $"A Magnolia username is up to {MaxUsernameLength} ASCII letters, digits, dots, underscores, dashes and at signs.",
    };

    /// <summary>Wires the person-link endpoints of a Magnolia mount view.</summary>
    internal static RouteGroupBuilder MapMagnoliaPersonLinks(this RouteGroupBuilder group) =>
        group.MapMountPersonLinks(
            Rules,
            (services, mountKey) => ServingAsync(
                services.GetService<MountOwnerCollectionFactory<MagnoliaMountProvider>>(),
                mountKey));

    /// <summary>The live mount an administered Magnolia target answers for.</summary>
    static async Task<IMountPersonLinkTarget?> ServingAsync(
        MountOwnerCollectionFactory<MagnoliaMountProvider>? owners,
        string mountKey)
    {
        // Without the owner factory registered, no mount can be served, so every target reads as
        // missing.
        if (owners is null)
        {
            return null;
        }

        // A key with no owner, or an owner not serving a mount yet, both give null; callers treat
        // that as no link target.
        var mount = (await owners.GetCollectionAsync().ConfigureAwait(false))
            .TryGetOwner(mountKey, out var owner)
                ? owner?.ServingMount
                : null;

        return mount is null ? null : new MagnoliaLinkMount(mount);
    }

    /// <summary>Links the administrator's own account to a Magnolia user.</summary>
    internal static Task<IResult> LinkAsync(
        MountOwnerCollectionFactory<MagnoliaMountProvider> owners,
        ILinkedCmsTokenVault vault,
        Guid administratorId,
        string mountToken,
        string subjectId,
        string username,
        bool replace,
        CancellationToken cancellationToken) =>
        MountPersonLinkEndpoints.LinkAsync(
            Rules,
            mountKey => ServingAsync(owners, mountKey),
            vault, administratorId, mountToken, subjectId, username, replace,
            cancellationToken);

    /// <summary>
    /// A Magnolia username: ASCII letters, digits, dots, underscores, dashes
    /// and at signs, up to <see cref="MaxUsernameLength"/>. Loose on purpose:
    /// the site decides which usernames exist.
    /// </summary>
    internal static bool IsUsername(string username) =>
        username.Length is > 0 and <= MaxUsernameLength
        && username.All(
            c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or '@');
}

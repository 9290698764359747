using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Typo3.Server.Mounts;

namespace Ixrovik.Typo3.Server.People;

/// <summary>
/// What narrows a TYPO3 mount's person-link endpoints for the core's account views: the rule of a
/// backend user to link to, and the live mount found behind an administered target.
/// </summary>
internal static class Typo3PersonLinkEndpoints
{
    /// <summary>One rule set for the mapped endpoints, so every link judges backend users alike.</summary>
    internal static readonly MountPersonLinkRules Rules = new()
    {
        Cms = "TYPO3",
        Provider = "typo3",
        IsUser = Typo3LinkScope.IsBackendUser,
        UserRule = "A TYPO3 backend user is named by its uid: a whole number from 1 to 2147483647, without leading zeros.",
    };

    /// <summary>Wires the person-link endpoints of a TYPO3 mount view.</summary>
    internal static RouteGroupBuilder MapTypo3PersonLinks(this RouteGroupBuilder group) =>
        group.MapMountPersonLinks(
            Rules,
            async (services, mountKey) => await Typo3LinkMount.ServingAsync(services, mountKey).ConfigureAwait(false));
}

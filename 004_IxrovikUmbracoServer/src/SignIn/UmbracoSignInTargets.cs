using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security.SignIn;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Protocol;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// Finds the sign-in target behind a mount key: the installation that serves it and the scope naming it. A mount whose
/// installation is unknown or bound elsewhere is a refusal.
/// </summary>
internal sealed class UmbracoSignInTargets(
    MountOwnerCollectionFactory<UmbracoMountProvider> owners,
    IServiceProvider services) : IUmbracoSignInTargets
{
    /// <summary>
    /// The scopes of the installations with a connected administrator. <c>null</c> when no mount settings are registered
    /// or the scopes could not be read.
    /// </summary>
    public async Task<IReadOnlySet<string>?> ConnectedInstallationsAsync(CancellationToken cancellationToken)
    {
        // Without registered mount settings there is nothing to read scopes from, so the answer is
        // null rather than an empty set.
        var settings = MountSettings<UmbracoMountSettings>.Of(services);
        if (settings is null)
        {
            return null;
        }

        try
        {
            return await settings.ConnectedAdministratorScopesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // A failed read reports null instead of throwing, while a cancellation still
            // propagates to the caller.
            return null;
        }
    }

    /// <inheritdoc />
    public UmbracoSignInTarget? ForMount(string mountKey, out string? refusal)
    {
        refusal = null;
        // A mount with no owner on this host, or an owner that serves no settings, is refused
        // before anything else is checked.
        if (!owners.TryGetOwner(mountKey, out var host) || host?.ServingSettings is not { } settings)
        {
            refusal = "Umbraco mount '" + mountKey + "' serves no site on this host now.";
            return null;
        }

        // A site read under its API user holds no personal Umbraco identity to sign in to.
        if (settings.Attribution != UmbracoAttribution.LinkedPerson)
        {
            refusal = "Umbraco mount '" + mountKey
                + "' is read with its API user under Ixrovik grants; no personal Umbraco account is used there.";
            return null;
        }

        // Only the scheme, host and port are kept, so targets are compared by origin and never by
        // path.
        var origin = settings.Connection.BaseUri.GetLeftPart(UriPartial.Authority);
        var installation = host.ServingInstallation?.Identity;
        // An installation id of Guid.Empty counts as no installation, the same as a missing
        // identity.
        if (installation is not { } id || id == Guid.Empty)
        {
            refusal = UmbracoPersonLinkRefusals.NoInstallation(origin, null);
            return null;
        }

        // The installation the mount is bound to, checked against the claims of every mount on this host.
        var refusedBinding = MountInstallationBinding.ServingRefusal(mountKey, id, Claims(mountKey, host), UmbracoInstallations.Texts);
        if (refusedBinding is not null)
        {
            refusal = refusedBinding.TrimEnd('.') + UmbracoPersonLinkRefusals.MountMarker(mountKey) + ".";
            return null;
        }

        var oidc = host.ServingInstallation?.Status?.Oidc;
        return new UmbracoSignInTarget(origin, UmbracoLinkScope.Of(id), mountKey, oidc);
    }

    /// <inheritdoc/>
    public async Task<(UmbracoSignInTarget? Target, string? Refusal)> ForLeadAsync(string mountKey, CancellationToken cancellationToken)
    {
        // Loading the collection first lets the binding check see every mount's claim, not only
        // the asked mount's claim.
        await owners.GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        var target = ForMount(mountKey, out var refusal);
        return (target, refusal);
    }

    /// <inheritdoc/>
    public async Task<UmbracoSignInTarget?> ForFlowAsync(string origin, string scope, CancellationToken cancellationToken)
        => (await ServingAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(target => string.Equals(target.Origin, origin, StringComparison.Ordinal)
                && string.Equals(target.Scope, scope, StringComparison.Ordinal));

    /// <inheritdoc/>
    public async Task<string?> OriginOfAsync(string scope, CancellationToken cancellationToken)
        => (await ServingAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(target => string.Equals(target.Scope, scope, StringComparison.Ordinal))?.Origin;

    async Task<IReadOnlyList<UmbracoSignInTarget>> ServingAsync(CancellationToken cancellationToken)
    {
        // Mounts that are refused drop out silently, so flow and origin lookups only ever match a
        // target that can sign someone in.
        var collection = await owners.GetCollectionAsync(cancellationToken).ConfigureAwait(false);
        var targets = new List<UmbracoSignInTarget>();
        foreach (var key in collection.MountKeys)
        {
            if (ForMount(key, out _) is { } target)
            {
                targets.Add(target);
            }
        }

        return targets;
    }

    // Every mount's own installation claim. While the collection has not loaded yet, only the asked mount's claim is
    // given; the asked mount's claim is always included.
    IEnumerable<(string MountKey, MountInstallationBinding Binding, Guid? InstallationId)> Claims(
        string mountKey, UmbracoMountProvider asked)
    {
        // The load is only inspected here and never awaited, so this sync path cannot block; a
        // cancel-free token suits that.
        var load = owners.GetCollectionAsync(CancellationToken.None);
        if (!load.IsCompletedSuccessfully)
        {
            // Before the load completes, the binding is checked against the asked mount alone.
            return [asked.InstallationClaim];
        }

        var claims = new List<(string MountKey, MountInstallationBinding Binding, Guid? InstallationId)>();
        foreach (var adder in load.Result.MountKeys)
        {
            if (owners.TryGetOwner(adder, out var host) && host is not null)
            {
                claims.Add(host.InstallationClaim);
            }
        }

        if (!claims.Any(claim => string.Equals(claim.MountKey, mountKey, StringComparison.Ordinal)))
        {
            // Without this, a mount the owner lookup skipped would be judged with no claim of its
            // own.
            claims.Add(asked.InstallationClaim);
        }

        return claims;
    }

    /// <inheritdoc/>
    public bool Serves(string mountKey)
        => owners.TryGetOwner(mountKey, out var host) && host?.ServingSettings is not null;
}

/*
 * Turns a mount key into a connector sign-in target for one provider, then builds the guard that
 * re-checks that target when the link is made. ResolveAsync reads the mount's settings and asks
 * the host's link service for its store and scope. It then confirms that the serving capability's
 * link scope is the same. Each failed check becomes a refusal with an HTTP status and a code.
 * Guard expects a target from ResolveAsync that carries a scope.
 */
using System.Data.Common;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// The connector sign-in targets over the host's own mounts, one provider at a time: the mount a sign-in
/// acts for, the capability serving it, and the guard that re-checks the mount when the link is made.
/// </summary>
internal sealed class MountConnectorSignInTargets<TSettings>(IServiceProvider services, string provider, string cmsName) : IConnectorSignInTargets
    where TSettings : class
{
    public string Provider => provider;

    public string CmsName => cmsName;

    public async Task<ConnectorSignInTarget> ResolveAsync(string? mountKey, CancellationToken cancellationToken)
    {
        MountSettings<TSettings>? settings = MountSettings<TSettings>.Of(services);

        // With no settings store there is nothing to read the mount from, so this answers 503
        // before any other service is looked up.
        if (settings is null)
            return ConnectorSignInTarget.Refused(503, "requires-sql", MountSettingsAnswers.RequiresSqlMessage(cmsName));

        // The host's own link decision.
        IMountAccountLinks<TSettings>? links = services.GetService<IMountAccountLinks<TSettings>>();
        IConnectorLinkRedeemer<TSettings>? redeemer = services.GetService<IConnectorLinkRedeemer<TSettings>>();

        // Both services are required; if either is missing the request is refused with 404.
        if (links is null || redeemer is null)
            return ConnectorSignInTarget.Refused(404, "mount-not-linkable", cmsName + " mounts take no person's own sign-in on this host.");

        MountSettingsTarget<TSettings> mount;
        try
        {
            mount = await settings.ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            // Exceptions of other types are not caught and propagate to the caller.
            return ConnectorSignInTarget.Refused(400, "invalid-request", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // An unreadable mount becomes a 409 that keeps the exception as the reason.
            return ConnectorSignInTarget.NotResolved(mountKey!, ex);
        }

        // The key from the resolved summary, not the requested one, is used in every later message
        // and in the target.
        string resolvedKey = mount.Summary.MountKey;
        MountAccountLinkTarget link = links.TargetOf(mount);

        if (link.Refusal is { } refusal)
            return ConnectorSignInTarget.Refused(409, "mount-not-linkable", refusal);

        // A link with no refusal but no store or scope is still refused with 409.
        if (!link.Linkable || link.StoreId is not { } storeId || link.Scope is not { } scope)
            return ConnectorSignInTarget.Refused(409, "mount-not-linkable",
                cmsName + " mount '" + resolvedKey + "' is not connected, so nobody signs in to it yet.");

        // The capability serving the mount must serve the installation its settings name.
        IConnectorLinkMount? serving = await redeemer.ServingAsync(resolvedKey, cancellationToken).ConfigureAwait(false);

        if (serving is null)
            return ConnectorSignInTarget.Refused(409, "mount-not-serving",
                $"{cmsName} mount '{resolvedKey}' is not served on this host now, so {cmsName} cannot sign you in to it. Try again later.");

        // An ordinal mismatch here means the capability serves an installation other than the one
        // the settings name.
        if (!string.Equals(serving.LinkScope, scope, StringComparison.Ordinal))
            return ConnectorSignInTarget.Refused(409, "mount-changed",
                $"{cmsName} mount '{resolvedKey}' serves another {cmsName} installation than its settings name now. Try again later.");

        // SettingsManaged is true only when the owner is exactly "userInterface".
        return ConnectorSignInTarget.Of(resolvedKey, mount.Summary.MountRevision, storeId, scope,
            string.Equals(mount.Summary.Owner, "userInterface", StringComparison.Ordinal), serving);
    }

    public LinkScopeGuard Guard(ConnectorSignInTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A refused target has a null scope, so passing one throws here.
        string scope = target.Scope ?? throw new ArgumentException("A resolved target is required.", nameof(target));

        // This guard ignores the connection, transaction and token it is given.
        if (!target.SettingsManaged)
            // Nothing to read: the configured scope IS the installation identity.
            return new LinkScopeGuard((_, _, _) => Task.FromResult<string?>(scope));

        // These values are captured at resolve time and compared against the stored binding later.
        MountIdentity mount = MountIdentity.Of(provider, target.MountKey!);
        int revision = target.MountRevision;
        string storeId = target.StoreId!;

        // Read inside the vault's transaction: the mount's binding must still be at the revision and store the
        // attempt was resolved against.
        return async (connection, transaction, cancellationToken) =>
        {
            // The binding is read with the vault's own connection and transaction, and a missing
            // binding throws.
            ContentMountBinding binding = await ContentMountStorage.ReadBindingLockedAsync(connection, transaction, mount, cancellationToken).ConfigureAwait(false)
                                          ?? throw new InvalidOperationException("The " + cmsName + " mount is no longer connected.");

            // For example, a target resolved at revision 4 whose binding is now at revision 5
            // throws here, and so does a changed store id.
            if (binding.MountRevision != revision || !string.Equals(binding.StoreId, storeId, StringComparison.Ordinal))
                throw new InvalidOperationException("The " + cmsName + " mount changed before the sign-in completed.");

            // The scope captured at resolve time is returned, not a value read from the binding.
            return scope;
        };
    }
}

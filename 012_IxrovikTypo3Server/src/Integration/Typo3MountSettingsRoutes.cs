/*
 * Adapts TYPO3 mount settings to the shared mount-settings routes by supplying the public view,
 * the form reader, the connection step and the refusal mapping. PublicConnection builds its view
 * from the target's stored row and its decoded settings. ReadForm hands the submission to
 * Typo3MountConnectionForm. ConnectAsync tests the candidate against the installation, then
 * encodes it with the identity that test reported and attaches the installation's details to the
 * change.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Server.Mounts;

namespace Ixrovik.Typo3.Server.Integration;

/// <summary>
/// TYPO3's method bindings under its prefix: the shared mount-settings contract's methods with
/// the TYPO3 schema.
/// </summary>
/// <remarks>
/// <para>
/// The public settings shape
/// (<c>{ mountKey, revision, mountRevision, baseUrl, keyId, installation, workspace, name, requestsPerSecond, reviewUser, keySet, updatedAtUtc }</c>
/// with exactly one secret family) is TYPO3's own schema; the shared contract owns the
/// methods, the connect/admit flow and the ordering around them.
/// </para>
/// </remarks>
internal sealed class Typo3MountSettingsRoutes()
    : MountSettingsRoutes<Typo3MountSettings, Typo3MountConnectionRequest>(
        "typo3", Typo3MountProvider.LifecycleTexts.CmsName)
{
    /// <summary>
    /// Secrets never leave here: keySet only reports whether the row holds a secret named "key".
    /// </summary>
    public override object? PublicConnection(MountSettingsTarget<Typo3MountSettings> target)
    {
        // No stored row means nothing is shown at all.
        if (target.Snapshot?.Connection is not { } row) return null;
        // Settings may be null while the row exists; the row's metadata is still returned and
        // every settings-derived field becomes null.
        var settings = target.Settings;
        // baseUrl drops its trailing slash, and an empty review user is reported as null rather
        // than "".
        return new
        {
            mountKey = row.Mount.Key.Value,
            revision = row.Revision,
            mountRevision = row.MountRevision,
            baseUrl = settings?.Connection.BaseUri.AbsoluteUri.TrimEnd('/'),
            keyId = settings?.Connection.KeyId,
            installation = settings?.Connection.Installation,
            workspace = settings?.Connection.Workspace,
            name = settings?.Name,
            requestsPerSecond = settings?.Connection.RequestsPerSecond,
            reviewUser = settings is null || string.IsNullOrEmpty(settings.Connection.ReviewUser) ? null : settings.Connection.ReviewUser,
            keySet = row.Secrets.ContainsKey("key"),
            updatedAtUtc = row.UpdatedAtUtc
        };
    }

    protected override (Typo3MountSettings? Connection, IReadOnlyList<MountSettingsProblem> Problems) ReadForm(
        MountIdentity mount, Typo3MountConnectionRequest request, Typo3MountSettings? current) =>
        Typo3MountConnectionForm.Read(mount, request, current);

    protected override async Task<MountSettingsChange<Typo3MountSettings>> ConnectAsync(
        HttpContext context, MountIdentity mount, MountSettingsTarget<Typo3MountSettings> target,
        Typo3MountSettings connection)
    {
        // The identity the mount was last bound to goes with the candidate as Bound, so the
        // connection test sees it.
        var bound = Typo3Installations.BoundOf(target.Snapshot?.RemoteIdentity, mount.Key.Value);
        var installation = await context.RequestServices.GetRequiredService<Typo3MountPlanner>()
            .TestConnectionAsync(connection with { Bound = bound }, context.RequestAborted).ConfigureAwait(false);
        // The stored change carries the identity the test returned, not the earlier bound value.
        var change = Typo3MountCodec.Encode(connection with { Bound = installation.Identity });
        // The installation's details go back with the change under the "installation" key.
        return MountSettingsChange<Typo3MountSettings>.Of(change, new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["installation"] = new
            {
                id = installation.Identity,
                version = installation.Status.Version,
                typo3 = installation.Status.Typo3?.Version,
                workspace = new { number = installation.Workspace, title = installation.Status.Workspace?.Title },
                optInGroup = installation.Status.OptInGroup?.Title,
                durabilityText = installation.DurabilityText,
                locales = installation.Locales
            }
        });
    }

    /// <summary>
    /// Only a ConnectionRefusedException yields a refusal code; any other exception maps to null.
    /// </summary>
    protected override string? RefusalCodeOf(Exception exception) =>
        exception is ConnectionRefusedException ? ((ConnectionRefusedException)exception).Code : null;
}

/*
 * Specialises the shared mount-settings route flow for Magnolia: the inherited base class runs the
 * routes and calls these overrides. A connect body is checked by MagnoliaMountConnectionForm, then
 * ConnectAsync tests the connection through the registered planner, binds the settings to the
 * installation identity the test returns and encodes them as a stored change with a secret-free
 * summary. PublicConnection shapes the read answer from the stored row and its settings, and
 * RefusalCodeOf turns connection refusals into their codes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Magnolia.Server.Integration;

/// <summary>
/// The Magnolia host's <c>MountSettingsRoutes</c> specialisation: connect and read routes for mount settings,
/// with the flow logic inherited.
/// </summary>
internal sealed class MagnoliaMountSettingsRoutes
    : MountSettingsRoutes<MagnoliaMountSettings, MagnoliaMountConnectionRequest>
{
    /// <summary>
    /// The "magnolia" key is the same key the storage registrations use.
    /// </summary>
    public MagnoliaMountSettingsRoutes()
        : base("magnolia", MagnoliaMountProvider.LifecycleTexts.CmsName)
    {
    }

    public override object? PublicConnection(MountSettingsTarget<MagnoliaMountSettings> target)
    {
        ContentMountSnapshot? snapshot = target.Snapshot;
        // With no snapshot, or a snapshot with no connection row, the read answer is null rather
        // than an empty object.
        if (snapshot?.Connection is not { } row)
        {
            return null;
        }

        // Settings can be null even when a row exists; then every settings-derived field is null
        // while the row's revisions and timestamps are still filled.
        MagnoliaMountSettings? settings = target.Settings;
        // The secret `key` is left out; `with_secret` tells whether one is stored.
        return new
        {
            mount_key = row.Mount.Key!.Value,
            published_revision = row.Revision,
            mount_revision = row.MountRevision,
            base_url = settings?.Connection.BaseUri.AbsoluteUri.TrimEnd('/'),
            key_id = settings?.Connection.KeyId,
            installation = settings?.Connection.Installation,
            name = settings?.Name,
            public_url = settings?.PublicBaseUri?.AbsoluteUri.TrimEnd('/'),
            requests_per_second = settings?.Connection.RequestsPerSecond,
            review_user = string.IsNullOrEmpty(settings?.Connection.ReviewUser) ? null : settings!.Connection.ReviewUser,
            with_secret = row.Secrets.ContainsKey("key"),
            updated_at_utc = row.UpdatedAtUtc,
        };
    }

    protected override (MagnoliaMountSettings? Connection, IReadOnlyList<MountSettingsProblem> Problems) ReadForm(
        MountIdentity mount, MagnoliaMountConnectionRequest request, MagnoliaMountSettings? current)
        => MagnoliaMountConnectionForm.Read(mount, request, current);

    protected override async Task<MountSettingsChange<MagnoliaMountSettings>> ConnectAsync(
        HttpContext context, MountIdentity mount, MountSettingsTarget<MagnoliaMountSettings> target,
        MagnoliaMountSettings connection)
    {
        // Resolved from the request's own services; GetRequiredService throws when no planner is
        // registered.
        MagnoliaMountPlanner planner = context.RequestServices.GetRequiredService<MagnoliaMountPlanner>();
        // Test against the installation this mount is already bound to, if any.
        MagnoliaMountSettings candidate = connection with { Bound = MagnoliaInstallations.BoundOf(target.Snapshot?.RemoteIdentity, mount.Key.Value) };
        MagnoliaInstallation installation = await planner.TestConnectionAsync(candidate, context.RequestAborted).ConfigureAwait(false);

        // The identity the test reported, not the earlier binding, is what gets encoded, so a
        // first connect or a rebind stores the installation actually reached.
        ContentMountChange change = MagnoliaMountCodec.Encode(candidate with { Bound = installation.Identity });

        // A summary of the tested installation; the key secret stays out of the answer.
        var applied = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["installation"] = new
            {
                id = installation.Identity,
                version = installation.Status.Version,
                durability = installation.DurabilityText,
                evidence = installation.EvidenceText,
                locales = installation.Schema.Site?.Locales?.Select(locale => locale.Code).ToArray(),
            },
        };

        return MountSettingsChange<MagnoliaMountSettings>.Of(change, applied);
    }

    /// <summary>
    /// Only a ConnectionRefusedException yields a code; any other exception yields null.
    /// </summary>
    protected override string? RefusalCodeOf(Exception exception)
        => exception is ConnectionRefusedException refusal ? refusal.Code : null;
}

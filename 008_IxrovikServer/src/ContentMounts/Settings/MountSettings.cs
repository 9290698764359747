namespace Ixrovik.Server.ContentMounts.Settings;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security.SignIn;

/// <summary>
/// One <c>IMountSettingsIntegration&lt;T&gt;</c> in the administrator's settings surface.
/// <para>
/// The settings write model for an import and a preview mount alike: the <c>mounts</c> endpoint, the
/// runtime apply, the targets and the failure translation are provider-blind; only the decode, the existence probe
/// and the briefing are the integration's. Kit wires one per integration onto the shared mount store and
/// <c>/{base}/mounts</c>.
/// </para>
/// </summary>
public sealed class MountSettings<TSettings> where TSettings : class
{
    private readonly IMountSettingsIntegration<TSettings> _integration;
    private readonly IContentMountRows _rows;
    private readonly IMountOwnerRegistry? _owners;
    private readonly IContentStoreRegistry? _catalog;
    private readonly ILogger? _logger;
    private readonly ICmsAdministratorGrants? _administrators;

    internal MountSettings(
        IMountSettingsIntegration<TSettings> integration, IContentMountRows rows,
        IMountOwnerRegistry? owners = null, IContentStoreRegistry? catalog = null, ILogger? logger = null,
        ICmsAdministratorGrants? administrators = null)
    {
        ArgumentNullException.ThrowIfNull(integration);
        ArgumentNullException.ThrowIfNull(rows);

        // Rows keyed for another provider would let this integration read and write foreign
        // mounts, so the pair must match exactly.
        if (!string.Equals(rows.Provider, integration.Provider, StringComparison.Ordinal))
        {
            throw new ArgumentException("The rows belong to another integration.", nameof(rows));
        }

        _integration = integration;
        _rows = rows;
        _owners = owners;
        _catalog = catalog;
        _logger = logger;
        _administrators = administrators;
    }

    /// <summary>
    /// Resolves the <c>MountSettings&lt;T&gt;</c> <c>provider</c> declared. Null when the integration is
    /// not registered or wired no mount store.
    /// </summary>
    public static MountSettings<TSettings>? Of(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        var integration = services.GetService<IMountSettingsIntegration<TSettings>>();

        if (integration is null)
        {
            return null;
        }

        IContentMountRows? rows;

        // Keyed resolution can throw when nothing is registered under the key; both that throw and
        // a null result turn the surface off.
        try
        {
            rows = services.GetKeyedService<IContentMountRows>(integration.Provider);
        }
        catch (InvalidOperationException)
        {
            // No store is wired for the provider: the mount settings surface is off, deliberately.
            rows = null;
        }

        if (rows is null)
        {
            return null;
        }

        return new MountSettings<TSettings>(
            integration,
            rows,
            services.GetServices<IMountOwnerRegistry>()
                .FirstOrDefault(registry => string.Equals(registry.Provider, integration.Provider, StringComparison.Ordinal)),
            services.GetService<IContentStoreRegistry>(),
            services.GetService<ILoggerFactory>()?.CreateLogger("Ixrovik.Server.ContentMounts.Settings"),
            services.GetService<ICmsAdministratorGrants>());
    }

    public string Provider => _integration.Provider;

    public string CmsName => _integration.CmsName;

    /// <summary>
    /// The administrator scopes some connected mount grants legibly.
    /// </summary>
    public async Task<IReadOnlySet<string>> ConnectedAdministratorScopesAsync(CancellationToken cancellationToken)
    {
        var scopes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var target in await ListAsync(cancellationToken).ConfigureAwait(false))
        {
            string? scope = ConnectedAdministratorScopeOf(target);

            if (scope != null)
            {
                scopes.Add(scope);
            }
        }

        return scopes;
    }

    private async Task WithdrawRetiredAdministratorScopeAsync(string mountKey, string? retired)
    {
        if (retired is null || _administrators is null)
        {
            return;
        }

        try
        {
            // A revision later may have brought another mount back onto the same remote index.
            if ((await ConnectedAdministratorScopesAsync(CancellationToken.None).ConfigureAwait(false)).Contains(retired))
            {
                return;
            }

            // CancellationToken.None: the row has already changed, and a cancelled withdrawal
            // would leave grants nothing vouches for until their lifetime ends.
            var withdrawn = await _administrators.WithdrawScopeAsync(Provider, retired, CancellationToken.None).ConfigureAwait(false);

            if (withdrawn.Count > 0)
            {
                _logger?.LogInformation(
                    "{Cms} mount {MountKey} went; {Count} account(s) lost the administrator flag its role granted there.",
                    CmsName, mountKey, withdrawn.Count);
            }
        }
        catch (Exception failure)
        {
            // The mount left, so an unlogged grant lapses with its lifetime; the unwithdrawn id's own
            // lapse is the recovery, not an operator's SQL.
            _logger?.LogError(failure,
                "{Cms} mount {MountKey} went, but the administrator grants of its scope could not be withdrawn; they lapse with their lifetime.",
                CmsName, mountKey);
        }
    }

    /// <summary>
    /// The scope a target makes its accounts hers, if her status is hers right now.
    /// </summary>
    private string? ConnectedAdministratorScopeOf(MountSettingsTarget<TSettings> target)
    {
        // A read-only composed target layers over embedded content the subject does not govern. A
        // half-shaped managed row cannot be composed, but it can still name the scope its removal strands.
        if (!target.Summary.ReadOnly && target.Snapshot?.Connection is null)
        {
            return null;
        }

        try
        {
            return _integration.AdministratorScopeOf(target);
        }
        catch (Exception failure) when (failure is InvalidOperationException or ArgumentException or FormatException)
        {
            _logger?.LogWarning(failure, "{Cms} mount {MountKey} names no readable administrator scope.",
                CmsName, target.Summary.MountKey);

            return null;
        }
    }

    public async Task<IReadOnlyList<MountSettingsTarget<TSettings>>> ListAsync(CancellationToken cancellationToken)
    {
        var (configured, managed) = await ReadAsync(cancellationToken).ConfigureAwait(false);

        return configured.Select(Configured)
            .Concat(managed.Select(Managed))
            .OrderBy(target => target.Summary.MountKey, StringComparer.Ordinal)
            .ToArray();
    }

    public async Task<MountSettingsTarget<TSettings>> ResolveAsync(string mountKey, CancellationToken cancellationToken)
    {
        // Parsing canonicalises the key; every later comparison is ordinal, so an unparsed key
        // could miss its row.
        mountKey = MountKey.Parse(mountKey).Value;

        var (configured, managed) = await ReadAsync(cancellationToken).ConfigureAwait(false);
        var mount = configured.FirstOrDefault(mount => string.Equals(mount.MountKey, mountKey, StringComparison.Ordinal));

        if (mount is not null)
        {
            return Configured(mount);
        }

        // An unknown key resolves to an empty managed snapshot at revision 0, so a first connect
        // goes through the same path as an edit with expected revision 0.
        var snapshot = managed.FirstOrDefault(row => string.Equals(row.Mount.Key.Value, mountKey, StringComparison.Ordinal))
            ?? new ContentMountSnapshot(MountIdentity.Of(Provider, mountKey), null, 0, 0, null, null);

        return Managed(snapshot);
    }

    public async Task<MountSettingsTarget<TSettings>> RequireSettingsManagedAsync(
        string mountKey,
        int expectedMountRevision,
        CancellationToken cancellationToken)
    {
        var target = await ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);

        return RequireSettingsManaged(target, expectedMountRevision);
    }

    private MountSettingsTarget<TSettings> RequireSettingsManaged(
        MountSettingsTarget<TSettings> target,
        int expectedMountRevision)
    {
        if (target.Summary.ReadOnly)
        {
            throw new InvalidOperationException($"{CmsName} mount '{target.Summary.MountKey}' is configured on the host; Settings cannot change it.");
        }

        // Optimistic concurrency: a caller holding revision 3 while the row is at 4 gets a
        // conflict carrying 4, so it can re-read and retry.
        if (target.Summary.MountRevision != expectedMountRevision)
        {
            throw new MountRevisionConflictException(target.Summary.MountRevision);
        }

        return target;
    }

    public async Task RequireStoreAvailableAsync(
        string mountKey,
        string storeId,
        CancellationToken cancellationToken)
    {
        mountKey = MountKey.Parse(mountKey).Value;
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);

        var (configured, managed) = await ReadAsync(cancellationToken).ConfigureAwait(false);
        var configuredOwner = configured.FirstOrDefault(mount => string.Equals(mount.StoreId, storeId, StringComparison.Ordinal));

        if (configuredOwner is not null)
        {
            throw new InvalidOperationException($"{CmsName} store '{storeId}' is served by the configured mount '{configuredOwner.MountKey}'.");
        }

        // The mount's own row is skipped, so re-saving a mount with its current store is not
        // refused as a clash with itself.
        var managedOwner = managed.FirstOrDefault(row => !string.Equals(row.Mount.Key.Value, mountKey, StringComparison.Ordinal)
            && string.Equals(row.Connection?.StoreId, storeId, StringComparison.Ordinal));

        if (managedOwner is not null)
        {
            throw new InvalidOperationException($"{CmsName} store '{storeId}' is already bound to the mount '{managedOwner.Mount.Key.Value}'.");
        }

        // Catalogued stores must be materialized by this mount's owner; a store the catalog does
        // not know passes.
        RequireCatalogOwnership(mountKey, storeId);
    }

    /// <summary>
    /// Keeps two mounts off one remote system. Member ids are per system, so a remote already served
    /// by a mount — configured or stored — is refused, under the same mount-list lock a save holds.
    /// </summary>
    private async Task RequireRemoteAvailableAsync(
        string mountKey,
        string remoteIdentity,
        CancellationToken cancellationToken)
    {
        var (configured, managed) = await ReadAsync(cancellationToken).ConfigureAwait(false);

        string? configuredOwner = configured.FirstOrDefault(mount => string.Equals(mount.RemoteIdentity, remoteIdentity, StringComparison.Ordinal))?.MountKey;

        // Configured mounts win over rows, and disconnected rows keep no claim on a remote even if
        // they still record its identity.
        string? owner = configuredOwner ?? managed.FirstOrDefault(row =>
            row.Connection is not null
            && !string.Equals(row.Mount.Key.Value, mountKey, StringComparison.Ordinal)
            && string.Equals(row.RemoteIdentity, remoteIdentity, StringComparison.Ordinal))?.Mount.Key.Value;

        if (owner is not null)
        {
            throw new MountRemoteServedElsewhereException(owner);
        }
    }

    internal async Task<MountSettingsCommit> CommitAsync(
        string mountKey,
        ContentMountChange change,
        int expectedMountRevision,
        int? expectedRevision,
        Guid mutationId,
        Guid subjectId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(change);

        var target = await ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);
        mountKey = target.Summary.MountKey;

        // Landed already under this id: its own response lost, a base refresh run since. The row is
        // answered read back — its connection source vouched, not the pair type.
        if (target.Snapshot is { Connection: { } landed } snapshot && snapshot.LastMutationId == mutationId)
        {
            // The id alone does not prove the same change; the stored pair must still equal this
            // change, otherwise the retry carried different content and is answered as not
            // committed.
            return Holds(landed, change)
                ? MountSettingsCommit.Committed
                : new MountSettingsCommit(MountSettingsCommitOutcome.NotCommitted);
        }

        RequireSettingsManaged(target, expectedMountRevision);

        if (change.StoreId is { } storeId)
        {
            await RequireStoreAvailableAsync(mountKey, storeId, cancellationToken).ConfigureAwait(false);
        }

        // If the change carries no remote identity, the stored one is checked instead, so an edit
        // cannot slip past a remote clash by omitting it.
        string? remoteIdentity = change.RemoteIdentity ?? target.Snapshot?.RemoteIdentity;

        if (remoteIdentity is not null)
        {
            await RequireRemoteAvailableAsync(mountKey, remoteIdentity, cancellationToken).ConfigureAwait(false);
        }

        // Captured before the write, while the target still shows the old connection; after the
        // upsert the scope it granted can no longer be read from the target.
        string? retired = ConnectedAdministratorScopeOf(target);

        // Past the lock, uncancellable: once it is taken the rows are answered even if this caller is
        // gone, so its cancellation cannot undo an answered write.
        ContentMountRow upserted;

        try
        {
            // Passing CancellationToken.None keeps the write from being cut off midway once
            // started; a caller that has gone cannot leave the row half answered.
            upserted = await _rows.UpsertAsync(mountKey, change, expectedMountRevision, expectedRevision, mutationId, subjectId, _integration.LinkScopeOf, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // A thrown upsert does not prove nothing landed, so the outcome is settled by reading
            // the row back rather than by rethrowing.
            return await FailedCommitAsync(mountKey, change, mutationId, failure, retired).ConfigureAwait(false);
        }

        // A competing writer found the mount's row pointing at another pair: this change did not
        // commit — retryable, under a fresh id.
        if (!Holds(upserted, change))
        {
            return new MountSettingsCommit(MountSettingsCommitOutcome.NotCommitted);
        }

        // The scope is withdrawn before the runtime apply, so an account does not keep
        // administrator rights from a source that is no longer connected while the node catches
        // up.
        await WithdrawRetiredAdministratorScopeAsync(mountKey, retired).ConfigureAwait(false);
        await ApplyAsync(mountKey).ConfigureAwait(false);

        return MountSettingsCommit.Committed;
    }

    /// <summary>
    /// What a change's commit left behind. A competing writer landing first can fail this writer's
    /// <c>UPDATE</c> after its row is on disk: the failure is withdrawn where the persisted outcome is
    /// known — at read, never by trusting a race's name.
    /// </summary>
    private async Task<MountSettingsCommit> FailedCommitAsync(
        string mountKey,
        ContentMountChange change,
        Guid mutationId,
        Exception failure,
        string? retired)
    {
        // The failure propagates as itself: only a read that answers supersedes it; an unread outcome
        // stays its own failure (the surface's recorded opaque 500). Cancellation belongs to the caller.
        ContentMountSnapshot? snapshot;

        try
        {
            // The read uses CancellationToken.None because it only settles an outcome that is
            // already decided; cancelling it would turn a known commit into Unknown.
            snapshot = await _rows.GetSettledAsync(mountKey, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception read)
        {
            _logger?.LogError(new AggregateException(failure, read),
                "{Cms} mount {MountKey}: the commit of change {MutationId} failed and the mount could not be read, so whether it landed is unknown.",
                CmsName, mountKey, mutationId);

            // Unknown, not NotCommitted: without a read neither outcome can be ruled out, and
            // reporting NotCommitted could invite a retry of a change that landed.
            return new MountSettingsCommit(MountSettingsCommitOutcome.Unknown, failure);
        }

        // All three conditions are needed: a connection, this mutation id, and the same pair. A
        // matching id with different content means another writer's value replaced this one.
        if (snapshot?.Connection is { } landed && snapshot.LastMutationId == mutationId && Holds(landed, change))
        {
            _logger?.LogWarning(failure, "{Cms} mount {MountKey} holds change {MutationId}, whose commit failed: it is committed.",
                CmsName, mountKey, mutationId);

            await WithdrawRetiredAdministratorScopeAsync(mountKey, retired).ConfigureAwait(false);
            await ApplyAsync(mountKey).ConfigureAwait(false);

            return MountSettingsCommit.Committed;
        }

        return new MountSettingsCommit(MountSettingsCommitOutcome.NotCommitted, failure);
    }

    private static bool Holds(ContentMountRow row, ContentMountChange change) =>
        string.Equals(row.StoreId, change.StoreId, StringComparison.Ordinal)
        && string.Equals(row.ConnectionSource, change.ConnectionSource, StringComparison.Ordinal)
        && string.Equals(row.SettingsJson, change.SettingsJson, StringComparison.Ordinal)
        && (change.RemoteIdentity is null || string.Equals(row.RemoteIdentity, change.RemoteIdentity, StringComparison.Ordinal))
        && row.Secrets.Count == change.Secrets.Count
        && change.Secrets.All(secret => row.Secrets.TryGetValue(secret.Key, out var stored)
            && string.Equals(stored, secret.Value, StringComparison.Ordinal));

    internal async Task DisconnectAsync(
        string mountKey,
        int expectedMountRevision,
        int? expectedRevision,
        Guid mutationId,
        Guid subjectId,
        CancellationToken cancellationToken)
    {
        var target = await ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);
        mountKey = target.Summary.MountKey;

        // Landed already: no connection and this change's id. Anything else (still configured, or
        // reconnected under a new id) falls through to the revision check — the lost response stays
        // replayable while the facet holds; a disconnect is idempotent, so a legitimate retry is answered.
        if (target.Snapshot is { Connection: null } landed && landed.LastMutationId == mutationId)
        {
            return;
        }

        RequireSettingsManaged(target, expectedMountRevision);

        string? retired = ConnectedAdministratorScopeOf(target);

        try
        {
            await _rows.DisconnectAsync(mountKey, expectedMountRevision, expectedRevision, mutationId, subjectId, _integration.LinkScopeOf, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // Held, or failed after landing this change: committed. A failure with no answered row
            // stays an error; cancellation belongs to the caller.
            if (!await HoldsDisconnectAsync(mountKey, mutationId, failure).ConfigureAwait(false))
            {
                throw;
            }
        }

        await WithdrawRetiredAdministratorScopeAsync(mountKey, retired).ConfigureAwait(false);
        await ApplyAsync(mountKey).ConfigureAwait(false);
    }

    /// <summary>
    /// <c>DisconnectAsync</c> holds only the revision; a competing writer can land and then fail this
    /// disconnect after it has answered.
    /// </summary>
    private async Task<bool> HoldsDisconnectAsync(string mountKey, Guid mutationId, Exception failure)
    {
        ContentMountSnapshot? snapshot;

        try
        {
            snapshot = await _rows.GetSettledAsync(mountKey, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception read)
        {
            _logger?.LogError(new AggregateException(failure, read),
                "{Cms} mount {MountKey}: the disconnect {MutationId} failed and the mount could not be read, so whether it landed is unknown.",
                CmsName, mountKey, mutationId);

            return false;
        }

        // A connected row, or a disconnected row stamped with another mutation's id, does not
        // prove this disconnect landed.
        if (snapshot is not { Connection: null } || snapshot.LastMutationId != mutationId)
        {
            return false;
        }

        _logger?.LogWarning(failure, "{Cms} mount {MountKey} holds disconnect {MutationId}, whose commit failed: it is committed.",
            CmsName, mountKey, mutationId);

        return true;
    }

    private async Task ApplyAsync(string mountKey)
    {
        if (_owners is null)
        {
            return;
        }

        try
        {
            // CancellationToken.None: the apply follows a committed write, and a failure here only
            // delays it, so it is logged and never rethrown.
            await _owners.ApplyAsync(mountKey, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // Best effort: the row is committed; the mount revision cursor lets the poller apply it
            // on the next tick.
            _logger?.LogWarning(
                failure,
                "{Cms} mount {MountKey} is committed but could not be applied on this node yet; the mount revision poller retries it.",
                CmsName,
                mountKey);
        }
    }

    private async Task<(IReadOnlyList<ConfiguredMount<TSettings>> Configured, IReadOnlyList<ContentMountSnapshot> Managed)> ReadAsync(
        CancellationToken cancellationToken)
    {
        var configured = await _integration.ConfiguredAsync(cancellationToken).ConfigureAwait(false);
        var managed = await _rows.ListAsync(cancellationToken).ConfigureAwait(false);

        var mountKeys = new HashSet<string>(StringComparer.Ordinal);
        var storeIds = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var mount in configured)
        {
            // Duplicate keys or stores fail every read, not only the write, so a broken
            // configuration stops the settings surface instead of one entry silently hiding
            // another.
            if (!mountKeys.Add(mount.MountKey))
            {
                throw new InvalidOperationException($"{CmsName} mount key '{mount.MountKey}' is configured twice.");
            }

            if (!storeIds.TryAdd(mount.StoreId, mount.MountKey))
            {
                throw new InvalidOperationException($"{CmsName} store '{mount.StoreId}' is claimed by the mounts '{storeIds[mount.StoreId]}' and '{mount.MountKey}'.");
            }
        }

        foreach (var row in managed)
        {
            var mountKey = row.Mount.Key.Value;

            // Configured keys are added first, so a row sharing a key with a configured mount is
            // what gets rejected.
            if (!mountKeys.Add(mountKey))
            {
                throw new InvalidOperationException($"{CmsName} mount key '{mountKey}' is configured on the host and stored in Settings; neither is changed until one is removed.");
            }

            var storeId = row.Connection?.StoreId;

            // Disconnected rows hold no store, so they never clash.
            if (storeId is not null && !storeIds.TryAdd(storeId, mountKey))
            {
                throw new InvalidOperationException($"{CmsName} store '{storeId}' is claimed by the mounts '{storeIds[storeId]}' and '{mountKey}'.");
            }
        }

        foreach (var (storeId, mountKey) in storeIds)
        {
            RequireCatalogOwnership(mountKey, storeId);
        }

        return (configured, managed);
    }

    private void RequireCatalogOwnership(string mountKey, string storeId)
    {
        // No catalog, or a store the catalog does not list, passes; only an active registration
        // needs proof of ownership.
        if (_catalog?.Find(storeId) is null || Serves(mountKey, storeId))
        {
            return;
        }

        throw new InvalidOperationException($"Active store '{storeId}' has no provable ownership by {CmsName} mount '{mountKey}'.");
    }

    /// <summary>
    /// Whether the mount's current owner materialized this exact catalogued registration. Without an
    /// owner it fails closed.
    /// </summary>
    private bool Serves(string mountKey, string? storeId) =>
        storeId is not null
        && _owners is not null
        && _owners.TryGetOwner(mountKey, out var owner)
        && owner is not null
        && owner.GetStoreRegistrations().Any(registration => string.Equals(registration.Store.Id, storeId, StringComparison.Ordinal)
            && (_catalog is null || ReferenceEquals(_catalog.Find(storeId), registration)));

    private MountSettingsTarget<TSettings> Configured(ConfiguredMount<TSettings> mount)
    {
        return new MountSettingsTarget<TSettings>(
            Summary(mount.MountKey, "configuration", mount.Settings, mount.StoreId, connected: true, decodeFailure: null, mountRevision: 0, stateRevision: 0),
            null,
            mount.Settings);
    }

    private MountSettingsTarget<TSettings> Managed(ContentMountSnapshot snapshot)
    {
        // While disconnected or undecodable, settings stay default; Describe then receives that
        // default value.
        TSettings settings = default!;
        string? decodeFailure = null;
        var connection = snapshot.Connection;

        if (connection is not null)
        {
            try
            {
                settings = _integration.Decode(connection);
            }
            catch (InvalidOperationException failure)
            {
                decodeFailure = failure.Message;
            }
        }

        return new MountSettingsTarget<TSettings>(
            Summary(snapshot.Mount.Key.Value, "userInterface", settings, snapshot.Connection?.StoreId, connected: snapshot.Connection is not null, decodeFailure, snapshot.MountRevision, snapshot.StateRevision),
            snapshot,
            settings);
    }

    private MountSettingsSummary Summary(
        string mountKey,
        string owner,
        TSettings settings,
        string? storeId,
        bool connected,
        string? decodeFailure,
        int mountRevision,
        int stateRevision)
    {
        // When connected, the store is what the node serves — a root that failed validation composes
        // no mount, and a connected-but-unserved mount is honestly inactive.
        string status;
        string? detail = null;

        // The loading marker is absent once the applied cursor passes the mount revision.
        var applyingDetail = decodeFailure is null && owner == "userInterface" ? ApplyingDetail(mountKey, mountRevision) : null;

        // Order matters: applying outranks everything, then notConfigured, then active; inactive
        // gives the decode failure first, then owner health, then a generic not-loaded note.
        if (applyingDetail is not null)
        {
            status = "applying";
            detail = applyingDetail;
        }
        else if (!connected)
        {
            status = "notConfigured";
        }
        else if (Serves(mountKey, storeId))
        {
            status = "active";
        }
        else
        {
            status = "inactive";
            detail = (decodeFailure
                ?? UnavailableDetail(mountKey)
                ?? $"This {CmsName} mount is not loaded on this node yet.");
        }

        var facts = _integration.Describe(settings);

        return new MountSettingsSummary(
            mountKey,
            Provider,
            $"{Provider}-mount:{mountKey}",
            owner,
            owner == "configuration",
            status,
            detail,
            facts.WriteAttribution,
            facts.ReadAccessMode,
            facts.ReadPolicyEnforced,
            connected ? storeId : null,
            mountRevision,
            stateRevision)
        {
            Location = new Dictionary<string, object?>(facts.Location, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// The loading marker: this node's applied cursor has not reached the mount revision, or what
    /// it applied failed verification.
    /// </summary>
    private string? ApplyingDetail(string mountKey, int mountRevision)
    {
        if (_owners is null || !_owners.TryGetApplying(mountKey, mountRevision, out var state))
        {
            return null;
        }

        // An offline apply shows the owner's own detail; any other pending state shows the generic
        // still-applying text.
        return state is not null && state.Health == Ixrovik.Integrations.ContentIntegrationHealth.Unavailable
            ? state.Detail
            : $"This {CmsName} mount's committed change is still being applied on this node.";
    }

    /// <summary>
    /// The health a registered owner reports for a row it serves: a provider serving but unreachable
    /// is already reported as offline, not as active.
    /// </summary>
    private string? UnavailableDetail(string mountKey) =>
        _owners is not null
        && _owners.TryGetOwner(mountKey, out var owner)
        && owner?.Health is { Health: Ixrovik.Integrations.ContentIntegrationHealth.Unavailable } health
            ? health.Detail
            : null;
}

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// Lists, for one integration, where a person might link an account: the scopes its mounts point at and each of
/// the person's links to it.
/// </summary>
internal sealed class MountAccountLinkCatalog<TSettings>(
    IServiceProvider services,
    ILogger<MountAccountLinkCatalog<TSettings>> logger
) : IMountAccountLinkCatalog where TSettings : class
{
    private readonly IServiceProvider services = services;
    private readonly ILogger<MountAccountLinkCatalog<TSettings>> logger = logger;

    /// <summary>
    /// The integration is resolved from the provider on every access rather than held in a field.
    /// </summary>
    private IMountSettingsIntegration<TSettings> Integration =>
        services.GetRequiredService<IMountSettingsIntegration<TSettings>>();

    private IMountAccountLinks<TSettings> Links =>
        services.GetRequiredService<IMountAccountLinks<TSettings>>();

    /// <summary>
    /// The provider name is also the filter for which of the person's links belong to this catalog,
    /// compared ordinally.
    /// </summary>
    public string Provider => Integration.Provider;

    public string CmsName => Integration.CmsName;

    public async Task<MountAccountLinkListing> ListAsync(
        Guid subjectId,
        IReadOnlyList<LinkedCmsTokenRecord> personLinks,
        ILinkedCmsTokenVault vault,
        bool readsTokens,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(personLinks);
        ArgumentNullException.ThrowIfNull(vault);

        var mounts = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // The order is newest LinkedAtUtc first, then the larger Id. Later per-scope lookups rely
        // on it to pick one link in a stable way.
        var mine = personLinks
            .Where(link => link.SubjectId == subjectId && string.Equals(link.Provider, Provider, StringComparison.Ordinal))
            .OrderByDescending(link => link.LinkedAtUtc)
            .ThenByDescending(link => link.Id)
            .ToList();
        // The secrets are only read when the caller asks for them.
        var secrets = readsTokens ? await SecretsAsync(vault, mine).ConfigureAwait(false) : new Dictionary<long, string>();

        // Every id a mount stores and every scope it points at counts as connected.
        var connected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var hub in mounts.Entries)
        {
            // The stored id and the scope can differ, and both count as connected.
            var stored = hub.Stored;
            if (stored != null)
            {
                connected.Add(stored);
            }
            var scope = hub.Target.Scope;
            if (scope != null)
            {
                connected.Add(scope);
            }
        }

        // The linkable mounts first, one row per scope they point at, ordered by their first mount key; the first
        // mount of a scope stands for all of them.
        var rows = new List<MountAccountLinkRow>();
        // Groups are ordered by their smallest mount key. A group with the keys "b" and "a" sorts
        // as "a". The primary mount below is that same smallest key.
        foreach (var group in mounts.Entries.Where(entry => entry.Target.Linkable).GroupBy(entry => entry.Target.Scope, StringComparer.Ordinal).OrderBy(group => group.Select(entry => entry.Mount.Summary.MountKey).Order(StringComparer.Ordinal).First(), StringComparer.Ordinal))
        {
            var scope = group.Key;
            var primary = group.OrderBy(entry => entry.Mount.Summary.MountKey, StringComparer.Ordinal).First();
            // Bound also takes in mounts that only store this scope as their id, so the keys and
            // stores can reach beyond the group.
            var bound = mounts.Bound(scope);
            // Because the list is ordered, this picks the newest link at the scope, and the larger
            // id when two links share a time.
            var link = mine.FirstOrDefault(candidate => string.Equals(candidate.Scope, scope, StringComparison.Ordinal));
            var linkPath = await LinkPathAsync(primary.Mount.Summary.MountKey, cancellationToken).ConfigureAwait(false);

            rows.Add(new(
                Provider,
                scope,
                "linkable",
                KeysOf(bound),
                primary.Mount.Summary.MountKey,
                primary.Target.StoreId,
                primary.Mount.Summary.MountRevision,
                linkPath,
                StoresOf(bound),
                link == null ? null : MountAccountLinkState.Of(link, HeldElsewhere(link, mine, secrets)))
            {
                // Only linkable rows carry a location. Rows for links without a linkable mount
                // have neither a link path nor a store id.
                Location = LocationFor(primary.Target, linkPath, link),
            });
        }

        // Then the person's links whose scope has no row yet. A scope some mount still names is not usable now;
        // otherwise it is disconnected only when every mount was read, and unknown when not.
        var seen = rows.Select(row => row.Scope).ToHashSet(StringComparer.Ordinal);
        foreach (var link in mine)
        {
            // The person's links are ordered newest first, so the newest link at a scope decides
            // that scope's row. Older links at the same scope add no row, and neither do scopes
            // that already have a linkable row.
            if (!seen.Add(link.Scope))
            {
                continue;
            }

            var bound = mounts.Bound(link.Scope);
            // A scope that some mount still names wins over the completeness of the read. Only a
            // scope that no read mount names is called disconnected, and only when the read was
            // complete.
            var reported = connected.Contains(link.Scope) ? "notUsableNow" : mounts.Complete ? "disconnected" : "unknown";
            var keys = KeysOf(bound);

            rows.Add(new(
                Provider,
                link.Scope,
                reported,
                keys,
                keys.FirstOrDefault(),
                null,
                null,
                null,
                StoresOf(bound),
                MountAccountLinkState.Of(link, HeldElsewhere(link, mine, secrets))));
        }

        // The connected set is returned with the rows, so the caller sees every id and scope the
        // mounts name, including those that have no row.
        return new(mounts.Complete, rows, connected);
    }

    public async Task<IReadOnlyList<string>> StoreIdsOfScopeAsync(string scope, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);

        // A scope that no mount is bound to yields an empty list. A failed read also yields
        // nothing rather than an error.
        return StoresOf((await ReadAsync(cancellationToken).ConfigureAwait(false)).Bound(scope));
    }

    public async Task<bool> UnlinkAsync(Guid subjectId, LinkedCmsTokenRecord link, ILinkedCmsTokenVault vault)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(vault);

        // The first linkable mount at the link's scope unlinks it through the integration; a link no such mount
        // points at is removed from the vault alone.
        var entry = (await ReadAsync(CancellationToken.None).ConfigureAwait(false)).Entries
            .Where(entry => entry.Target.Linkable && string.Equals(entry.Target.Scope, link.Scope, StringComparison.Ordinal))
            .OrderBy(entry => entry.Mount.Summary.MountKey, StringComparer.Ordinal)
            .FirstOrDefault();

        // The integration path receives the vault as well, so the choice here decides which side
        // removes the link.
        return entry is not null
            ? await Links.UnlinkAsync(new(entry.Mount, entry.Target, subjectId, link, vault), CancellationToken.None).ConfigureAwait(false)
            : await vault.UnlinkAsync(link, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Every mount of this integration, each resolved through <see cref="IMountAccountLinks{TSettings}.TargetOf"/>
    /// to the point of contact its link carries and the id it stores.
    /// </summary>
    private async Task<Mounts> ReadAsync(CancellationToken cancellationToken)
    {
        var settings = MountSettings<TSettings>.Of(services);
        if (settings is null)
        {
            // No settings surface at all: nothing was read, so the read is not complete.
            return new(Complete: false, Array.Empty<Entry>());
        }

        IReadOnlyList<MountSettingsTarget<TSettings>> mounts;
        try
        {
            mounts = await settings.ListAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A mount list that cannot be read is not evidence that this person holds no link here.
            logger.LogWarning(exception, "The {Cms} mounts could not be listed for a person's Connected Accounts: {Reason}", CmsName, exception.Message);
            return new(Complete: false, Array.Empty<Entry>());
        }

        var complete = true;
        var entries = new List<Entry>();
        foreach (var mount in mounts)
        {
            // A read-only mount or one with a connection must state the id it stores; when it states none, or
            // cannot say where its link lives, the read is not complete.
            var hasConnection = mount.Summary.ReadOnly || mount.Snapshot?.Connection is not null;
            try
            {
                var target = Links.TargetOf(mount);
                // When a connected mount states no stored id, its target's scope is used instead.
                // A mount without a connection stores nothing and is not counted as missing one.
                var stored = hasConnection ? Links.StoredScopeOf(mount) ?? target.Scope : null;
                if (hasConnection && stored is null)
                {
                    complete = false;
                }
                entries.Add(new(mount, target, stored));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or FormatException)
            {
                complete = false;
                logger.LogWarning(exception, "{Cms} mount {MountKey} could not state where a person's link lives: {Reason}",
                    CmsName, mount.Summary.MountKey, exception.Message);
            }
        }

        return new(complete, entries);
    }

    /// <summary>
    /// Where a person links an account on this mount. A failure is logged and no link is offered.
    /// </summary>
    private async Task<string?> LinkPathAsync(string mountKey, CancellationToken cancellationToken)
    {
        try
        {
            return await Links.PersonLinkPathAsync(mountKey, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Null means the row carries no link path, and when the row has no link either, its
            // location stays empty.
            logger.LogWarning(exception, "{Cms} mount {MountKey} could not name where a person links their account; no Link is offered.", CmsName, mountKey);
            return null;
        }
    }

    /// <summary>
    /// The location of a mount's row: a copy of the target's location when there is a link path or a link,
    /// else empty.
    /// </summary>
    internal static Dictionary<string, object?> LocationFor(
        MountAccountLinkTarget target,
        string? linkPath,
        LinkedCmsTokenRecord? link
    )
    {
        ArgumentNullException.ThrowIfNull(target);

        // A row with neither a link path nor a link shows no location. Otherwise it gets its own
        // copy of the target's location, so edits to the row leave the target untouched.
        return linkPath is null && link is null
            ? new Dictionary<string, object?>(StringComparer.Ordinal)
            : new(target.Location, StringComparer.Ordinal);
    }

    // Two links holding the same secret hold one connection; reading each secret needs the vault.
    private static async Task<IReadOnlyDictionary<long, string?>> SecretsAsync(ILinkedCmsTokenVault vault, IReadOnlyList<LinkedCmsTokenRecord> links)
    {
        var secrets = new Dictionary<long, string?>();
        foreach (var link in links)
        {
            secrets[link.Id] = await MountAccountLinkEndpoints.SecretOfAsync(vault, link).ConfigureAwait(false);
        }
        return secrets;
    }

    private static bool HeldElsewhere(
        LinkedCmsTokenRecord link,
        IReadOnlyList<LinkedCmsTokenRecord> mine,
        IReadOnlyDictionary<long, string?> secrets
    )
    {
        // Secrets are empty when they were not read, so no link is held elsewhere in that case.
        var secret = secrets.GetValueOrDefault(link.Id);

        // A missing or empty secret never counts as shared. When links 7 and 9 hold the same
        // non-empty secret, each of them is held elsewhere; link 7 compared only with itself is
        // not.
        return secret is { Length: > 0 } && mine.Any(other => other.Id != link.Id && string.Equals(secrets.GetValueOrDefault(other.Id), secret, StringComparison.Ordinal));
    }

    /// <summary>
    /// The mount keys of a group of mounts, distinct and sorted for stability.
    /// </summary>
    private static IReadOnlyList<string> KeysOf(IEnumerable<Entry> entries) =>
        entries.Select(entry => entry.Mount.Summary.MountKey).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The store ids a group of mounts points at: the target's store id, else the mount's own, distinct and sorted
    /// for stability.
    /// </summary>
    private static IReadOnlyList<string> StoresOf(IEnumerable<Entry> entries) =>
        entries.Select(entry => entry.Target.StoreId ?? entry.Mount.Summary.StoreId).OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// One mount of this integration, resolved: the mount, the point of contact its link carries, and the id it
    /// stores.
    /// </summary>
    private sealed record Entry(MountSettingsTarget<TSettings> Mount, MountAccountLinkTarget Target, string? Stored);

    /// <summary>
    /// The mounts read and whether the read was complete, so that a missing link beneath them proves absence.
    /// </summary>
    private sealed record Mounts(bool Complete, IReadOnlyList<Entry> Entries)
    {
        /// <summary>
        /// The mounts bound to a scope: those pointing at it, or storing it as their id.
        /// </summary>
        public IEnumerable<Entry> Bound(string scope) => Entries.Where(entry => string.Equals(entry.Target.Scope, scope, StringComparison.Ordinal) || string.Equals(entry.Stored, scope, StringComparison.Ordinal));
    }
}

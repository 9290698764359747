using System.Data.Common;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.Setup;

namespace Ixrovik.Settings.Sql;

/// <summary>
/// SQL-backed <see cref="ISetupStateProvider"/> for the Ixrovik settings database.
/// <para>
/// An unconfigured store yields <see cref="SetupState.StoreNotConfigured"/>. Otherwise the root settings are
/// read on every request: <see cref="SetupState.SetupRequired"/> while setup is not completed, else
/// <see cref="SetupState.Ready"/>. Any failure yields <see cref="SetupState.StoreUnavailable"/>, and that
/// result is reused for at most 5 seconds.
/// </para>
/// </summary>
public sealed class SqlSetupStateProvider : ISetupStateProvider
{
    /// <summary>The exact remediation contract for settings-store-not-configured.</summary>
    public const string NotConfiguredRemediation =
        "Ixrovik settings database is not configured — set the 'ixrovik' connection string (or " +
        "IXROVIK_CONNECTIONSTRING) and run POST ixrovik/run-migrations.";

    // a StoreUnavailable result is held for at most 5 seconds so a broken settings connection is not
    // retried on every request.
    private readonly ISettingsDocumentStore _store;
    private readonly IRootSettingsStore _rootSettings;
    private readonly System.Func<System.DateTimeOffset> _clock;
    /// <summary>
    /// A failure is reused for 5 seconds: a fault at 10:00:00 returns the cached state to every
    /// call before 10:00:05.
    /// </summary>
    private static readonly System.TimeSpan UnavailableNegativeCache = System.TimeSpan.FromSeconds(5);
    private readonly object _sync = new();

    private SetupState? _cachedFault;
    private System.DateTimeOffset _cachedFaultUntil;

    public SqlSetupStateProvider(
        ISettingsDocumentStore store,
        IRootSettingsStore rootSettings,
        System.Func<System.DateTimeOffset>? clock = null)
    {
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
        _rootSettings = rootSettings ?? throw new System.ArgumentNullException(nameof(rootSettings));
        // The clock is injectable so the cache expiry can be tested without waiting.
        _clock = clock ?? (() => System.DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public SetupState Get()
    {
        bool configured;
        try
        {
            configured = _store.IsConfigured;
        }
        catch (System.Exception exception)
        {
            // A throwing IsConfigured is cached as a fault too, and this path runs before the
            // cache is read.
            return Fault("settings-store-unavailable", exception.Message);
        }

        if (!configured)
        {
            return new SetupState.StoreNotConfigured(NotConfiguredRemediation);
        }

        lock (_sync)
        {
            // Only faults are cached; a successful Ready or SetupRequired is recomputed on every
            // call.
            if (_cachedFault != null && _clock() < _cachedFaultUntil)
            {
                return _cachedFault;
            }
        }

        try
        {
            // Reads run outside the lock, so concurrent callers may each hit the store and then
            // overwrite one another's cached fault.
            var root = _rootSettings.Get();
            if (!root.SetupCompleted)
            {
                // A successful read never clears an earlier cached fault, but that fault is
                // ignored once it expires.
                return new SetupState.SetupRequired(true);
            }

            return SetupState.Ready.Instance;
        }
        catch (SettingsStoreUnavailableException exception)
        {
            return Fault("settings-store-unavailable", exception.Message);
        }
        catch (System.Exception exception)
        {
            return Fault("settings-store-unavailable", exception.Message);
        }
    }

    private SetupState Fault(string code, string remediation)
    {
        var result = new SetupState.StoreUnavailable(code, remediation);
        lock (_sync)
        {
            _cachedFault = result;
            _cachedFaultUntil = _clock() + UnavailableNegativeCache;
        }

        return result;
    }
}

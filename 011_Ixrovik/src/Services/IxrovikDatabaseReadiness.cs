/*
 * Decides whether the database can be used by asking the migration service for migration status
 * and turning the answer into a Ready or NotReady status. That status is cached for RetryInterval.
 * GetStatus returns the cached value until it expires, and otherwise computes and stores a fresh
 * one. MarkNotReadyForRetryInterval writes a NotReady entry directly, so it sticks until the same
 * interval passes. Only cache reads and writes take the lock; ComputeStatus runs outside it, so
 * concurrent callers may compute at the same time and the last Store wins. The small factory at
 * the end creates SQL Server connections from the same connection-string resolver.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using Ixrovik;

namespace Ixrovik.Services
{
    public sealed class IxrovikDatabaseReadiness : IIxrovikDatabaseReadiness
    {
        /// <summary>
        /// Fallback cache lifetime, also used whenever the supplied interval is not positive.
        /// </summary>
        private static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(60);
        private readonly IDatabaseMigrationService? _migrationService;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<string?> _connectionString;
        private readonly object _syncRoot = new();
        private CacheEntry? _cacheEntry;

        public IxrovikDatabaseReadiness(
            IDatabaseMigrationService? migrationService,
            ITraceLog traceLog)
            : this(migrationService, traceLog, DefaultRetryInterval, null)
        {
        }

        internal IxrovikDatabaseReadiness(
            IDatabaseMigrationService? migrationService,
            ITraceLog traceLog,
            TimeSpan retryInterval,
            Func<DateTime>? utcNow,
            Func<string?>? connectionString = null)
        {
            _migrationService = migrationService;
            // A zero or negative interval becomes 60 seconds, so every cache entry expires a
            // positive time after it is stored.
            RetryInterval = retryInterval > TimeSpan.Zero ? retryInterval : DefaultRetryInterval;
            // The clock and the connection-string source can be injected, which lets tests drive
            // cache expiry; by default they are the system UTC clock and the shared resolver.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _connectionString = connectionString ?? IxrovikConnectionStringResolver.GetConnectionString;
        }

        public TimeSpan RetryInterval { get; }

        public IxrovikDatabaseReadinessStatus GetStatus(bool forceRefresh = false)
        {
            // forceRefresh only skips the cache read; the freshly computed status still replaces
            // the cached entry.
            if (!forceRefresh)
            {
                var cached = TryGetCached();
                if (cached != null)
                {
                    return cached;
                }
            }

            // Computed without holding the lock, so a slow migration query does not block readers
            // of an unexpired entry.
            var status = ComputeStatus();
            Store(status);
            return status;
        }

        public void MarkNotReadyForRetryInterval(string reason)
        {
            // Replaces any cached entry, so calls without forceRefresh return this reason until
            // RetryInterval elapses, even if the database recovers sooner.
            Store(IxrovikDatabaseReadinessStatus.NotReady(reason));
        }

        private IxrovikDatabaseReadinessStatus ComputeStatus()
        {
            // With no migration service there is nothing to check, and the database counts as
            // ready.
            if (_migrationService == null)
            {
                return IxrovikDatabaseReadinessStatus.Ready();
            }

            var connectionString = _connectionString();
            // A missing or blank connection string fails without calling the migration service.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return IxrovikDatabaseReadinessStatus.NotReady(
                    "The Ixrovik database connection is not configured.");
            }

            try
            {
                var migrationStatus = _migrationService.GetMigrationStatus();
                // A null migration status is treated as ready, not as a failure.
                if (migrationStatus == null)
                {
                    return IxrovikDatabaseReadinessStatus.Ready();
                }

                if (!string.IsNullOrWhiteSpace(migrationStatus.ErrorMessage))
                {
                    return IxrovikDatabaseReadinessStatus.NotReady(
                        "Failed to verify Ixrovik DB migrations: " + migrationStatus.ErrorMessage);
                }

                if (migrationStatus.HasPendingMigrations)
                {
                    // At most five names are listed. For example, 7 pending migrations give five
                    // names plus " and 2 more". A null list, or names that are all blank, gives
                    // the generic message instead.
                    var names = migrationStatus.PendingMigrations == null
                        ? string.Empty
                        : string.Join(", ", migrationStatus.PendingMigrations.Take(5));
                    var suffix = migrationStatus.PendingMigrations != null
                        && migrationStatus.PendingMigrations.Count > 5
                        ? $" and {migrationStatus.PendingMigrations.Count - 5} more"
                        : string.Empty;
                    var message = string.IsNullOrWhiteSpace(names)
                        ? "Ixrovik DB migrations are pending."
                        : "Pending Ixrovik DB migrations: " + names + suffix;

                    return IxrovikDatabaseReadinessStatus.NotReady(message);
                }

                return IxrovikDatabaseReadinessStatus.Ready();
            }
            catch (Exception ex)
            {
                // Any exception from the status query becomes a NotReady status that carries the
                // exception, and it is cached like any other result.
                return IxrovikDatabaseReadinessStatus.NotReady(
                    "Failed to verify Ixrovik DB migrations: " + ex.Message,
                    ex);
            }
        }

        private IxrovikDatabaseReadinessStatus? TryGetCached()
        {
            lock (_syncRoot)
            {
                // An entry whose expiry equals the current time already counts as expired. An
                // expired entry is cleared here, not just ignored.
                if (_cacheEntry == null || _cacheEntry.ExpiresAtUtc <= _utcNow())
                {
                    _cacheEntry = null;
                    return null;
                }

                return _cacheEntry.Status;
            }
        }

        private void Store(IxrovikDatabaseReadinessStatus status)
        {
            lock (_syncRoot)
            {
                // A null status is stored as Ready. The expiry is measured from the time of
                // storing, not from when the status was computed.
                _cacheEntry = new CacheEntry
                {
                    Status = status ?? IxrovikDatabaseReadinessStatus.Ready(),
                    ExpiresAtUtc = _utcNow().Add(RetryInterval)
                };
            }
        }

        private sealed class CacheEntry
        {
            public IxrovikDatabaseReadinessStatus Status { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
        }
    }

    internal sealed class IxrovikDbConnectionFactory : IDbConnectionFactory
    {
        /// <summary>
        /// Each call returns a new, unopened connection built from the current connection string;
        /// disposing it is left to the caller.
        /// </summary>
        public System.Data.Common.DbConnection CreateConnection()
        {
            return new SqlConnection(
                IxrovikConnectionStringResolver.GetConnectionString());
        }
    }
}

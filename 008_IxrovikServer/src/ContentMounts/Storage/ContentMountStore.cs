/*
 * Keeps one provider's content mount bindings in two SQL Server tables. A state table holds each
 * mount's revisions, last mutation id and remote identity, and its row stays after a disconnect.
 * An active table holds the live connection: store id, source, settings JSON and protected
 * secrets. Reads merge both tables into a snapshot. Writes run in one transaction in a fixed
 * order: lock, read the snapshot, ask ContentMountTransition for a decision, check revisions,
 * retire links, write both tables, commit. Notifications about revoked links go out only after the
 * commit.
 */
namespace Ixrovik.Server.ContentMounts.Storage
{
    using Microsoft.AspNetCore.DataProtection;
    using Microsoft.Data.SqlClient;
    using Ixrovik.Integrations.Mounts;
    using Ixrovik.Server.Security;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// An instance is bound to one provider, and every query it issues is filtered by that provider
    /// name.
    /// </summary>
    internal sealed class ContentMountStore : IContentMountRows
    {
        // The bound of the remote identity, matching its data column.
        internal const Int32 RemoteIdentityMaximumLength = 450;

        private readonly String _connectionString;
        private readonly IDataProtector _secrets;
        /// <summary>
        /// Optional integration rule that derives a remote identity from a connection row; only a
        /// disconnect consults it, through RemoteIdentityOf.
        /// </summary>
        private readonly Func<ContentMountRow, String>? _remoteIdentityOf;
        /// <summary>
        /// Optional service source for the post-commit link hooks; when it is null,
        /// AfterRevokeAsync and AnnounceRevokedAsync do nothing past their checks.
        /// </summary>
        private readonly IServiceProvider? _services;

        public ContentMountStore(String provider, String connectionString, IDataProtector secrets, Func<ContentMountRow, String>? remoteIdentityOf = null, IServiceProvider? services = null)
        {
            // The provider is checked here, once, because it goes into every query parameter and
            // into the application lock resource name.
            if (!MountIdentity.IsProviderName(provider))
            {
                throw new ArgumentException("A provider name is lower-case letters and digits, starting with a letter.", nameof(provider));
            }

            ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
            Provider = provider;
            _connectionString = connectionString;
            _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
            _remoteIdentityOf = remoteIdentityOf;
            _services = services;
        }

        /// <summary>
        /// Every mount is built as MountIdentity.Of(Provider, key), so AddMount's provider value
        /// and AddProvider's value are the same.
        /// </summary>
        public String Provider { get; }

        public async Task<IReadOnlyList<ContentMountSnapshot>> ListAsync(CancellationToken cancellationToken = default)
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();

            // State drives the listing through a LEFT JOIN. A mount with a state row but no active
            // row (a disconnected one) is listed with no connection. A mount with no state row is
            // not listed at all.
            command.CommandText = @"SELECT state.[MountKey], state.[MountRevision], state.[Revision], state.[LastMutationId], state.[RemoteIdentity],
       active.[StoreId], active.[ConnectionSource], active.[SettingsJson], active.[SecretsEncrypted],
       active.[MountRevision], active.[Revision], active.[LastMutationId], active.[UpdatedBy], active.[UpdatedAtUtc]
FROM [dbo].[Ixrovik.ContentMountState] AS state
LEFT JOIN [dbo].[Ixrovik.ContentMounts] AS active
  ON active.[Provider] = state.[Provider] AND active.[MountKey] = state.[MountKey]
WHERE state.[Provider] = @Provider
ORDER BY state.[MountKey];";
            this.AddProvider(command);

            var snapshots = new List<ContentMountSnapshot>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns 0–4 come from the state table and columns 5–13 from the active table, so
                // ReadRow is given offset 5.
                var mount = MountIdentity.Of(Provider, reader.GetString(0));
                var remoteIdentity = reader.IsDBNull(4) ? null : reader.GetString(4);
                snapshots.Add(new ContentMountSnapshot(
                    mount,
                    reader.IsDBNull(6) ? null : ReadRow(reader, mount, 5, remoteIdentity),
                    reader.GetInt32(1),
                    reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetGuid(3),
                    remoteIdentity));
            }

            return snapshots;
        }

        public async Task<ContentMountSnapshot> GetAsync(String mountKey, CancellationToken cancellationToken = default)
        {
            var mount = MountIdentity.Of(Provider, mountKey);
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // The empty hint leaves the table reads unhinted and outside any transaction. For an
            // unknown key the result has revisions 0 and 0, no mutation id and no connection.
            return await this.ReadSnapshotAsync(connection, null, mount, String.Empty, cancellationToken).ConfigureAwait(false);
        }

        // Reads under READCOMMITTEDLOCK, so the read waits out pending writes to the mount's rows.
        public async Task<ContentMountSnapshot> GetSettledAsync(String mountKey, CancellationToken cancellationToken = default)
        {
            var mount = MountIdentity.Of(Provider, mountKey);
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            return await this.ReadSnapshotAsync(connection, null, mount, SettledHint, cancellationToken).ConfigureAwait(false);
        }

        // Holds the mount's rows for the rest of the writing transaction.
        private const String LockedHint = " WITH (UPDLOCK, HOLDLOCK)";

        // Takes shared locks on read, so the read waits for uncommitted writes.
        private const String SettledHint = " WITH (READCOMMITTEDLOCK)";

        /// <summary>
        /// Creates or replaces a mount's connection. The result is either the stored row, for a
        /// replay, or a row built from the change and the decision's revisions. Both tables are
        /// written in the same transaction as the link revocation.
        /// </summary>
        public async Task<ContentMountRow> UpsertAsync(
            String mountKey,
            ContentMountChange change,
            Int32? expectedMountRevision,
            Int32? expectedRevision,
            Guid mutationId,
            Guid subjectId,
            Func<ContentMountRow, String>? retiredLinkScope = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(change);
            var mount = MountIdentity.Of(Provider, mountKey);
            // Validation runs before any connection is opened, so bad input costs no database
            // round trip.
            Validate(change, mutationId);

            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // The per-provider application lock is taken before the snapshot read. Two upserts of
            // the same provider therefore run their remote-origin check one after the other.
            await this.LockRemoteBindingsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // UPDLOCK with HOLDLOCK holds the mount's state and active rows, or the key range
            // where they are missing, until commit. A concurrent write to the same mount waits
            // here.
            var current = await this.ReadSnapshotAsync(connection, transaction, mount, LockedHint, cancellationToken).ConfigureAwait(false);
            var decision = ContentMountTransition.Upsert(current, expectedRevision, mutationId);

            // A replay commits with nothing written and returns the stored connection. It returns
            // before the mount revision check, so that check can never refuse a replay.
            if (decision.IsReplay)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return current.Connection!;
            }

            // The mount revision is only compared when the caller supplies one. For example, an
            // expected 3 against a stored 4 throws with 4 so the caller can retry.
            if (expectedMountRevision is { } expected && current.MountRevision != expected)
            {
                throw new MountRevisionConflictException(current.MountRevision);
            }

            // No sibling mount may serve the same remote origin. Checked inside the remote
            // binding lock's transaction, after the replay shortcut.
            var remote = change.RemoteIdentity ?? current.RemoteIdentity;
            if (remote is not null
                && await this.ServingMountOfAsync(connection, transaction, mount, remote, cancellationToken).ConfigureAwait(false) is { } serving)
            {
                throw new MountRemoteServedElsewhereException(serving);
            }

            // The link scope belongs to the binding being left, so it is the current connection
            // row the integration resolves. The links are retired inside the same transaction.
            IReadOnlyList<(LinkedCmsTokenRecord Record, Byte[] Digest)> revoked = Array.Empty<(LinkedCmsTokenRecord Record, Byte[] Digest)>();

            // Links are retired only when a scope function is given, a connection exists and the
            // store id changes under ordinal comparison. For example, "a" to "b" revokes, "a" to
            // "a" does not, and null to null does not.
            if (retiredLinkScope is not null
                && current.Connection is { } replaced
                && !String.Equals(replaced.StoreId, change.StoreId, StringComparison.Ordinal))
            {
                revoked = await RevokeOwnedBindingLinksAsync(
                    connection,
                    transaction,
                    replaced,
                    retiredLinkScope(replaced),
                    cancellationToken).ConfigureAwait(false);
            }

            // The change's remote identity is passed as it is. A null here keeps the stored value
            // through the COALESCE in UpsertStateAsync.
            await this.UpsertStateAsync(connection, transaction, mount, decision, mutationId, subjectId, change.RemoteIdentity, cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Writes the active row with the same revisions and mutation id that UpsertStateAsync
            // just wrote to the state row. HOLDLOCK keeps the key range locked between the MERGE's
            // match and its insert.
            command.CommandText = @"MERGE [dbo].[Ixrovik.ContentMounts] WITH (HOLDLOCK) AS target
USING (SELECT @Provider AS [Provider], @MountKey AS [MountKey]) AS source
ON target.[Provider] = source.[Provider] AND target.[MountKey] = source.[MountKey]
WHEN MATCHED THEN UPDATE SET
    [StoreId] = @StoreId, [ConnectionSource] = @Source, [SettingsJson] = @Settings,
    [SecretsEncrypted] = @Secrets, [MountRevision] = @MountRevision, [Revision] = @Revision,
    [LastMutationId] = @MutationId, [UpdatedBy] = @UpdatedBy, [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT
    ([Provider], [MountKey], [StoreId], [ConnectionSource], [SettingsJson], [SecretsEncrypted],
     [MountRevision], [Revision], [LastMutationId], [UpdatedBy], [UpdatedAtUtc])
    VALUES (@Provider, @MountKey, @StoreId, @Source, @Settings, @Secrets,
            @MountRevision, @Revision, @MutationId, @UpdatedBy, SYSUTCDATETIME());";
            AddMount(command, mount);
            // The store id column shares the 450 bound of RemoteIdentityMaximumLength; Validate
            // does not check the store id length.
            command.Parameters.Add("@StoreId", SqlDbType.NVarChar, RemoteIdentityMaximumLength).Value = (Object?)change.StoreId ?? DBNull.Value;
            // Validate has already limited the source to "oauth" or "manual", both well within 16
            // characters.
            command.Parameters.Add("@Source", SqlDbType.NVarChar, 16).Value = change.ConnectionSource;
            command.Parameters.Add("@Settings", SqlDbType.NVarChar, -1).Value = change.SettingsJson;
            command.Parameters.Add("@Secrets", SqlDbType.NVarChar, -1).Value = this.ProtectSecrets(change.Secrets);
            command.Parameters.Add("@MountRevision", SqlDbType.Int).Value = decision.MountRevision;
            command.Parameters.Add("@Revision", SqlDbType.Int).Value = decision.StateRevision;
            command.Parameters.Add("@MutationId", SqlDbType.UniqueIdentifier).Value = mutationId;
            command.Parameters.Add("@UpdatedBy", SqlDbType.UniqueIdentifier).Value = subjectId;

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // These hooks run after the commit. A failure in them does not roll back the stored
            // change.
            await this.AfterRevokeAsync(revoked).ConfigureAwait(false);
            // The returned row is built from the inputs, not read back. Its UpdatedAtUtc comes
            // from the server process clock, while the stored value comes from SQL Server's
            // SYSUTCDATETIME(). The secrets are copied into a fresh ordinal dictionary.
            return new ContentMountRow(
                mount,
                change.StoreId,
                change.ConnectionSource,
                change.SettingsJson,
                new Dictionary<String, String>(change.Secrets, StringComparer.Ordinal),
                decision.MountRevision,
                decision.StateRevision,
                mutationId,
                subjectId,
                DateTime.UtcNow,
                change.RemoteIdentity ?? current.RemoteIdentity);
        }

        /// <summary>
        /// Removes a mount's active connection and keeps its state row, so the mount still appears
        /// in ListAsync with no connection. This path does not take the remote binding application
        /// lock.
        /// </summary>
        public async Task DisconnectAsync(
            String mountKey,
            Int32? expectedMountRevision,
            Int32? expectedRevision,
            Guid mutationId,
            Guid subjectId,
            Func<ContentMountRow, String>? linkScope = null,
            CancellationToken cancellationToken = default)
        {
            var mount = MountIdentity.Of(Provider, mountKey);

            if (mutationId == Guid.Empty)
            {
                throw new ArgumentException("A mutation id is required.", nameof(mutationId));
            }

            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // Takes the same row locks as an upsert, so a disconnect and an upsert of one mount
            // run in turn.
            var current = await this.ReadSnapshotAsync(connection, transaction, mount, LockedHint, cancellationToken).ConfigureAwait(false);
            var decision = ContentMountTransition.Disconnect(current, expectedRevision, mutationId);

            if (decision.IsReplay)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            if (expectedMountRevision is { } expected && current.MountRevision != expected)
            {
                throw new MountRevisionConflictException(current.MountRevision);
            }

            IReadOnlyList<(LinkedCmsTokenRecord Record, Byte[] Digest)> revoked = Array.Empty<(LinkedCmsTokenRecord Record, Byte[] Digest)>();

            // Unlike an upsert, a disconnect retires the binding's links whenever a scope function
            // is given and a connection exists. The store id is not compared here.
            if (linkScope is not null && current.Connection is { } binding)
            {
                revoked = await RevokeOwnedBindingLinksAsync(
                    connection,
                    transaction,
                    binding,
                    linkScope(binding),
                    cancellationToken).ConfigureAwait(false);
            }

            await using (var delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM [dbo].[Ixrovik.ContentMounts] WHERE [Provider] = @Provider AND [MountKey] = @MountKey;";
                AddMount(delete, mount);
                await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // The integration's rule is asked only when the state has no remote identity yet and a
            // connection is being removed. Otherwise null keeps the stored value. The state row
            // therefore still records which remote origin the mount last served.
            var remoteIdentity = current.RemoteIdentity is null && current.Connection is { } disconnected ? this.RemoteIdentityOf(disconnected) : null;

            await this.UpsertStateAsync(connection, transaction, mount, decision, mutationId, subjectId, remoteIdentity, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            await this.AfterRevokeAsync(revoked).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the optional LinkedAccountEnds hook and then the announcements, and only when
        /// something was revoked. An exception from the hook is not caught, so it reaches the
        /// caller after the commit.
        /// </summary>
        private async Task AfterRevokeAsync(IReadOnlyList<(LinkedCmsTokenRecord Record, Byte[] Digest)> revoked)
        {
            if (revoked.Count == 0)
            {
                return;
            }

            if (this._services?.GetService(typeof(LinkedAccountEnds)) is LinkedAccountEnds accountEnds)
            {
                await accountEnds.RetiredAsync(revoked).ConfigureAwait(false);
            }

            // Announced after the commit, once per distinct account and scope.
            await AnnounceRevokedAsync(revoked.Select(row => (row.Record.SubjectId, row.Record.Scope)).ToList()).ConfigureAwait(false);
        }

        private async Task AnnounceRevokedAsync(IReadOnlyList<(Guid Subject, String Scope)> revoked)
        {
            // With no revoked pairs, or no IPersonLinkChanges service available, nothing is
            // announced.
            if (revoked.Count == 0 || this._services?.GetService(typeof(IPersonLinkChanges)) is not IPersonLinkChanges announce)
            {
                return;
            }

            // Value-tuple equality dedupes the pairs, so two revoked tokens of one account and
            // scope produce a single announcement.
            foreach (var (subject, scope) in revoked.Distinct())
            {
                try
                {
                    // CancellationToken.None is passed and each failure is swallowed per pair, so
                    // one failing announcement does not stop the rest.
                    await announce.ChangedAsync(subject, this.Provider, scope, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Best effort.
                }
            }
        }

        // An exclusive application lock per provider, owned by the transaction and released when it
        // ends, so two upserts cannot each find the other's remote origin free.
        private async Task LockRemoteBindingsAsync(SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // sp_getapplock waits up to 30000 ms. A negative return (not granted) becomes SQL
            // error 51290, and the caller's transaction is disposed uncommitted.
            command.CommandText = @"DECLARE @granted int;
EXEC @granted = sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 30000;
IF @granted < 0 THROW 51290, 'The mount remote binding lock was not granted.', 1;";
            // The resource name carries the provider, so lock contention happens only between
            // writes of the same provider.
            command.Parameters.Add("@Resource", SqlDbType.NVarChar, 255).Value = "ixrovik-mount-remote:" + this.Provider;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Another connected mount of this provider that serves this remote origin, or none. Read
        // inside the serving transaction, which holds the remote binding lock.
        private async Task<String?> ServingMountOfAsync(SqlConnection connection, SqlTransaction transaction, MountIdentity mount, String remote, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The inner join counts only mounts that still have an active row, so disconnected
            // mounts with the same remote identity do not block. TOP (1) with ORDER BY returns the
            // first key in sort order.
            command.CommandText = @"SELECT TOP (1) state.[MountKey]
FROM [dbo].[Ixrovik.ContentMountState] AS state WITH (READCOMMITTEDLOCK)
JOIN [dbo].[Ixrovik.ContentMounts] AS active WITH (READCOMMITTEDLOCK)
  ON active.[Provider] = state.[Provider] AND active.[MountKey] = state.[MountKey]
WHERE state.[Provider] = @Provider AND state.[RemoteIdentity] = @RemoteIdentity AND state.[MountKey] <> @MountKey
ORDER BY state.[MountKey];";
            AddMount(command, mount);
            command.Parameters.Add("@RemoteIdentity", SqlDbType.NVarChar, RemoteIdentityMaximumLength).Value = remote;

            // An empty result comes back as null rather than a string, which means no other mount
            // serves that origin.
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is String serving ? serving : null;
        }

        // The integration's own rule for which remote origin a binding serves, validated against
        // the data column's bound.
        private String? RemoteIdentityOf(ContentMountRow row)
        {
            // A missing rule and a null answer both mean "no remote identity", and the stored
            // value is then kept.
            var remote = this._remoteIdentityOf?.Invoke(row);

            if (remote is null)
            {
                return null;
            }

            if (!IsRemoteIdentity(remote))
            {
                // The value came from the integration rather than the caller, so this throws
                // InvalidOperationException, not ArgumentException, and the disconnect is not
                // committed.
                throw new InvalidOperationException($"The integration read a remote identity from mount '{row.Mount.Key.Value}' that is not a trimmed, non-empty name of at most {RemoteIdentityMaximumLength} UTF-16 code units.");
            }

            return remote;
        }

        // Before a binding's links are retired, a binding with a store id must still be the one row
        // holding that store id, read under lock; then every link of the scope is revoked.
        private async Task<IReadOnlyList<(LinkedCmsTokenRecord Record, Byte[] Digest)>> RevokeOwnedBindingLinksAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            ContentMountRow binding,
            String scope,
            CancellationToken cancellationToken)
        {
            // A blank scope aborts the write. The transaction is disposed without commit, which
            // rolls it back.
            if (String.IsNullOrWhiteSpace(scope))
            {
                throw new InvalidOperationException("The integration answered no link scope for the retired binding.");
            }

            // Bindings without a store id skip the ownership check and go straight to revocation.
            if (binding.StoreId is not null)
            {
                await using var ownership = connection.CreateCommand();
                ownership.Transaction = transaction;
                // The lookup is by store id alone, across providers, and locks the matching rows
                // until commit. Only the first row returned is compared with this binding.
                ownership.CommandText = @"SELECT [Provider], [MountKey] FROM [dbo].[Ixrovik.ContentMounts] WITH (UPDLOCK, HOLDLOCK)
WHERE [StoreId] = @StoreId;";
                ownership.Parameters.Add("@StoreId", SqlDbType.NVarChar, RemoteIdentityMaximumLength).Value = binding.StoreId;

                await using (var reader = await ownership.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The check fails when no row holds the store id or the first row belongs to
                    // another provider or mount key. Keys are compared ordinally.
                    if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                        || !String.Equals(reader.GetString(0), binding.Mount.Provider, StringComparison.Ordinal)
                        || !String.Equals(reader.GetString(1), binding.Mount.Key.Value, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("The credential scope is no longer exclusively owned by this mount.");
                    }
                }
            }

            return await RuntimeLinkedCmsTokenStore.RevokeAllForScopeAsync(
                connection,
                transaction,
                this.Provider,
                scope,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the state row and the active row in one batch of two result sets. The hint is
        /// spliced into the SQL text, and callers pass only the class's constant hints or an empty
        /// string.
        /// </summary>
        private async Task<ContentMountSnapshot> ReadSnapshotAsync(SqlConnection connection, SqlTransaction? transaction, MountIdentity mount, String hint, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"SELECT [MountRevision], [Revision], [LastMutationId], [RemoteIdentity]
FROM [dbo].[Ixrovik.ContentMountState]{hint} WHERE [Provider] = @Provider AND [MountKey] = @MountKey;
SELECT [StoreId], [ConnectionSource], [SettingsJson], [SecretsEncrypted],
       [MountRevision], [Revision], [LastMutationId], [UpdatedBy], [UpdatedAtUtc]
FROM [dbo].[Ixrovik.ContentMounts]{hint} WHERE [Provider] = @Provider AND [MountKey] = @MountKey;";
            AddMount(command, mount);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // These defaults (revisions 0, no mutation id, no remote identity) describe a mount
            // with no state row.
            var mountRevision = 0;
            var stateRevision = 0;
            Guid? lastMutationId = null;
            String? remoteIdentity = null;

            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                mountRevision = reader.GetInt32(0);
                stateRevision = reader.GetInt32(1);
                lastMutationId = reader.IsDBNull(2) ? null : reader.GetGuid(2);
                remoteIdentity = reader.IsDBNull(3) ? null : reader.GetString(3);
            }

            // The active row is read even when the state row is missing. Such a row is returned
            // with the zero revisions set above.
            await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
            var row = await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                ? this.ReadRow(reader, mount, 0, remoteIdentity)
                : null;
            return new ContentMountSnapshot(mount, row, mountRevision, stateRevision, lastMutationId, remoteIdentity);
        }

        private async Task UpsertStateAsync(SqlConnection connection, SqlTransaction transaction, MountIdentity mount, ContentMountTransition.Decision decision, Guid mutationId, Guid subjectId, String? remoteIdentity, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // On an update, a null remote identity keeps the stored one. On an insert, a null is
            // stored as it is.
            command.CommandText = @"MERGE [dbo].[Ixrovik.ContentMountState] WITH (HOLDLOCK) AS target
USING (SELECT @Provider AS [Provider], @MountKey AS [MountKey]) AS source
ON target.[Provider] = source.[Provider] AND target.[MountKey] = source.[MountKey]
WHEN MATCHED THEN UPDATE SET [MountRevision] = @MountRevision, [Revision] = @Revision,
    [LastMutationId] = @MutationId, [UpdatedBy] = @UpdatedBy, [UpdatedAtUtc] = SYSUTCDATETIME(),
    [RemoteIdentity] = COALESCE(@RemoteIdentity, target.[RemoteIdentity])
WHEN NOT MATCHED THEN INSERT
    ([Provider], [MountKey], [MountRevision], [Revision], [LastMutationId], [UpdatedBy], [UpdatedAtUtc], [RemoteIdentity])
    VALUES (@Provider, @MountKey, @MountRevision, @Revision, @MutationId, @UpdatedBy, SYSUTCDATETIME(), @RemoteIdentity);";
            AddMount(command, mount);
            command.Parameters.Add("@MountRevision", SqlDbType.Int).Value = decision.MountRevision;
            command.Parameters.Add("@Revision", SqlDbType.Int).Value = decision.StateRevision;
            command.Parameters.Add("@MutationId", SqlDbType.UniqueIdentifier).Value = mutationId;
            command.Parameters.Add("@UpdatedBy", SqlDbType.UniqueIdentifier).Value = subjectId;
            command.Parameters.Add("@RemoteIdentity", SqlDbType.NVarChar, RemoteIdentityMaximumLength).Value = (Object?)remoteIdentity ?? DBNull.Value;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps nine consecutive columns starting at offset. StoreId, protected secrets and
        /// LastMutationId may be null; ConnectionSource, SettingsJson, both revisions, UpdatedBy
        /// and UpdatedAtUtc are read as non-null.
        /// </summary>
        private ContentMountRow ReadRow(System.Data.Common.DbDataReader reader, MountIdentity mount, Int32 offset, String? remoteIdentity)
        {
            return new ContentMountRow(
                mount,
                reader.IsDBNull(offset) ? null : reader.GetString(offset),
                reader.GetString(offset + 1),
                reader.GetString(offset + 2),
                this.UnprotectSecrets(reader.IsDBNull(offset + 3) ? null : reader.GetString(offset + 3)),
                reader.GetInt32(offset + 4),
                reader.GetInt32(offset + 5),
                reader.IsDBNull(offset + 6) ? null : reader.GetGuid(offset + 6),
                reader.GetGuid(offset + 7),
                reader.GetDateTime(offset + 8),
                remoteIdentity);
        }

        /// <summary>
        /// Each value is UTF-8 encoded, protected and Base64-encoded, and the map is stored as
        /// JSON. The ordinal SortedDictionary writes keys in a fixed order. An empty map is stored
        /// as "{}".
        /// </summary>
        private String ProtectSecrets(IReadOnlyDictionary<String, String> secrets)
        {
            var protectedSecrets = new SortedDictionary<String, String>(StringComparer.Ordinal);

            foreach (var (key, value) in secrets)
            {
                protectedSecrets[key] = Convert.ToBase64String(this._secrets.Protect(System.Text.Encoding.UTF8.GetBytes(value)));
            }

            return JsonSerializer.Serialize(protectedSecrets);
        }

        private IReadOnlyDictionary<String, String> UnprotectSecrets(String? json)
        {
            // Null or blank stored text gives an empty map with the same ordinal comparer that
            // ProtectSecrets' output is read back into.
            var secrets = new Dictionary<String, String>(StringComparer.Ordinal);

            if (String.IsNullOrWhiteSpace(json))
            {
                return secrets;
            }

            // A JSON null literal deserializes to null and is treated as no secrets.
            var protectedSecrets = JsonSerializer.Deserialize<Dictionary<String, String>>(json) ?? new Dictionary<String, String>();

            foreach (var (key, value) in protectedSecrets)
            {
                // Each value is reversed step by step: Base64 decode, unprotect, UTF-8 decode. A
                // value that fails to decode or unprotect throws, so the whole read fails.
                secrets[key] = System.Text.Encoding.UTF8.GetString(this._secrets.Unprotect(Convert.FromBase64String(value)));
            }

            return secrets;
        }

        private static void Validate(ContentMountChange change, Guid mutationId)
        {
            // The source comparison is exact and case-sensitive; "OAuth" is rejected.
            if (change.ConnectionSource is not ("oauth" or "manual"))
            {
                throw new ArgumentException("Source must be oauth or manual.", nameof(change));
            }

            if (String.IsNullOrWhiteSpace(change.SettingsJson))
            {
                throw new ArgumentException("The integration's settings are required.", nameof(change));
            }

            if (mutationId == Guid.Empty)
            {
                throw new ArgumentException("A mutation id is required.", nameof(mutationId));
            }

            // A remote identity is optional in a change. When present it must pass
            // IsRemoteIdentity, the same rule applied to the integration's answers.
            if (change.RemoteIdentity is { } remote && !IsRemoteIdentity(remote))
            {
                throw new ArgumentException($"A remote identity is a trimmed, non-empty name of at most {RemoteIdentityMaximumLength} UTF-16 code units.", nameof(change));
            }
        }

        /// <summary>
        /// For example, "site" passes, " site" fails the trim comparison, an all-space string
        /// fails, and a 451-character string fails the length bound.
        /// </summary>
        private static Boolean IsRemoteIdentity(String remote) =>
            !String.IsNullOrWhiteSpace(remote)
            && remote.Length <= RemoteIdentityMaximumLength
            && String.Equals(remote, remote.Trim(), StringComparison.Ordinal);

        private void AddProvider(SqlCommand command)
        {
            command.Parameters.Add("@Provider", SqlDbType.NVarChar, 64).Value = this.Provider;
        }

        /// <summary>
        /// Provider and mount key are each bound as nvarchar(64) parameters, in the same way in
        /// every statement that filters by mount.
        /// </summary>
        private static void AddMount(SqlCommand command, MountIdentity mount)
        {
            command.Parameters.Add("@Provider", SqlDbType.NVarChar, 64).Value = mount.Provider;
            command.Parameters.Add("@MountKey", SqlDbType.NVarChar, 64).Value = mount.Key.Value;
        }
    }
}

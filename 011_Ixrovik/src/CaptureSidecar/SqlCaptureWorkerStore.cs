/*
 * Keeps paired capture workers in a SQL Server table. Each public method opens its own connection
 * through OpenAsync, runs one parameterized command and turns rows back into workers through Read.
 * Read picks columns by position, so it depends on the order fixed in Columns. Reads return
 * revoked rows too; CaptureWorkerRegistry.AuthenticateAsync filters on RevokedUtc itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// Stores paired workers and the hashes of their keys in SQL Server.
    /// </summary>
    internal sealed class SqlCaptureWorkerStore : ICaptureWorkerStore
    {
        /// <summary>
        /// Read uses ordinals 0 to 7 against this list, so reordering or inserting a column here
        /// shifts every field Read maps.
        /// </summary>
        private const string Columns = "[WorkerId], [Name], [KeyHash], [Capabilities], [CreatedUtc], [CreatedBy], [RevokedUtc], [UpdatePolicy]";
        private readonly string _connectionString;

        internal SqlCaptureWorkerStore(string connectionString)
        {
            // Rejecting a blank string here makes a bad setting fail at construction rather than
            // on the first query.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("A connection string is required.", nameof(connectionString));
            }
            _connectionString = connectionString;
        }

        public async Task<CaptureWorker> FindByKeyHashAsync(byte[] keyHash, System.Threading.CancellationToken cancellationToken)
        {
            using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {Columns} FROM [dbo].[Ixrovik.CaptureWorkers] WHERE [KeyHash] = @KeyHash;";
            Add(command, "@KeyHash", keyHash);
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Only the first matching row is read. If no row matches, the result is null.
            return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(reader) : null;
        }

        public async Task<CaptureWorker> AddAsync(string name, byte[] keyHash, string createdBy, IReadOnlyList<string> capabilities, System.Threading.CancellationToken cancellationToken)
        {
            using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            // CreatedUtc comes from the server clock at millisecond precision. The trailing SELECT
            // returns the inserted row in the same batch, so the worker handed back carries the
            // stored values, including columns this INSERT leaves to the table.
            command.CommandText = $@"DECLARE @Now datetime2(3) = SYSUTCDATETIME();
INSERT INTO [dbo].[Ixrovik.CaptureWorkers] ([WorkerId], [Name], [KeyHash], [Capabilities], [CreatedUtc], [CreatedBy])
VALUES (@WorkerId, @Name, @KeyHash, @Capabilities, @Now, @CreatedBy);
SELECT {Columns} FROM [dbo].[Ixrovik.CaptureWorkers] WHERE [WorkerId] = @WorkerId;";
            // The id is generated here so the trailing SELECT can find the new row.
            Add(command, "@WorkerId", Guid.NewGuid());
            Add(command, "@Name", name);
            Add(command, "@KeyHash", keyHash);
            // Duplicates and kinds that IsKnown rejects are dropped; for example, ["x","x"] is
            // stored as "x" when x is known. An empty list is stored as an empty string, which
            // Read turns back into no capabilities.
            Add(command, "@Capabilities", string.Join(",", capabilities.Where(CaptureJobKinds.IsKnown).Distinct()));
            Add(command, "@CreatedBy", createdBy);
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("The paired worker was not written.");
            }
            return Read(reader);
        }

        public async Task<IReadOnlyList<CaptureWorker>> ListAsync(System.Threading.CancellationToken cancellationToken)
        {
            using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            // Oldest first, with the id breaking ties, so the order stays stable between calls.
            command.CommandText = $"SELECT {Columns} FROM [dbo].[Ixrovik.CaptureWorkers] ORDER BY [CreatedUtc], [WorkerId];";
            var workers = new List<CaptureWorker>();
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                workers.Add(Read(reader));
            }
            return workers;
        }

        public async Task<bool> RevokeAsync(Guid workerId, System.Threading.CancellationToken cancellationToken)
        {
            using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            // The IS NULL guard keeps the first revocation time. A second call changes no row and
            // returns false.
            command.CommandText = @"UPDATE [dbo].[Ixrovik.CaptureWorkers] SET [RevokedUtc] = SYSUTCDATETIME()
WHERE [WorkerId] = @WorkerId AND [RevokedUtc] IS NULL;";
            Add(command, "@WorkerId", workerId);
            return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) > 0;
        }

        public async Task<bool> SetUpdatePolicyAsync(Guid workerId, string policy, System.Threading.CancellationToken cancellationToken)
        {
            using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            // This does not check RevokedUtc, so a revoked worker's policy can still change. It
            // returns false only when no row has that id.
            command.CommandText = "UPDATE [dbo].[Ixrovik.CaptureWorkers] SET [UpdatePolicy] = @UpdatePolicy WHERE [WorkerId] = @WorkerId;";
            Add(command, "@WorkerId", workerId);
            Add(command, "@UpdatePolicy", CaptureUpdatePolicy.Normalize(policy));
            return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) > 0;
        }

        private static CaptureWorker Read(DbDataReader reader)
        {
            var workerId = reader.GetGuid(0);
            var name = reader.GetString(1);
            var hash = (byte[])reader.GetValue(2);
            // The provider returns these values as Unspecified, so they are marked UTC to match
            // the rest of the code.
            var created = DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc);
            var createdBy = reader.IsDBNull(5) ? null : reader.GetString(5);
            // Unknown future words are ignored, never surfaced as capabilities this build does not understand.
            var capabilities = reader.GetString(3).Split(',', StringSplitOptions.RemoveEmptyEntries).Where(CaptureJobKinds.IsKnown).ToArray();
            var revoked = reader.IsDBNull(6) ? (DateTime?)null : DateTime.SpecifyKind(reader.GetDateTime(6), DateTimeKind.Utc);
            var policy = reader.IsDBNull(7) ? null : reader.GetString(7);
            // false marks a stored worker; the registry builds its configured worker with true in
            // this position.
            return new CaptureWorker(workerId, name, hash, created, createdBy, capabilities, revoked, false, policy);
        }

        private async Task<SqlConnection> OpenAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The connection is disposed if opening fails. On success the caller owns it and
            // disposes it through its using declaration.
            var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        private static void Add(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A parameter whose Value is null counts as not supplied, so null is sent as
            // DBNull.Value.
            parameter.Value = value ?? DBNull.Value;
            if (value is byte[] bytes)
            {
                parameter.DbType = DbType.Binary;
                // The size is set to the array length, for example 32 for a SHA-256 key hash.
                parameter.Size = bytes.Length;
            }
            else if (value == null && name == "@CreatedBy")
            {
                // A null value has no type to infer, so a null @CreatedBy is given a string type
                // and size explicitly.
                parameter.DbType = DbType.String;
                parameter.Size = 256;
            }
            command.Parameters.Add(parameter);
        }
    }
}

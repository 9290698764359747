using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Ixrovik.Hosting;

namespace Ixrovik.Services
{
	/// <summary>
	/// Applies SQL scripts embedded under "Ixrovik.Migrations." that the journal does not yet list,
	/// or exports them as one script to run by hand.
	/// </summary>
	public class DatabaseMigrationService : IDatabaseMigrationService
	{
		private readonly ITraceLog _traceLog;
		/// <summary>
		/// The SQL brackets make this a single table name containing a dot, in schema dbo, not a
		/// schema named Ixrovik.
		/// </summary>
		private const string JournalTableName = "Ixrovik.DbJournal";
		private const string MigrationNamespace = "Ixrovik.Migrations";

		public DatabaseMigrationService(ITraceLog traceLog)
		{
			_traceLog = traceLog;
		}

		/// <summary>
		/// Pending means every embedded script whose name is not in the journal, after both sides
		/// are normalized and compared ignoring case. Failures such as no database connection are
		/// returned in ErrorMessage rather than thrown.
		/// </summary>
		public MigrationStatus GetMigrationStatus()
		{
			var status = new MigrationStatus
			{
				PendingMigrations = new List<string>(),
				AppliedMigrations = new List<string>()
			};

			try
			{
				var allMigrations = GetAllMigrationScripts();
				var journal = GetAppliedMigrations(out var checksumColumnPresent);

				var appliedCanonical = new HashSet<string>(journal.Keys, StringComparer.OrdinalIgnoreCase);

				status.AppliedMigrations = appliedCanonical.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
				// Order is by full resource name, so numbers must be zero-padded: "10_b.sql" sorts
				// and runs before "2_a.sql".
				status.PendingMigrations = allMigrations.Where(x => !appliedCanonical.Contains(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
				status.HasPendingMigrations = status.PendingMigrations.Any();

				var embedded = new HashSet<string>(allMigrations, StringComparer.OrdinalIgnoreCase);
				status.OrphanedMigrations = status.AppliedMigrations.Where(x => !embedded.Contains(x)).ToList();
				// A journal whose column exists but whose applied rows all lack a checksum predates
				// checksum recording, so tracking counts as unavailable there.
				status.ChecksumTrackingAvailable = checksumColumnPresent
					&& (journal.Count == 0 || journal.Values.Any(x => !string.IsNullOrWhiteSpace(x.Checksum)));
				status.UncheckedMigrations = new List<string>();
				status.ChecksumMismatches = new List<MigrationChecksumMismatch>();
				if (checksumColumnPresent)
				{
					// Orphaned rows have no shipped source to compare with and are left out.
					foreach (var entry in journal.Values.Where(x => embedded.Contains(x.Name)).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
					{
						if (string.IsNullOrWhiteSpace(entry.Checksum))
						{
							status.UncheckedMigrations.Add(entry.Name);
							continue;
						}

						var current = MigrationChecksum.Compute(GetMigrationScript(entry.Name));
						if (!MigrationChecksum.Equals(entry.Checksum, current))
						{
							status.ChecksumMismatches.Add(new MigrationChecksumMismatch
							{
								Name = entry.Name,
								JournalChecksum = entry.Checksum,
								CurrentChecksum = current,
								Applied = entry.Applied
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				status.ErrorMessage = ex.Message;
				_traceLog.Error<DatabaseMigrationService>("Error getting migration status", ex);
			}

			return status;
		}

		/// <summary>
		/// Each script commits in its own transaction together with its journal row. The first
		/// failure rolls back only that script and stops; earlier scripts stay applied and are
		/// listed in ExecutedMigrations.
		/// </summary>
		public MigrationResult PerformUpgrade()
		{
			var result = new MigrationResult
			{
				ExecutedMigrations = new List<string>()
			};

			try
			{
				var status = GetMigrationStatus();
				if (status.ErrorMessage != null)
				{
					result.ErrorMessage = status.ErrorMessage;
					return result;
				}

				if (!status.HasPendingMigrations)
				{
					result.Success = true;
					return result;
				}

			var connectionString = IxrovikConnectionStringResolver.GetConnectionString();

				using (var conn = new SqlConnection(connectionString))
				{
					conn.Open();

					foreach (var migrationName in status.PendingMigrations)
					{
						// A deadlock victim is rolled back by the server and the same script is
						// tried again, up to MaxAttempts in all.
						for (var attempt = 1; ; attempt++)
						{
							var transaction = conn.BeginTransaction();
							try
							{
								_traceLog.Info<DatabaseMigrationService>($"Executing migration: {migrationName}");

								// Read and execute the script
								var script = GetMigrationScript(migrationName);
								ApplyScript(conn, transaction, script);

								// Record the migration
								RecordMigration(conn, transaction, migrationName, script, false);

								// The script's changes and its journal row commit or roll back
								// together.
								transaction.Commit();
								result.ExecutedMigrations.Add(migrationName);
								_traceLog.Info<DatabaseMigrationService>($"Migration completed: {migrationName}");
								break;
							}
							catch (Exception ex) when (attempt < MigrationDeadlockRetry.MaxAttempts && MigrationDeadlockRetry.IsDeadlockVictim(ex))
							{
								MigrationDeadlockRetry.DiscardRolledBackTransaction(transaction);
								_traceLog.Warn<DatabaseMigrationService>($"Migration '{migrationName}' was chosen as a deadlock victim (attempt {attempt} of {MigrationDeadlockRetry.MaxAttempts}); retrying.");
								Thread.Sleep(MigrationDeadlockRetry.DelayAfter(attempt));
							}
							catch (Exception ex)
							{
								MigrationDeadlockRetry.DiscardRolledBackTransaction(transaction);
								result.ErrorMessage = FormatMigrationFailureMessage(migrationName, ex);
								_traceLog.Error<DatabaseMigrationService>($"Migration '{migrationName}' failed", ex);
								return result;
							}
							finally
							{
								transaction.Dispose();
							}
						}
					}
				}

				// Reached only when every pending script has committed.
				result.Success = true;

				// Invalidate schema cache for status checks
				SystemStatusDbSchemaCache.Invalidate();
			}
			catch (Exception ex)
			{
				result.ErrorMessage = ex.Message;
				_traceLog.Error<DatabaseMigrationService>("Error performing upgrade", ex);
			}

			return result;
		}

		/// <summary>
		/// Builds one script for running by hand, e.g. when the application login may not CREATE
		/// TYPE.
		/// </summary>
		public string GetMigrationScript()
		{
			try
			{
				var status = GetMigrationStatus();
				if (status.ErrorMessage != null)
				{
					return $"-- Error: {status.ErrorMessage}";
				}

				if (!status.HasPendingMigrations)
				{
					return "-- No pending migrations";
				}

				// Each migration runs in its own guarded transaction and is followed by its journal
				// INSERT with the checksum of the shipped script, so the journal matches what was run.
				var migrations = status.PendingMigrations
					.Select(name => new KeyValuePair<string, string>(name, GetMigrationScript(name)))
					.ToList();
				return MigrationManualScriptBuilder.Build(migrations, DateTime.Now, GetLegacyStore());
			}
			catch (Exception ex)
			{
				_traceLog.Error<DatabaseMigrationService>("Error generating migration script", ex);
				return $"-- Error generating script: {ex.Message}";
			}
		}

		/// <summary>
		/// Runs an applied migration's shipped script again in one transaction with its journal
		/// row, which then carries the current checksum. Only embedded scripts the journal lists
		/// can be re-run.
		/// </summary>
		public MigrationResult RerunMigration(string migrationName)
		{
			var result = new MigrationResult
			{
				ExecutedMigrations = new List<string>()
			};

			try
			{
				var name = FindAppliedEmbeddedMigration(migrationName, result);
				if (name == null)
				{
					return result;
				}

				using (var conn = new SqlConnection(IxrovikConnectionStringResolver.GetConnectionString()))
				{
					conn.Open();
					using (var transaction = conn.BeginTransaction())
					{
						try
						{
							_traceLog.Info<DatabaseMigrationService>($"Re-running migration: {name}");
							var script = GetMigrationScript(name);
							ApplyScript(conn, transaction, script);
							RecordMigration(conn, transaction, name, script, true);
							transaction.Commit();
							result.ExecutedMigrations.Add(name);
						}
						catch (Exception ex)
						{
							MigrationDeadlockRetry.DiscardRolledBackTransaction(transaction);
							result.ErrorMessage = FormatMigrationFailureMessage(name, ex);
							_traceLog.Error<DatabaseMigrationService>($"Re-running migration '{name}' failed", ex);
							return result;
						}
					}
				}

				result.Success = true;
				SystemStatusDbSchemaCache.Invalidate();
			}
			catch (Exception ex)
			{
				result.ErrorMessage = ex.Message;
				_traceLog.Error<DatabaseMigrationService>("Error re-running migration", ex);
			}

			return result;
		}

		/// <summary>
		/// Stamps the shipped script's checksum on the journal row of one applied migration,
		/// without running the script.
		/// </summary>
		public MigrationResult AcceptMigrationChecksum(string migrationName)
		{
			var result = new MigrationResult
			{
				ExecutedMigrations = new List<string>()
			};

			try
			{
				var name = FindAppliedEmbeddedMigration(migrationName, result);
				if (name == null)
				{
					return result;
				}

				return StampChecksums(new[] { name });
			}
			catch (Exception ex)
			{
				result.ErrorMessage = ex.Message;
				_traceLog.Error<DatabaseMigrationService>("Error accepting migration checksum", ex);
			}

			return result;
		}

		/// <summary>
		/// Stamps the shipped checksums on every applied migration whose journal row has none or a
		/// different one. ExecutedMigrations lists the rows stamped.
		/// </summary>
		public MigrationResult AdoptMigrationChecksums()
		{
			var result = new MigrationResult
			{
				ExecutedMigrations = new List<string>()
			};

			try
			{
				var status = GetMigrationStatus();
				if (status.ErrorMessage != null)
				{
					result.ErrorMessage = status.ErrorMessage;
					return result;
				}

				var names = status.UncheckedMigrations
					.Concat(status.ChecksumMismatches.Select(x => x.Name))
					.ToList();
				return StampChecksums(names);
			}
			catch (Exception ex)
			{
				result.ErrorMessage = ex.Message;
				_traceLog.Error<DatabaseMigrationService>("Error adopting migration checksums", ex);
			}

			return result;
		}

		/// <summary>
		/// The canonical name of an embedded migration the journal lists; otherwise null, with the
		/// reason in result.ErrorMessage.
		/// </summary>
		private string FindAppliedEmbeddedMigration(string migrationName, MigrationResult result)
		{
			var normalized = NormalizeMigrationName(migrationName);
			var name = string.IsNullOrWhiteSpace(normalized)
				? null
				: GetAllMigrationScripts().FirstOrDefault(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase));
			if (name == null)
			{
				result.ErrorMessage = $"Migration script not found: {migrationName}";
				return null;
			}

			if (!GetAppliedMigrations(out _).ContainsKey(name))
			{
				result.ErrorMessage = $"Migration has not been applied: {name}";
				return null;
			}

			return name;
		}

		/// <summary>
		/// Writes the current checksums of the named scripts into their journal rows in one
		/// transaction; a journal without the checksum column refuses.
		/// </summary>
		private MigrationResult StampChecksums(IList<string> names)
		{
			var result = new MigrationResult
			{
				ExecutedMigrations = new List<string>()
			};

			using (var conn = new SqlConnection(IxrovikConnectionStringResolver.GetConnectionString()))
			{
				conn.Open();
				if (!HasChecksumColumn(conn, null))
				{
					result.ErrorMessage = $"The migration journal has no {MigrationManualScriptBuilder.ChecksumColumnName} column.";
					return result;
				}

				using (var transaction = conn.BeginTransaction())
				{
					var command = $"UPDATE [dbo].[{JournalTableName}] SET [{MigrationManualScriptBuilder.ChecksumColumnName}] = @Checksum WHERE [ScriptName] = @ScriptName";
					foreach (var name in names)
					{
						using (var cmd = new SqlCommand(command, conn, transaction))
						{
							cmd.Parameters.AddWithValue("@ScriptName", name);
							cmd.Parameters.AddWithValue("@Checksum", MigrationChecksum.Compute(GetMigrationScript(name)));
							if (cmd.ExecuteNonQuery() > 0)
							{
								result.ExecutedMigrations.Add(name);
							}
						}
					}

					transaction.Commit();
				}
			}

			result.Success = true;
			SystemStatusDbSchemaCache.Invalidate();
			return result;
		}

		/// <summary>
		/// Only resources whose names start with "Ixrovik.Migrations." and end in ".sql" count, in
		/// any case.
		/// </summary>
		private List<string> GetAllMigrationScripts()
		{
			var assembly = typeof(DatabaseMigrationService).Assembly;
			var migrationNames = assembly
				.GetManifestResourceNames()
				.Where(r => r.StartsWith($"{MigrationNamespace}.", StringComparison.OrdinalIgnoreCase)
					&& r.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
				.OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
				.ToList();

			return migrationNames;
		}

		/// <summary>
		/// A missing journal table counts as no applied scripts, so every embedded script is
		/// pending. RecordMigration inserts into that table in the same transaction, so it must
		/// exist once the first script has run.
		/// </summary>
		private Dictionary<string, JournalEntry> GetAppliedMigrations(out bool checksumColumnPresent)
		{
				var connectionString = IxrovikConnectionStringResolver.GetConnectionString();
			// Keyed by normalized name; a name journaled twice keeps its latest row.
			var applied = new Dictionary<string, JournalEntry>(StringComparer.OrdinalIgnoreCase);
			checksumColumnPresent = false;

			using (var conn = new SqlConnection(connectionString))
			{
				conn.Open();

				// First check if the journal table exists
				var checkTableCommand = $@"
					IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{JournalTableName}]') AND type in (N'U'))
						SELECT 1
					ELSE
						SELECT 0";

				using (var cmd = new SqlCommand(checkTableCommand, conn))
				{
					// The IF/ELSE always returns a single int, 1 or 0.
					var exists = (int)cmd.ExecuteScalar() == 1;
					if (!exists)
					{
						return applied; // Table doesn't exist = no applied migrations
					}
				}

				checksumColumnPresent = HasChecksumColumn(conn, null);

				// Get applied migrations from journal
				var command = checksumColumnPresent
					? $"SELECT [ScriptName], [Applied], [{MigrationManualScriptBuilder.ChecksumColumnName}] FROM [dbo].[{JournalTableName}] ORDER BY [Id]"
					: $"SELECT [ScriptName], [Applied] FROM [dbo].[{JournalTableName}] ORDER BY [Id]";
				using (var cmd = new SqlCommand(command, conn))
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var name = NormalizeMigrationName(reader.GetString(0));
						applied[name] = new JournalEntry
						{
							Name = name,
							Applied = reader.IsDBNull(1) ? (DateTime?)null : reader.GetDateTime(1),
							Checksum = checksumColumnPresent && !reader.IsDBNull(2) ? reader.GetString(2) : null
						};
					}
				}
			}

			return applied;
		}

		/// <summary>
		/// Accepts a bare file name or the full resource name; a missing resource throws, which
		/// fails that migration.
		/// </summary>
		private string GetMigrationScript(string migrationName)
		{
			var assembly = typeof(DatabaseMigrationService).Assembly;
			var resourceName = NormalizeMigrationName(migrationName);

			using (var stream = assembly.GetManifestResourceStream(resourceName))
			{
				if (stream == null)
				{
					throw new Exception($"Migration script not found: {resourceName}");
				}

				using (var reader = new StreamReader(stream))
				{
					return reader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Scripts are split on lines holding only GO, since GO is a client tool separator and not
		/// T-SQL. All batches share the caller's transaction, so its rollback also undoes earlier
		/// batches of the same script.
		/// </summary>
		private void ExecuteScript(SqlConnection connection, SqlTransaction transaction, string script)
		{
			// Sanitize script for SQL compatibility
			script = SanitizeScriptForSqlCompatibility(script);
			
			// Split by GO statements and execute each batch
			var batches = Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

			foreach (var batch in batches)
			{
				var trimmedBatch = batch.Trim();
				// Empty pieces, such as text before a leading GO, are skipped.
				if (string.IsNullOrWhiteSpace(trimmedBatch))
					continue;

				using (var cmd = new SqlCommand(trimmedBatch, connection, transaction))
				{
					// The limit applies to each batch, not to the whole script.
					cmd.CommandTimeout = 300; // 5 minutes per batch
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Example: "(PAD_INDEX = OFF, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF, ALLOW_ROW_LOCKS = ON)"
		/// becomes "(PAD_INDEX = OFF, ALLOW_ROW_LOCKS = ON)". The comma rules run first, so the
		/// fallback only meets the option when no comma precedes it.
		/// </summary>
		private static string SanitizeScriptForSqlCompatibility(string script)
		{
			if (string.IsNullOrEmpty(script)) return script;

			// Some provisioned Azure environments do not support OPTIMIZE_FOR_SEQUENTIAL_KEY index options.
			// Strip that option from migration scripts at execution-time (scripts are embedded resources and may still include it).
			// 1) Remove ", OPTIMIZE_FOR_SEQUENTIAL_KEY = ON" when followed by another key (e.g. "=OFF,")
			var sanitized = Regex.Replace(script, @",\s*OPTIMIZE_FOR_SEQUENTIAL_KEY\s*=\s*(ON|OFF)\s*,", ",", RegexOptions.IgnoreCase);

			// 2) Remove ", OPTIMIZE_FOR_SEQUENTIAL_KEY = ON" when it's the last option before the closing paren or index segment.
			sanitized = Regex.Replace(sanitized, @",\s*OPTIMIZE_FOR_SEQUENTIAL_KEY\s*=\s*(ON|OFF)\s*(\)|ON\s+\[PRIMARY\])", "$2", RegexOptions.IgnoreCase);

			// 3) As a fallback, remove any standalone OPTIMIZE_FOR_SEQUENTIAL_KEY = ON/OFF snippets
			sanitized = Regex.Replace(sanitized, @"\bOPTIMIZE_FOR_SEQUENTIAL_KEY\s*=\s*(ON|OFF)\s*,\s*", string.Empty, RegexOptions.IgnoreCase);

			return sanitized;
		}

		/// <summary>
		/// Sets the legacy-store session context first when the script reads it, then runs the
		/// script's batches in the caller's transaction.
		/// </summary>
		private void ApplyScript(SqlConnection connection, SqlTransaction transaction, string script)
		{
			if (script != null && script.Contains(FieldLockLegacyStoreMigration.ContextName))
			{
				FieldLockLegacyStoreMigration.SetContext(connection, transaction, GetLegacyStore());
			}

			ExecuteScript(connection, transaction, script);
		}

		/// <summary>
		/// A rerun updates the script's existing journal row; otherwise, or when none exists, a row
		/// is inserted. The checksum of the shipped script is written only where the journal has
		/// the column.
		/// </summary>
		private void RecordMigration(SqlConnection connection, SqlTransaction transaction, string migrationName, string script, bool rerun)
		{
			// The journal stores the full resource name so GetMigrationStatus matches it directly.
			var scriptName = NormalizeMigrationName(migrationName);
			var withChecksum = HasChecksumColumn(connection, transaction);
			var checksumColumn = MigrationManualScriptBuilder.ChecksumColumnName;

			if (rerun)
			{
				var update = withChecksum
					? $"UPDATE [dbo].[{JournalTableName}] SET [Applied] = GETDATE(), [{checksumColumn}] = @Checksum WHERE [ScriptName] = @ScriptName"
					: $"UPDATE [dbo].[{JournalTableName}] SET [Applied] = GETDATE() WHERE [ScriptName] = @ScriptName";
				using (var cmd = new SqlCommand(update, connection, transaction))
				{
					cmd.Parameters.AddWithValue("@ScriptName", scriptName);
					if (withChecksum) cmd.Parameters.AddWithValue("@Checksum", MigrationChecksum.Compute(script));
					if (cmd.ExecuteNonQuery() > 0) return;
				}
			}

			var command = withChecksum
				? $@"
				INSERT INTO [dbo].[{JournalTableName}] ([ScriptName], [Applied], [{checksumColumn}])
				VALUES (@ScriptName, GETDATE(), @Checksum)"
				: $@"
				INSERT INTO [dbo].[{JournalTableName}] ([ScriptName], [Applied])
				VALUES (@ScriptName, GETDATE())";

			using (var cmd = new SqlCommand(command, connection, transaction))
			{
				cmd.Parameters.AddWithValue("@ScriptName", scriptName);
				if (withChecksum) cmd.Parameters.AddWithValue("@Checksum", MigrationChecksum.Compute(script));
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Journals created before checksums were recorded lack the column.
		/// </summary>
		private static bool HasChecksumColumn(SqlConnection connection, SqlTransaction transaction)
		{
			var command = $"SELECT COL_LENGTH(N'[dbo].[{JournalTableName}]', N'{MigrationManualScriptBuilder.ChecksumColumnName}')";
			using (var cmd = new SqlCommand(command, connection, transaction))
			{
				var length = cmd.ExecuteScalar();
				return length != null && length != DBNull.Value;
			}
		}

		/// <summary>
		/// The configured historical store for scripts that read it; blank means none.
		/// </summary>
		private static string GetLegacyStore()
		{
			var store = HostSettings.Current.GetSetting(FieldLockLegacyStoreMigration.SettingName);
			return string.IsNullOrWhiteSpace(store) ? null : store;
		}

		/// <summary>
		/// "0001_Init.sql" becomes "Ixrovik.Migrations.0001_Init.sql". Names already prefixed,
		/// names not ending in ".sql", and null or blank input come back unchanged.
		/// </summary>
		private static string NormalizeMigrationName(string migrationName)
		{
			if (string.IsNullOrWhiteSpace(migrationName)) return migrationName;

			// If it's already the fully qualified embedded resource name, return as-is
			if (migrationName.StartsWith($"{MigrationNamespace}.", StringComparison.OrdinalIgnoreCase))
			{
				return migrationName;
			}

			// If it looks like a scriptName (filename or resource suffix), normalize it to the embedded resource name
			if (migrationName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
			{
				return $"{MigrationNamespace}.{migrationName}";
			}

			// Otherwise return unchanged — best-effort normalization
			return migrationName;
		}

		/// <summary>
		/// A CREATE TYPE permission error gets a message pointing to the exported script; any other
		/// error is passed on as "Migration failed: " plus the SQL message.
		/// </summary>
		private static string FormatMigrationFailureMessage(string migrationName, Exception ex)
		{
			var raw = ex?.Message ?? "Unknown error";
			var dbName = TryExtractDatabaseName(raw);
			var isCreateTypePermission = raw.IndexOf("CREATE TYPE permission denied", StringComparison.OrdinalIgnoreCase) >= 0;

			if (isCreateTypePermission)
			{
				var target = string.IsNullOrWhiteSpace(dbName)
					? "the target database"
					: $"the '{dbName}' database";

				return $"Migration failed due to SQL permissions (CREATE TYPE denied). Use 'Download Script' and apply migrations manually to {target}.";
			}

			return $"Migration failed: {raw}";
		}

		private static string TryExtractDatabaseName(string message)
		{
			if (string.IsNullOrWhiteSpace(message)) return null;
			// E.g. "... in database 'Content'." yields "Content"; a message with no quoted
			// database name gives null.
			var match = Regex.Match(message, @"database\s+'(?<db>[^']+)'", RegexOptions.IgnoreCase);
			if (!match.Success) return null;
			var value = match.Groups["db"]?.Value;
			return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
		}

		private sealed class JournalEntry
		{
			public string Name { get; set; }
			public string Checksum { get; set; }
			public DateTime? Applied { get; set; }
		}
	}
}

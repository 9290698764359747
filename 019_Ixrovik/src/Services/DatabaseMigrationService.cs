using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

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
				var appliedMigrations = GetAppliedMigrations();

				var appliedCanonical = new HashSet<string>(appliedMigrations.Select(NormalizeMigrationName), StringComparer.OrdinalIgnoreCase);

				status.AppliedMigrations = appliedCanonical.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
				// Order is by full resource name, so numbers must be zero-padded: "10_b.sql" sorts
				// and runs before "2_a.sql".
				status.PendingMigrations = allMigrations.Where(x => !appliedCanonical.Contains(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
				status.HasPendingMigrations = status.PendingMigrations.Any();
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

			var connectionString = ServicesConfigurator.GetConnectionString();

				using (var conn = new SqlConnection(connectionString))
				{
					conn.Open();

					foreach (var migrationName in status.PendingMigrations)
					{
						using (var transaction = conn.BeginTransaction())
						{
							try
							{
								_traceLog.Info<DatabaseMigrationService>($"Executing migration: {migrationName}");

								// Read and execute the script
								var script = GetMigrationScript(migrationName);
								ExecuteScript(conn, transaction, script);

								// Record the migration
								RecordMigration(conn, transaction, migrationName);

								// The script's changes and its journal row commit or roll back
								// together.
								transaction.Commit();
								result.ExecutedMigrations.Add(migrationName);
								_traceLog.Info<DatabaseMigrationService>($"Migration completed: {migrationName}");
							}
							catch (Exception ex)
							{
								transaction.Rollback();
									result.ErrorMessage = FormatMigrationFailureMessage(migrationName, ex);
								_traceLog.Error<DatabaseMigrationService>($"Migration '{migrationName}' failed", ex);
								return result;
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
		/// TYPE. Each migration is followed by GO and its journal INSERT, so the journal matches
		/// what was run.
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

				var sb = new StringBuilder();
				sb.AppendLine("-- Ixrovik Database Migration Script");
				sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
				sb.AppendLine($"-- Total migrations: {status.PendingMigrations.Count}");
				sb.AppendLine();

				foreach (var migrationName in status.PendingMigrations)
				{
					sb.AppendLine("-- ================================================================");
					sb.AppendLine($"-- Migration: {migrationName}");
					sb.AppendLine("-- ================================================================");
					sb.AppendLine();

					var script = GetMigrationScript(migrationName);
					sb.AppendLine(script);
					sb.AppendLine();
					sb.AppendLine("GO");
					sb.AppendLine();

					// Add journal entry
					sb.AppendLine("-- Record migration in journal");
					// The full resource name is written, which NormalizeMigrationName leaves
					// unchanged when the journal is read back.
					sb.AppendLine($"INSERT INTO [dbo].[{JournalTableName}] ([ScriptName], [Applied])");
					// Single quotes are doubled so a name cannot end the SQL literal early.
					sb.AppendLine($"VALUES ('{migrationName.Replace("'", "''")}', GETDATE());");
					sb.AppendLine();
					sb.AppendLine("GO");
					sb.AppendLine();
				}

				return sb.ToString();
			}
			catch (Exception ex)
			{
				_traceLog.Error<DatabaseMigrationService>("Error generating migration script", ex);
				return $"-- Error generating script: {ex.Message}";
			}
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
		private List<string> GetAppliedMigrations()
		{
				var connectionString = ServicesConfigurator.GetConnectionString();
			var applied = new List<string>();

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

				// Get applied migrations from journal
				var command = $"SELECT [ScriptName] FROM [dbo].[{JournalTableName}] ORDER BY [Id]";
				using (var cmd = new SqlCommand(command, conn))
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						applied.Add(reader.GetString(0));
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

		private void RecordMigration(SqlConnection connection, SqlTransaction transaction, string migrationName)
		{
			// The journal stores the full resource name so GetMigrationStatus matches it directly.
			var scriptName = NormalizeMigrationName(migrationName);
			var command = $@"
				INSERT INTO [dbo].[{JournalTableName}] ([ScriptName], [Applied])
				VALUES (@ScriptName, GETDATE())";

			using (var cmd = new SqlCommand(command, connection, transaction))
			{
				cmd.Parameters.AddWithValue("@ScriptName", scriptName);
				cmd.ExecuteNonQuery();
			}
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
	}
}

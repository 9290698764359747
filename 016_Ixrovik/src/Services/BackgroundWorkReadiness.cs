/*
 * Three pieces of database plumbing. A connection factory builds a SQL Server connection by
 * reflecting over a fixed list of provider type names, so no provider assembly is referenced at
 * compile time. A per-worker gate consults the readiness service before each run, recognises
 * missing-schema errors anywhere in a wrapped exception chain, logs pause and resume only when the
 * state flips, and throttles unexpected-failure logs to one per retry interval. Command extensions
 * create text commands, add null-safe parameters and read a provider error number by reflection.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Data.Common;

namespace Ixrovik.Services;

/// <summary>
/// Backs the configured Ixrovik database connection without making the application depend on Microsoft.Data.SqlClient.
/// </summary>
internal sealed class ConnectionStringDbConnectionFactory : IDbConnectionFactory
{
	/// <summary>
	/// Order matters: CreateConnection tries these in sequence and uses the first that resolves and
	/// instantiates as a DbConnection, so the System.Data.SqlClient names win over
	/// Microsoft.Data.SqlClient when both are available.
	/// </summary>
	private static readonly string[] ConnectionTypeNames =
	{
		"System.Data.SqlClient.SqlConnection, System.Data",
		"System.Data.SqlClient.SqlConnection, System.Data.SqlClient",
		"Microsoft.Data.SqlClient.SqlConnection, Microsoft.Data.SqlClient",
	};

	private readonly string _connectionString;

	public ConnectionStringDbConnectionFactory(string connectionString)
	{
		_connectionString = connectionString;
	}

	public DbConnection CreateConnection()
	{
		foreach (var typeName in ConnectionTypeNames)
		{
			var type = ResolveConnectionType(typeName);
			if (type is null)
				continue;

			if (Activator.CreateInstance(type) is DbConnection connection)
			{
				// A null connection string is assigned as empty rather than null.
				connection.ConnectionString = _connectionString ?? string.Empty;
				return connection;
			}
		}

		// Reached when no name resolves, or none of the resolved types instantiates as a
		// DbConnection.
		throw new InvalidOperationException("No supported SQL client provider is available. Install Microsoft.Data.SqlClient or System.Data.SqlClient.");
	}

	/// <summary>
	/// Resolves one of the well-known connection type names above: first from the assembly that
	/// defines <c>DbConnection</c>, then from any loaded assembly, and finally by loading the named assembly.
	/// </summary>
	private static Type? ResolveConnectionType(string assemblyQualifiedTypeName)
	{
		// The last comma separates type and assembly, e.g. "System.Data.SqlClient.SqlConnection,
		// System.Data" gives typeName "System.Data.SqlClient.SqlConnection"; with no comma, or one
		// at index 0, the whole string is the type name.
		var commaIndex = assemblyQualifiedTypeName.LastIndexOf(',');
		var typeName = commaIndex > 0 ? assemblyQualifiedTypeName.Substring(0, commaIndex).Trim() : assemblyQualifiedTypeName;

		var fromDataCommon = typeof(System.Data.Common.DbConnection).Assembly.GetType(typeName, throwOnError: false);
		if (fromDataCommon is not null)
			return fromDataCommon;

		var fromAnyLoadedAssembly = Type.GetType(assemblyQualifiedTypeName, throwOnError: false);
		if (fromAnyLoadedAssembly is not null)
			return fromAnyLoadedAssembly;

		// Without an assembly part there is nothing to load, so the search stops here.
		if (commaIndex <= 0)
			return null;

		try
		{
			var assemblyName = assemblyQualifiedTypeName.Substring(commaIndex + 1).Trim();
			return System.Reflection.Assembly.Load(new System.Reflection.AssemblyName(assemblyName)).GetType(typeName, throwOnError: false);
		}
		catch
		{
			// Any load failure, such as a missing assembly file, counts as not found, so
			// CreateConnection moves on to the next candidate.
			return null;
		}
	}
}

/// <summary>
/// Prevents DB-backed background work from repeatedly running before the Ixrovik database schema
/// has been created.
/// </summary>
public sealed class DatabaseBackedBackgroundWorkGate
{
	/// <summary>
	/// Used as the throttle window when the readiness service reports a zero or negative retry
	/// interval.
	/// </summary>
	private static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(60);

	private readonly IIxrovikDatabaseReadiness _readiness;
	private readonly ITraceLog _traceLog;
	private readonly Func<DateTime> _utcNow;
	/// <summary>
	/// Keys are trimmed names compared case-insensitively, so "Sync" and " sync " share one state,
	/// and blank names all share the default worker name.
	/// </summary>
	private readonly ConcurrentDictionary<string, WorkerState> _workers = new(StringComparer.OrdinalIgnoreCase);

	public DatabaseBackedBackgroundWorkGate(IIxrovikDatabaseReadiness readiness, ITraceLog traceLog, Func<DateTime>? utcNow = null)
	{
		_readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
		_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
		_utcNow = utcNow ?? (() => DateTime.UtcNow);
	}

	/// <summary>
	/// Readiness is re-read on every call; only a change between paused and running writes a log
	/// line, so a worker polling every few seconds logs once per transition rather than once per
	/// poll.
	/// </summary>
	public bool CanRun(string workerName, params string[] ixrovikObjects)
	{
		var status = _readiness.GetStatus();
		var worker = GetWorker(workerName);

		if (status.IsReady)
		{
			LogResumeIfNeeded(worker, workerName);
			return true;
		}

		LogPauseIfNeeded(worker, workerName, status.Reason);
		return false;
	}

	/// <summary>
	/// Only a recognised setup error marks the readiness service not ready and pauses the worker;
	/// on false the exception is left to the caller, for example to pass to LogUnexpectedException.
	/// </summary>
	public bool TryHandleSetupException(string workerName, Exception exception, params string[] ixrovikObjects)
	{
		if (!IsKnownSetupException(exception, ixrovikObjects))
			return false;

		var reason = "Ixrovik database schema is missing or out of date: " + FormatExceptionMessage(exception);
		_readiness.MarkNotReadyForRetryInterval(reason);

		var worker = GetWorker(workerName);
		LogPauseIfNeeded(worker, workerName, reason);
		return true;
	}

	public void LogUnexpectedException(string workerName, Exception exception)
	{
		var worker = GetWorker(workerName);
		var now = _utcNow();

		lock (worker.SyncRoot)
		{
			// While now is before the next allowed time, failures are only counted. Example with a
			// 60s interval: errors at 0s, 10s, 30s and 61s log at 0s, count two, then log at 61s
			// with "Suppressed 2".
			if (worker.NextUnexpectedLogUtc is not null && worker.NextUnexpectedLogUtc.Value > now)
			{
				worker.SuppressedUnexpectedFailures++;
				return;
			}

			var suppressedNote = worker.SuppressedUnexpectedFailures > 0
				? $" Suppressed {worker.SuppressedUnexpectedFailures} repeated failure(s) since the previous log."
				: string.Empty;
			// The count reset and the new window are set under the worker lock, so concurrent
			// failures cannot both pass the check and log twice.
			worker.SuppressedUnexpectedFailures = 0;
			worker.NextUnexpectedLogUtc = now.Add(GetRetryInterval());

			_traceLog.Error<DatabaseBackedBackgroundWorkGate>($"[{NormalizeWorkerName(workerName)}] DB-backed background work failed unexpectedly." + suppressedNote, exception);
		}
	}

	/// <summary>
	/// Recognizes database readiness failures even when they are wrapped in other exceptions.
	/// The check is intentionally conservative: only SQL schema/object/table errors are treated as setup problems.
	/// </summary>
	public bool IsKnownSetupException(Exception? exception, params string[] ixrovikObjects)
	{
		// A null exception is never a setup error.
		if (exception is null)
			return false;

		// Only names containing "Ixrovik." count as targets; others are dropped before matching.
		var targets = (ixrovikObjects ?? Array.Empty<string>())
			.Where(IsIxrovikObjectName)
			.Select(NormalizeSqlText)
			.Where(x => !string.IsNullOrWhiteSpace(x))
			.ToArray();

		// Lets an "invalid column name" message count even when it names no table, as long as the
		// caller passed at least one Ixrovik object name.
		var hasIxrovikTarget = targets.Length > 0;

		foreach (var current in Flatten(exception))
		{
			var message = current.Message;
			if (string.IsNullOrWhiteSpace(message))
				continue;

			var normalizedMessage = NormalizeSqlText(message);
			var mentionsIxrovikObject = normalizedMessage.IndexOf("ixrovik.", StringComparison.OrdinalIgnoreCase) >= 0;
			// A target like "dbo.ixrovik.x" also matches messages that omit the "dbo." prefix.
			var mentionsKnownTarget = targets.Any(target =>
				normalizedMessage.Contains(target) ||
				normalizedMessage.Contains(WithoutDboPrefix(target)));

			// SQL Server-specific missing object/schema patterns.
			if (ContainsAny(normalizedMessage,
					"invalid object name",
					"cannot find the object",
					"does not exist or you do not have permissions") &&
				(mentionsIxrovikObject || mentionsKnownTarget))
			{
				// Missing-object messages count only when they mention an Ixrovik object, so
				// missing objects in other schemas return false.
				return true;
			}

			// SQL Server-specific invalid column errors.
			if (normalizedMessage.Contains("invalid column name") &&
				(mentionsIxrovikObject || mentionsKnownTarget || hasIxrovikTarget))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Under a race the factory may run twice, but ConcurrentDictionary keeps one WorkerState, so
	/// all callers lock the same SyncRoot.
	/// </summary>
	private WorkerState GetWorker(string workerName) => _workers.GetOrAdd(NormalizeWorkerName(workerName), _ => new WorkerState());

	private void LogPauseIfNeeded(WorkerState worker, string workerName, string? reason)
	{
		lock (worker.SyncRoot)
		{
			// Already paused: the reason stored at the first pause is kept and no further warning
			// is written.
			if (worker.IsPaused)
				return;

			worker.IsPaused = true;
			worker.PauseReason = reason;

			_traceLog.Warn<DatabaseBackedBackgroundWorkGate>($"[{NormalizeWorkerName(workerName)}] DB-backed background work is paused because the Ixrovik database schema is not ready. {reason ?? "Run pending Ixrovik database migrations."}");
		}
	}

	private void LogResumeIfNeeded(WorkerState worker, string workerName)
	{
		lock (worker.SyncRoot)
		{
			if (!worker.IsPaused)
				return;

			worker.IsPaused = false;
			worker.PauseReason = null;
			// Resuming also clears the failure throttle, so the first unexpected error after
			// recovery is logged at once.
			worker.SuppressedUnexpectedFailures = 0;
			worker.NextUnexpectedLogUtc = null;

			_traceLog.Info<DatabaseBackedBackgroundWorkGate>($"[{NormalizeWorkerName(workerName)}] DB-backed background work resumed because the Ixrovik database schema is ready.");
		}
	}

	private TimeSpan GetRetryInterval() => _readiness.RetryInterval > TimeSpan.Zero ? _readiness.RetryInterval : DefaultRetryInterval;

	private static bool ContainsAny(string value, params string[] needles) =>
		needles.Any(needle => value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);

	private static IEnumerable<Exception> Flatten(Exception exception)
	{
		// The aggregate itself is not yielded; each flattened inner exception is walked through
		// its own InnerException chain, so only the leaf messages are matched.
		if (exception is AggregateException aggregate)
		{
			foreach (var innerException in aggregate.Flatten().InnerExceptions)
			foreach (var child in Flatten(innerException))
				yield return child;
			yield break;
		}

		// Yields the exception and then each InnerException in turn, outermost first.
		Exception? current = exception;
		while (current is not null)
		{
			yield return current;
			current = current.InnerException;
		}
	}

	private static string FormatExceptionMessage(Exception exception)
	{
		// Takes the first non-blank message in Flatten order, falling back to the top-level
		// message.
		var message = Flatten(exception)
				.Select(x => x.Message)
				.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
			?? exception.Message;

		if (string.IsNullOrWhiteSpace(message))
			return "unknown setup error";

		message = message.Trim();
		// A message over 300 characters is cut to its first 300 plus "...", keeping the stored
		// reason and log line short.
		return message.Length <= 300 ? message : message.Substring(0, 300) + "...";
	}

	private static bool IsIxrovikObjectName(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
			return false;

		return value.IndexOf("Ixrovik.", StringComparison.OrdinalIgnoreCase) >= 0;
	}

	private static string NormalizeSqlText(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
			return string.Empty;

		// Brackets and quotes are stripped and text lowercased, so "[Ixrovik].[X]" and
		// 'ixrovik.x' compare equal.
		return value
			.Replace("[", string.Empty)
			.Replace("]", string.Empty)
			.Replace("\"", string.Empty)
			.Replace("'", string.Empty)
			.Trim()
			.ToLowerInvariant();
	}

	private static string NormalizeWorkerName(string? workerName) =>
		string.IsNullOrWhiteSpace(workerName) ? "Ixrovik background worker" : workerName.Trim();

	/// <summary>
	/// Example: "dbo.ixrovik.jobs" becomes "ixrovik.jobs"; targets are already lowercased by
	/// NormalizeSqlText.
	/// </summary>
	private static string WithoutDboPrefix(string value) =>
		value.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? value.Substring("dbo.".Length) : value;

	private sealed class WorkerState
	{
		public bool IsPaused { get; set; }
		public string? PauseReason { get; set; }
		public DateTime? NextUnexpectedLogUtc { get; set; }
		public int SuppressedUnexpectedFailures { get; set; }
		/// <summary>
		/// Every read and write of the other properties happens under this lock.
		/// </summary>
		public object SyncRoot { get; } = new();
	}
}

internal static class DbCommandExtensions
{
	public static DbCommand CreateTextCommand(this DbConnection connection, string commandText, DbTransaction? transaction = null)
	{
		if (connection is null)
			throw new ArgumentNullException(nameof(connection));

		// The returned command is not disposed here; the caller owns it.
		var command = connection.CreateCommand();
		command.CommandText = commandText;
		command.Transaction = transaction;
		return command;
	}

	public static DbParameter AddParameterWithValue(this DbCommand command, string name, object? value)
	{
		if (command is null)
			throw new ArgumentNullException(nameof(command));

		var parameter = command.CreateParameter();
		parameter.ParameterName = name;
		// ADO.NET sends SQL NULL only for DBNull.Value, so a null value is translated.
		parameter.Value = value ?? DBNull.Value;
		command.Parameters.Add(parameter);
		return parameter;
	}

	/// <summary>
	/// True when the exception is a SQL Server unique-constraint violation (2627 / 2601), so the caller can treat a lost race as the already existing result.
	/// The server error number is read by reflection, so no SQL client provider needs to be referenced.
	/// </summary>
	public static bool IsUniqueConstraintViolation(this DbException exception)
	{
		if (exception is null)
			return false;

		// Types without a Number property, or with a null value, return false; Convert.ToInt32
		// accepts whatever numeric type the provider exposes.
		var numberProperty = exception.GetType().GetProperty("Number");
		var number = numberProperty?.GetValue(exception);
		return number is not null && (Convert.ToInt32(number) == 2627 || Convert.ToInt32(number) == 2601);
	}
}

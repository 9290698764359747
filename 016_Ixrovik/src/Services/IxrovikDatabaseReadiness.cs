#nullable enable
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace Ixrovik.Services;

/// <summary>
/// Resolves the Ixrovik connection string from configuration, environment variables, or a
/// host-registered fallback.
/// </summary>
public static class IxrovikConnectionStringResolver
{
	/// <summary>Canonical Ixrovik connection string name.</summary>
	private const string IxrovikConnectionStringName = "ixrovik";

	/// <summary>Neutral host-independent environment variable; always checked, last.</summary>
	private const string NeutralEnvironmentVariable = "IXROVIK_CONNECTIONSTRING";

	/// <summary>Host-registered environment variable names, followed by the neutral one.</summary>
	private static IEnumerable<string> EnvironmentVariableNames(HostSources sources) =>
		sources.EnvironmentVariableNames.Concat(new[] { NeutralEnvironmentVariable });

	/// <summary>
	/// Registers the host's environment variable names and the fallback resolution it wants to use.
	/// Blank names are ignored.
	/// </summary>
	public static void UseHostSources(IEnumerable<string> environmentVariableNames, Func<IxrovikConnectionStringInfo?> fallback)
	{
		// Replaces any earlier registration; a null name list is treated as empty.
		_hostSources = new HostSources((environmentVariableNames ?? Enumerable.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray(), fallback);
	}

	/// <summary>
	/// Environment variable names and fallback registered by the host; <see cref="None"/> until a host registers.
	/// </summary>
	private sealed class HostSources
	{
		internal static readonly HostSources None = new(Array.Empty<string>(), fallback: null);

		internal HostSources(string[] environmentVariableNames, Func<IxrovikConnectionStringInfo?>? fallback)
		{
			EnvironmentVariableNames = environmentVariableNames;
			Fallback = fallback;
		}

		internal string[] EnvironmentVariableNames { get; }

		internal Func<IxrovikConnectionStringInfo?>? Fallback { get; }
	}

	/// <summary>
	/// Volatile so a registration from one thread is seen by resolutions on others without a lock.
	/// </summary>
	private static volatile HostSources _hostSources = HostSources.None;

	/// <summary>Returns the selected connection string, or null when Ixrovik is unconfigured.</summary>
	public static string? GetConnectionString() => GetConnectionStringInfo()?.ConnectionString;

	/// <summary>
	/// Prefers a valid configured value, then a valid environment value; otherwise falls back to any
	/// non-blank configured or environment value, and finally to the host fallback.
	/// </summary>
	public static IxrovikConnectionStringInfo? GetConnectionStringInfo()
	{
		// Sources are read once so one resolution uses a single consistent registration.
		var sources = _hostSources;
		var configuredValue = GetConfiguredConnectionString(IxrovikConnectionStringName);
		if (IsValidSqlConnectionString(configuredValue))
			return new IxrovikConnectionStringInfo(IxrovikConnectionStringName, configuredValue!);

		var environmentValue = GetValidIxrovikConnectionStringFromEnvironment(sources);
		if (environmentValue is not null)
			return new IxrovikConnectionStringInfo(IxrovikConnectionStringName, environmentValue);

		// A non-blank configured value that no provider accepts still wins over any unvalidated
		// environment value.
		if (!string.IsNullOrWhiteSpace(configuredValue))
			return new IxrovikConnectionStringInfo(IxrovikConnectionStringName, configuredValue!);

		environmentValue = GetIxrovikConnectionStringFromEnvironment(sources);
		if (!string.IsNullOrWhiteSpace(environmentValue))
			return new IxrovikConnectionStringInfo(IxrovikConnectionStringName, environmentValue!);

		// Reached only when config and every environment variable are blank; the result may be
		// null.
		return sources.Fallback?.Invoke();
	}

	/// <summary>
	/// Adds a stable Application Name to SQL Server connection strings so Ixrovik runtime connections
	/// use a dedicated pool.
	/// </summary>
	public static string? WithDedicatedPool(string? connectionString)
	{
		if (string.IsNullOrWhiteSpace(connectionString))
			return connectionString;

		try
		{
			// The builder only rewrites the key set; it does not check that the string suits SQL
			// Server, and malformed input returns the string unchanged.
			var builder = new System.Data.Common.DbConnectionStringBuilder
			{
				ConnectionString = connectionString,
				["Application Name"] = "Ixrovik",
			};
			return builder.ConnectionString;
		}
		catch
		{
			return connectionString;
		}
	}

	/// <summary>Returns a configured connection string by exact name; null when unset or blank.</summary>
	public static string? GetConfiguredConnectionString(string name)
	{
		// Lookup is by exact name; missing or blank entries both give null.
		var value = ConfigurationManager.ConnectionStrings?[name]?.ConnectionString;
		return string.IsNullOrWhiteSpace(value) ? null : value;
	}

	private static string? GetValidIxrovikConnectionStringFromEnvironment(HostSources sources)
	{
		foreach (var environmentVariableName in EnvironmentVariableNames(sources))
		{
			// Host-registered names are checked first, in registration order, then the neutral
			// variable.
			var value = Environment.GetEnvironmentVariable(environmentVariableName);
			if (IsValidSqlConnectionString(value))
				return value;
		}

		return null;
	}

	private static string? GetIxrovikConnectionStringFromEnvironment(HostSources sources)
	{
		foreach (var environmentVariableName in EnvironmentVariableNames(sources))
		{
			var value = Environment.GetEnvironmentVariable(environmentVariableName);
			if (!string.IsNullOrWhiteSpace(value))
				return value;
		}

		return null;
	}

	private static bool IsValidSqlConnectionString(string? connectionString)
	{
		if (string.IsNullOrWhiteSpace(connectionString))
			return false;

		try
		{
			// Valid means a provider accepted the string when assigned; no connection is opened
			// here.
			using var connection = new ConnectionStringDbConnectionFactory(connectionString).CreateConnection();
			_ = connection;
			return true;
		}
		catch
		{
			return false;
		}
	}
}

public sealed class IxrovikConnectionStringInfo
{
	public IxrovikConnectionStringInfo(string connectionStringName, string connectionString)
	{
		ConnectionStringName = connectionStringName;
		ConnectionString = connectionString;
	}

	public string ConnectionStringName { get; }
	public string ConnectionString { get; }
}

public sealed class IxrovikDatabaseReadinessStatus
{
	private IxrovikDatabaseReadinessStatus(bool isReady, string? reason, Exception? exception)
	{
		IsReady = isReady;
		Reason = reason;
		Exception = exception;
	}

	public bool IsReady { get; }
	public string? Reason { get; }
	public Exception? Exception { get; }

	public static IxrovikDatabaseReadinessStatus Ready() => new(true, null, null);

	public static IxrovikDatabaseReadinessStatus NotReady(string reason, Exception? exception = null) =>
		new(false, string.IsNullOrWhiteSpace(reason) ? "Ixrovik database schema is not ready." : reason, exception);
}

/// <summary>
/// Classifies SQL Server connection failures, so callers can tell an unreachable database apart from
/// other database errors.
/// </summary>
public static class SqlConnectivity
{
	/// <summary>Number and Class properties, cached per exception type.</summary>
	private static readonly ConcurrentDictionary<Type, (PropertyInfo? Number, PropertyInfo? Class)> Shapes = new();

	private const int ConnectionFailureClass = 20;

	/// <summary>
	/// Error numbers that mean the server cannot be reached, or accepted and then dropped the connection.
	/// Login failures and T-SQL execution errors are absent, so they keep their existing failure behaviour.
	/// </summary>
	private static readonly HashSet<int> UnreachableNumbers = new()
	{
		-2, -1, 2, 40, 53, 64, 121, 233, 258, 1225, 4060, 10053, 10054, 10060, 10061, 11001, 18401,
	};

	/// <summary>
	/// True when the exception chain reports a connection failure of the database itself: an unreachable
	/// server, or one that accepted and then closed the connection. Cancellations, authentication, and
	/// T-SQL errors all return false.
	/// </summary>
	public static bool IsUnreachable(Exception? exception)
	{
		// Bounded as defence in depth against a cyclic InnerException chain.
		for (var guard = 0; exception is not null && guard < 16; exception = exception.InnerException, guard++)
		{
			if (exception is AggregateException aggregate)
			{
				foreach (var inner in aggregate.InnerExceptions)
				{
					if (IsUnreachable(inner))
						return true;
				}

				// Aggregate results come from its inner exceptions only; its own InnerException
				// chain is not walked further.
				return false;
			}

			if (exception is DbException db && IsUnreachableSqlException(db))
				return true;
		}

		return false;
	}

	/// <summary>
	/// True for a SqlException (Microsoft.Data.SqlClient or System.Data.SqlClient) that reports a failed
	/// connect or dropped connection. The name alone is the gate, so an unrelated DbException that happens
	/// to expose a numeric Number property is never mistaken for one. Matched by name rather than by a
	/// direct reference, so this works whichever provider the host loads.
	/// </summary>
	private static bool IsUnreachableSqlException(DbException exception)
	{
		var type = exception.GetType();
		if (!string.Equals(type.Name, "SqlException", StringComparison.Ordinal))
			return false;

		// Reflection lookups are cached per type, so repeat checks cost only the GetValue calls.
		var (numberProperty, classProperty) = Shapes.GetOrAdd(type, t => (t.GetProperty("Number"), t.GetProperty("Class")));

		if (numberProperty?.GetValue(exception) is int number && UnreachableNumbers.Contains(number))
			return true;

		// Class 20 marks a connection-level failure, catching unreachable errors whose number is
		// not in the set.
		return classProperty?.GetValue(exception) is byte errorClass && errorClass == ConnectionFailureClass;
	}
}

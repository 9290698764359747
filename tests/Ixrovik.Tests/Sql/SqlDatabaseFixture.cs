/*
 * Creates one throwaway database for the Sql test collection, applies the schema with the
 * program's migration service, and drops the database on dispose. Tests in the collection share
 * this fixture and read its connection string and migration results.
 */
using Ixrovik.Services;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Ixrovik.Tests.Sql;

/// <summary>
/// A fresh database on the test SQL server (env IXROVIK_TEST_SQL, else the PostgreSQL that
/// stubs/SqlClient/postgres.sh starts), with the schema applied by the program's own
/// <see cref="DatabaseMigrationService"/>.
/// </summary>
public sealed class SqlDatabaseFixture : IDisposable
{
	private readonly string _server;
	/// <summary>
	/// A random suffix keeps separate or leftover runs on the same server from colliding on the
	/// database name.
	/// </summary>
	private readonly string _name = "ixrovik_t" + Guid.NewGuid().ToString("N")[..10];

	public SqlDatabaseFixture()
	{
		// A non-empty IXROVIK_TEST_SQL wins; otherwise the default local server is used.
		_server = Environment.GetEnvironmentVariable("IXROVIK_TEST_SQL") is { Length: > 0 } configured
			? configured
			: "Server=127.0.0.1,55432;Database=ixrovik;User ID=ixrovik;Password=ixrovik";
		// The database is created over the server connection before the connection string pointing
		// at it is built.
		Admin($"CREATE DATABASE [{_name}]");
		ConnectionString = new SqlConnectionStringBuilder(_server) { InitialCatalog = _name }.ConnectionString;
		// The program finds its database through the resolver; a host-registered variable comes first.
		Environment.SetEnvironmentVariable("IXROVIK_TEST_SQL_DATABASE", ConnectionString);
		IxrovikConnectionStringResolver.UseHostSources(new[] { "IXROVIK_TEST_SQL_DATABASE" }, null);
		var migrations = new DatabaseMigrationService(new TraceLog());
		// The migration outcome is kept rather than asserted here, so each test can fail with the
		// migration's own error message; the status is read after the upgrade for comparison.
		Migration = migrations.PerformUpgrade();
		StatusAfter = migrations.GetMigrationStatus();
	}

	public string ConnectionString { get; }

	public MigrationResult Migration { get; }

	public MigrationStatus StatusAfter { get; }

	public void Dispose()
	{
		// Pooled connections to the test database are cleared first so they do not keep it in use
		// during the drop. A SqlException from the drop is ignored.
		SqlConnection.ClearAllPools();
		try { Admin($"DROP DATABASE IF EXISTS [{_name}]"); } catch (SqlException) { }
	}

	private void Admin(string sql)
	{
		using var connection = new SqlConnection(_server);
		connection.Open();
		using var command = new SqlCommand(sql, connection);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Discards every log call so migrations run without output.
	/// </summary>
	internal sealed class TraceLog : ITraceLog
	{
		public void Info<T>(string message) { }
		public void Info(string message) { }
		public void Error<T>(string message) { }
		public void Error(string message) { }
		public void Error<T>(Exception exception) { }
		public void Error(Exception exception) { }
		public void Error<T>(string message, Exception exception) { }
		public void Error(string message, Exception exception) { }
		public void Warn<T>(string message) { }
		public void Warn<T>(string message, Exception exception) { }
		public void Warn(string message) { }
		public void Warn(string message, Exception exception) { }
		public void Debug<T>(string message) { }
		public void IfTracing<T>(Action<ITraceLogger> action) { }
	}
}

/// <summary>
/// Binds the Sql collection name to this fixture. xUnit builds one fixture for all classes marked
/// [Collection("Sql")] and runs their tests one after another.
/// </summary>
[CollectionDefinition("Sql")]
public sealed class SqlCollection : ICollectionFixture<SqlDatabaseFixture>
{
}

// SQL Server stand-in: SqlConnection for the program's T-SQL, run on a local PostgreSQL through Npgsql.
// SQL Server connection strings (Server=host,port; Database; User ID; Password) are mapped to Npgsql ones;
// the T-SQL each command sends is translated and run by TSqlRunner. Not a SQL Server client.
using System.Data;
using System.Data.Common;
using Npgsql;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

public sealed class SqlConnection : DbConnection, ICloneable
{
	private string _connectionString = string.Empty;
	internal NpgsqlConnection Pg;
	internal NpgsqlTransaction PgTx;
	internal SqlTransaction Current;
	internal int BatchTranCount;
	internal bool NoCount;
	internal readonly Dictionary<string, object> SessionContext = new(StringComparer.OrdinalIgnoreCase);

	public SqlConnection() { }
	public SqlConnection(string connectionString) { _connectionString = connectionString ?? string.Empty; }

	public override string ConnectionString { get => _connectionString; set => _connectionString = value ?? string.Empty; }
	public override string Database => new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
	public override string DataSource => new SqlConnectionStringBuilder(_connectionString).DataSource;
	public override string ServerVersion => "16.00.4135";
	public override int ConnectionTimeout => new SqlConnectionStringBuilder(_connectionString).ConnectTimeout;
	public override ConnectionState State => Pg?.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;
	public Guid ClientConnectionId { get; } = Guid.NewGuid();

	public override void Open()
	{
		if (Pg != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
		var pg = new NpgsqlConnection(ToNpgsql(_connectionString));
		try
		{
			pg.Open();
			PgSetup.Ensure(pg);
		}
		catch (Exception ex) when (ex is NpgsqlException or TimeoutException)
		{
			pg.Dispose();
			throw SqlException.From(ex);
		}
		Pg = pg;
		NoCount = false;
		BatchTranCount = 0;
		SessionContext.Clear();
	}

	public override Task OpenAsync(CancellationToken cancellationToken)
	{
		Open();
		return Task.CompletedTask;
	}

	public override void Close()
	{
		PgTx = null;
		Current = null;
		Pg?.Dispose();
		Pg = null;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) Close();
		base.Dispose(disposing);
	}

	public override void ChangeDatabase(string databaseName) => throw new NotSupportedException("ChangeDatabase is not supported by the SQL Server stand-in.");

	public new SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);
	public new SqlTransaction BeginTransaction(IsolationLevel iso) => (SqlTransaction)BeginDbTransaction(iso);
	public SqlTransaction BeginTransaction(string transactionName) => BeginTransaction();
	public SqlTransaction BeginTransaction(IsolationLevel iso, string transactionName) => BeginTransaction(iso);

	protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
	{
		if (Pg == null) throw new InvalidOperationException("BeginTransaction requires an open and available Connection.");
		if (PgTx != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
		var level = isolationLevel switch
		{
			IsolationLevel.Serializable => IsolationLevel.Serializable,
			IsolationLevel.RepeatableRead or IsolationLevel.Snapshot => IsolationLevel.RepeatableRead,
			_ => IsolationLevel.ReadCommitted,
		};
		PgTx = Pg.BeginTransaction(level);
		return Current = new SqlTransaction(this, isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);
	}

	public new SqlCommand CreateCommand() => new SqlCommand { Connection = this };
	protected override DbCommand CreateDbCommand() => CreateCommand();
	public object Clone() => new SqlConnection(_connectionString);

	public static void ClearAllPools() => NpgsqlConnection.ClearAllPools();
	public static void ClearPool(SqlConnection connection) { }

	internal static string ToNpgsql(string sqlServer)
	{
		var src = new SqlConnectionStringBuilder(sqlServer);
		var pg = new NpgsqlConnectionStringBuilder
		{
			Timezone = "UTC",
			IncludeErrorDetail = true,
			Enlist = src.Enlist,
			Pooling = src.Pooling,
			MaxPoolSize = Math.Max(1, src.MaxPoolSize),
			Timeout = Math.Clamp(src.ConnectTimeout, 1, 1024),
			CommandTimeout = Math.Max(0, src.CommandTimeout),
		};
		var server = src.DataSource.Trim();
		if (server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) server = server[4..];
		int port = int.TryParse(Environment.GetEnvironmentVariable("IXROVIK_PG_PORT"), out var envPort) ? envPort : 55432;
		var comma = server.IndexOf(',');
		if (comma >= 0) { port = int.Parse(server[(comma + 1)..].Trim()); server = server[..comma]; }
		var slash = server.IndexOf('\\');
		if (slash >= 0) server = server[..slash];
		if (server is "" or "." or "(local)" or "localhost" or "(localdb)") server = "127.0.0.1";
		pg.Host = server;
		pg.Port = port;
		pg.Database = string.IsNullOrEmpty(src.InitialCatalog) ? "ixrovik" : src.InitialCatalog;
		if (src.IntegratedSecurity || string.IsNullOrEmpty(src.UserID)) { pg.Username = "ixrovik"; pg.Password = "ixrovik"; }
		else { pg.Username = src.UserID; pg.Password = src.Password; }
		if (!string.IsNullOrEmpty(src.ApplicationName)) pg.ApplicationName = src.ApplicationName;
		return pg.ConnectionString;
	}
}

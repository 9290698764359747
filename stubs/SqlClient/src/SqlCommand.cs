// SQL Server stand-in: SqlCommand. The command text is T-SQL; TSqlRunner runs it on PostgreSQL and
// buffers every result set, which SqlDataReader then hands out.
using System.Data;
using System.Data.Common;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

public sealed class SqlCommand : DbCommand, ICloneable
{
	private SqlConnection _connection;
	private readonly SqlParameterCollection _parameters = new();

	public SqlCommand() { }
	public SqlCommand(string cmdText) { CommandText = cmdText; }
	public SqlCommand(string cmdText, SqlConnection connection) { CommandText = cmdText; _connection = connection; }
	public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this(cmdText, connection) { Transaction = transaction; }

	public override string CommandText { get; set; } = string.Empty;
	public override int CommandTimeout { get; set; } = 30;
	public override CommandType CommandType { get; set; } = CommandType.Text;
	public override bool DesignTimeVisible { get; set; }
	public override UpdateRowSource UpdatedRowSource { get; set; }
	public new SqlConnection Connection { get => _connection; set => _connection = value; }
	public new SqlTransaction Transaction { get; set; }
	public new SqlParameterCollection Parameters => _parameters;
	protected override DbConnection DbConnection { get => _connection; set => _connection = (SqlConnection)value; }
	protected override DbParameterCollection DbParameterCollection => _parameters;
	protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (SqlTransaction)value; }

	public override void Cancel() { }
	public override void Prepare() { }
	protected override DbParameter CreateDbParameter() => new SqlParameter();
	public new SqlParameter CreateParameter() => new SqlParameter();
	public object Clone()
	{
		var c = new SqlCommand(CommandText, _connection, Transaction) { CommandTimeout = CommandTimeout, CommandType = CommandType };
		foreach (SqlParameter p in _parameters) c.Parameters.Add(p.Clone());
		return c;
	}

	private TSqlRunner Run()
	{
		if (_connection?.Pg == null) throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
		if (_connection.Current != null && Transaction == null)
			throw new InvalidOperationException("ExecuteReader requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized.");
		var runner = new TSqlRunner(_connection, CommandTimeout);
		runner.Execute(this);
		return runner;
	}

	public override int ExecuteNonQuery() => Run().NonQueryResult;
	public override object ExecuteScalar()
	{
		var r = Run();
		var first = r.Results.FirstOrDefault(s => s.Columns.Length > 0);
		return first == null || first.Rows.Count == 0 ? null : first.Rows[0][0];
	}

	public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
	public new SqlDataReader ExecuteReader(CommandBehavior behavior) => new SqlDataReader(Run(), behavior, _connection);
	protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);
	public new Task<SqlDataReader> ExecuteReaderAsync() => Task.FromResult(ExecuteReader());
	public new Task<SqlDataReader> ExecuteReaderAsync(CancellationToken ct) => Task.FromResult(ExecuteReader());
	public new Task<SqlDataReader> ExecuteReaderAsync(CommandBehavior behavior) => Task.FromResult(ExecuteReader(behavior));
	public new Task<SqlDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken ct) => Task.FromResult(ExecuteReader(behavior));
}

// SQL Server stand-in: SqlTransaction over a PostgreSQL transaction (see SqlConnection).
using System.Data;
using System.Data.Common;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

public sealed class SqlTransaction : DbTransaction
{
	private SqlConnection _connection;
	private readonly IsolationLevel _level;

	internal SqlTransaction(SqlConnection connection, IsolationLevel level) { _connection = connection; _level = level; }

	public new SqlConnection Connection => _connection;
	protected override DbConnection DbConnection => _connection;
	public override IsolationLevel IsolationLevel => _level;

	public override void Commit()
	{
		var c = Done("commit");
		try { c.PgTx?.Commit(); }
		catch (Npgsql.NpgsqlException ex) { throw SqlException.From(ex); }
		finally { c.PgTx = null; c.BatchTranCount = 0; }
	}

	public override void Rollback()
	{
		var c = Done("rollback");
		try { c.PgTx?.Rollback(); }
		catch (Npgsql.NpgsqlException ex) { throw SqlException.From(ex); }
		finally { c.PgTx = null; c.BatchTranCount = 0; }
	}

	public void Rollback(string transactionName) => Rollback();
	public void Save(string savePointName) => _connection.PgTx?.Save(savePointName);

	private SqlConnection Done(string what)
	{
		var c = _connection ?? throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
		_connection = null;
		if (c.Current == this) c.Current = null;
		return c;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && _connection != null)
		{
			try { Rollback(); } catch (SqlException) { }
		}
		base.Dispose(disposing);
	}
}

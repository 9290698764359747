// SQL Server stand-in: SqlException and SqlError carrying SQL Server error numbers; PostgreSQL errors are
// mapped to the numbers SQL Server gives for the same failure (see SqlConnection).
using System.Collections;
using System.Data.Common;
using Npgsql;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

public sealed class SqlException : DbException
{
	private SqlException(string message, SqlErrorCollection errors, Exception inner) : base(message, inner) { Errors = errors; }

	public SqlErrorCollection Errors { get; }
	public int Number => Errors.Count > 0 ? Errors[0].Number : 0;
	public byte Class => Errors.Count > 0 ? Errors[0].Class : (byte)0;
	public byte State => Errors.Count > 0 ? Errors[0].State : (byte)0;
	public int LineNumber => Errors.Count > 0 ? Errors[0].LineNumber : 0;
	public string Procedure => Errors.Count > 0 ? Errors[0].Procedure : string.Empty;
	public string Server => Errors.Count > 0 ? Errors[0].Server : string.Empty;
	public Guid ClientConnectionId { get; } = Guid.Empty;
	public override int ErrorCode => unchecked((int)0x80131904);

	internal static SqlException Create(int number, byte @class, string message, Exception inner = null, byte state = 1)
	{
		var errors = new SqlErrorCollection();
		errors.Add(new SqlError(number, @class, state, message));
		return new SqlException(message, errors, inner);
	}

	internal static SqlException From(Exception ex)
	{
		if (ex is SqlException s) return s;
		if (ex is PostgresException pg)
		{
			string c = pg.ConstraintName ?? string.Empty, t = pg.TableName ?? string.Empty;
			return pg.SqlState switch
			{
				"23505" when c.StartsWith("pk", StringComparison.OrdinalIgnoreCase) || c.StartsWith("uq", StringComparison.OrdinalIgnoreCase) || c.EndsWith("_pkey") || c.EndsWith("_key") =>
					Create(2627, 14, $"Violation of PRIMARY KEY or UNIQUE KEY constraint '{c}'. Cannot insert duplicate key in object 'dbo.{t}'. The duplicate key value is {Key(pg.Detail)}.", ex),
				"23505" => Create(2601, 14, $"Cannot insert duplicate key row in object 'dbo.{t}' with unique index '{c}'. The duplicate key value is {Key(pg.Detail)}.", ex),
				"23503" => Create(547, 16, $"The statement conflicted with the FOREIGN KEY constraint \"{c}\". The conflict occurred in database \"ixrovik\", table \"dbo.{t}\". {pg.Detail}", ex),
				"23514" => Create(547, 16, $"The statement conflicted with the CHECK constraint \"{c}\". The conflict occurred in table \"dbo.{t}\".", ex),
				"23502" => Create(515, 16, $"Cannot insert the value NULL into column '{pg.ColumnName}', table 'dbo.{t}'; column does not allow nulls. INSERT fails.", ex),
				"40P01" or "40001" => Create(1205, 13, "Transaction (Process ID 1) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", ex),
				"42P01" => Create(208, 16, $"Invalid object name. {pg.MessageText}", ex),
				"42703" => Create(207, 16, $"Invalid column name. {pg.MessageText}", ex),
				"42P07" => Create(2714, 16, $"There is already an object named in the database. {pg.MessageText}", ex),
				"42883" => Create(195, 15, pg.MessageText, ex),
				"42601" => Create(102, 15, $"Incorrect syntax. {pg.MessageText}", ex),
				"22001" => Create(2628, 16, $"String or binary data would be truncated. {pg.MessageText}", ex),
				"22P02" or "22007" or "22008" => Create(245, 16, $"Conversion failed. {pg.MessageText}", ex),
				"22003" => Create(8115, 16, $"Arithmetic overflow error. {pg.MessageText}", ex),
				"22012" => Create(8134, 16, "Divide by zero error encountered.", ex),
				"55P03" => Create(1222, 16, "Lock request time out period exceeded.", ex),
				"57014" => Create(-2, 11, "Execution Timeout Expired.  The timeout period elapsed prior to completion of the operation or the server is not responding.", ex),
				"3D000" => Create(4060, 11, $"Cannot open database requested by the login. The login failed. {pg.MessageText}", ex),
				"28P01" or "28000" => Create(18456, 14, $"Login failed. {pg.MessageText}", ex),
				"25P02" => Create(3930, 16, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction.", ex),
				_ => Create(50000, 16, $"{pg.MessageText} (PostgreSQL {pg.SqlState})", ex),
			};
		}
		if (ex is TimeoutException || ex.InnerException is TimeoutException)
			return Create(-2, 11, "Execution Timeout Expired.  The timeout period elapsed prior to completion of the operation or the server is not responding.", ex);
		return Create(53, 20, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. " + ex.Message, ex);
	}

	private static string Key(string detail)
	{
		int a = detail?.IndexOf("=(") ?? -1;
		return a < 0 ? "()" : "(" + detail[(a + 2)..].Split(") already")[0] + ")";
	}
}

public sealed class SqlError
{
	internal SqlError(int number, byte @class, byte state, string message) { Number = number; Class = @class; State = state; Message = message; }
	public int Number { get; }
	public byte Class { get; }
	public byte State { get; }
	public string Message { get; }
	public int LineNumber => 1;
	public string Procedure => string.Empty;
	public string Server => "127.0.0.1";
	public string Source => "Core Microsoft SqlClient Data Provider";
	public override string ToString() => Message;
}

public sealed class SqlErrorCollection : ICollection
{
	private readonly List<SqlError> _errors = new();
	internal void Add(SqlError e) => _errors.Add(e);
	public SqlError this[int index] => _errors[index];
	public int Count => _errors.Count;
	public bool IsSynchronized => false;
	public object SyncRoot => this;
	public void CopyTo(Array array, int index) => ((ICollection)_errors).CopyTo(array, index);
	public IEnumerator GetEnumerator() => _errors.GetEnumerator();
}

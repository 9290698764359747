// SQL Server stand-in: SqlDataReader over the result sets TSqlRunner buffered, with values already in the
// CLR types SQL Server gives (bool for bit, int for COUNT(*), DateTimeOffset for datetimeoffset).
using System.Collections;
using System.Data;
using System.Data.Common;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

public sealed class SqlDataReader : DbDataReader
{
	private readonly List<ResultSet> _sets;
	private readonly CommandBehavior _behavior;
	private readonly SqlConnection _connection;
	private int _set;
	private int _row = -1;
	private bool _closed;

	internal SqlDataReader(TSqlRunner runner, CommandBehavior behavior, SqlConnection connection)
	{
		_sets = runner.Results.Where(r => r.Columns.Length > 0).ToList();
		RecordsAffected = runner.NonQueryResult;
		_behavior = behavior;
		_connection = connection;
	}

	private ResultSet Set => _set < _sets.Count ? _sets[_set] : ResultSet.Empty;
	private object[] Row => _row >= 0 && _row < Set.Rows.Count ? Set.Rows[_row] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

	public override int FieldCount => Set.Columns.Length;
	public override int VisibleFieldCount => FieldCount;
	public override bool HasRows => Set.Rows.Count > 0;
	public override bool IsClosed => _closed;
	public override int RecordsAffected { get; }
	public override int Depth => 0;
	public override object this[int ordinal] => GetValue(ordinal);
	public override object this[string name] => GetValue(GetOrdinal(name));

	public override bool Read()
	{
		if (_row < Set.Rows.Count) _row++;
		if (_behavior.HasFlag(CommandBehavior.SingleRow) && _row > 0) return false;
		return _row < Set.Rows.Count;
	}

	public override bool NextResult()
	{
		if (_behavior.HasFlag(CommandBehavior.SingleResult)) { _set = _sets.Count; return false; }
		_set++;
		_row = -1;
		return _set < _sets.Count;
	}

	public override Task<bool> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(Read());
	public override Task<bool> NextResultAsync(CancellationToken cancellationToken) => Task.FromResult(NextResult());

	public override void Close()
	{
		if (_closed) return;
		_closed = true;
		if (_behavior.HasFlag(CommandBehavior.CloseConnection)) _connection?.Close();
	}

	public override string GetName(int ordinal) => Set.Columns[ordinal];
	public override int GetOrdinal(string name)
	{
		int i = Array.IndexOf(Set.Columns, name);
		if (i < 0) i = Array.FindIndex(Set.Columns, c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
		return i >= 0 ? i : throw new IndexOutOfRangeException(name);
	}

	public override Type GetFieldType(int ordinal) => Set.Types[ordinal];
	public override string GetDataTypeName(int ordinal) => Set.Types[ordinal].Name;
	public override object GetValue(int ordinal) => Row[ordinal] ?? DBNull.Value;
	public override int GetValues(object[] values)
	{
		int n = Math.Min(values.Length, FieldCount);
		for (int i = 0; i < n; i++) values[i] = GetValue(i);
		return n;
	}

	public override bool IsDBNull(int ordinal) => Row[ordinal] == null;
	public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken) => Task.FromResult(IsDBNull(ordinal));

	private object NotNull(int ordinal) => Row[ordinal] ?? throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
	public override bool GetBoolean(int ordinal) => Convert.ToBoolean(NotNull(ordinal));
	public override byte GetByte(int ordinal) => Convert.ToByte(NotNull(ordinal));
	public override char GetChar(int ordinal) => Convert.ToChar(NotNull(ordinal));
	public override DateTime GetDateTime(int ordinal) => NotNull(ordinal) is DateTimeOffset o ? o.UtcDateTime : Convert.ToDateTime(NotNull(ordinal));
	public DateTimeOffset GetDateTimeOffset(int ordinal) => NotNull(ordinal) is DateTimeOffset o ? o : new DateTimeOffset(DateTime.SpecifyKind(GetDateTime(ordinal), DateTimeKind.Utc));
	public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(NotNull(ordinal));
	public override double GetDouble(int ordinal) => Convert.ToDouble(NotNull(ordinal));
	public override float GetFloat(int ordinal) => Convert.ToSingle(NotNull(ordinal));
	public override Guid GetGuid(int ordinal) => NotNull(ordinal) is Guid g ? g : Guid.Parse(Convert.ToString(NotNull(ordinal)));
	public override short GetInt16(int ordinal) => Convert.ToInt16(NotNull(ordinal));
	public override int GetInt32(int ordinal) => Convert.ToInt32(NotNull(ordinal));
	public override long GetInt64(int ordinal) => Convert.ToInt64(NotNull(ordinal));
	public override string GetString(int ordinal) => NotNull(ordinal) is string s ? s : Convert.ToString(NotNull(ordinal), System.Globalization.CultureInfo.InvariantCulture);
	public TimeSpan GetTimeSpan(int ordinal) => (TimeSpan)NotNull(ordinal);
	public System.Data.SqlTypes.SqlDateTime GetSqlDateTime(int ordinal) => IsDBNull(ordinal) ? System.Data.SqlTypes.SqlDateTime.Null : new System.Data.SqlTypes.SqlDateTime(GetDateTime(ordinal));
	public System.Data.SqlTypes.SqlBoolean GetSqlBoolean(int ordinal) => IsDBNull(ordinal) ? System.Data.SqlTypes.SqlBoolean.Null : new System.Data.SqlTypes.SqlBoolean(GetBoolean(ordinal));
	public System.Data.SqlTypes.SqlString GetSqlString(int ordinal) => IsDBNull(ordinal) ? System.Data.SqlTypes.SqlString.Null : new System.Data.SqlTypes.SqlString(GetString(ordinal));

	public override T GetFieldValue<T>(int ordinal)
	{
		object v = Row[ordinal];
		if (v == null)
		{
			if (default(T) == null && (typeof(T) == typeof(object) || Nullable.GetUnderlyingType(typeof(T)) != null || !typeof(T).IsValueType)) return default;
			throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
		}
		if (v is T t) return t;
		var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
		if (target == typeof(DateTimeOffset)) return (T)(object)GetDateTimeOffset(ordinal);
		if (target == typeof(DateTime)) return (T)(object)GetDateTime(ordinal);
		if (target == typeof(Guid)) return (T)(object)GetGuid(ordinal);
		if (target == typeof(Stream)) return (T)(object)GetStream(ordinal);
		if (target == typeof(TextReader)) return (T)(object)GetTextReader(ordinal);
		if (target.IsEnum) return (T)Enum.ToObject(target, v);
		return (T)Convert.ChangeType(v, target, System.Globalization.CultureInfo.InvariantCulture);
	}

	public override Task<T> GetFieldValueAsync<T>(int ordinal, CancellationToken cancellationToken) => Task.FromResult(GetFieldValue<T>(ordinal));
	public override Stream GetStream(int ordinal) => new MemoryStream((byte[])NotNull(ordinal), false);
	public override TextReader GetTextReader(int ordinal) => new StringReader(GetString(ordinal));

	public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
	{
		var data = (byte[])NotNull(ordinal);
		if (buffer == null) return data.Length;
		int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
		Array.Copy(data, dataOffset, buffer, bufferOffset, n);
		return n;
	}

	public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
	{
		var data = GetString(ordinal);
		if (buffer == null) return data.Length;
		int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
		data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
		return n;
	}

	public override IEnumerator GetEnumerator() => new DbEnumerator(this, _behavior.HasFlag(CommandBehavior.CloseConnection));
}

/// <summary>One buffered result set: column names, CLR types and rows.</summary>
internal sealed class ResultSet
{
	public static readonly ResultSet Empty = new() { Columns = Array.Empty<string>(), Types = Array.Empty<Type>() };
	public string[] Columns = Array.Empty<string>();
	public Type[] Types = Array.Empty<Type>();
	public List<object[]> Rows = new();
}

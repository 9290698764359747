// SQL Server stand-in: SqlParameter and its collection (see SqlConnection).
using System.Collections;
using System.Data;
using System.Data.Common;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

public sealed class SqlParameter : DbParameter, ICloneable
{
	private SqlDbType? _sqlDbType;
	private string _name = string.Empty;

	public SqlParameter() { }
	public SqlParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }
	public SqlParameter(string parameterName, SqlDbType dbType) { ParameterName = parameterName; SqlDbType = dbType; }
	public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType) { Size = size; }
	public SqlParameter(string parameterName, SqlDbType dbType, int size, string sourceColumn) : this(parameterName, dbType, size) { SourceColumn = sourceColumn; }

	internal bool HasSqlDbType => _sqlDbType.HasValue;
	public SqlDbType SqlDbType { get => _sqlDbType ?? Infer(Value); set => _sqlDbType = value; }
	public override DbType DbType
	{
		get => SqlDbType switch
		{
			SqlDbType.Int => DbType.Int32, SqlDbType.BigInt => DbType.Int64, SqlDbType.Bit => DbType.Boolean, SqlDbType.UniqueIdentifier => DbType.Guid,
			SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.SmallDateTime => DbType.DateTime2, SqlDbType.Date => DbType.Date,
			SqlDbType.DateTimeOffset => DbType.DateTimeOffset, SqlDbType.Decimal or SqlDbType.Money => DbType.Decimal, SqlDbType.Float => DbType.Double,
			SqlDbType.Real => DbType.Single, SqlDbType.VarBinary or SqlDbType.Binary or SqlDbType.Image => DbType.Binary, SqlDbType.SmallInt => DbType.Int16,
			SqlDbType.TinyInt => DbType.Byte, SqlDbType.VarChar or SqlDbType.Char => DbType.AnsiString, _ => DbType.String,
		};
		set => _sqlDbType = value switch
		{
			DbType.Int32 => SqlDbType.Int, DbType.Int64 => SqlDbType.BigInt, DbType.Boolean => SqlDbType.Bit, DbType.Guid => SqlDbType.UniqueIdentifier,
			DbType.DateTime or DbType.DateTime2 => SqlDbType.DateTime2, DbType.Date => SqlDbType.Date, DbType.DateTimeOffset => SqlDbType.DateTimeOffset,
			DbType.Decimal or DbType.Currency => SqlDbType.Decimal, DbType.Double => SqlDbType.Float, DbType.Single => SqlDbType.Real,
			DbType.Binary => SqlDbType.VarBinary, DbType.Int16 => SqlDbType.SmallInt, DbType.Byte => SqlDbType.TinyInt,
			DbType.AnsiString or DbType.AnsiStringFixedLength => SqlDbType.VarChar, _ => SqlDbType.NVarChar,
		};
	}
	public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
	public override bool IsNullable { get; set; }
	public override string ParameterName { get => _name; set => _name = value ?? string.Empty; }
	public override int Size { get; set; }
	public new byte Precision { get; set; }
	public new byte Scale { get; set; }
	public override string SourceColumn { get; set; } = string.Empty;
	public override bool SourceColumnNullMapping { get; set; }
	public override object Value { get; set; }
	public string TypeName { get; set; } = string.Empty;
	public override void ResetDbType() => _sqlDbType = null;
	public SqlParameter Clone() => (SqlParameter)MemberwiseClone();
	object ICloneable.Clone() => Clone();

	internal static SqlDbType Infer(object value) => value switch
	{
		null or DBNull => SqlDbType.NVarChar,
		string or char => SqlDbType.NVarChar,
		int or Enum => SqlDbType.Int, long => SqlDbType.BigInt, short => SqlDbType.SmallInt, byte => SqlDbType.TinyInt, bool => SqlDbType.Bit,
		Guid => SqlDbType.UniqueIdentifier, DateTime => SqlDbType.DateTime2, DateTimeOffset => SqlDbType.DateTimeOffset, decimal => SqlDbType.Decimal,
		double => SqlDbType.Float, float => SqlDbType.Real, byte[] => SqlDbType.VarBinary, DataTable => SqlDbType.Structured, TimeSpan => SqlDbType.Time,
		_ => SqlDbType.NVarChar,
	};
}

public sealed class SqlParameterCollection : DbParameterCollection
{
	private readonly List<SqlParameter> _items = new();

	public override int Count => _items.Count;
	public override object SyncRoot => _items;
	public new SqlParameter this[int index] { get => _items[index]; set => _items[index] = value; }
	public new SqlParameter this[string name] { get => _items[IndexOf(name)]; set => _items[IndexOf(name)] = value; }

	public SqlParameter Add(SqlParameter value) { _items.Add(value); return value; }
	public override int Add(object value) { _items.Add((SqlParameter)value); return _items.Count - 1; }
	public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => Add(new SqlParameter(parameterName, sqlDbType));
	public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) => Add(new SqlParameter(parameterName, sqlDbType, size));
	public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter(parameterName, value ?? DBNull.Value));
	public override void AddRange(Array values) { foreach (var v in values) Add(v); }
	public void AddRange(SqlParameter[] values) { foreach (var v in values) Add(v); }
	public override void Clear() => _items.Clear();
	public override bool Contains(object value) => _items.Contains((SqlParameter)value);
	public override bool Contains(string value) => IndexOf(value) >= 0;
	public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
	public override IEnumerator GetEnumerator() => _items.GetEnumerator();
	public override int IndexOf(object value) => _items.IndexOf((SqlParameter)value);
	public override int IndexOf(string parameterName)
	{
		string n = Norm(parameterName);
		return _items.FindIndex(p => string.Equals(Norm(p.ParameterName), n, StringComparison.OrdinalIgnoreCase));
	}
	public override void Insert(int index, object value) => _items.Insert(index, (SqlParameter)value);
	public override void Remove(object value) => _items.Remove((SqlParameter)value);
	public override void RemoveAt(int index) => _items.RemoveAt(index);
	public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
	protected override DbParameter GetParameter(int index) => _items[index];
	protected override DbParameter GetParameter(string parameterName) => this[parameterName];
	protected override void SetParameter(int index, DbParameter value) => _items[index] = (SqlParameter)value;
	protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (SqlParameter)value;
	internal static string Norm(string name) => name == null ? string.Empty : name.StartsWith('@') ? name[1..] : name;
}

// SQL Server stand-in: SQL Server connection string keys with their synonyms (see SqlConnection).
using System.Data.Common;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
	private static readonly Dictionary<string, string> Synonyms = new(StringComparer.OrdinalIgnoreCase)
	{
		["server"] = "Data Source", ["address"] = "Data Source", ["addr"] = "Data Source", ["network address"] = "Data Source", ["data source"] = "Data Source",
		["database"] = "Initial Catalog", ["initial catalog"] = "Initial Catalog",
		["uid"] = "User ID", ["user"] = "User ID", ["user id"] = "User ID",
		["pwd"] = "Password", ["password"] = "Password",
		["trusted_connection"] = "Integrated Security", ["integrated security"] = "Integrated Security",
		["timeout"] = "Connect Timeout", ["connection timeout"] = "Connect Timeout", ["connect timeout"] = "Connect Timeout",
		["app"] = "Application Name", ["application name"] = "Application Name",
		["mars"] = "Multiple Active Result Sets", ["multipleactiveresultsets"] = "Multiple Active Result Sets",
		["max pool size"] = "Max Pool Size", ["command timeout"] = "Command Timeout",
		["attachdbfilename"] = "AttachDbFilename", ["initial file name"] = "AttachDbFilename", ["extended properties"] = "AttachDbFilename",
	};

	public SqlConnectionStringBuilder() { }
	public SqlConnectionStringBuilder(string connectionString) { ConnectionString = connectionString ?? string.Empty; }

	public override object this[string keyword]
	{
		get => TryGetValue(keyword, out var v) ? v : null;
		set { Remove(keyword); base[Key(keyword)] = value; }
	}

	public override bool TryGetValue(string keyword, out object value)
	{
		foreach (string k in Keys)
		{
			if (string.Equals(Key(k), Key(keyword), StringComparison.OrdinalIgnoreCase)) return base.TryGetValue(k, out value);
		}
		value = null;
		return false;
	}

	public override bool ContainsKey(string keyword) => TryGetValue(keyword, out _);
	public override bool Remove(string keyword)
	{
		bool removed = false;
		foreach (string k in Keys.Cast<string>().ToList())
		{
			if (string.Equals(Key(k), Key(keyword), StringComparison.OrdinalIgnoreCase)) removed |= base.Remove(k);
		}
		return removed;
	}
	private static string Key(string keyword) => Synonyms.TryGetValue(keyword.Trim(), out var k) ? k : keyword;

	private string Str(string key, string dflt = "") => TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : dflt;
	private bool Bool(string key, bool dflt) => TryGetValue(key, out var v) && v != null ? Convert.ToString(v).Trim().ToLowerInvariant() is "true" or "yes" or "sspi" : dflt;
	private int Int(string key, int dflt) => TryGetValue(key, out var v) && v != null && int.TryParse(Convert.ToString(v), out var i) ? i : dflt;

	public string DataSource { get => Str("Data Source"); set => this["Data Source"] = value; }
	public string InitialCatalog { get => Str("Initial Catalog"); set => this["Initial Catalog"] = value; }
	public string UserID { get => Str("User ID"); set => this["User ID"] = value; }
	public string Password { get => Str("Password"); set => this["Password"] = value; }
	public bool IntegratedSecurity { get => Bool("Integrated Security", false); set => this["Integrated Security"] = value; }
	public string AttachDBFilename { get => Str("AttachDbFilename"); set => this["AttachDbFilename"] = value; }
	public string ApplicationName { get => Str("Application Name"); set => this["Application Name"] = value; }
	public int ConnectTimeout { get => Int("Connect Timeout", 15); set => this["Connect Timeout"] = value; }
	public int CommandTimeout { get => Int("Command Timeout", 30); set => this["Command Timeout"] = value; }
	public bool Pooling { get => Bool("Pooling", true); set => this["Pooling"] = value; }
	public int MaxPoolSize { get => Int("Max Pool Size", 100); set => this["Max Pool Size"] = value; }
	public bool Enlist { get => Bool("Enlist", true); set => this["Enlist"] = value; }
	public bool MultipleActiveResultSets { get => Bool("Multiple Active Result Sets", false); set => this["Multiple Active Result Sets"] = value; }
	public bool TrustServerCertificate { get => Bool("TrustServerCertificate", false); set => this["TrustServerCertificate"] = value; }
}

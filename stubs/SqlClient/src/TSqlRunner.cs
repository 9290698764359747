// SQL Server stand-in: runs one T-SQL batch. Procedural statements (DECLARE, SET, IF/ELSE, WHILE, BEGIN/END,
// TRY/CATCH, THROW, RAISERROR, RETURN, BEGIN TRAN/COMMIT/ROLLBACK, EXEC of sp_getapplock, sp_releaseapplock,
// sp_set_session_context and stored procedures) run here; every other statement is translated by
// TSqlTranslator and sent to PostgreSQL with the batch's variables as parameters.
using System.Data;
using System.Globalization;
using System.Text;
using Npgsql;
using NpgsqlTypes;
#if MICROSOFT_DATA_SQLCLIENT
using static Microsoft.Data.SqlClient.TSqlLexer;
namespace Microsoft.Data.SqlClient;
#else
using static System.Data.SqlClient.TSqlLexer;
namespace System.Data.SqlClient;
#endif

internal sealed class TSqlRunner
{
	private sealed class Var { public object Value; public string PgType; public string Table; }
	private sealed class Node { public int S, E; public string Kind; public int CS, CE; public Node A, B; public List<Node> Items; }
	private sealed class ReturnSignal : Exception { public object Value; }
	private sealed class LoopSignal : Exception { public bool Break; }

	private static readonly HashSet<string> StmtStart = new(StringComparer.OrdinalIgnoreCase)
	{
		"SELECT","INSERT","UPDATE","DELETE","MERGE","DECLARE","SET","IF","ELSE","WHILE","BEGIN","END","RETURN","THROW","RAISERROR","EXEC","EXECUTE",
		"CREATE","ALTER","DROP","TRUNCATE","WITH","BREAK","CONTINUE","COMMIT","ROLLBACK","PRINT","GO","USE","SAVE","GRANT","DENY","WAITFOR",
	};

	private readonly SqlConnection _conn;
	private readonly int _timeout;
	private readonly Dictionary<string, Var> _vars = new(StringComparer.OrdinalIgnoreCase);
	private readonly List<string> _tempTables = new();
	private List<Tok> _t;
	private List<NpgsqlParameter> _params;
	private SqlException _caught;
	private int _affected = -1;
	public readonly List<ResultSet> Results;
	public int RowCount;
	public object ReturnValue;
	private static readonly bool Trace = Environment.GetEnvironmentVariable("IXROVIK_SQL_TRACE") == "1";

	public TSqlRunner(SqlConnection conn, int timeout, List<ResultSet> results = null)
	{
		_conn = conn;
		_timeout = timeout;
		Results = results ?? new List<ResultSet>();
	}

	public int NonQueryResult => _conn.NoCount ? -1 : _affected;

	public void Execute(SqlCommand cmd)
	{
		try
		{
			foreach (SqlParameter p in cmd.Parameters)
			{
				if (p.Direction == ParameterDirection.ReturnValue) continue;
				string name = SqlParameterCollection.Norm(p.ParameterName);
				if (p.HasSqlDbType && p.SqlDbType == SqlDbType.Structured) { _vars[name] = new Var { Table = Tvp(name, p) }; continue; }
				object v = p.Direction == ParameterDirection.Output ? null : p.Value;
				_vars[name] = new Var { Value = v, PgType = p.HasSqlDbType ? PgTypeOf(p) : null };
			}
			if (cmd.CommandType == CommandType.StoredProcedure)
			{
				var args = cmd.Parameters.Cast<SqlParameter>().Where(p => p.Direction != ParameterDirection.ReturnValue)
					.Select(p => (Name: SqlParameterCollection.Norm(p.ParameterName), Expr: (List<Tok>)null, Out: p.Direction != ParameterDirection.Input)).ToList();
				ReturnValue = Call(cmd.CommandText, args.Select(a => (a.Name, a.Expr ?? new List<Tok> { new Tok(TK.Var, "@" + a.Name) }, a.Out)).ToList());
			}
			else RunBatch(cmd.CommandText);
		}
		finally
		{
			foreach (SqlParameter p in cmd.Parameters)
			{
				if (p.Direction == ParameterDirection.ReturnValue) p.Value = ReturnValue ?? 0;
				else if (p.Direction != ParameterDirection.Input && _vars.TryGetValue(SqlParameterCollection.Norm(p.ParameterName), out var v)) p.Value = v.Value ?? DBNull.Value;
			}
			Cleanup();
		}
	}

	private void Cleanup()
	{
		if (_tempTables.Count == 0 || _conn.Pg == null) return;
		try { Pg("DROP TABLE IF EXISTS " + string.Join(", ", _tempTables), null, out _, false); } catch (SqlException) { }
	}

	public void RunBatch(string sql)
	{
		_t = TSqlLexer.Lex(sql);
		var root = new List<Node>();
		int i = 0;
		while (true)
		{
			var n = Parse(ref i);
			if (n == null) break;
			root.Add(n);
		}
		bool ownTx = _conn.PgTx == null;
		try
		{
			foreach (var n in root) Run(n);
		}
		catch (ReturnSignal r) { ReturnValue = r.Value; }
		catch (Exception) when (ownTx && _conn.PgTx != null && _conn.Current == null)
		{
			try { _conn.PgTx.Rollback(); } catch (Exception) { }
			_conn.PgTx = null;
			_conn.BatchTranCount = 0;
			throw;
		}
	}

	// ---------- parsing ----------

	private bool IsStart(int i, string lead, ref bool absorbed)
	{
		var k = _t[i];
		if (k.K != TK.Word || !StmtStart.Contains(k.T)) return false;
		if (lead == "MERGE" || lead == "PROC") return false;
		var prev = i > 0 ? _t[i - 1] : null;
		if (prev != null && prev.IsAny("ON", "UNION", "ALL", "EXCEPT", "INTERSECT", "INSTEAD", "FOR") ) return false;
		if (k.Is("IF") && prev != null && prev.IsAny("TABLE", "INDEX", "DATABASE", "VIEW", "PROCEDURE", "PROC", "TYPE", "FUNCTION", "SCHEMA", "CONSTRAINT", "COLUMN", "TRIGGER")) return false;
		if (k.Is("WITH"))
		{
			if (lead == "RAISERROR" || i + 1 >= _t.Count || _t[i + 1].K == TK.LP || _t[i + 1].IsAny("CHECK", "NOCHECK", "NOWAIT", "TIES", "LOG", "SETERROR")) return false;
			return i + 2 < _t.Count && (_t[i + 2].Is("AS") || _t[i + 2].K == TK.LP);
		}
		if (lead == "CTE" && k.IsAny("SELECT", "INSERT", "UPDATE", "DELETE", "MERGE") && !absorbed) { absorbed = true; return false; }
		if (lead == "INSERT" && k.IsAny("SELECT", "EXEC", "EXECUTE", "VALUES") && !absorbed) { absorbed = true; return false; }
		if (lead == "UPDATE" && k.Is("SET") && !absorbed) { absorbed = true; return false; }
		if (lead == "VIEW" && k.Is("SELECT") && !absorbed) { absorbed = true; return false; }
		if (lead == "ALTERTABLE" && k.IsAny("ALTER", "DROP", "SET")) return false;
		if (lead == "CTE" && absorbed && k.IsAny("SELECT", "SET")) return false;
		return true;
	}

	private int ScanEnd(int i, string lead)
	{
		int d = 0, cases = 0;
		bool absorbed = false;
		for (int j = i; j < _t.Count; j++)
		{
			var k = _t[j];
			if (k.K == TK.LP) d++;
			else if (k.K == TK.RP) d--;
			else if (d == 0 && k.K == TK.Semi) return j;
			else if (k.Is("CASE")) cases++;
			else if (k.Is("END") && cases > 0) cases--;
			else if (d == 0 && cases == 0 && j > i && IsStart(j, lead, ref absorbed)) return j;
		}
		return _t.Count;
	}

	private string Lead(int i)
	{
		var k = _t[i];
		if (k.Is("WITH")) return "CTE";
		if (k.IsAny("CREATE", "ALTER"))
		{
			int j = i + 1;
			if (j + 1 < _t.Count && _t[j].Is("OR")) j += 2;
			if (_t[j].IsAny("PROC", "PROCEDURE", "FUNCTION", "TRIGGER")) return "PROC";
			if (_t[j].Is("VIEW")) return "VIEW";
			if (k.Is("ALTER") && _t[j].Is("TABLE")) return "ALTERTABLE";
		}
		return k.U;
	}

	private Node Parse(ref int i)
	{
		while (i < _t.Count && _t[i].K == TK.Semi) i++;
		if (i >= _t.Count) return null;
		var k = _t[i];
		if (k.IsAny("IF", "WHILE"))
		{
			var n = new Node { Kind = k.U, CS = i + 1 };
			n.CE = ScanEnd(i + 1, "COND");
			i = n.CE;
			n.A = Parse(ref i);
			if (k.Is("IF"))
			{
				int j = i;
				while (j < _t.Count && _t[j].K == TK.Semi) j++;
				if (j < _t.Count && _t[j].Is("ELSE")) { i = j + 1; n.B = Parse(ref i); }
			}
			return n;
		}
		if (k.Is("BEGIN") && i + 1 < _t.Count && _t[i + 1].IsAny("TRY", "CATCH"))
		{
			i += 2;
			var tryBlock = Block(ref i, "TRY");
			var n = new Node { Kind = "TRY", A = tryBlock };
			while (i < _t.Count && _t[i].K == TK.Semi) i++;
			if (i + 1 < _t.Count && _t[i].Is("BEGIN") && _t[i + 1].Is("CATCH")) { i += 2; n.B = Block(ref i, "CATCH"); }
			return n;
		}
		if (k.Is("BEGIN") && !(i + 1 < _t.Count && _t[i + 1].IsAny("TRAN", "TRANSACTION", "DISTRIBUTED")))
		{
			i++;
			return Block(ref i, null);
		}
		int s = i;
		if (k.Is("BEGIN")) { i += 2; if (i < _t.Count && _t[i - 1].Is("DISTRIBUTED")) i++; }
		else if (k.IsAny("COMMIT", "ROLLBACK")) { i++; if (i < _t.Count && _t[i].IsAny("TRAN", "TRANSACTION", "WORK")) i++; }
		else if (k.IsAny("BREAK", "CONTINUE", "GO")) i++;
		else if (k.Is("RETURN")) i = i + 1 < _t.Count && _t[i + 1].K != TK.Semi && !(_t[i + 1].K == TK.Word && StmtStart.Contains(_t[i + 1].T)) ? ScanEnd(i + 1, "RETURN") : i + 1;
		else if (k.Is("THROW")) i = i + 1 < _t.Count && _t[i + 1].K != TK.Semi && !(_t[i + 1].K == TK.Word && StmtStart.Contains(_t[i + 1].T)) ? ScanEnd(i + 1, "THROW") : i + 1;
		else i = ScanEnd(i + 1, Lead(i));
		return new Node { Kind = "S", S = s, E = i };
	}

	private Node Block(ref int i, string end)
	{
		var n = new Node { Kind = "BLOCK", Items = new List<Node>() };
		while (true)
		{
			while (i < _t.Count && _t[i].K == TK.Semi) i++;
			if (i >= _t.Count) break;
			if (_t[i].Is("END")) { i++; if (end != null && i < _t.Count && _t[i].Is(end)) i++; break; }
			var c = Parse(ref i);
			if (c == null) break;
			n.Items.Add(c);
		}
		return n;
	}

	// ---------- execution ----------

	private void Run(Node n)
	{
		switch (n.Kind)
		{
			case "BLOCK": foreach (var c in n.Items) Run(c); return;
			case "IF":
				if (Cond(n.CS, n.CE)) { if (n.A != null) Run(n.A); }
				else if (n.B != null) Run(n.B);
				return;
			case "WHILE":
				while (Cond(n.CS, n.CE))
				{
					try { if (n.A != null) Run(n.A); }
					catch (LoopSignal l) { if (l.Break) break; }
				}
				return;
			case "TRY":
				try { Run(n.A); }
				catch (SqlException ex)
				{
					var saved = _caught;
					_caught = ex;
					try { if (n.B != null) Run(n.B); }
					finally { _caught = saved; }
				}
				return;
			default: Simple(n.S, n.E); return;
		}
	}

	private bool Cond(int s, int e)
	{
		var v = Scalar(new List<Tok> { Tok.Raw("CASE WHEN (") }.Concat(_t.GetRange(s, e - s)).Append(Tok.Raw(") THEN 1 ELSE 0 END")).ToList());
		return Convert.ToInt32(v) == 1;
	}

	private object Scalar(List<Tok> expr, string pgType = null)
	{
		var toks = new List<Tok> { new Tok(TK.Word, "SELECT") };
		if (pgType != null) toks.Add(Tok.Raw("CAST(("));
		toks.AddRange(expr);
		if (pgType != null) toks.Add(Tok.Raw(") AS " + pgType + ")"));
		var rs = Query(toks, 0, toks.Count, out _);
		return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
	}

	private void Simple(int s, int e)
	{
		while (e > s && _t[e - 1].K == TK.Semi) e--;
		if (e <= s) return;
		var k = _t[s];
		switch (k.U)
		{
			case "DECLARE": Declare(s + 1, e); return;
			case "SET": Set(s + 1, e); return;
			case "PRINT": case "GO": case "END": case "USE": case "GRANT": case "DENY": return;
			case "BREAK": case "CONTINUE": throw new LoopSignal { Break = k.Is("BREAK") };
			case "RETURN": throw new ReturnSignal { Value = e > s + 1 ? Scalar(_t.GetRange(s + 1, e - s - 1)) : null };
			case "THROW": Throw(s, e); return;
			case "RAISERROR": RaisError(s, e); return;
			case "WAITFOR": return;
			case "BEGIN":
				if (_conn.PgTx == null) _conn.PgTx = _conn.Pg.BeginTransaction(IsolationLevel.ReadCommitted);
				_conn.BatchTranCount++;
				return;
			case "COMMIT":
				if (_conn.BatchTranCount > 0) _conn.BatchTranCount--;
				if (_conn.BatchTranCount == 0 && _conn.PgTx != null && _conn.Current == null)
				{
					try { _conn.PgTx.Commit(); } catch (NpgsqlException ex) { throw SqlException.From(ex); } finally { _conn.PgTx = null; }
				}
				return;
			case "ROLLBACK":
				if (_conn.PgTx != null) { try { _conn.PgTx.Rollback(); } finally { _conn.PgTx = null; _conn.BatchTranCount = 0; } }
				return;
			case "SAVE": return;
			case "EXEC": case "EXECUTE": Exec(s + 1, e); return;
			case "CREATE": case "ALTER":
				if (Lead(s) == "PROC") { StoreProc(s, e); return; }
				if (s + 2 < e && _t[s + 1].Is("TYPE")) { StoreType(s, e); return; }
				break;
			case "DROP":
				if (_t[s + 1].IsAny("PROC", "PROCEDURE", "TYPE"))
				{
					string name = LastName(s + 2 + (_t[s + 2].Is("IF") ? 2 : 0), e);
					Pg(_t[s + 1].Is("TYPE") ? "DELETE FROM tsql.types WHERE name = $1" : "DELETE FROM tsql.procs WHERE name = $1", new() { Param(name) }, out _, false);
					return;
				}
				if (_t[s + 1].Is("INDEX")) { DropIndex(s, e); return; }
				break;
			case "SELECT":
				if (IsAssignment(s, e)) { AssignSelect(s, e); return; }
				break;
			case "UPDATE":
				if (UpdateAssign(s, e)) return;
				break;
		}
		var rs = Query(_t, s, e, out int affected);
		if (_lastTranslator.Columns.Count > 0) RecordNames(_lastTranslator.Columns);
		bool dml = k.IsAny("INSERT", "UPDATE", "DELETE", "MERGE") || (k.Is("WITH") && Find(_t, s, e, "INSERT", "UPDATE", "DELETE", "MERGE") >= 0);
		if (rs.Columns.Length > 0 && !(k.Is("SELECT") && Find(_t, s, e, "INTO") >= 0 && !dml)) { Results.Add(rs); RowCount = rs.Rows.Count; }
		else RowCount = Math.Max(0, affected);
		if (dml) _affected = Math.Max(0, _affected) + Math.Max(0, affected);
	}

	private void DropIndex(int s, int e)
	{
		int i = s + 2;
		string ifExists = "";
		if (_t[i].Is("IF")) { ifExists = "IF EXISTS "; i += 2; }
		Pg("DROP INDEX " + ifExists + TSqlTranslator.Quote(_t[i].T), null, out _, false);
	}

	private string LastName(int s, int e)
	{
		int j = s;
		while (j + 2 < e && _t[j + 1].K == TK.Dot) j += 2;
		return _t[j].T.ToLowerInvariant();
	}

	private static string LastIdent(string name) => TSqlLexer.Lex(name ?? "").LastOrDefault(k => k.IsIdent)?.T.ToLowerInvariant() ?? string.Empty;

	private bool IsAssignment(int s, int e)
	{
		int i = s + 1;
		if (i < e && _t[i].IsAny("DISTINCT", "ALL")) i++;
		if (i < e && _t[i].Is("TOP")) i = _t[i + 1].K == TK.LP ? Close(_t, i + 1) + 1 : i + 2;
		return i + 1 < e && _t[i].K == TK.Var && !_t[i].T.StartsWith("@@") && _t[i + 1].K == TK.Op && _t[i + 1].T.EndsWith('=') && _t[i + 1].T is not ("<=" or ">=" or "!=");
	}

	private void AssignSelect(int s, int e)
	{
		var toks = _t.GetRange(s, e - s);
		int i = 1;
		if (toks[i].IsAny("DISTINCT", "ALL")) i++;
		if (toks[i].Is("TOP")) i = toks[i + 1].K == TK.LP ? Close(toks, i + 1) + 1 : i + 2;
		int end = i, d = 0;
		for (; end < toks.Count; end++)
		{
			if (toks[end].K == TK.LP) d++;
			else if (toks[end].K == TK.RP) d--;
			else if (d == 0 && toks[end].IsAny("FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "OPTION")) break;
		}
		var targets = new List<(string Name, string Op)>();
		foreach (var (a, b) in Split(toks, i, end).AsEnumerable().Reverse())
		{
			targets.Insert(0, (toks[a].T, toks[a + 1].T));
			var expr = toks.GetRange(a + 2, b - a - 2);
			if (toks[a + 1].T.Length == 2) expr = new List<Tok> { toks[a], new Tok(TK.Op, toks[a + 1].T[..1]), Tok.Raw("(") }.Concat(expr).Append(Tok.Raw(")")).ToList();
			toks.RemoveRange(a, b - a);
			toks.InsertRange(a, expr);
		}
		var saved = _t;
		_t = toks;
		ResultSet rs;
		try { rs = Query(_t, 0, _t.Count, out _); }
		finally { _t = saved; }
		RowCount = rs.Rows.Count;
		if (rs.Rows.Count == 0) return;
		var row = rs.Rows[^1];
		for (int c = 0; c < targets.Count; c++) Assign(targets[c].Name, row[c]);
	}

	/// <summary>UPDATE ... SET @v = col = expr, @w = col: the variables take the values of the last updated row.</summary>
	private bool UpdateAssign(int s, int e)
	{
		int set = Find(_t, s, e, "SET");
		if (set < 0) return false;
		int end = new[] { Find(_t, set, e, "FROM"), Find(_t, set, e, "WHERE"), Find(_t, set, e, "OUTPUT"), e }.Where(x => x > set).Min();
		var items = Split(_t, set + 1, end);
		if (!items.Any(it => _t[it.S].K == TK.Var && it.E > it.S + 1 && _t[it.S + 1].T == "=")) return false;
		var keep = new List<List<Tok>>();
		var output = new List<Tok>();
		var targets = new List<string>();
		foreach (var (a, b) in items)
		{
			if (_t[a].K == TK.Var && _t[a + 1].T == "=")
			{
				targets.Add(_t[a].T);
				if (output.Count > 0) output.Add(new Tok(TK.Comma, ","));
				if (a + 3 < b && _t[a + 2].IsIdent && _t[a + 3].T == "=")
				{
					keep.Add(_t.GetRange(a + 2, b - a - 2));
					output.Add(new Tok(TK.Word, "INSERTED"));
					output.Add(new Tok(TK.Dot, "."));
					output.Add(_t[a + 2]);
				}
				else output.AddRange(_t.GetRange(a + 2, b - a - 2));
			}
			else keep.Add(_t.GetRange(a, b - a));
		}
		var toks = _t.GetRange(s, set + 1 - s);
		for (int i = 0; i < keep.Count; i++) { if (i > 0) toks.Add(new Tok(TK.Comma, ",")); toks.AddRange(keep[i]); }
		toks.Add(new Tok(TK.Word, "OUTPUT"));
		toks.AddRange(output);
		toks.AddRange(_t.GetRange(end, e - end));
		var rs = Query(toks, 0, toks.Count, out int affected);
		RowCount = Math.Max(0, affected);
		_affected = Math.Max(0, _affected) + RowCount;
		if (rs.Rows.Count > 0) for (int c = 0; c < targets.Count; c++) Assign(targets[c], rs.Rows[^1][c]);
		return true;
	}

	private Var Lookup(string name)
	{
		string n = name.TrimStart('@');
		return _vars.TryGetValue(n, out var v) ? v : throw SqlException.Create(137, 15, $"Must declare the scalar variable \"{name}\".");
	}

	private void Assign(string name, object value)
	{
		var v = Lookup(name);
		v.Value = value is DBNull ? null : value;
	}

	private void Declare(int s, int e)
	{
		foreach (var (a, b) in Split(_t, s, e))
		{
			string name = _t[a].T.TrimStart('@');
			int ty = a + 1;
			if (ty < b && _t[ty].Is("AS")) ty++;
			if (_t[ty].Is("TABLE"))
			{
				int lp = ty + 1;
				string table = TSqlTranslator.Quote("@" + name);
				string body = TableBody(lp + 1, Close(_t, lp), out _);
				Pg($"DROP TABLE IF EXISTS {table}; CREATE TEMP TABLE {table} ({body})", null, out _, false);
				_tempTables.Add(table);
				_vars[name] = new Var { Table = table };
				continue;
			}
			int te = ty + 1;
			if (te + 1 < b && _t[te].K == TK.Dot) te += 2;
			if (te < b && _t[te].K == TK.LP) te = Close(_t, te) + 1;
			string pgType = PgTypeOfTokens(ty, te);
			var v = new Var { PgType = pgType };
			_vars[name] = v;
			if (te < b && _t[te].T == "=") v.Value = Scalar(_t.GetRange(te + 1, b - te - 1), pgType);
		}
	}

	private string PgTypeOfTokens(int s, int e)
	{
		string n = _t[s].T.ToLowerInvariant();
		string args = s + 1 < e && _t[s + 1].K == TK.LP ? string.Join("", _t.GetRange(s + 2, e - s - 3).Select(x => x.T)).ToLowerInvariant() : null;
		return TSqlTranslator.MapType(n, args);
	}

	public string TableBody(int s, int e, out List<string> names)
	{
		var tr = new TSqlTranslator(this);
		return tr.TableBodyOf(_t.GetRange(s, e - s), out names);
	}

	private void Set(int s, int e)
	{
		var k = _t[s];
		if (k.K == TK.Var)
		{
			var op = _t[s + 1].T;
			var expr = _t.GetRange(s + 2, e - s - 2);
			if (op.Length == 2) expr = new List<Tok> { k, new Tok(TK.Op, op[..1]), Tok.Raw("(") }.Concat(expr).Append(Tok.Raw(")")).ToList();
			var v = Lookup(k.T);
			var r = Scalar(expr, v.PgType);
			v.Value = r is DBNull ? null : r;
			RowCount = 1;
			return;
		}
		switch (k.U)
		{
			case "NOCOUNT": _conn.NoCount = _t[s + 1].Is("ON"); return;
			case "LOCK_TIMEOUT":
				int ms = int.Parse(_t[s + 1].T == "-" ? "-" + _t[s + 2].T : _t[s + 1].T, CultureInfo.InvariantCulture);
				Pg($"SET lock_timeout = {(ms < 0 ? 0 : Math.Max(1, ms))}", null, out _, false);
				return;
			default: return;
		}
	}

	private void Throw(int s, int e)
	{
		if (e == s + 1) throw _caught ?? SqlException.Create(10704, 16, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
		var args = Split(_t, s + 1, e);
		var toks = new List<Tok>();
		foreach (var (a, b) in args) { if (toks.Count > 0) toks.Add(new Tok(TK.Comma, ",")); toks.AddRange(_t.GetRange(a, b - a)); }
		var rs = Query(new List<Tok> { new Tok(TK.Word, "SELECT") }.Concat(toks).ToList(), 0, toks.Count + 1, out _);
		var row = rs.Rows[0];
		throw SqlException.Create(Convert.ToInt32(row[0]), 16, Convert.ToString(row[1]), null, Convert.ToByte(row[2]));
	}

	private void RaisError(int s, int e)
	{
		int lp = s + 1, rp = Close(_t, lp);
		var args = Split(_t, lp + 1, rp);
		var toks = new List<Tok> { new Tok(TK.Word, "SELECT") };
		foreach (var (a, b) in args) { if (toks.Count > 1) toks.Add(new Tok(TK.Comma, ",")); toks.AddRange(_t.GetRange(a, b - a)); }
		var row = Query(toks, 0, toks.Count, out _).Rows[0];
		int sev = Convert.ToInt32(row[1]);
		if (sev <= 10) return;
		string msg;
		int number = 50000;
		if (row[0] is string f)
		{
			int n = 3;
			msg = System.Text.RegularExpressions.Regex.Replace(f, "%[-+ 0#]*[0-9]*(?:\\.[0-9]+)?[hl]?[sdiuxXo]", m => n < row.Length ? Convert.ToString(row[n++], CultureInfo.InvariantCulture) : m.Value);
		}
		else { number = Convert.ToInt32(row[0]); msg = "Error " + number; }
		throw SqlException.Create(number, (byte)Math.Min(sev, 25), msg, null, Convert.ToByte(row[2]));
	}

	// ---------- EXEC ----------

	private void Exec(int s, int e)
	{
		string retVar = null;
		if (_t[s].K == TK.Var && s + 1 < e && _t[s + 1].T == "=") { retVar = _t[s].T; s += 2; }
		if (_t[s].K == TK.LP)
		{
			var sql = Convert.ToString(Scalar(_t.GetRange(s + 1, Close(_t, s) - s - 1)));
			var nested = new TSqlRunner(_conn, _timeout, Results);
			nested.RunBatch(sql);
			return;
		}
		int ne = s + 1;
		while (ne + 1 < e && _t[ne].K == TK.Dot) ne += 2;
		string name = _t[ne - 1].T.ToLowerInvariant();
		var args = new List<(string Name, List<Tok> Expr, bool Out)>();
		int pos = 0;
		foreach (var (a, b) in Split(_t, ne, e))
		{
			bool isOut = _t[b - 1].IsAny("OUTPUT", "OUT");
			int be = isOut ? b - 1 : b;
			if (_t[a].K == TK.Var && a + 1 < be && _t[a + 1].T == "=") args.Add((_t[a].T.TrimStart('@'), _t.GetRange(a + 2, be - a - 2), isOut));
			else args.Add(("#" + pos, _t.GetRange(a, be - a), isOut));
			pos++;
		}
		object result = Call(name, args);
		if (retVar != null) Assign(retVar, result);
	}

	private object Call(string name, List<(string Name, List<Tok> Expr, bool Out)> args) => LastIdent(name) switch
	{
		"sp_getapplock" => GetAppLock(args),
		"sp_releaseapplock" => ReleaseAppLock(args),
		"sp_set_session_context" => SetSessionContext(args),
		"sp_executesql" => ExecuteSql(args),
		_ => CallProc(name, args),
	};

	private Dictionary<string, object> Values(List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		var toks = new List<Tok> { new Tok(TK.Word, "SELECT") };
		foreach (var a in args) { if (toks.Count > 1) toks.Add(new Tok(TK.Comma, ",")); toks.AddRange(a.Expr); }
		var row = Query(toks, 0, toks.Count, out _).Rows[0];
		var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < args.Count; i++) d[args[i].Name] = row[i];
		return d;
	}

	private static string Str(Dictionary<string, object> d, string key, string dflt) => d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : dflt;

	private object GetAppLock(List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		var v = Values(args);
		string resource = Str(v, "Resource", Str(v, "#0", ""));
		string mode = Str(v, "LockMode", Str(v, "#1", "Exclusive"));
		bool tx = Str(v, "LockOwner", "Transaction").Equals("Transaction", StringComparison.OrdinalIgnoreCase);
		int timeout = int.TryParse(Str(v, "LockTimeout", "-1"), out var to) ? to : -1;
		if (tx && _conn.PgTx == null) throw SqlException.Create(1223, 16, "You attempted to acquire a transactional application lock without an active transaction.");
		bool shared = mode.StartsWith("Shared", StringComparison.OrdinalIgnoreCase) || mode.Equals("IntentShared", StringComparison.OrdinalIgnoreCase);
		string fn = "pg_try_advisory" + (tx ? "_xact" : "") + "_lock" + (shared ? "_shared" : "");
		var start = DateTime.UtcNow;
		bool waited = false;
		while (true)
		{
			var rs = Pg($"SELECT {fn}(hashtextextended($1, 0))", new() { Param(resource) }, out _, false);
			if (rs.Rows.Count > 0 && rs.Rows[0][0] is true) return waited ? 1 : 0;
			if (timeout >= 0 && (DateTime.UtcNow - start).TotalMilliseconds >= timeout) return -1;
			waited = true;
			Thread.Sleep(20);
		}
	}

	private object ReleaseAppLock(List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		var v = Values(args);
		string resource = Str(v, "Resource", Str(v, "#0", ""));
		if (Str(v, "LockOwner", "Transaction").Equals("Transaction", StringComparison.OrdinalIgnoreCase)) return 0;
		var rs = Pg("SELECT pg_advisory_unlock(hashtextextended($1, 0)) OR pg_advisory_unlock_shared(hashtextextended($1, 0))", new() { Param(resource) }, out _, false);
		if (rs.Rows[0][0] is true) return 0;
		throw SqlException.Create(1223, 16, $"Cannot release the application lock (Database Principal: 'public', Resource: '{resource}') because it is not currently held.");
	}

	private object SetSessionContext(List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		var v = Values(args);
		string key = Str(v, "key", Str(v, "#0", ""));
		v.TryGetValue("value", out var value);
		_conn.SessionContext[key] = value;
		Pg("SELECT set_config('tsql_ctx.k' || md5(lower($1)), $2, false)", new() { Param(key), Param(value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture)) }, out _, false);
		return 0;
	}

	private object ExecuteSql(List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		var v = Values(args.Take(1).ToList());
		var nested = new TSqlRunner(_conn, _timeout, Results);
		if (args.Count > 2) BindArgs(nested, Convert.ToString(Values(args.Skip(1).Take(1).ToList()).Values.First()), args.Skip(2).ToList());
		nested.RunBatch(Convert.ToString(v.Values.First()));
		CopyOut(nested, args.Skip(2).ToList());
		_affected = Math.Max(_affected, nested._affected);
		return 0;
	}

	private object CallProc(string name, List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		name = LastIdent(name);
		var rs = Pg("SELECT params, body FROM tsql.procs WHERE name = $1", new() { Param(name) }, out _, false);
		if (rs.Rows.Count == 0) throw SqlException.Create(2812, 16, $"Could not find stored procedure '{name}'.");
		var nested = new TSqlRunner(_conn, _timeout, Results);
		BindArgs(nested, (string)rs.Rows[0][0], args);
		nested.RunBatch((string)rs.Rows[0][1]);
		CopyOut(nested, args);
		if (nested._affected >= 0) _affected = Math.Max(0, _affected) + nested._affected;
		return nested.ReturnValue ?? 0;
	}

	private void BindArgs(TSqlRunner nested, string paramList, List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		var pt = TSqlLexer.Lex(paramList);
		var decls = Split(pt, 0, pt.Count);
		bool IsTable(List<Tok> ex) => ex.Count == 1 && ex[0].K == TK.Var && _vars.TryGetValue(ex[0].T.TrimStart('@'), out var tv) && tv.Table != null;
		var scalars = args.Where(x => !IsTable(x.Expr)).ToList();
		var values = scalars.Count == 0 ? new Dictionary<string, object>() : Values(scalars);
		for (int i = 0; i < decls.Count; i++)
		{
			var (a, b) = decls[i];
			string pname = pt[a].T.TrimStart('@');
			int te = a + 2;
			if (te < b && pt[te].K == TK.LP) te = Close(pt, te) + 1;
			string pgType = TSqlTranslator.MapType(pt[a + 1].T.ToLowerInvariant(), a + 2 < b && pt[a + 2].K == TK.LP ? string.Join("", pt.GetRange(a + 3, Close(pt, a + 2) - a - 3).Select(x => x.T)).ToLowerInvariant() : null);
			var arg = args.FindIndex(x => x.Name.Equals(pname, StringComparison.OrdinalIgnoreCase));
			if (arg < 0) arg = args.FindIndex(x => x.Name == "#" + i);
			object value = null;
			string table = null;
			if (arg >= 0)
			{
				var ex = args[arg].Expr;
				if (ex.Count == 1 && ex[0].K == TK.Var && _vars.TryGetValue(ex[0].T.TrimStart('@'), out var cv) && cv.Table != null) table = cv.Table;
				else value = values[args[arg].Name];
			}
			else if (te < b && pt[te].T == "=")
			{
				var dflt = pt.GetRange(te + 1, b - te - 1).Where(x => !x.IsAny("OUTPUT", "OUT", "READONLY")).ToList();
				value = Scalar(dflt);
			}
			nested._vars[pname] = new Var { Value = value is DBNull ? null : value, PgType = table == null ? pgType : null, Table = table };
		}
	}

	private void CopyOut(TSqlRunner nested, List<(string Name, List<Tok> Expr, bool Out)> args)
	{
		foreach (var a in args.Where(x => x.Out))
		{
			if (a.Expr.Count == 1 && a.Expr[0].K == TK.Var && nested._vars.TryGetValue(a.Name, out var pv)) Assign(a.Expr[0].T, pv.Value);
		}
	}

	private void StoreProc(int s, int e)
	{
		int i = s + 1;
		if (_t[i].Is("OR")) i += 2;
		i++;
		int ne = i + 1;
		while (ne + 1 < e && _t[ne].K == TK.Dot) ne += 2;
		string name = _t[ne - 1].T.ToLowerInvariant();
		int asAt = ne;
		int d = 0;
		for (; asAt < e; asAt++)
		{
			if (_t[asAt].K == TK.LP) d++;
			else if (_t[asAt].K == TK.RP) d--;
			else if (d == 0 && _t[asAt].Is("AS")) break;
		}
		int ps = ne, pe = asAt;
		if (ps < pe && _t[ps].K == TK.LP && _t[pe - 1].K == TK.RP) { ps++; pe--; }
		int we = Find(_t, ps, pe, "WITH");
		if (we >= 0) pe = we;
		Pg("INSERT INTO tsql.procs(name, params, body) VALUES ($1, $2, $3) ON CONFLICT (name) DO UPDATE SET params = EXCLUDED.params, body = EXCLUDED.body",
			new() { Param(name), Param(ToTSql(ps, pe)), Param(ToTSql(asAt + 1, e)) }, out _, false);
	}

	private void StoreType(int s, int e)
	{
		int i = s + 2;
		int ne = i + 1;
		while (ne + 1 < e && _t[ne].K == TK.Dot) ne += 2;
		string name = _t[ne - 1].T.ToLowerInvariant();
		int lp = Find(_t, ne, e, "TABLE") + 1;
		string body = TableBody(lp + 1, Close(_t, lp), out var names);
		Pg("INSERT INTO tsql.types(name, columns, names) VALUES ($1, $2, $3) ON CONFLICT (name) DO UPDATE SET columns = EXCLUDED.columns, names = EXCLUDED.names",
			new() { Param(name), Param(body), Param(string.Join(",", names)) }, out _, false);
	}

	private string ToTSql(int s, int e)
	{
		var sb = new StringBuilder();
		for (int i = s; i < e; i++)
		{
			var k = _t[i];
			sb.Append(k.K switch { TK.Str => "N'" + k.T.Replace("'", "''") + "'", TK.Quoted => "[" + k.T.Replace("]", "]]") + "]", _ => k.T }).Append(' ');
		}
		return sb.ToString();
	}

	// ---------- table-valued parameters ----------

	private string Tvp(string name, SqlParameter p)
	{
		string table = TSqlTranslator.Quote("@" + name);
		var dt = p.Value as DataTable;
		string typeName = LastIdent(p.TypeName);
		string body = null;
		List<string> names = null;
		if (typeName.Length > 0)
		{
			var rs = Pg("SELECT columns, names FROM tsql.types WHERE name = $1", new() { Param(typeName) }, out _, false);
			if (rs.Rows.Count > 0) { body = (string)rs.Rows[0][0]; names = ((string)rs.Rows[0][1]).Split(',').ToList(); }
		}
		if (body == null)
		{
			if (dt == null) throw SqlException.Create(2715, 16, $"Column, parameter, or variable @{name}: Cannot find data type {p.TypeName}.");
			names = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName.ToLowerInvariant()).ToList();
			body = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => TSqlTranslator.Quote(c.ColumnName) + " " + PgTypeOfClr(c.DataType)));
		}
		Pg($"DROP TABLE IF EXISTS {table}; CREATE TEMP TABLE {table} ({body})", null, out _, false);
		_tempTables.Add(table);
		if (dt != null && dt.Rows.Count > 0)
		{
			var json = new StringBuilder("[");
			foreach (DataRow row in dt.Rows)
			{
				if (json.Length > 1) json.Append(',');
				json.Append('{');
				for (int c = 0; c < Math.Min(names.Count, dt.Columns.Count); c++)
				{
					if (c > 0) json.Append(',');
					json.Append(System.Text.Json.JsonSerializer.Serialize(names[c])).Append(':').Append(JsonValue(row[c]));
				}
				json.Append('}');
			}
			json.Append(']');
			Pg($"INSERT INTO {table} SELECT * FROM jsonb_populate_recordset(NULL::{table}, $1::jsonb)", new() { Param(json.ToString()) }, out _, false);
		}
		return table;
	}

	private static string JsonValue(object v) => v switch
	{
		null or DBNull => "null",
		bool b => b ? "1" : "0",
		byte[] bytes => "\"\\\\x" + Convert.ToHexString(bytes) + "\"",
		DateTime d => "\"" + d.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "\"",
		DateTimeOffset o => "\"" + o.ToString("yyyy-MM-ddTHH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture) + "\"",
		Enum en => Convert.ToInt64(en).ToString(CultureInfo.InvariantCulture),
		_ => System.Text.Json.JsonSerializer.Serialize(v),
	};

	private static string PgTypeOfClr(Type t) =>
		t == typeof(Guid) ? "uuid" : t == typeof(int) || t == typeof(short) || t == typeof(byte) ? "integer" : t == typeof(long) ? "bigint" :
		t == typeof(bool) ? "smallint" : t == typeof(DateTime) ? "timestamp" : t == typeof(DateTimeOffset) ? "timestamptz" : t == typeof(decimal) ? "numeric" :
		t == typeof(double) ? "double precision" : t == typeof(float) ? "real" : t == typeof(byte[]) ? "bytea" : "text";

	private static string PgTypeOf(SqlParameter p) => p.SqlDbType switch
	{
		SqlDbType.NVarChar or SqlDbType.VarChar or SqlDbType.NText or SqlDbType.Text or SqlDbType.Xml or SqlDbType.NChar or SqlDbType.Char => "text",
		SqlDbType.UniqueIdentifier => "uuid", SqlDbType.Int or SqlDbType.SmallInt or SqlDbType.TinyInt => "integer", SqlDbType.BigInt => "bigint",
		SqlDbType.Bit => "smallint", SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.SmallDateTime => "timestamp", SqlDbType.Date => "date",
		SqlDbType.DateTimeOffset => "timestamptz", SqlDbType.Decimal or SqlDbType.Money or SqlDbType.SmallMoney => "numeric", SqlDbType.Float => "double precision",
		SqlDbType.Real => "real", SqlDbType.Binary or SqlDbType.VarBinary or SqlDbType.Image or SqlDbType.Timestamp => "bytea", SqlDbType.Time => "time",
		_ => null,
	};

	// ---------- values and queries ----------

	public string ErrorFunction(string fn) => _caught == null ? "NULL" : fn switch
	{
		"ERROR_NUMBER" => _caught.Number.ToString(CultureInfo.InvariantCulture),
		"ERROR_SEVERITY" => _caught.Class.ToString(CultureInfo.InvariantCulture),
		"ERROR_STATE" => _caught.State.ToString(CultureInfo.InvariantCulture),
		"ERROR_LINE" => "1",
		"ERROR_PROCEDURE" => "NULL",
		_ => "'" + _caught.Errors[0].Message.Replace("'", "''") + "'",
	};

	/// <summary>SQL text for a variable reference in a statement being translated.</summary>
	public string VarSql(string name, bool lowerStrings)
	{
		switch (name.ToUpperInvariant())
		{
			case "@@ROWCOUNT": return RowCount.ToString(CultureInfo.InvariantCulture);
			case "@@TRANCOUNT": return (_conn.PgTx == null ? 0 : Math.Max(1, _conn.BatchTranCount)).ToString(CultureInfo.InvariantCulture);
			case "@@ERROR": return "0";
			case "@@SPID": return "pg_backend_pid()";
			case "@@VERSION": return "version()";
			case "@@IDENTITY": return "CAST(lastval() AS numeric(38,0))";
			case "@@SERVERNAME": return "'ixrovik'";
		}
		var v = Lookup(name);
		if (v.Table != null) return v.Table;
		object value = v.Value;
		if (value == null || value is DBNull) return v.PgType != null ? $"CAST(NULL AS {v.PgType})" : "NULL";
		var p = Param(value);
		if (lowerStrings && value is string) { p.Value = ((string)value).ToLowerInvariant(); if ((string)value == "dbo") p.Value = "public"; }
		_params.Add(p);
		string ph = "$" + _params.Count;
		if (v.PgType != null && v.PgType != NaturalType(p.NpgsqlDbType)) return $"CAST({ph} AS {v.PgType})";
		return ph;
	}

	private static string NaturalType(NpgsqlDbType t) => t switch
	{
		NpgsqlDbType.Text => "text", NpgsqlDbType.Uuid => "uuid", NpgsqlDbType.Integer => "integer", NpgsqlDbType.Bigint => "bigint", NpgsqlDbType.Smallint => "smallint",
		NpgsqlDbType.Timestamp => "timestamp", NpgsqlDbType.TimestampTz => "timestamptz", NpgsqlDbType.Numeric => "numeric", NpgsqlDbType.Double => "double precision",
		NpgsqlDbType.Real => "real", NpgsqlDbType.Bytea => "bytea", _ => null,
	};

	private static NpgsqlParameter Param(object value)
	{
		switch (value)
		{
			case null: case DBNull: return new NpgsqlParameter { Value = DBNull.Value, NpgsqlDbType = NpgsqlDbType.Text };
			case string s: return new NpgsqlParameter { Value = s.Replace("\0", ""), NpgsqlDbType = NpgsqlDbType.Text };
			case char c: return new NpgsqlParameter { Value = c.ToString(), NpgsqlDbType = NpgsqlDbType.Text };
			case Guid g: return new NpgsqlParameter { Value = g, NpgsqlDbType = NpgsqlDbType.Uuid };
			case bool b: return new NpgsqlParameter { Value = (short)(b ? 1 : 0), NpgsqlDbType = NpgsqlDbType.Smallint };
			case int or short or byte or sbyte or ushort: return new NpgsqlParameter { Value = Convert.ToInt32(value), NpgsqlDbType = NpgsqlDbType.Integer };
			case Enum en: return new NpgsqlParameter { Value = Convert.ToInt32(en), NpgsqlDbType = NpgsqlDbType.Integer };
			case long or uint: return new NpgsqlParameter { Value = Convert.ToInt64(value), NpgsqlDbType = NpgsqlDbType.Bigint };
			case ulong or decimal: return new NpgsqlParameter { Value = Convert.ToDecimal(value), NpgsqlDbType = NpgsqlDbType.Numeric };
			case double d: return new NpgsqlParameter { Value = d, NpgsqlDbType = NpgsqlDbType.Double };
			case float f: return new NpgsqlParameter { Value = f, NpgsqlDbType = NpgsqlDbType.Real };
			case DateTime dt: return new NpgsqlParameter { Value = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), NpgsqlDbType = NpgsqlDbType.Timestamp };
			case DateTimeOffset o: return new NpgsqlParameter { Value = o.ToUniversalTime(), NpgsqlDbType = NpgsqlDbType.TimestampTz };
			case byte[] bytes: return new NpgsqlParameter { Value = bytes, NpgsqlDbType = NpgsqlDbType.Bytea };
			case TimeSpan ts: return new NpgsqlParameter { Value = ts, NpgsqlDbType = NpgsqlDbType.Interval };
			default: return new NpgsqlParameter { Value = Convert.ToString(value, CultureInfo.InvariantCulture), NpgsqlDbType = NpgsqlDbType.Text };
		}
	}

	private ResultSet Query(List<Tok> toks, int s, int e, out int affected)
	{
		var saved = _t;
		_t = toks;
		_params = new List<NpgsqlParameter>();
		var tr = _lastTranslator = new TSqlTranslator(this);
		string sql;
		try { sql = tr.Translate(toks, s, e); }
		finally { _t = saved; }
		return Pg(sql, _params, out affected, true, tr.Names);
	}

	private ResultSet Pg(string sql, List<NpgsqlParameter> ps, out int affected, bool savepoint, Dictionary<string, string> names = null)
	{
		var tx = savepoint ? _conn.PgTx : null;
		if (Trace) Console.Error.WriteLine("[tsql] " + sql);
		try
		{
			if (tx != null) Raw("SAVEPOINT tsql_stmt");
			var schemaNames = names != null ? SchemaNames() : null;
			using var cmd = new NpgsqlCommand(sql, _conn.Pg) { CommandTimeout = _timeout };
			if (ps != null) foreach (var p in ps) cmd.Parameters.Add(p);
			var rs = new ResultSet();
			using (var r = cmd.ExecuteReader())
			{
				do
				{
					if (r.FieldCount == 0) continue;
					int n = r.FieldCount;
					var types = new string[n];
					rs = new ResultSet { Columns = new string[n], Types = new Type[n] };
					for (int i = 0; i < n; i++)
					{
						string pgName = r.GetName(i);
						rs.Columns[i] = pgName == "?column?" ? string.Empty : names != null && names.TryGetValue(pgName, out var orig) ? orig : schemaNames != null && schemaNames.TryGetValue(pgName, out var known) ? known : pgName;
						types[i] = r.GetDataTypeName(i);
						rs.Types[i] = ClrType(types[i], r.GetFieldType(i));
					}
					while (r.Read())
					{
						var row = new object[n];
						for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : ReadValue(types[i], r, i);
						rs.Rows.Add(row);
					}
				} while (r.NextResult());
				affected = r.RecordsAffected;
			}
			if (tx != null) Raw("RELEASE SAVEPOINT tsql_stmt");
			return rs;
		}
		catch (PostgresException ex)
		{
			if (tx != null) { try { Raw("ROLLBACK TO SAVEPOINT tsql_stmt"); } catch (Exception) { } }
			throw SqlException.From(ex);
		}
		catch (NpgsqlException ex) { throw SqlException.From(ex); }
	}

	private TSqlTranslator _lastTranslator;
	private static readonly Dictionary<string, Dictionary<string, string>> KnownNames = new();

	/// <summary>Column spellings as the schema wrote them; result columns and FOR JSON keys take them back.</summary>
	private void RecordNames(List<(string Name, bool Bit)> columns)
	{
		Pg("INSERT INTO tsql.names (lower, original, is_bit) SELECT lower(n), n, b FROM unnest($1::text[], $2::boolean[]) AS x(n, b) ON CONFLICT (lower) DO NOTHING",
			new() { new NpgsqlParameter { Value = columns.Select(c => c.Name).ToArray() }, new NpgsqlParameter { Value = columns.Select(c => c.Bit).ToArray() } }, out _, true);
		lock (KnownNames) KnownNames.Remove(_conn.Pg.DataSource + _conn.Pg.Database);
	}

	private Dictionary<string, string> SchemaNames()
	{
		string key = _conn.Pg.DataSource + _conn.Pg.Database;
		lock (KnownNames) if (KnownNames.TryGetValue(key, out var known)) return known;
		var names = new Dictionary<string, string>(StringComparer.Ordinal);
		using (var c = new NpgsqlCommand("SELECT lower, original FROM tsql.names", _conn.Pg))
		using (var r = c.ExecuteReader())
			while (r.Read()) names[r.GetString(0)] = r.GetString(1);
		lock (KnownNames) KnownNames[key] = names;
		return names;
	}

	private void Raw(string sql)
	{
		using var c = new NpgsqlCommand(sql, _conn.Pg);
		c.ExecuteNonQuery();
	}

	private static Type ClrType(string pgType, Type npgsql) => pgType switch
	{
		"smallint" => typeof(bool),
		"timestamp with time zone" => typeof(DateTimeOffset),
		"json" or "jsonb" => typeof(string),
		_ => npgsql ?? typeof(object),
	};

	private static object ReadValue(string pgType, NpgsqlDataReader r, int i) => pgType switch
	{
		"smallint" => r.GetInt16(i) != 0,
		"timestamp with time zone" => new DateTimeOffset(r.GetDateTime(i), TimeSpan.Zero),
		"json" or "jsonb" => r.GetString(i),
		"date" => r.GetDateTime(i),
		_ => r.GetValue(i),
	};

}

// SQL Server stand-in: translates one T-SQL statement (SELECT/INSERT/UPDATE/DELETE/MERGE/DDL) into
// PostgreSQL. Names are folded to lower case and quoted ([dbo].[Ixrovik.Agents] -> "ixrovik.agents"),
// bit is smallint, T-SQL built-ins missing in PostgreSQL are functions installed by PgSetup.
using System.Text;
#if MICROSOFT_DATA_SQLCLIENT
using static Microsoft.Data.SqlClient.TSqlLexer;
namespace Microsoft.Data.SqlClient;
#else
using static System.Data.SqlClient.TSqlLexer;
namespace System.Data.SqlClient;
#endif

internal sealed class TSqlTranslator
{
	private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
	{
		"SELECT","FROM","WHERE","AND","OR","NOT","NULL","IS","IN","EXISTS","BETWEEN","LIKE","ESCAPE","AS","ON","JOIN","INNER","LEFT","RIGHT",
		"FULL","OUTER","CROSS","UNION","ALL","EXCEPT","INTERSECT","DISTINCT","ORDER","BY","GROUP","HAVING","ASC","DESC","OFFSET","ROWS","ROW",
		"FETCH","NEXT","FIRST","ONLY","CASE","WHEN","THEN","ELSE","END","INSERT","INTO","VALUES","UPDATE","SET","DELETE","MERGE","USING","MATCHED",
		"DEFAULT","OVER","PARTITION","NULLS","CREATE","TABLE","INDEX","UNIQUE","PRIMARY","KEY","FOREIGN","REFERENCES","CONSTRAINT","CHECK","ALTER",
		"ADD","DROP","COLUMN","TRUNCATE","INCLUDE","IF","CASCADE","NO","ACTION","TEMP","LATERAL","TRUE","FALSE","RECURSIVE","WITH","ANY","SOME",
		"PRECEDING","FOLLOWING","UNBOUNDED","CURRENT","RANGE","TIES","VIEW","REPLACE","DATABASE","CURRENT_TIMESTAMP","CURRENT_USER","PROCEDURE","TYPE","TO",
	};
	private static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase)
	{
		"NOLOCK","UPDLOCK","HOLDLOCK","ROWLOCK","READPAST","READCOMMITTEDLOCK","PAGLOCK","TABLOCK","TABLOCKX","XLOCK","SERIALIZABLE","READUNCOMMITTED",
		"REPEATABLEREAD","NOWAIT","INDEX","FORCESEEK","FORCESCAN","READCOMMITTED","NOEXPAND","SNAPSHOT",
	};

	private readonly TSqlRunner _run;
	private List<Tok> t;
	private bool _catalog;
	private int _aliasSeq;
	private string _rowVersion;
	public readonly Dictionary<string, string> Names = new(StringComparer.Ordinal);
	/// <summary>Columns of a CREATE TABLE / ALTER TABLE ADD on a permanent table: spelling as written and whether it is bit.</summary>
	public readonly List<(string Name, bool Bit)> Columns = new();

	public TSqlTranslator(TSqlRunner run) { _run = run; }

	public string Translate(List<Tok> src, int s, int e)
	{
		t = src.GetRange(s, e - s);
		while (t.Count > 0 && t[^1].K == TK.Semi) t.RemoveAt(t.Count - 1);
		foreach (var k in t) if (k.IsIdent && !Names.ContainsKey(k.T.ToLowerInvariant())) Names[k.T.ToLowerInvariant()] = k.T;
		StripHints();
		Top();
		NullOrdering();
		SelectAliases();
		int m = 0;
		if (t.Count > 0 && t[0].Is("WITH")) m = CteEnd(0);
		if (m < t.Count)
		{
			switch (t[m].U)
			{
				case "INSERT": Insert(m); break;
				case "UPDATE": Update(m); break;
				case "DELETE": Delete(m); break;
				case "MERGE": Merge(m); break;
				case "CREATE": if (m + 1 < t.Count && t[m + 1].Is("TABLE")) return CreateTable(m); break;
				case "ALTER": if (m + 1 < t.Count && t[m + 1].Is("TABLE")) AlterTable(m); break;
			}
		}
		Apply();
		ForJson();
		var sb = new StringBuilder();
		Render(0, t.Count, sb);
		return sb.ToString();
	}

	// ---------- token passes ----------

	private void StripHints()
	{
		for (int i = 0; i < t.Count; i++)
		{
			if (t[i].Is("WITH") && i + 2 < t.Count && t[i + 1].K == TK.LP && t[i + 2].K == TK.Word && (Hints.Contains(t[i + 2].U) || (i + 3 < t.Count && t[i + 3].T == "=")))
			{
				t.RemoveRange(i, Close(t, i + 1) - i + 1);
				i--;
			}
			else if (t[i].Is("OPTION") && i + 1 < t.Count && t[i + 1].K == TK.LP) { t.RemoveRange(i, Close(t, i + 1) - i + 1); i--; }
			else if (t[i].Is("COLLATE") && i + 1 < t.Count) { t.RemoveRange(i, 2); i--; }
			else if ((t[i].Is("ON") || t[i].Is("TEXTIMAGE_ON")) && i + 1 < t.Count && t[i + 1].IsIdent && t[i + 1].U.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase) && (i + 2 >= t.Count || t[i + 2].K != TK.Dot) && (t[i + 1].K == TK.Quoted || i + 2 >= t.Count || t[i + 2].K is TK.Semi))
			{
				t.RemoveRange(i, 2);
				i--;
			}
			else if (t[i].IsAny("CLUSTERED", "NONCLUSTERED")) { t.RemoveAt(i); i--; }
		}
	}

	private int QueryEnd(int from)
	{
		int d = 0;
		for (int i = from; i < t.Count; i++)
		{
			if (t[i].K == TK.LP) d++;
			else if (t[i].K == TK.RP) { if (--d < 0) return i; }
			else if (d == 0 && (t[i].K == TK.Semi || t[i].IsAny("UNION", "EXCEPT", "INTERSECT") || (t[i].Is("FOR") && i + 1 < t.Count && t[i + 1].IsAny("JSON", "XML")))) return i;
		}
		return t.Count;
	}

	private void Top()
	{
		for (int i = t.Count - 1; i >= 0; i--)
		{
			if (!t[i].Is("SELECT")) continue;
			int j = i + 1;
			if (j < t.Count && t[j].IsAny("DISTINCT", "ALL")) j++;
			if (j >= t.Count || !t[j].Is("TOP")) continue;
			int ce = t[j + 1].K == TK.LP ? Close(t, j + 1) : j + 1;
			var count = t.GetRange(j + 1, ce - j);
			int re = ce + 1;
			if (re < t.Count && t[re].Is("PERCENT")) re++;
			if (re + 1 < t.Count && t[re].Is("WITH") && t[re + 1].Is("TIES")) re += 2;
			t.RemoveRange(j, re - j);
			int end = QueryEnd(i + 1);
			var ins = new List<Tok> { Tok.Raw("LIMIT (") };
			ins.AddRange(count);
			ins.Add(Tok.Raw(")"));
			t.InsertRange(end, ins);
		}
	}

	// SQL Server sorts NULL first ascending and last descending; PostgreSQL the other way round.
	private void NullOrdering()
	{
		for (int i = t.Count - 2; i >= 0; i--)
		{
			if (!(t[i].Is("ORDER") && t[i + 1].Is("BY"))) continue;
			int d = 0, end = t.Count;
			for (int j = i + 2; j < t.Count; j++)
			{
				if (t[j].K == TK.LP) d++;
				else if (t[j].K == TK.RP) { if (--d < 0) { end = j; break; } }
				else if (d == 0 && (t[j].K == TK.Semi || (t[j].K == TK.Raw && t[j].T.StartsWith("LIMIT")) || t[j].IsAny("OFFSET", "FOR", "UNION", "EXCEPT", "INTERSECT", "OPTION", "ROWS", "RANGE"))) { end = j; break; }
			}
			foreach (var (a, b) in Split(t, i + 2, end).AsEnumerable().Reverse())
			{
				if (b <= a || Find(t, a, b, "NULLS") >= 0) continue;
				t.Insert(b, Tok.Raw(t[b - 1].Is("DESC") ? "NULLS LAST" : "NULLS FIRST"));
			}
		}
	}

	private static readonly string[] ListEnd = { "FROM", "INTO", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "FOR", "OPTION", "LIMIT" };

	private int ListStop(int from)
	{
		int d = 0;
		for (int i = from; i < t.Count; i++)
		{
			if (t[i].K == TK.LP) d++;
			else if (t[i].K == TK.RP) { if (--d < 0) return i; }
			else if (d == 0 && (t[i].K == TK.Semi || t[i].IsAny(ListEnd) || (t[i].K == TK.Raw && t[i].T.StartsWith("LIMIT")))) return i;
		}
		return t.Count;
	}

	private void SelectAliases()
	{
		for (int i = t.Count - 1; i >= 0; i--)
		{
			if (!t[i].Is("SELECT")) continue;
			int s = i + 1;
			if (s < t.Count && t[s].IsAny("DISTINCT", "ALL")) s++;
			int e = ListStop(s);
			var items = Split(t, s, e);
			for (int k = items.Count - 1; k >= 0; k--)
			{
				var (a, b) = items[k];
				if (b - a >= 3 && (t[a].K is TK.Quoted or TK.Str || (t[a].K == TK.Word && !Keywords.Contains(t[a].T))) && t[a + 1].T == "=" && t[a + 1].K == TK.Op)
				{
					var name = new Tok(TK.Quoted, t[a].T);
					var expr = t.GetRange(a + 2, b - a - 2);
					t.RemoveRange(a, b - a);
					expr.Add(new Tok(TK.Word, "AS"));
					expr.Add(name);
					t.InsertRange(a, expr);
				}
			}
		}
	}

	private int CteEnd(int i)
	{
		i++;
		if (i < t.Count && t[i].Is("RECURSIVE")) i++;
		while (i < t.Count)
		{
			i++;
			if (i < t.Count && t[i].K == TK.LP) i = Close(t, i) + 1;
			if (i < t.Count && t[i].Is("AS")) i++;
			if (i < t.Count && t[i].K == TK.LP) i = Close(t, i) + 1;
			if (i < t.Count && t[i].K == TK.Comma) { i++; continue; }
			break;
		}
		return i;
	}

	/// <summary>OUTPUT clause [o, end): returns RETURNING list tokens and the INTO target (or null).</summary>
	private (List<Tok> Returning, List<Tok> Into) Output(int o, int end, string target, bool isDelete)
	{
		int into = Find(t, o + 1, end, "INTO");
		int listEnd = into < 0 ? end : into;
		var ret = new List<Tok>();
		for (int i = o + 1; i < listEnd; i++)
		{
			if (t[i].IsAny("INSERTED", "DELETED") && i + 2 < listEnd && t[i + 1].K == TK.Dot)
			{
				bool old = t[i].Is("DELETED") && !isDelete;
				ret.Add(old ? Tok.Raw("\"__old\".") : Tok.Raw(target + "."));
				if (old) { ret.Add(Tok.Raw(Quote("__d_" + t[i + 2].T))); ret.Add(new Tok(TK.Word, "AS")); ret.Add(new Tok(TK.Quoted, t[i + 2].T)); i += 2; continue; }
				i++;
				continue;
			}
			ret.Add(t[i]);
		}
		return (ret, into < 0 ? null : t.GetRange(into + 1, end - into - 1));
	}

	private List<string> OldColumns(int o, int end)
	{
		var r = new List<string>();
		for (int i = o; i < end - 2; i++) if (t[i].Is("DELETED") && t[i + 1].K == TK.Dot) r.Add(t[i + 2].T);
		return r;
	}

	private void Wrap(List<Tok> stmt, List<Tok> into, int m, string prefixCte = null)
	{
		// [CTEs] DML ... RETURNING ... INTO target(cols) -> WITH ..., __r AS (DML ... RETURNING ...) INSERT INTO target(cols) SELECT * FROM __r
		var ctes = t.GetRange(0, m);
		var r = new List<Tok>();
		if (ctes.Count > 0) { r.AddRange(ctes); r.Add(Tok.Raw(",")); }
		else r.Add(Tok.Raw("WITH RECURSIVE"));
		if (prefixCte != null) { r.Add(Tok.Raw(prefixCte)); r.Add(Tok.Raw(",")); }
		r.Add(Tok.Raw("\"__r\" AS ("));
		r.AddRange(stmt);
		r.Add(Tok.Raw(") INSERT INTO"));
		r.AddRange(into);
		r.Add(Tok.Raw("SELECT * FROM \"__r\""));
		t = r;
	}

	private void Insert(int m)
	{
		int i = m + 1;
		if (i < t.Count && !t[i].Is("INTO")) t.Insert(i, new Tok(TK.Word, "INTO"));
		i++;
		int o = Find(t, i, t.Count, "OUTPUT");
		if (o < 0) return;
		int end = Find(t, o + 1, t.Count, "VALUES", "SELECT", "DEFAULT", "EXEC", "EXECUTE");
		if (end < 0) end = t.Count;
		var (ret, into) = Output(o, end, NameText(i), false);
		t.RemoveRange(o, end - o);
		var stmt = t.GetRange(m, t.Count - m);
		stmt.Add(Tok.Raw("RETURNING"));
		stmt.AddRange(StripQualifier(ret));
		if (into == null) { t = t.GetRange(0, m).Concat(stmt).ToList(); return; }
		Wrap(stmt, into, m);
	}

	private static List<Tok> StripQualifier(List<Tok> ret) => ret.Where(k => !(k.K == TK.Raw && k.T.EndsWith('.') && !k.T.StartsWith("\"__old"))).ToList();

	private string NameText(int i)
	{
		var sb = new StringBuilder();
		int j = i;
		while (j < t.Count && (t[j].IsIdent || t[j].K == TK.Dot) && !(t[j].K == TK.Word && Keywords.Contains(t[j].T) && j > i)) { j++; if (j < t.Count && t[j].K != TK.Dot && t[j - 1].K != TK.Dot) break; }
		Render(i, j, sb);
		return sb.ToString();
	}

	private int NameEnd(int i)
	{
		int j = i + 1;
		while (j + 1 < t.Count && t[j].K == TK.Dot) j += 2;
		return j;
	}

	/// <summary>Parses the table sources of a FROM clause [s, e): first source (name, alias) and where its joins begin.</summary>
	private (int NameS, int NameE, string Alias, int After) FirstSource(int s, int e)
	{
		int ne = t[s].K == TK.LP ? Close(t, s) + 1 : NameEnd(s);
		int a = ne;
		if (a < e && t[a].Is("AS")) a++;
		string alias = null;
		if (a < e && t[a].IsIdent && !(t[a].K == TK.Word && (Keywords.Contains(t[a].T) || t[a].IsAny("OUTER", "CROSS")))) { alias = t[a].T; a++; }
		return (s, ne, alias, a);
	}

	/// <summary>The table a later source of a FROM clause [s, e) names by the given alias (UPDATE alias ... FROM x JOIN table alias).</summary>
	private List<Tok> JoinedTarget(int s, int e, string alias)
	{
		for (int k = s, depth = 0; k < e; k++)
		{
			if (t[k].K == TK.LP) depth++;
			else if (t[k].K == TK.RP) depth--;
			else if (depth == 0 && k > s && t[k].IsIdent && t[k].T.Equals(alias, StringComparison.OrdinalIgnoreCase))
			{
				int ne = t[k - 1].Is("AS") ? k - 1 : k;
				int ns = ne - 1;
				while (ns - 2 >= s && t[ns - 1].K == TK.Dot) ns -= 2;
				if (ns >= s && t[ns].IsIdent && !t[ns].Is("JOIN")) return t.GetRange(ns, ne - ns);
			}
		}
		return null;
	}

	private void Update(int m)
	{
		int i = m + 1;
		List<Tok> top = null;
		if (t[i].Is("TOP")) { int ce = Close(t, i + 1); top = t.GetRange(i + 1, ce - i); t.RemoveRange(i, ce - i + 1); }
		int set = Find(t, i, t.Count, "SET");
		int outp = Find(t, set, t.Count, "OUTPUT");
		int from = Find(t, set, t.Count, "FROM");
		int where = Find(t, set, t.Count, "WHERE");
		int setEnd = new[] { outp, from, where, t.Count }.Where(x => x > set).Min();
		// Assignment targets lose their qualifier; += style compound assignments are spelled out.
		foreach (var (a, b) in Split(t, set + 1, setEnd).AsEnumerable().Reverse())
		{
			int eq = -1;
			for (int k = a; k < b; k++) if (t[k].K == TK.Op && t[k].T.Length <= 2 && t[k].T.EndsWith('=') && t[k].T != "<=" && t[k].T != ">=") { eq = k; break; }
			if (eq < 0) continue;
			var col = t[eq - 1];
			if (t[eq].T.Length == 2) { var op = t[eq].T[..1]; t[eq] = new Tok(TK.Op, "="); t.InsertRange(eq + 1, new[] { col, new Tok(TK.Op, op), Tok.Raw("(") }); t.Insert(b + 3, Tok.Raw(")")); }
			if (eq - 1 > a) t.RemoveRange(a, eq - 1 - a);
		}
		set = Find(t, i, t.Count, "SET");
		outp = Find(t, set, t.Count, "OUTPUT");
		from = Find(t, set, t.Count, "FROM");
		where = Find(t, set, t.Count, "WHERE");
		string targetWord = t[i].T;
		var targetTokens = t.GetRange(i, set - i);
		List<Tok> ret = null, into = null, olds = null;
		if (outp > 0)
		{
			int oe = new[] { from, where, t.Count }.Where(x => x > outp).Min();
			olds = OldColumns(outp, oe).Select(c => new Tok(TK.Quoted, c)).ToList();
			var alias = targetTokens.Count == 1 ? Quote(targetWord) : null;
			(ret, into) = Output(outp, oe, alias ?? "\"__t\"", false);
			t.RemoveRange(outp, oe - outp);
			from = Find(t, set, t.Count, "FROM");
			where = Find(t, set, t.Count, "WHERE");
		}
		var setToks = t.GetRange(set, (from > 0 ? from : where > 0 ? where : t.Count) - set);
		var whereToks = where > 0 ? t.GetRange(where + 1, t.Count - where - 1) : new List<Tok>();
		var r = new List<Tok>();
		string tgt = null;
		if (from > 0)
		{
			int fe = where > 0 ? where : t.Count;
			var src = FirstSource(from + 1, fe);
			bool match = (src.Alias != null && src.Alias.Equals(targetWord, StringComparison.OrdinalIgnoreCase)) || (src.Alias == null && t[src.NameE - 1].T.Equals(targetTokens[^1].T, StringComparison.OrdinalIgnoreCase));
			if (match && (src.After >= fe || t[src.After].IsAny("JOIN", "INNER") || t[src.After].K == TK.Comma))
			{
				r.Add(new Tok(TK.Word, "UPDATE"));
				r.AddRange(t.GetRange(src.NameS, src.After - src.NameS));
				tgt = src.Alias != null ? Quote(src.Alias) : null;
				r.AddRange(setToks);
				var cond = new List<Tok>();
				if (src.After < fe)
				{
					int j = src.After;
					if (t[j].K == TK.Comma) j++;
					else
					{
						if (t[j].Is("INNER")) j++;
						j++;
					}
					int on = Find(t, j, fe, "ON");
					int next = Find(t, on + 1, fe, "JOIN", "INNER", "LEFT", "RIGHT", "CROSS", "FULL", "OUTER");
					int condEnd = next < 0 ? fe : next;
					if (on > 0)
					{
						r.Add(new Tok(TK.Word, "FROM"));
						r.AddRange(t.GetRange(j, on - j));
						cond.AddRange(t.GetRange(on + 1, condEnd - on - 1));
						r.AddRange(t.GetRange(condEnd, fe - condEnd));
					}
					else { r.Add(new Tok(TK.Word, "FROM")); r.AddRange(t.GetRange(j, fe - j)); }
				}
				WhereAnd(r, cond, whereToks);
			}
			else
			{
				r.Add(Tok.Raw("UPDATE"));
				r.AddRange(match ? t.GetRange(src.NameS, src.NameE - src.NameS) : JoinedTarget(from + 1, fe, targetWord) ?? targetTokens);
				r.Add(Tok.Raw("AS \"__t\""));
				r.AddRange(setToks);
				r.Add(new Tok(TK.Word, "FROM"));
				r.AddRange(t.GetRange(from + 1, fe - from - 1));
				var cond = new List<Tok> { Tok.Raw("\"__t\".ctid = " + Quote(match && src.Alias != null ? src.Alias : targetWord) + ".ctid") };
				WhereAnd(r, cond, whereToks);
				tgt = "\"__t\"";
			}
		}
		else
		{
			r.Add(new Tok(TK.Word, "UPDATE"));
			r.AddRange(targetTokens);
			r.AddRange(setToks);
			if (top != null)
			{
				var sel = new List<Tok> { Tok.Raw("ctid IN (SELECT ctid FROM") };
				sel.AddRange(targetTokens);
				if (whereToks.Count > 0) { sel.Add(new Tok(TK.Word, "WHERE")); sel.AddRange(whereToks); }
				sel.Add(Tok.Raw("LIMIT")); sel.AddRange(top); sel.Add(Tok.Raw(")"));
				whereToks = sel;
			}
			if (whereToks.Count > 0) { r.Add(new Tok(TK.Word, "WHERE")); r.AddRange(whereToks); }
		}
		string oldCte = null;
		if (olds is { Count: > 0 })
		{
			// deleted.* values of an UPDATE come from a locked snapshot of the target rows taken first.
			var pre = new List<Tok> { Tok.Raw("\"__old\" AS (SELECT ctid AS \"__c\"") };
			foreach (var c in olds.DistinctBy(c => c.T.ToLowerInvariant())) { pre.Add(Tok.Raw(",")); pre.Add(c); pre.Add(Tok.Raw("AS " + Quote("__d_" + c.T))); }
			pre.Add(Tok.Raw("FROM"));
			pre.AddRange(targetTokens);
			if (whereToks.Count > 0) { pre.Add(new Tok(TK.Word, "WHERE")); pre.AddRange(whereToks); }
			pre.Add(Tok.Raw("FOR UPDATE)"));
			var sb = new StringBuilder();
			var saved = t;
			t = pre;
			Render(0, t.Count, sb);
			t = saved;
			oldCte = sb.ToString();
			int fromAt = r.FindIndex(k => k.Is("FROM"));
			int whereAt = r.FindIndex(k => k.Is("WHERE"));
			var name = targetTokens.Count == 1 ? Quote(targetWord) : RenderList(targetTokens);
			if (fromAt < 0)
			{
				int at = whereAt < 0 ? r.Count : whereAt;
				r.Insert(at, Tok.Raw("FROM \"__old\""));
				if (whereAt < 0) r.Add(Tok.Raw("WHERE " + name + ".ctid = \"__old\".\"__c\""));
				else { r.RemoveRange(at + 1, r.Count - at - 1); r.Add(Tok.Raw("WHERE " + name + ".ctid = \"__old\".\"__c\"")); }
			}
		}
		if (ret != null)
		{
			r.Add(Tok.Raw("RETURNING"));
			r.AddRange(tgt == null ? StripQualifier(ret) : ret.Select(k => k.K == TK.Raw && k.T == "\"__t\"." ? Tok.Raw(tgt + ".") : k));
		}
		var head = t.GetRange(0, m);
		if (into != null) { t = head; Wrap(r, into, m, oldCte); return; }
		if (oldCte != null)
		{
			var w = new List<Tok>();
			if (head.Count > 0) { w.AddRange(head); w.Add(Tok.Raw(",")); } else w.Add(Tok.Raw("WITH"));
			w.Add(Tok.Raw(oldCte));
			w.AddRange(r);
			t = w;
			return;
		}
		t = head.Concat(r).ToList();
	}

	private string RenderList(List<Tok> toks)
	{
		var saved = t;
		t = toks;
		var sb = new StringBuilder();
		Render(0, t.Count, sb);
		t = saved;
		return sb.ToString();
	}

	private static void WhereAnd(List<Tok> r, List<Tok> cond, List<Tok> where)
	{
		if (cond.Count == 0 && where.Count == 0) return;
		r.Add(new Tok(TK.Word, "WHERE"));
		if (cond.Count > 0) { r.Add(Tok.Raw("(")); r.AddRange(cond); r.Add(Tok.Raw(")")); }
		if (cond.Count > 0 && where.Count > 0) r.Add(new Tok(TK.Word, "AND"));
		if (where.Count > 0) { r.Add(Tok.Raw("(")); r.AddRange(where); r.Add(Tok.Raw(")")); }
	}

	private void Delete(int m)
	{
		int i = m + 1;
		List<Tok> top = null;
		if (i < t.Count && t[i].Is("TOP")) { int ce = Close(t, i + 1); top = t.GetRange(i + 1, ce - i); t.RemoveRange(i, ce - i + 1); }
		if (i < t.Count && t[i].Is("FROM")) t.RemoveAt(i);
		int te = NameEnd(i);
		var targetTokens = t.GetRange(i, te - i);
		int outp = Find(t, te, t.Count, "OUTPUT");
		int from = Find(t, te, t.Count, "FROM");
		int where = Find(t, te, t.Count, "WHERE");
		string alias = null;
		int aliasEnd = te;
		if (te < t.Count && t[te].Is("AS")) aliasEnd++;
		if (aliasEnd < t.Count && t[aliasEnd].IsIdent && !(t[aliasEnd].K == TK.Word && (Keywords.Contains(t[aliasEnd].T) || t[aliasEnd].Is("OUTPUT")))) { alias = t[aliasEnd].T; aliasEnd++; }
		List<Tok> ret = null, into = null;
		if (outp > 0)
		{
			int oe = new[] { from, where, t.Count }.Where(x => x > outp).Min();
			(ret, into) = Output(outp, oe, "\"__t\"", true);
			t.RemoveRange(outp, oe - outp);
			from = Find(t, te, t.Count, "FROM");
			where = Find(t, te, t.Count, "WHERE");
		}
		var whereToks = where > 0 ? t.GetRange(where + 1, t.Count - where - 1) : new List<Tok>();
		var r = new List<Tok> { new Tok(TK.Word, "DELETE"), new Tok(TK.Word, "FROM") };
		string tgt;
		if (from > 0)
		{
			int fe = where > 0 ? where : t.Count;
			var src = FirstSource(from + 1, fe);
			string word = targetTokens[^1].T;
			bool match = (src.Alias != null && src.Alias.Equals(word, StringComparison.OrdinalIgnoreCase)) || (src.Alias == null && t[src.NameE - 1].T.Equals(word, StringComparison.OrdinalIgnoreCase));
			if (match && top == null && (src.After >= fe || t[src.After].IsAny("JOIN", "INNER") || t[src.After].K == TK.Comma))
			{
				r.AddRange(t.GetRange(src.NameS, src.After - src.NameS));
				tgt = Quote(src.Alias ?? word);
				var cond = new List<Tok>();
				if (src.After < fe)
				{
					int j = src.After;
					if (t[j].K == TK.Comma) j++;
					else { if (t[j].Is("INNER")) j++; j++; }
					int on = Find(t, j, fe, "ON");
					int next = on < 0 ? -1 : Find(t, on + 1, fe, "JOIN", "INNER", "LEFT", "RIGHT", "CROSS", "FULL", "OUTER");
					int condEnd = next < 0 ? fe : next;
					r.Add(new Tok(TK.Word, "USING"));
					if (on > 0) { r.AddRange(t.GetRange(j, on - j)); cond.AddRange(t.GetRange(on + 1, condEnd - on - 1)); r.AddRange(t.GetRange(condEnd, fe - condEnd)); }
					else r.AddRange(t.GetRange(j, fe - j));
				}
				WhereAnd(r, cond, whereToks);
			}
			else
			{
				var name = match ? t.GetRange(src.NameS, src.NameE - src.NameS) : targetTokens;
				r.AddRange(name);
				r.Add(Tok.Raw("AS \"__t\" WHERE \"__t\".ctid IN (SELECT " + Quote(match && src.Alias != null ? src.Alias : word) + ".ctid FROM"));
				r.AddRange(t.GetRange(from + 1, (where > 0 ? where : t.Count) - from - 1));
				if (whereToks.Count > 0) { r.Add(new Tok(TK.Word, "WHERE")); r.AddRange(whereToks); }
				if (top != null) { r.Add(Tok.Raw("LIMIT")); r.AddRange(top); }
				r.Add(Tok.Raw(")"));
				tgt = "\"__t\"";
			}
		}
		else
		{
			r.AddRange(targetTokens);
			if (alias != null) r.Add(new Tok(TK.Quoted, alias));
			tgt = alias != null ? Quote(alias) : RenderList(targetTokens);
			if (top != null)
			{
				r.Add(Tok.Raw("WHERE ctid IN (SELECT ctid FROM"));
				r.AddRange(targetTokens);
				if (alias != null) r.Add(new Tok(TK.Quoted, alias));
				if (whereToks.Count > 0) { r.Add(new Tok(TK.Word, "WHERE")); r.AddRange(whereToks); }
				r.Add(Tok.Raw("LIMIT")); r.AddRange(top); r.Add(Tok.Raw(")"));
			}
			else if (whereToks.Count > 0) { r.Add(new Tok(TK.Word, "WHERE")); r.AddRange(whereToks); }
		}
		if (ret != null) { r.Add(Tok.Raw("RETURNING")); r.AddRange(ret.Select(k => k.K == TK.Raw && k.T == "\"__t\"." ? Tok.Raw(tgt + ".") : k)); }
		var head = t.GetRange(0, m);
		if (into != null) { t = head; Wrap(r, into, m); return; }
		t = head.Concat(r).ToList();
	}

	private void Merge(int m)
	{
		int i = m + 1;
		if (!t[i].Is("INTO")) t.Insert(i, new Tok(TK.Word, "INTO"));
		for (int k = i; k < t.Count; k++)
		{
			if (t[k].Is("BY") && k + 1 < t.Count && t[k + 1].Is("TARGET")) { t.RemoveRange(k, 2); k--; continue; }
			if (t[k].Is("SET") && k > 0 && t[k - 1].Is("UPDATE"))
			{
				int end = Find(t, k + 1, t.Count, "WHEN", "OUTPUT");
				if (end < 0) end = t.Count;
				foreach (var (a, b) in Split(t, k + 1, end).AsEnumerable().Reverse())
				{
					int eq = -1;
					for (int q = a; q < b; q++) if (t[q].K == TK.Op && t[q].T == "=") { eq = q; break; }
					if (eq - 1 > a) t.RemoveRange(a, eq - 1 - a);
				}
			}
		}
		int o = Find(t, i, t.Count, "OUTPUT");
		if (o > 0) t.RemoveRange(o, t.Count - o);
	}

	private string CreateTable(int m)
	{
		int i = m + 2;
		int ne = NameEnd(i);
		bool temp = t[ne - 1].T.StartsWith('#');
		int before = Columns.Count;
		int lp = ne;
		var body = t.GetRange(lp + 1, Close(t, lp) - lp - 1);
		var saved = t;
		t = body;
		string cols = TableBody(out var indexes, out _);
		t = saved;
		if (temp) Columns.RemoveRange(before, Columns.Count - before);
		string name = RenderList(t.GetRange(i, ne - i));
		var sb = new StringBuilder(temp ? "CREATE TEMP TABLE " : "CREATE TABLE ").Append(name).Append(" (").Append(cols).Append(')');
		foreach (var ix in indexes) sb.Append(";\n").Append(ix.Replace("{table}", name));
		if (_rowVersion != null)
			sb.Append(";\nCREATE TRIGGER ").Append(Quote("rv_" + t[ne - 1].T)).Append(" BEFORE UPDATE ON ").Append(name)
				.Append(" FOR EACH ROW EXECUTE FUNCTION tsql.rowversion_touch(").Append("'" + _rowVersion.ToLowerInvariant().Replace("'", "''") + "'").Append(')');
		return sb.ToString();
	}

	public string TableBodyOf(List<Tok> toks, out List<string> names)
	{
		t = toks;
		StripHints();
		return TableBody(out _, out names);
	}

	/// <summary>Column and constraint list of CREATE TABLE / CREATE TYPE AS TABLE / DECLARE @t TABLE, in t.</summary>
	public string TableBody(out List<string> indexes, out List<string> names)
	{
		indexes = new List<string>();
		names = new List<string>();
		var parts = new List<string>();
		foreach (var (a, b) in Split(t, 0, t.Count))
		{
			if (t[a].IsAny("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK"))
			{
				int pk = Find(t, a, b, "PRIMARY", "UNIQUE");
				if (pk >= 0)
				{
					int lp = pk + 1;
					while (lp < b && t[lp].K != TK.LP) lp++;
					if (lp < b) for (int k = Close(t, lp) - 1; k > lp; k--) if (t[k].IsAny("ASC", "DESC")) t[k] = Tok.Raw("");
				}
				var sb0 = new StringBuilder();
				Render(a, b, sb0);
				parts.Add(sb0.ToString());
				continue;
			}
			if (t[a].Is("INDEX"))
			{
				var sbi = new StringBuilder("CREATE ");
				int u = Find(t, a, b, "UNIQUE");
				if (u >= 0) { sbi.Append("UNIQUE "); t[u] = Tok.Raw(""); }
				sbi.Append("INDEX ").Append(Quote(t[a + 1].T)).Append(" ON {table} ");
				Render(a + 2, b, sbi);
				indexes.Add(sbi.ToString());
				continue;
			}
			names.Add(t[a].T.ToLowerInvariant());
			Columns.Add((t[a].T, a + 1 < b && t[a + 1].Is("BIT")));
			var sb = new StringBuilder(Quote(t[a].T)).Append(' ');
			int j = a + 1;
			if (j < b && t[j].Is("AS"))
			{
				// Computed column: its type comes from an outer CAST/CONVERT, else text.
				int ce = Find(t, j, b, "PERSISTED") is var p && p > 0 ? p : b;
				int x = j + 1;
				while (x < ce && t[x].K == TK.LP) x++;
				string ctype = "text";
				if (x + 2 < ce && t[x].IsAny("CONVERT", "TRY_CONVERT")) ctype = MapType(x + 2, TypeEnd(x + 2, ce));
				else if (x + 1 < ce && t[x].IsAny("CAST", "TRY_CAST")) { int asAt = Find(t, x + 2, Close(t, x + 1), "AS"); if (asAt > 0) ctype = MapType(asAt + 1, Close(t, x + 1)); }
				var sbc = new StringBuilder(ctype).Append(" GENERATED ALWAYS AS (");
				Render(j + 1, ce, sbc);
				parts.Add(sb.Append(sbc).Append(") STORED").ToString());
				continue;
			}
			int te = j + 1;
			if (te < b && t[te].K == TK.Dot) te += 2;
			if (te < b && t[te].K == TK.LP) te = Close(t, te) + 1;
			sb.Append(MapType(j, te));
			// rowversion: a fresh 8-byte value on insert (here) and on every update (trigger, see CreateTable).
			if (t[j].IsAny("ROWVERSION", "TIMESTAMP")) { sb.Append(" DEFAULT int8send(nextval('tsql.rowversion'))"); _rowVersion = t[a].T; }
			for (int k = te; k < b; k++)
			{
				if (t[k].Is("IDENTITY"))
				{
					string seed = "1", inc = "1";
					if (k + 1 < b && t[k + 1].K == TK.LP) { int ce = Close(t, k + 1); var args = Split(t, k + 2, ce); if (args.Count == 2) { seed = Join(args[0]); inc = Join(args[1]); } k = ce; }
					sb.Append(" GENERATED BY DEFAULT AS IDENTITY (START WITH ").Append(seed).Append(" INCREMENT BY ").Append(inc).Append(')');
					continue;
				}
				if (t[k].IsAny("ROWGUIDCOL", "SPARSE", "FILESTREAM")) continue;
				if (t[k].IsAny("PRIMARY", "UNIQUE") || t[k].Is("DEFAULT") || t[k].Is("NOT") || t[k].Is("NULL") || t[k].Is("CONSTRAINT") || t[k].Is("CHECK") || t[k].Is("REFERENCES"))
				{
					int ke = k + 1;
					if (t[k].Is("DEFAULT") || t[k].Is("CHECK"))
					{
						if (ke < b && t[ke].K == TK.LP) ke = Close(t, ke) + 1;
						else if (ke < b && t[ke].K == TK.Op) ke += 2;
						else ke++;
					}
					else if (t[k].Is("CONSTRAINT")) ke = k + 2;
					else if (t[k].Is("REFERENCES")) { ke = NameEnd(k + 1); if (ke < b && t[ke].K == TK.LP) ke = Close(t, ke) + 1; }
					else if (t[k].Is("PRIMARY") || t[k].Is("NOT")) ke = k + 2;
					sb.Append(' ');
					Render(k, Math.Min(ke, b), sb);
					k = Math.Min(ke, b) - 1;
					continue;
				}
				sb.Append(' ');
				Render(k, k + 1, sb);
			}
			parts.Add(sb.ToString());
		}
		return string.Join(", ", parts);
	}

	private string Join((int S, int E) r) { var sb = new StringBuilder(); Render(r.S, r.E, sb); return sb.ToString(); }

	private void AlterTable(int m)
	{
		int i = m + 2;
		int ne = NameEnd(i);
		int k = ne;
		if (k < t.Count && t[k].Is("WITH") && k + 1 < t.Count && t[k + 1].IsAny("CHECK", "NOCHECK")) t.RemoveRange(k, 2);
		if (k < t.Count && t[k].Is("ADD") && k + 1 < t.Count && !t[k + 1].IsAny("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX"))
		{
			var parts = Split(t, k + 1, t.Count);
			var r = t.GetRange(0, k);
			for (int p = 0; p < parts.Count; p++)
			{
				var saved = t;
				t = saved.GetRange(parts[p].S, parts[p].E - parts[p].S);
				string col = TableBody(out _, out _);
				t = saved;
				r.Add(Tok.Raw((p > 0 ? ", " : "") + "ADD COLUMN " + col));
			}
			t = r;
		}
		else if (k + 2 < t.Count && t[k].Is("ALTER") && t[k + 1].Is("COLUMN"))
		{
			int te = k + 4;
			if (te < t.Count && t[te].K == TK.LP) te = Close(t, te) + 1;
			string col = Quote(t[k + 2].T);
			string type = MapType(k + 3, te);
			bool notNull = Find(t, te, t.Count, "NOT") >= 0;
			var r = t.GetRange(0, k);
			r.Add(Tok.Raw($"ALTER COLUMN {col} TYPE {type}, ALTER COLUMN {col} {(notNull ? "SET" : "DROP")} NOT NULL"));
			t = r;
		}
	}

	private void Apply()
	{
		for (int i = 0; i + 1 < t.Count; i++)
		{
			if (!t[i + 1].Is("APPLY") || !t[i].IsAny("CROSS", "OUTER")) continue;
			bool outer = t[i].Is("OUTER");
			t[i] = Tok.Raw(outer ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL");
			t.RemoveAt(i + 1);
			int s = i + 1;
			bool fn = t[s].K != TK.LP;
			int e = fn ? Close(t, s + 1) + 1 : Close(t, s) + 1;
			if (fn && e + 1 < t.Count && t[e].Is("WITH") && t[e + 1].K == TK.LP) e = Close(t, e + 1) + 1;
			if (fn) { t.Insert(e, Tok.Raw(")")); t.Insert(s, Tok.Raw("(SELECT * FROM")); e += 2; }
			if (e < t.Count && t[e].Is("AS")) e++;
			if (e < t.Count && t[e].IsIdent && !(t[e].K == TK.Word && Keywords.Contains(t[e].T))) e++;
			else t.Insert(e++, Tok.Raw("AS \"__a" + (++_aliasSeq) + "\""));
			if (outer) t.Insert(e, Tok.Raw("ON TRUE"));
		}
	}

	private void ForJson()
	{
		for (int i = t.Count - 1; i >= 0; i--)
		{
			if (!(t[i].Is("FOR") && i + 2 < t.Count && t[i + 1].Is("JSON"))) continue;
			int end = i + 2;
			bool nulls = false, noWrap = false;
			while (end < t.Count && (t[end].K == TK.Comma || t[end].IsAny("PATH", "AUTO", "INCLUDE_NULL_VALUES", "WITHOUT_ARRAY_WRAPPER", "ROOT")))
			{
				nulls |= t[end].Is("INCLUDE_NULL_VALUES");
				noWrap |= t[end].Is("WITHOUT_ARRAY_WRAPPER");
				end++;
			}
			int d = 0, sel = -1;
			for (int k = i - 1; k >= 0; k--)
			{
				if (t[k].K == TK.RP) d++;
				else if (t[k].K == TK.LP) { if (--d < 0) break; }
				else if (d == 0 && t[k].Is("SELECT")) sel = k;
			}
			if (sel < 0) continue;
			string row = nulls ? "row_to_json(\"__fj\")" : "json_strip_nulls(row_to_json(\"__fj\"))";
			string agg = noWrap ? $"CAST(tsql_rekey(CAST(json_agg({row})->0 AS jsonb)) AS text)" : $"CAST(tsql_rekey(CAST(json_agg({row}) AS jsonb)) AS text)";
			t.RemoveRange(i, end - i);
			t.Insert(i, Tok.Raw(") AS \"__fj\""));
			t.Insert(sel, Tok.Raw($"SELECT {agg} FROM ("));
		}
	}

	// ---------- rendering ----------

	public static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

	public string MapType(int s, int e)
	{
		string n = t[s].T.ToLowerInvariant();
		if (s + 2 < e && t[s + 1].K == TK.Dot) n = t[s + 2].T.ToLowerInvariant();
		string args = null;
		int lp = s + 1;
		while (lp < e && t[lp].K != TK.LP) lp++;
		if (lp < e) args = string.Join("", t.GetRange(lp + 1, Close(t, lp) - lp - 1).Select(k => k.T)).ToLowerInvariant();
		return MapType(n, args);
	}

	public static string MapType(string n, string args)
	{
		switch (n)
		{
			case "nvarchar": case "varchar": return args == null || args == "max" ? "text" : $"varchar({args})";
			case "nchar": case "char": return args == null ? "char(1)" : $"char({args})";
			case "text": case "ntext": case "xml": case "sql_variant": case "hierarchyid": return "text";
			case "sysname": return "varchar(128)";
			case "uniqueidentifier": return "uuid";
			case "datetime": case "datetime2": case "smalldatetime": return "timestamp";
			case "date": return "date";
			case "time": return "time";
			case "datetimeoffset": return "timestamptz";
			case "bit": return "smallint";
			case "tinyint": case "smallint": case "int": return "integer";
			case "bigint": return "bigint";
			case "decimal": case "numeric": return args == null ? "numeric(18,0)" : $"numeric({args})";
			case "money": return "numeric(19,4)";
			case "smallmoney": return "numeric(10,4)";
			case "float": return "double precision";
			case "real": return "real";
			case "varbinary": case "binary": case "image": case "rowversion": case "timestamp": return "bytea";
			default: return Quote(n);
		}
	}

	private int TypeEnd(int s, int e)
	{
		int j = s + 1;
		if (j + 1 < e && t[j].K == TK.Dot) j += 2;
		if (j < e && t[j].K == TK.LP) j = Close(t, j) + 1;
		return j;
	}

	private void Render(int s, int e, StringBuilder sb)
	{
		for (int i = s; i < e; i++)
		{
			var k = t[i];
			if (sb.Length > 0 && k.K is not (TK.Dot or TK.Comma or TK.RP) && !(i > s && t[i - 1].K is TK.Dot or TK.LP) && sb[^1] != ' ') sb.Append(' ');
			switch (k.K)
			{
				case TK.Raw: sb.Append(k.T); break;
				case TK.Str:
					string str = _catalog ? CatalogLiteral(k.T) : k.T;
					if (i > 0 && t[i - 1].Is("AS")) sb.Append(Quote(k.T));
					else sb.Append('\'').Append(str.Replace("'", "''")).Append('\'');
					break;
				case TK.Num:
					if (k.T.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) sb.Append("'\\x").Append(k.T[2..]).Append("'::bytea");
					else sb.Append(k.T);
					break;
				case TK.Var: sb.Append(_run.VarSql(k.T, _catalog)); break;
				case TK.Op:
					sb.Append(k.T switch { "!<" => ">=", "!>" => "<=", "^" => "#", _ => k.T });
					break;
				case TK.LP: case TK.RP: case TK.Comma: case TK.Dot: sb.Append(k.T); break;
				case TK.Semi: sb.Append(';'); break;
				case TK.Quoted: i = Ident(i, sb); break;
				case TK.Word:
					if (i + 1 < e && t[i + 1].K == TK.LP && !Keywords.Contains(k.T) && !k.T.StartsWith('#') && !(i > 0 && t[i - 1].IsAny("INTO", "TABLE", "REFERENCES", "WITH", "RECURSIVE"))) { i = Function(i, e, sb); break; }
					if (k.Is("WITH") && i == 0 && i + 1 < e && t[i + 1].K != TK.LP && !t[i + 1].Is("RECURSIVE")) { sb.Append("WITH RECURSIVE"); break; }
					if (k.Is("INTO") && i + 1 < e && t[i + 1].T.StartsWith('#') && !(i > 0 && t[i - 1].IsAny("INSERT", "MERGE"))) { sb.Append("INTO TEMP TABLE"); break; }
					if (k.Is("TABLE") && i > 0 && t[i - 1].Is("CREATE") && i + 1 < e && t[i + 1].T.StartsWith('#')) { sb.Length -= "CREATE".Length + 1; sb.Append(" CREATE TEMP TABLE"); break; }
					if (Keywords.Contains(k.T) && !(i + 1 < e && t[i + 1].K == TK.Dot) && !(i > 0 && t[i - 1].K == TK.Dot))
					{
						sb.Append(k.U switch { "LIKE" => "ILIKE", "CURRENT_TIMESTAMP" => "LOCALTIMESTAMP", _ => k.U });
						break;
					}
					if (k.IsAny("INFORMATION_SCHEMA")) { _catalog = true; sb.Append("information_schema"); break; }
					if (k.IsAny("SYS") && i + 1 < e && t[i + 1].K == TK.Dot) { _catalog = true; sb.Append("sys"); break; }
					i = Ident(i, sb);
					break;
			}
		}
	}

	private int Ident(int i, StringBuilder sb)
	{
		var k = t[i];
		if (k.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < t.Count && t[i + 1].K == TK.Dot)
		{
			if (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
			if (sb.Length > 0 && sb[^1] != '.' && sb[^1] != '(' && sb[^1] != ' ') sb.Append(' ');
			return i + 1;
		}
		sb.Append(Quote(k.T));
		return i;
	}

	// Catalog names are stored folded to lower case; one- and two-letter literals are object type codes.
	private static string CatalogLiteral(string s) => s.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? "public" : s.Length <= 2 ? s : s.ToLowerInvariant();

	private string R((int S, int E) a) { var sb = new StringBuilder(); Render(a.S, a.E, sb); return sb.ToString().Trim(); }

	private int Function(int i, int e, StringBuilder sb)
	{
		var k = t[i];
		int lp = i + 1, rp = Close(t, lp);
		var a = Split(t, lp + 1, rp);
		switch (k.U)
		{
			case "ISNULL": sb.Append("COALESCE(").Append(string.Join(", ", a.Select(R))).Append(')'); return rp;
			case "IIF": sb.Append("(CASE WHEN ").Append(R(a[0])).Append(" THEN ").Append(R(a[1])).Append(" ELSE ").Append(R(a[2])).Append(" END)"); return rp;
			case "COUNT": case "COUNT_BIG":
			{
				var inner = new StringBuilder("count(");
				inner.Append(string.Join(", ", a.Select(x => t[x.S].T == "*" && x.E == x.S + 1 ? "*" : R(x)))).Append(')');
				int end = rp;
				if (rp + 2 < t.Count && t[rp + 1].Is("OVER") && t[rp + 2].K == TK.LP) { end = Close(t, rp + 2); var o = new StringBuilder(); Render(rp + 1, end + 1, o); inner.Append(' ').Append(o.ToString().Trim()); }
				sb.Append(k.U == "COUNT" ? $"CAST({inner} AS integer)" : inner.ToString());
				return end;
			}
			case "CAST": case "TRY_CAST":
			{
				int asAt = Find(t, lp + 1, rp, "AS");
				string expr = R((lp + 1, asAt));
				string ty = t[asAt + 1].T.ToLowerInvariant();
				return Cast(sb, expr, ty, MapType(asAt + 1, rp), k.U == "TRY_CAST", rp);
			}
			case "CONVERT": case "TRY_CONVERT":
			{
				string ty = t[a[0].S].T.ToLowerInvariant();
				if (a.Count > 2 && t[a[2].S].T is "126" or "127") { sb.Append("CAST(to_char(").Append(R(a[1])).Append(", 'YYYY-MM-DD\"T\"HH24:MI:SS.US') AS ").Append(MapType(a[0].S, a[0].E)).Append(')'); return rp; }
				return Cast(sb, R(a[1]), ty, MapType(a[0].S, a[0].E), k.U == "TRY_CONVERT", rp);
			}
			case "DATEADD": case "DATEDIFF": case "DATEPART": case "DATENAME": case "DATETRUNC": case "DATEDIFF_BIG":
				sb.Append(k.T.ToLowerInvariant()).Append("('").Append(t[a[0].S].T.ToLowerInvariant()).Append('\'');
				foreach (var x in a.Skip(1)) sb.Append(", ").Append(R(x));
				sb.Append(')');
				return rp;
			case "OPENJSON":
			{
				string src = string.Join(", ", a.Select(R));
				if (rp + 2 < t.Count && t[rp + 1].Is("WITH") && t[rp + 2].K == TK.LP)
				{
					int we = Close(t, rp + 2);
					var cols = new List<string>();
					foreach (var c in Split(t, rp + 3, we))
					{
						string name = t[c.S].T;
						int te = TypeEnd(c.S + 1, c.E);
						string ty = MapType(c.S + 1, te);
						string path = te < c.E && t[te].K == TK.Str ? t[te].T : "$.\"" + name.Replace("\"", "\\\"") + "\"";
						bool asJson = Find(t, te, c.E, "JSON") >= 0;
						string val = asJson ? $"tsql_jraw(\"__j\".v, '{path.Replace("'", "''")}')" : $"tsql_jcol(\"__j\".v, '{path.Replace("'", "''")}')";
						cols.Add($"CAST({val} AS {ty}) AS {Quote(name)}");
					}
					sb.Append("(SELECT ").Append(string.Join(", ", cols)).Append(" FROM openjson_rows(").Append(src).Append(") AS \"__j\"(v))");
					int after = we + 1;
					if (!(after < t.Count && (t[after].Is("AS") || (t[after].IsIdent && !(t[after].K == TK.Word && Keywords.Contains(t[after].T))))))
						sb.Append(" AS \"__oj").Append(++_aliasSeq).Append('"');
					return we;
				}
				sb.Append("openjson(").Append(src).Append(')');
				return rp;
			}
			case "JSON_VALUE": case "JSON_QUERY": case "ISJSON": case "JSON_MODIFY":
				sb.Append(k.T.ToLowerInvariant()).Append('(').Append(string.Join(", ", a.Select((x, n) => n == 0 ? $"CAST({R(x)} AS text)" : R(x)))).Append(')');
				return rp;
			case "LEN": sb.Append("len(CAST(").Append(R(a[0])).Append(" AS text))"); return rp;
			case "NEWSEQUENTIALID": sb.Append("newid()"); return rp;
			case "DB_NAME": sb.Append("current_database()"); return rp;
			case "SCOPE_IDENTITY": sb.Append("CAST(lastval() AS numeric(38,0))"); return rp;
			case "STRING_AGG":
			{
				int end = rp;
				string order = "";
				if (rp + 2 < t.Count && t[rp + 1].Is("WITHIN") && t[rp + 2].Is("GROUP")) { end = Close(t, rp + 3); order = " " + R((rp + 4, end)); }
				sb.Append("string_agg(CAST(").Append(R(a[0])).Append(" AS text), ").Append(R(a[1])).Append(order).Append(')');
				return end;
			}
			case "ERROR_NUMBER": case "ERROR_MESSAGE": case "ERROR_SEVERITY": case "ERROR_STATE": case "ERROR_LINE": case "ERROR_PROCEDURE":
				sb.Append(_run.ErrorFunction(k.U));
				return rp;
		}
		string fname = k.T.ToLowerInvariant();
		if (fname == "left" || fname == "right" || fname == "upper" || fname == "lower" || fname == "ltrim" || fname == "rtrim" || fname == "reverse" || fname == "replicate")
		{
			sb.Append(fname == "replicate" ? "repeat" : fname).Append("(CAST(").Append(R(a[0])).Append(" AS text)");
			foreach (var x in a.Skip(1)) sb.Append(", ").Append(R(x));
			sb.Append(')');
			return rp;
		}
		if (fname == "substring") { sb.Append("substr(CAST(").Append(R(a[0])).Append(" AS text), ").Append(string.Join(", ", a.Skip(1).Select(R))).Append(')'); return rp; }
		if (fname == "ceiling") fname = "ceil";
		if (fname == "sum") fname = "tsql.sum";
		if (fname == "getdate" || fname == "sysdatetime" || fname == "getutcdate" || fname == "sysutcdatetime" || fname == "sysdatetimeoffset" || fname == "newid") { sb.Append(fname).Append("()"); return rp; }
		sb.Append(fname).Append('(');
		for (int n = 0; n < a.Count; n++) { if (n > 0) sb.Append(", "); sb.Append(R(a[n])); }
		sb.Append(')');
		return rp;
	}

	private static int Cast(StringBuilder sb, string expr, string tsqlType, string pgType, bool tryCast, int rp)
	{
		if (tsqlType == "bit")
		{
			string v = tryCast ? $"try_cast_smallint(CAST({expr} AS text))" : $"CAST(CAST({expr} AS numeric) <> 0 AS integer)";
			sb.Append(tryCast ? $"CAST(({v}) <> 0 AS integer)::smallint" : $"CAST({v} AS smallint)");
			return rp;
		}
		if (tryCast)
		{
			string fn = pgType switch
			{
				"uuid" => "try_cast_uuid", "integer" => "try_cast_integer", "bigint" => "try_cast_bigint", "timestamp" => "try_cast_timestamp",
				"double precision" => "try_cast_float", "date" => "try_cast_date", "timestamptz" => "try_cast_timestamptz",
				_ when pgType.StartsWith("numeric") => "try_cast_numeric", _ => null,
			};
			if (fn != null) { sb.Append("CAST(").Append(fn).Append("(CAST(").Append(expr).Append(" AS text)) AS ").Append(pgType).Append(')'); return rp; }
		}
		// SQL Server spells a uniqueidentifier in upper case when it becomes a string.
		if (pgType == "text" || pgType.StartsWith("varchar") || pgType.StartsWith("char")) expr = $"tsql_str({expr})";
		sb.Append("CAST(").Append(expr).Append(" AS ").Append(pgType).Append(')');
		return rp;
	}
}

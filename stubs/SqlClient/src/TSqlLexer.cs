// SQL Server stand-in: T-SQL tokens (see SqlConnection).
using System.Text;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

internal enum TK { Word, Quoted, Str, Num, Var, Op, LP, RP, Comma, Dot, Semi, Raw }

internal sealed class Tok
{
	public TK K;
	public string T;
	public string U;
	public Tok(TK k, string t) { K = k; T = t; U = k == TK.Word ? t.ToUpperInvariant() : t; }
	public bool Is(string upperWord) => K == TK.Word && U == upperWord;
	public bool IsAny(params string[] words) => K == TK.Word && Array.IndexOf(words, U) >= 0;
	public bool IsIdent => K == TK.Quoted || K == TK.Word;
	public override string ToString() => T;
	public static Tok Raw(string text) => new(TK.Raw, text);
}

internal static class TSqlLexer
{
	public static List<Tok> Lex(string sql)
	{
		var r = new List<Tok>();
		int i = 0, n = sql.Length;
		while (i < n)
		{
			char c = sql[i];
			if (char.IsWhiteSpace(c)) { i++; continue; }
			if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
			if (c == '/' && i + 1 < n && sql[i + 1] == '*')
			{
				int depth = 0;
				do
				{
					if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
					else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; }
					else i++;
				} while (i < n && depth > 0);
				continue;
			}
			if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
			{
				if (c != '\'') i++;
				var sb = new StringBuilder();
				i++;
				while (i < n)
				{
					if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
					sb.Append(sql[i++]);
				}
				r.Add(new Tok(TK.Str, sb.ToString()));
				continue;
			}
			if (c == '[' || c == '"')
			{
				char close = c == '[' ? ']' : '"';
				var sb = new StringBuilder();
				i++;
				while (i < n)
				{
					if (sql[i] == close) { if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
					sb.Append(sql[i++]);
				}
				r.Add(new Tok(TK.Quoted, sb.ToString()));
				continue;
			}
			if (c == '@')
			{
				int s = i++;
				if (i < n && sql[i] == '@') i++;
				while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '$' or '@')) i++;
				r.Add(new Tok(TK.Var, sql[s..i]));
				continue;
			}
			if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
			{
				int s = i;
				if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
				{
					i += 2;
					while (i < n && Uri.IsHexDigit(sql[i])) i++;
					r.Add(new Tok(TK.Num, sql[s..i]));
					continue;
				}
				while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
				if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] is '-' or '+')) { i += 2; while (i < n && char.IsDigit(sql[i])) i++; }
				r.Add(new Tok(TK.Num, sql[s..i]));
				continue;
			}
			if (char.IsLetter(c) || c is '_' or '#' or '$')
			{
				int s = i++;
				while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '$' or '@')) i++;
				r.Add(new Tok(TK.Word, sql[s..i]));
				continue;
			}
			switch (c)
			{
				case '(': r.Add(new Tok(TK.LP, "(")); i++; continue;
				case ')': r.Add(new Tok(TK.RP, ")")); i++; continue;
				case ',': r.Add(new Tok(TK.Comma, ",")); i++; continue;
				case '.': r.Add(new Tok(TK.Dot, ".")); i++; continue;
				case ';': r.Add(new Tok(TK.Semi, ";")); i++; continue;
			}
			string two = i + 1 < n ? sql.Substring(i, 2) : string.Empty;
			if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "+=" or "-=" or "*=" or "/=" or "%=" or "|=" or "&=" or "^=" or "::")
			{
				r.Add(new Tok(TK.Op, two));
				i += 2;
				continue;
			}
			r.Add(new Tok(TK.Op, c.ToString()));
			i++;
		}
		return r;
	}

	/// <summary>Index of the parenthesis closing the one at <paramref name="open"/>.</summary>
	public static int Close(List<Tok> t, int open)
	{
		int d = 0;
		for (int i = open; i < t.Count; i++)
		{
			if (t[i].K == TK.LP) d++;
			else if (t[i].K == TK.RP && --d == 0) return i;
		}
		return t.Count - 1;
	}

	/// <summary>First index in [s, e) at the starting depth whose token is one of the given words.</summary>
	public static int Find(List<Tok> t, int s, int e, params string[] words)
	{
		int d = 0;
		for (int i = s; i < e; i++)
		{
			if (t[i].K == TK.LP) d++;
			else if (t[i].K == TK.RP) { if (--d < 0) return -1; }
			else if (d == 0 && t[i].IsAny(words)) return i;
		}
		return -1;
	}

	/// <summary>Ranges of [s, e) split at top-level commas.</summary>
	public static List<(int S, int E)> Split(List<Tok> t, int s, int e)
	{
		var r = new List<(int, int)>();
		int d = 0, start = s;
		for (int i = s; i < e; i++)
		{
			if (t[i].K == TK.LP) d++;
			else if (t[i].K == TK.RP) d--;
			else if (d == 0 && t[i].K == TK.Comma) { r.Add((start, i)); start = i + 1; }
		}
		if (e > start) r.Add((start, e));
		return r;
	}
}

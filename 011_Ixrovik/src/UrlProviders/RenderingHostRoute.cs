namespace Ixrovik.UrlProviders;

/// <summary>
/// A rendering host's item <c>Route</c>: the URL template configured as the
/// <c>Route</c> attribute on the host's <c>ixrovik.host.&lt;name&gt;</c>
/// connection string.
///
/// The grammar is: a site-anchored path, an optional query string of
/// parameters, and the tokens <c>{lang}</c> and <c>{field:KEY}</c>, where KEY
/// names a field. A <c>{field:KEY?}</c> token is optional: when the field is
/// unset, its segment is dropped from the path instead of failing to resolve.
/// Any other token that cannot resolve makes the whole URL unresolved --
/// <see cref="Unresolved"/>.
/// </summary>
public static class RenderingHostRoute
{
    /// <summary>The value emitted in place of a URL whose route could not be resolved.</summary>
    public const String Unresolved = "rendering-host-route-unresolved";

    /// <summary>Route tokens: {lang}, {field:KEY} and {field:KEY?} (optional).</summary>
    private static readonly System.Text.RegularExpressions.Regex Token =
        new System.Text.RegularExpressions.Regex(
            @"\{(lang|field:[A-Za-z0-9_\-.]+)(\?)?\}",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Whether <paramref name="template"/> has a well-formed shape: site-anchored
    /// (leads with "/"), every token one of the known two (or {field:KEY?}), no stray brace,
    /// no empty or parent segment.
    /// </summary>
    public static bool IsWellFormed(String? template, out String problem)
    {
        problem = String.Empty;
        if (String.IsNullOrWhiteSpace(template))
        {
            problem = "empty";
            return false;
        }
        // Checks run on the trimmed text, matching what the registry stores.
        String t = template!.Trim();
        if (!t.StartsWith("/", System.StringComparison.Ordinal))
        {
            problem = "a route starts with '/'";
            return false;
        }
        // Every brace must belong to a known token: strip the token shapes and
        // no stray brace may remain.
        String stripped = Token.Replace(t, String.Empty);
        if (stripped.IndexOf('{') >= 0 || stripped.IndexOf('}') >= 0)
        {
            problem = "unknown token (known: {lang}, {field:KEY}, and {field:KEY?} for an optional segment)";
            return false;
        }
        // No empty or parent segments.
        if (t.Contains("//") || t.Contains(".."))
        {
            problem = "a route names no empty or parent segment";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Expands a well-formed <paramref name="template"/> into the host's item
    /// URL against <paramref name="locale"/> and the item's field values.
    /// Returns the path, the query pairs, and (when <see cref="Expansion.Missing"/>
    /// is not null) the token that could not be resolved -- the caller then
    /// emits <see cref="Unresolved"/> instead of the URL. Path token values
    /// are percent-escaped as a segment.
    /// </summary>
    public static Expansion Expand(String? template, String? locale, Func<String, String?> fieldValue)
    {
        if (template == null)
        {
            throw new System.ArgumentNullException(nameof(template));
        }
        if (fieldValue == null)
        {
            throw new System.ArgumentNullException(nameof(fieldValue));
        }
        String trimmed = template.Trim();
        // The query is split off at the first "?" outside braces, so the "?" in "{field:KEY?}"
        // never starts the query.
        Int32 queryMark = QueryStart(trimmed);
        String pathPart = queryMark < 0 ? trimmed : trimmed.Substring(0, queryMark);
        String queryPart = queryMark < 0 ? String.Empty : trimmed.Substring(queryMark + 1);

        String? missing = null;
        Boolean omitted = false;
        // Only path tokens are replaced. Query text is kept literally, so a token written in the
        // query stays as text even though FieldKeys reports its key.
        String path = Token.Replace(pathPart, match =>
        {
            String token = match.Groups[1].Value;
            // A blank value counts as unset, the same as null.
            String? value = token == "lang" ? locale : fieldValue(token.Substring("field:".Length));
            if (String.IsNullOrWhiteSpace(value))
            {
                if (match.Groups[2].Success)
                {
                    // {field:KEY?}: an unset optional field is dropped from the path.
                    omitted = true;
                }
                else
                {
                    // Only the first unresolved required token is recorded. Expansion still
                    // finishes, but the caller must discard the URL.
                    missing = missing ?? (token == "lang" ? "lang" : token.Substring("field:".Length));
                }
                return String.Empty;
            }
            return EscapeSegment(value!.Trim());
        });
        // A dropped segment in the middle leaves a doubled slash; collapse it.
        path = CollapseSlashes(path);
        // A dropped optional tail leaves a trailing slash the template did not have.
        if (omitted && path.Length > 1 && path.EndsWith("/", System.StringComparison.Ordinal)
            && !pathPart.EndsWith("/", System.StringComparison.Ordinal))
        {
            path = path.Substring(0, path.Length - 1);
        }

        var query = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<String, String>>();
        // Pairs are split on "&" and unescaped; a pair without "=" gets an empty value, and a pair
        // with an empty key is dropped.
        foreach (String pair in queryPart.Split(new[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            Int32 equals = pair.IndexOf('=');
            String key = System.Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
            String val = equals < 0 ? String.Empty : System.Uri.UnescapeDataString(pair.Substring(equals + 1));
            if (key.Length > 0)
            {
                query.Add(new System.Collections.Generic.KeyValuePair<String, String>(key, val));
            }
        }
        return new Expansion(path, query, missing);
    }

    /// <summary>
    /// The field KEYs a <paramref name="template"/> reads ({field:KEY}
    /// tokens of the path and the query string), distinct, in first-occurrence order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<String> FieldKeys(String? template)
    {
        var keys = new System.Collections.Generic.List<String>();
        if (String.IsNullOrWhiteSpace(template))
        {
            return keys;
        }
        foreach (System.Text.RegularExpressions.Match match in Token.Matches(template!))
        {
            // The optional marker (field:KEY?) yields the same key.
            String name = match.Groups[1].Value;
            if (name.StartsWith("field:", System.StringComparison.Ordinal))
            {
                String key = name.Substring("field:".Length);
                if (!keys.Contains(key, System.StringComparer.Ordinal))
                {
                    keys.Add(key);
                }
            }
        }
        return keys;
    }

    /// <summary>
    /// Index of the first '?' outside of any token, or -1.
    /// </summary>
    private static Int32 QueryStart(String template)
    {
        // Counts nesting depth so that a "?" inside any brace is skipped; a stray "}" at depth 0
        // is ignored rather than driving depth negative.
        Int32 depth = 0;
        for (Int32 i = 0; i < template.Length; i++)
        {
            Char c = template[i];
            if (c == '{')
            {
                depth++;
            }
            else if (c == '}' && depth > 0)
            {
                depth--;
            }
            else if (c == '?' && depth == 0)
            {
                return i;
            }
        }
        return -1;
    }

    private static String EscapeSegment(String value)
    {
        // A field value is one path segment: escaped so it can never open a second segment.
        return System.Uri.EscapeDataString(value);
    }

    private static String CollapseSlashes(String path)
    {
        var buffer = new System.Text.StringBuilder(path.Length);
        foreach (Char c in path)
        {
            if (c == '/' && buffer.Length > 0 && buffer[buffer.Length - 1] == '/')
            {
                continue;
            }
            buffer.Append(c);
        }
        String collapsed = buffer.ToString();
        // If every segment was dropped, the path is "/" rather than empty, so the result always
        // starts with a slash.
        return collapsed.Length == 0 ? "/" : collapsed;
    }

    /// <summary>The outcome of expanding a route.</summary>
    public sealed class Expansion
    {
        internal Expansion(String path, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<String, String>> query, String? missing)
        {
            Path = path;
            Query = query;
            Missing = missing;
        }

        /// <summary>The escaped, site-anchored path.</summary>
        public String Path { get; }

        /// <summary>The unescaped query pairs, in route order.</summary>
        public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<String, String>> Query { get; }

        /// <summary>
        /// The token that had no value (a field without one, or {lang} with no
        /// language), or null when the URL resolved. Present means the caller
        /// must emit <see cref="Unresolved"/> instead of the URL.
        /// </summary>
        public String? Missing { get; }
    }
}

namespace Ixrovik.ComponentConversion;

using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Pure, DAL-free text helpers: HTML ⇄ plain text (block element detection,
/// in particular), newline flattening for single-line fields and targeted
/// truncation.
/// </summary>
public static class ConversionText
{
  private static readonly Regex BlockBreak = new(
    @"<\s*(br|/p|/div|/li|/h[1-6]|/tr|/blockquote)\b[^>]*>",
    RegexOptions.IgnoreCase | RegexOptions.Compiled);

  private static readonly Regex Tag = new("<[^>]+>", RegexOptions.Compiled);

  private static readonly Regex ScriptOrStyle = new(
    @"<(script|style)\b[^>]*>.*?</\1\s*>",
    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

  private static readonly Regex HorizontalSpace = new(@"[ \t\f\v]+", RegexOptions.Compiled);

  private static readonly Regex ManyNewlines = new(@"\n{3,}", RegexOptions.Compiled);

  /// <summary>
  /// Strips HTML markup. Block-level elements (p, div, br, li, headings, …)
  /// become line breaks instead of being removed outright; entities are
  /// decoded afterwards.
  /// </summary>
  public static string HtmlToPlainText(string html, bool keepLineBreaks)
  {
    if (string.IsNullOrWhiteSpace(html)) return string.Empty;

    // Script and style bodies go first; after tag stripping their contents would otherwise remain
    // as visible text.
    var text = ScriptOrStyle.Replace(html, string.Empty);
    // Block breaks must be turned into newlines before the generic tag pass removes every tag, or
    // paragraph boundaries would vanish.
    text = BlockBreak.Replace(text, "\n");
    text = Tag.Replace(text, string.Empty);
    // Decoding after tag removal keeps encoded markup such as "&lt;b&gt;" as literal text instead
    // of stripping it; non-breaking spaces become ordinary spaces so trimming handles them.
    text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');

    // CRLF → LF so \r\n is one break; otherwise each empty line counts twice.
    text = text.Replace("\r\n", "\n").Replace('\r', '\n');

    var lines = text.Split('\n').Select(line => HorizontalSpace.Replace(line, " ").Trim());
    if (!keepLineBreaks)
    {
      // Without line breaks, empty lines are dropped, so "<p>a</p><p>b</p>" yields "a b" with a
      // single space.
      return string.Join(" ", lines.Where(line => line.Length > 0)).Trim();
    }

    text = string.Join("\n", lines);
    // Runs of three or more newlines collapse to one blank line, so at most one empty line
    // separates paragraphs.
    return ManyNewlines.Replace(text, "\n\n").Trim();
  }

  /// <summary>
  /// Converts plain text to simple html: blank lines become paragraphs,
  /// single line breaks become br; the text itself is HTML-encoded.
  /// </summary>
  public static string PlainTextToHtml(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return string.Empty;

    // Two or more newlines start a new paragraph; a single newline inside a paragraph becomes a
    // br. Each line is HTML-encoded separately, so the inserted br tags stay unescaped.
    var paragraphs = Regex.Split(text.Replace("\r\n", "\n").Replace('\r', '\n').Trim(), @"\n{2,}")
                          .Select(p => p.Trim())
                          .Where(p => p.Length > 0)
                          .Select(p => "<p>" + string.Join("<br />",
                            p.Split('\n', StringSplitOptions.None).Select(WebUtility.HtmlEncode)) + "</p>");
    return string.Concat(paragraphs);
  }

  /// <summary>
  /// Collapses whitespace and line breaks into a single line.
  /// </summary>
  public static string FlattenToSingleLine(string text)
  {
    if (string.IsNullOrEmpty(text)) return string.Empty;
    return HorizontalSpace.Replace(text.Replace("\r", " ").Replace("\n", " "), " ").Trim();
  }

  /// <summary>Truncation with an ellipsis.</summary>
  public static string Truncate(string text, int maxLength)
  {
    if (string.IsNullOrEmpty(text) || text.Length <= maxLength) return text ?? string.Empty;
    // The ellipsis counts toward maxLength: "abcdef" with maxLength 4 gives "abc…". A maxLength of
    // zero or less still returns "…".
    return text.Substring(0, Math.Max(0, maxLength - 1)).TrimEnd() + "…";
  }

  /// <summary>First entry of a Sitecore list value (<c>a|b|c</c>).</summary>
  public static string FirstListEntry(string value)
  {
    if (string.IsNullOrWhiteSpace(value)) return string.Empty;
    var entries = value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
    // Empty segments are removed before trimming, so " |a" yields an empty string because the
    // whitespace-only entry comes first.
    return entries.Select(v => v.Trim()).FirstOrDefault() ?? string.Empty;
  }

  /// <summary>
  /// Joins values, dropping empty/duplicates (many-to-one field consolidations).
  /// </summary>
  public static string JoinDistinct(IEnumerable<string> values, string separator)
  {
    var seen = new StringBuilder();
    // Duplicates are compared case-insensitively after trimming; the first spelling seen is kept.
    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var value in values ?? Enumerable.Empty<string>())
    {
      if (string.IsNullOrWhiteSpace(value)) continue;
      var trimmed = value.Trim();
      if (!set.Add(trimmed)) continue;
      if (seen.Length > 0) seen.Append(separator);
      seen.Append(trimmed);
    }
    return seen.ToString();
  }
}
